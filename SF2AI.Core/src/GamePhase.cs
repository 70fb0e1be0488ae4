namespace SF2AI.Core
{
    // Which game scene the read state belongs to. Each scene carries different
    // fields, so display and bindings branch on the phase rather than reading
    // values the other scene left behind.
    public enum GamePhase : byte { Unknown, Fight, Bonus, Continue, Ending, Other }
}
