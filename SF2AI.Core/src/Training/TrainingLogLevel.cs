/*
 * Log severity levels, ordered from Detail up to Error.
 */
namespace SF2AI.Core.Training
{
    public enum TrainingLogLevel { Detail, Info, Good, Notice, Warn, Error }
}
