/*
 * Builds the fighter behaviour tree and the three custom nodes it needs, which share state through
 * BTContext. The root selector tries its branches in order: an idle branch while no input is
 * possible, a branch that keeps ticking the running task, a branch that holds directions while the
 * fighter is committed, and finally the policy selector. The policy selector takes a choice from
 * the context or the task source and runs the child action whose index is the task number. Every
 * task action builds its inputs through Steps from ctx.Started, and ContinueWalk decides when a
 * walk ends.
 */
using System;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.BehaviorTree
{
    /// <summary>태스크 소스의 결정(태스크 번호)에 해당하는 자식 액션을 골라 실행하는 셀렉터.
    /// 결정이 없으면 결정 대기로 Running을 돌려준다.</summary>
    public sealed class BTPolicySelector : BTNode
    {
        public BTPolicySelector(string name) : base(name, BTNodeKind.Selector) { }

        protected override BTStatus Execute(BTContext ctx)
        {
            // A pending choice, for example one injected through FighterBrain.SetChoice, takes
            // priority; the source is asked only when none is pending.
            if (!ctx.Choice.Valid && ctx.Source != null)
                ctx.Choice = ctx.Source.Decide(ctx.Brain, in ctx.State, ctx.Frame);
            // Returning Running with AwaitingDecision set lets FighterBrain output no input until
            // a decision arrives.
            if (!ctx.Choice.Valid) { ctx.AwaitingDecision = true; ctx.Chosen = null; return BTStatus.Running; }
            // The brain may rewrite a disallowed task to Forward or Idle before it runs.
            var choice = ctx.Brain.SanitizeChoice(in ctx.State, ctx.Choice);
            // The start frame is what ContinueWalk measures walk duration against, and clearing
            // Choice makes the next decision come from scratch.
            choice.Frame = ctx.Frame;
            ctx.Choice = default;
            ctx.Started = choice;
            ctx.StartedNow = true;
            // Clamps the task number to a valid child index: with 40 children, task 45 runs child
            // 39 and a negative value runs child 0.
            int index = Math.Max(0, Math.Min(Children.Count - 1, (int)choice.Task));
            // Aborting the other children keeps only the chosen action active.
            for (int i = 0; i < Children.Count; i++)
                if (i != index) Child(i).Abort();
            var action = (BTAction)Child(index);
            // Restarting even an already running action makes it rebuild its steps from the new
            // Started choice.
            action.ForceReset();
            return action.Tick(ctx);
        }
    }

    /// <summary>실행 중이던 이전 액션(Previous)을 보호한 채 계속 틱하는 노드.</summary>
    public sealed class BTContinue : BTNode
    {
        public BTContinue(string name) : base(name, BTNodeKind.Condition) { }

        protected override BTStatus Execute(BTContext ctx)
        {
            // Failing here lets the enclosing sequence fail, so the root falls through to later
            // branches.
            if (ctx.Previous == null || !ctx.Previous.Active) return BTStatus.Failure;
            ctx.Previous.Protected = true;
            // Any non-failure result, Success included, is reported as Running.
            return ctx.Previous.Tick(ctx) != BTStatus.Failure ? BTStatus.Running : BTStatus.Failure;
        }
    }

    /// <summary>매 틱 계산한 버튼을 한 프레임 내주는 노드 — 방향 유지/공격 해제용.</summary>
    public sealed class BTFrameInput : BTNode
    {
        readonly BTAction _input;
        public BTFrameInput(string name, Func<BTContext, PadButtons> input) : base(name, BTNodeKind.Decorator)
        {
            // A single-step action whose pad is recomputed from the delegate on every tick.
            _input = new BTAction(name, c => new[] { new InputStep(input(c)) });
            Add(_input);
        }

        protected override BTStatus Execute(BTContext ctx)
        {
            // Resetting every tick makes the delegate run again instead of the action finishing
            // after one step.
            _input.ForceReset();
            return _input.Tick(ctx);
        }
    }

    /// <summary>격투 시나리오를 실행하는 경량 행동트리.
    ///
    /// 결정은 태스크 소스(캐릭터별 강화학습 모델 등)가 내리고, 이 트리는
    /// 결정된 태스크·버튼에 대한 입력 시퀀스 생성·타이밍·캔슬·상태 조건 노드일 뿐이다.
    /// <see cref="FighterBrain"/>이 이 트리를 돌린다.</summary>
    public static class FighterTree
    {
        public const string RootName = "ROOT : Fighter AI";
        public const string SelectorName = "3. 강화학습 셀렉터 (태스크 + 버튼)";

        /// <summary>
        /// Raw player State value that ShortIdle treats as airborne.
        /// </summary>
        const int AirState = 4;

        /// <summary>실행 중 태스크를 취소하는 피격 상태.</summary>
        public static bool IsInterruption(FighterCondition c) =>
            c == FighterCondition.HitStun || c == FighterCondition.Knockdown ||
            c == FighterCondition.BlockStun || c == FighterCondition.Thrown;

        /// <summary>입력이 전혀 먹지 않는 창 — 결정 포기 사유.</summary>
        static bool NoControl(FighterCondition c) =>
            c == FighterCondition.MatchEnd || c == FighterCondition.RoundTransition || c == FighterCondition.KO;

        public static BTNode Build()
        {
            // Only these per-task actions count as a running task, so the idle action and the
            // frame-input action never satisfy the running-task check.
            var tasks = new System.Collections.Generic.HashSet<BTAction>();
            var selector = new BTPolicySelector(SelectorName);
            // Children are added in task order so that a child's index equals its task number,
            // which the policy selector's indexing relies on.
            for (int index = 0; index < FightTasks.ExtendedCount; index++)
            {
                var task = (FightTask)index;
                var action = new BTAction($"{index:00} {FightTasks.Label(task)}", c => Steps(c));
                tasks.Add(action);
                selector.Add(action);
            }
            var root = new BTSelector(RootName);
            root.Add(new BTSequence("1. 라운드 대기").With(
                new BTCheck("조작 불가? (연출·KO·라운드 사이)", c => NoControl(c.View.Condition)),
                new BTAction("입력 없음", new[] { InputStep.Numpad(5) })));
            // 태스크가 끝날 때까지는 결정 자체를 하지 않는다.
            root.Add(new BTSequence("2. 실행 중 태스크").With(
                new BTCheck("태스크 실행 중?", c => c.Previous != null && tasks.Contains(c.Previous) &&
                    c.Previous.Remaining(c.Frame) > 0 && ContinueWalk(c)),
                new BTCheck("맞지 않음? (맞으면 취소)", c =>
                {
                    // 피격 첫 프레임이면 실행 중 태스크를 취소한다.
                    if (IsInterruption(c.View.Condition) && c.View.FramesInCondition == 0)
                    {
                        // Failing the sequence on the first hit-stun frame drops the running task,
                        // and the root goes on in the same tick to later branches that may start a
                        // new one.
                        c.CancelledNow = true;
                        return false;
                    }
                    return true;
                }),
                new BTContinue("입력 계속")));
            // Reached only when no running task continued; it holds while waiting for
            // actionability is enabled, no decision may be requested, no window is open and no
            // choice is pending.
            root.Add(new BTSequence("다음 행동 가능 시점 대기").With(
                new BTCheck("공격·경직 중 결정 보류?",
                    c => c.Brain.WaitForActionable &&
                         !CanRequestDecision(c.View.Condition) &&
                         !c.Brain.DecisionWindowOpen &&
                         !c.Choice.Valid),
                new BTFrameInput("방향 유지·공격 해제", c =>
                {
                    // The flag tells FighterBrain to count this frame in DecisionWaitFrames.
                    c.Brain.WaitingForActionable = true;
                    // Keeps only the direction bits of the last pad, so attack buttons are
                    // released while the direction is held.
                    return c.LastOwnPad & (PadButtons.Left | PadButtons.Right | PadButtons.Up | PadButtons.Down);
                })));
            // Last branch, reached only when every earlier branch fails.
            root.Add(selector);
            return root;
        }

        /// <summary>걷기 태스크(전진·후진)인지.</summary>
        static bool Walking(FightTask task) => task == FightTask.Forward || task == FightTask.Back;

        /// <summary>
        /// Forward is reached within targetDistance of the opponent: at X 100 against 140 the gap
        /// is 40, which is over 32, so it is not yet reached. Back is reached at the stage edge
        /// behind; an edge value of 0 never counts as reached, and other tasks return false.
        /// </summary>
        public static bool WalkReached(in GameState s, int player, FightTask task, int targetDistance = 32)
        {
            var me = s.Player(player); var opp = s.Player(1 - player);
            if (task == FightTask.Forward) return Math.Abs(me.X - opp.X) <= targetDistance;
            if (task != FightTask.Back) return false;
            // 후진은 등 뒤 스테이지 끝에 닿을 때까지 이어간다.
            return me.FacingRight ? s.StageLeft > 0 && me.X <= s.StageLeft
                                  : s.StageRight > 0 && me.X >= s.StageRight;
        }

        /// <summary>목표 걷기: 도달했거나 결정 프레임 수가 지나면 끝낸다.</summary>
        static bool ContinueWalk(BTContext c)
        {
            var timing = c.Timing;
            // Without target walking, or for a task that is not a walk, this check never stops the
            // task.
            if (timing == null || !timing.TargetWalking || !Walking(c.Started.Task)) return true;
            if (c.Started.Task == FightTask.Back && c.Brain.BackWalkBlocked)
                return false; // 벽에 막혀 제자리면 후진을 끝낸다
            // Stops once the target is reached or the walk has run its frame budget: started at
            // frame 100 with a budget of 30, it ends at frame 130.
            return !WalkReached(in c.State, c.Player, c.Started.Task, timing.WalkTargetDistance) &&
                c.Frame - c.Started.Frame < timing.WalkDecisionFrames;
        }

        /// <summary>이 상태에서 새 결정을 요청할 수 있는지.</summary>
        public static bool CanRequestDecision(FighterCondition condition) =>
            condition == FighterCondition.Thrown ||
            (!FighterStateResolver.IsForced(condition) && !FighterStateResolver.IsCommitted(condition));

        static InputStep[] Steps(BTContext c)
        {
            // Falls back to default timing when the context has none.
            var timing = c.Timing ?? new InputTiming();
            System.Collections.Generic.List<PadButtons> states;
            if (timing.TargetWalking && Walking(c.Started.Task))
            {
                states = new System.Collections.Generic.List<PadButtons>();
                // One pad for the walk: none when blocked or when the target is reached, otherwise
                // Right for Forward and Left for Back.
                states.Add(c.Started.Task == FightTask.Back && c.Brain.BackWalkBlocked
                    ? PadButtons.None
                    : WalkReached(in c.State, c.Player, c.Started.Task, timing.WalkTargetDistance)
                        ? PadButtons.None // 사양: 서브태스크가 끝나면 방향을 뗀다
                        : c.Started.Task == FightTask.Forward ? PadButtons.Right : PadButtons.Left);
            }
            else states = c.Started.Task == FightTask.Idle && ShortIdle(c) > 0
                ? new System.Collections.Generic.List<PadButtons>(new PadButtons[ShortIdle(c)])
                : FightTasks.Frames(c.Started.Task, c.Started.Button, timing);
            // A walk is a single step lasting int.MaxValue frames, so it ends only when
            // ContinueWalk, an interruption or a new decision stops it.
            if (timing.TargetWalking && Walking(c.Started.Task))
                return new[] { new InputStep(states[0], int.MaxValue) };
            // 직전 프레임에 같은 공격 버튼이 눌려 있었으면 한 프레임 떼어 새로 누르게 한다.
            if (states.Count > 0 && (states[0] & c.LastOwnPad & PadButtons.AttackMask) != 0) states.Insert(0, states[0] & ~PadButtons.AttackMask);
            // Merges runs of equal pads, each entry adding one frame: [A, A, B] becomes (A, 2),
            // (B, 1).
            var list = new System.Collections.Generic.List<InputStep>();
            foreach (var pad in states)
            {
                if (list.Count > 0 && list[list.Count - 1].Buttons == pad)
                    list[list.Count - 1] = new InputStep(pad, list[list.Count - 1].Frames + 1);
                else list.Add(new InputStep(pad));
            }
            return list.ToArray();
        }

        /// <summary>Idle 길이: 결정 창에서는 공중 1f·지상 2f, 그 밖에는 공중일 때 AirIdleFrames(없으면 0).</summary>
        static int ShortIdle(BTContext c)
        {
            var b = c.Brain;
            bool air = c.State.Player(c.Player).State == AirState;
            // Inside a decision window, Idle is 1 frame in the air and 2 frames on the ground;
            // when the result is 0, Steps uses the task's regular frames instead.
            if (b.DecisionWindowOpen) return air ? 1 : 2;
            var timing = c.Timing;
            return timing != null && timing.AirIdleFrames > 0 && air ? timing.AirIdleFrames : 0;
        }
    }
}
