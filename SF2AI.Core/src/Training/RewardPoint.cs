using UnityEngine;

namespace SF2AI.Core.Training
{
    /// <summary>
    /// One logged mean-reward point. <c>step</c> is the trainer step,
    /// <c>seconds</c> the wall-clock stamp.
    /// </summary>
    public readonly struct RewardPoint
    {
        /// <summary>
        /// Readonly fields, set once in the constructor, so a logged point never changes.
        /// </summary>
        public readonly long Step;
        public readonly float Seconds;
        public readonly float MeanReward;

        public RewardPoint(long step, float seconds, float meanReward)
        {
            Step = step;
            Seconds = seconds;
            MeanReward = meanReward;
        }
    }
}
