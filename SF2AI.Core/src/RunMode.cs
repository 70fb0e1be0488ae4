/*
 * Four run modes, from the launcher to training and play.
 */
namespace SF2AI.Core
{
    public enum RunMode { Launcher, TrainEnv, AiPlay, Play }
}
