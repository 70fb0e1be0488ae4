/*
 * Training lifecycle states: idle, running, or in the middle of stopping.
 */
namespace SF2AI.Core.Training
{
    public enum TrainingState { Idle, Running, Stopping }
}
