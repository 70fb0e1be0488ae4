/*
 * Names the six attack buttons plus Coin and Start as actions.
 */
namespace SF2AI.Core.Input
{
    public enum PadAction { LP, MP, HP, LK, MK, HK, Coin, Start }
}
