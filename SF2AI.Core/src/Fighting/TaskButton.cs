namespace SF2AI.Core.Fighting
{
    // Held buttons. With an attack task this picks the button; with a direction
    // sequence it is the command button and decides the special move's strength.
    public enum TaskButton { LP, MP, HP, LK, MK, HK }
}
