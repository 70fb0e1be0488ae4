/*
 * Accepts the set of pad buttons to apply as input.
 */
namespace SF2AI.Core
{
    public interface IInputSink
    {
        void SetButtons(PadButtons buttons);
    }
}
