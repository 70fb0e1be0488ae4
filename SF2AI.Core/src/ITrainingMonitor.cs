/*
 * Reports training status and lets a caller ask training to stop.
 */
namespace SF2AI.Core
{
    public interface ITrainingMonitor
    {
        TrainingStatus Status { get; }
        void RequestStop();
    }
}
