/*
 * Names two sampling choices with the fixed integer values 0 and 1.
 */
namespace SF2AI.Agents
{
    public enum SamplingMode
    {
        Uniform = 0,
        WeakWeighted = 1,
    }
}
