/*
 * Declares the contract for decision sources: a name plus a Decide that turns a brain, game state
 * and frame into a task choice, and a per-decision trace record.
 */
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.BehaviorTree
{
    public interface ITaskSource
    {
        string Name { get; }
        TaskChoice Decide(FighterBrain brain, in GameState s, long frame);
    }

    public struct BTDecisionTrace
    {
        public long Frame;
        public int Player;
        public FighterCondition Condition;
        public FightTask Task;
        public TaskButton Button;
        public string Source;
        public string Path;
        public bool Cancelled;
    }
}
