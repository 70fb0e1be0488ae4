/*
 * Defines the choice value that task sources return and two simple sources. A default TaskChoice
 * has Valid false, which the policy selector treats as no decision; the constructor sets it to
 * true. One source always repeats its settable task and button, and the other draws them from a
 * seeded Random.
 */
using System;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.BehaviorTree
{
    /// <summary>태스크 소스가 내린 태스크·버튼 선택.</summary>
    public struct TaskChoice
    {
        public FightTask Task;
        public TaskButton Button;
        public bool Valid;
        public long Frame;
        public string Source;

        public TaskChoice(FightTask task, TaskButton button, string source, long frame = 0)
        {
            Task = task;
            Button = button;
            Valid = true;
            Source = source;
            Frame = frame;
        }

        public override string ToString() => FightTasks.Label(Task, Button);
    }

    /// <summary>항상 같은 태스크·버튼을 고르는 소스.</summary>
    public sealed class FixedTaskSource : ITaskSource
    {
        public FixedTaskSource(FightTask task, TaskButton button = default)
        {
            Task = task;
            Button = button;
        }

        public FightTask Task { get; set; }
        public TaskButton Button { get; set; }
        public string Name => "fixed " + FightTasks.Label(Task, Button);

        public TaskChoice Decide(FighterBrain brain, in GameState s, long frame) =>
            new TaskChoice(Task, Button, "fixed", frame);
    }

    /// <summary>무작위 태스크·버튼을 고르는 자리표시 소스.</summary>
    public sealed class RandomTaskSource : ITaskSource
    {
        readonly Random _rng;

        public RandomTaskSource(int seed = 1)
        {
            // A fixed seed gives the same sequence of choices on every run.
            _rng = new Random(seed);
        }

        public string Name => "random (placeholder)";

        public TaskChoice Decide(FighterBrain brain, in GameState s, long frame) =>
            new TaskChoice((FightTask)_rng.Next(FightTasks.Count), (TaskButton)_rng.Next(FightTasks.ButtonCount), "random", frame);
    }
}
