namespace SF2AI.Core
{
    // a live view of a training run, for anything that is watching a window and
    // not the saved ladder of a run that has finished.
    public readonly struct TrainingStatus
    {
        public readonly bool   Running;
        public readonly string RunId;
        public readonly long   Step;
        public readonly long   MaxSteps;
        public readonly int    BestStage;

        // When set, shown on the second line in place of the best stage.
        public readonly string OpponentWins;

        public TrainingStatus(bool running, string runId, long step, long maxSteps, int bestStage)
        { Running = running; RunId = runId; Step = step; MaxSteps = maxSteps; BestStage = bestStage; OpponentWins = null; }

        public TrainingStatus(bool running, string runId, long step, long maxSteps,
                              int bestStage, string opponentWins)
        { Running = running; RunId = runId; Step = step; MaxSteps = maxSteps;
          BestStage = bestStage; OpponentWins = opponentWins; }

        /// <summary>
        /// default leaves Running false, so ToString shows the idle line.
        /// </summary>
        public static TrainingStatus Idle => default;

        /// <summary>
        /// 999 gives "999", 1500 gives "1.5K", 999999 rounds to "1000K", and 2345678 gives "2.3M".
        /// </summary>
        public static string FormatSteps(long n)
            => n < 1_000_000
                ? n < 1000 ? n.ToString() : $"{n / 1000.0:0.#}K"
                : $"{n / 1_000_000.0:0.#}M";

        public override string ToString()
            => Running
                ? $"학습 상태: {RunId} 진행 중 {FormatSteps(Step)} / {FormatSteps(MaxSteps)}\n"
                  + (OpponentWins ?? $"최고 스테이지 {BestStage}")
                : "학습 상태: 진행 중인 학습 없음";
    }

    /// <summary>
    /// Always reports Idle. RequestStop does nothing here.
    /// </summary>
    public sealed class NullTrainingMonitor : ITrainingMonitor
    {
        public TrainingStatus Status => TrainingStatus.Idle;
        public void RequestStop() { }
    }
}
