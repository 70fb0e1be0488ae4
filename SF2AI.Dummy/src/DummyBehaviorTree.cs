/*
 * Builds a fixed tree of node views and, on each tick, walks it from the root. Conditions and
 * actions get random outcomes from a seeded generator, and every visited node has its status and
 * tick frame and time stored on it. Selectors, handled by the default case, stop at the first
 * child that does not fail. Sequences stop at the first child that does not succeed. Nodes that a
 * walk skips keep the status and stamps from their last visit.
 */
using System;
using SF2AI.Core;
using Random = System.Random;

namespace SF2AI.Dummy
{
    /// <summary>Hard-coded tree for plumbing tests.</summary>
    public sealed class DummyBehaviorTree : IBehaviorTreeSource
    {
        public BTNodeView Root { get; }
        private readonly Random _rng;

        public DummyBehaviorTree(int seed = 2)
        {
            // A fixed default seed makes the same series of ticks give the same statuses on every
            // run.
            _rng = new Random(seed);
            Root = new BTNodeView("Root", BTNodeKind.Selector)
                .Add(new BTNodeView("대공", BTNodeKind.Sequence)
                    .Add(new BTNodeView("상대 점프?", BTNodeKind.Condition))
                    .Add(new BTNodeView("거리 < 80", BTNodeKind.Condition))
                    .Add(new BTNodeView("승룡권", BTNodeKind.Action)))
                .Add(new BTNodeView("견제", BTNodeKind.Sequence)
                    .Add(new BTNodeView("중거리?", BTNodeKind.Condition))
                    .Add(new BTNodeView("쿨다운 30f", BTNodeKind.Decorator)
                        .Add(new BTNodeView("파동권", BTNodeKind.Action))))
                .Add(new BTNodeView("가드", BTNodeKind.Sequence)
                    .Add(new BTNodeView("상대 공격 중?", BTNodeKind.Condition))
                    .Add(new BTNodeView("뒤로 막기", BTNodeKind.Action)))
                .Add(new BTNodeView("거리 유지", BTNodeKind.Action));
        }

        public void Tick(long frame, double time) => Visit(Root, frame, time);

        private BTStatus Visit(BTNodeView n, long frame, double time)
        {
            n.LastTickFrame = frame; n.LastTickTime = time;
            BTStatus s;
            switch (n.Kind)
            {
                case BTNodeKind.Condition:
                    // Conditions succeed about half the time.
                    s = _rng.NextDouble() < 0.5 ? BTStatus.Success : BTStatus.Failure;
                    break;
                case BTNodeKind.Action:
                    // Actions are Running about 70% of the time and Success otherwise, never
                    // Failure. As a result, the root selector reaches its last child only when all
                    // three sequences fail on a condition.
                    s = _rng.NextDouble() < 0.7 ? BTStatus.Running : BTStatus.Success;
                    break;
                case BTNodeKind.Sequence:
                    s = BTStatus.Success;
                    // For example, if the first condition fails, the sequence returns Failure at
                    // once and its later children are not visited.
                    foreach (var c in n.Children) { s = Visit(c, frame, time); if (s != BTStatus.Success) break; }
                    break;
                case BTNodeKind.Decorator:
                    // Only the first child's status is passed through, and a decorator with no
                    // children fails.
                    s = n.Children.Count > 0 ? Visit(n.Children[0], frame, time) : BTStatus.Failure;
                    break;
                default:
                    s = BTStatus.Failure;
                    foreach (var c in n.Children) { s = Visit(c, frame, time); if (s != BTStatus.Failure) break; }
                    break;
            }
            n.Status = s;
            return s;
        }
    }
}
