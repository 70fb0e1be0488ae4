/*
 * Runs the fighter tree for one player and turns each frame's result into a pad. Step observes the
 * state, updates the cancel window and the back-walk stall counter, ticks the runner, then records
 * decisions and cancels, overlays a follow-up punch after a Qcf task, and counts held directions.
 * Results are cached per frame; SetChoice, or waiting on a decision, forces the next call to
 * re-run the tree. The policy selector calls back into IsTaskAllowed and SanitizeChoice through
 * the context. Reset clears all per-round state.
 */
using System;
using System.Collections.Generic;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.BehaviorTree
{
    /// <summary>격투 행동트리를 한 플레이어에 연결해 매 프레임 입력을 낸다.
    /// 트리의 결정은 태스크 소스(예: 캐릭터별 강화학습 모델)가 내린다.</summary>
    public sealed class FighterBrain : IBehaviorTreeSource
    {
        /// <summary>
        /// Raw player State values compared against GameState players.
        /// </summary>
        const int AirState = 4;
        const int SpecialMoveState = 12;

        readonly FighterStateResolver _resolver;
        /// <summary>
        /// Only a resolver this brain created is updated and reset by it; a shared one is left to
        /// its owner.
        /// </summary>
        readonly bool _ownResolver;
        readonly BTRunner _runner;
        (PadButtons Buttons, string Label) _lastResult;
        /// <summary>
        /// Set when the tree must be re-evaluated even though the frame has not changed.
        /// </summary>
        bool _retick;
        /// <summary>
        /// _walkX is the X seen on the previous frame; _backWalkStill counts frames a back walk
        /// pressed a direction without moving.
        /// </summary>
        int _walkX, _backWalkStill;
        bool _lastChoiceWasAirborne;
        // 드릴 파동 뒤 이어지는 공중 펀치 추격 상태.
        bool _followArmed, _followSeenSpecial;
        int _followLeft, _followAge, _followPrevY;
        PadButtons _followPunch;
        bool _externalWindow;
        /// <summary>
        /// Eight consecutive stalled frames count as blocked by a wall.
        /// </summary>
        public bool BackWalkBlocked => _backWalkStill >= 8;
        public int FollowUpPresses { get; private set; }

        /// <summary>
        /// In the air, the air catalog decides. On the ground, tasks in the Attack..ChargeUpPunch
        /// range are refused only while target walking is on and the last valid choice was a ground
        /// Forward walk that has not reached its target.
        /// </summary>
        public bool IsTaskAllowed(in GameState s, FightTask task)
        {
            var me = s.Player(Player);
            // 공중이면 공중 태스크 카탈로그가 판정한다.
            if (me.State == AirState) return AirTaskCatalog.Default.IsAllowed(me, task);
            // 목표 전진 걷기가 아직 도달하지 않았으면 공격 태스크를 거부한다.
            return !Timing.TargetWalking || _lastChoiceWasAirborne || !LastChoice.Valid ||
                   LastChoice.Task != FightTask.Forward || FighterTree.WalkReached(in s, Player, FightTask.Forward, Timing.WalkTargetDistance) ||
                   task < FightTask.Attack || task > FightTask.ChargeUpPunch;
        }
        // 제품 취향: 캐릭터 커맨드표에 없는 조합은 학습 모델의 제안에서 거부한다.
        public bool FormalCommandMask { get; set; }
        public bool IsChoiceAllowed(in GameState s, FightTask task, TaskButton button)
        {
            if (!IsTaskAllowed(in s, task)) return false;
            // The formal-command mask is applied only when FormalCommandMask is set.
            return !FormalCommandMask || !FormalCommandCatalog.Default.IsNonFormal(s.Player(Player).CharId, task, button);
        }
        public TaskChoice SanitizeChoice(in GameState s, TaskChoice choice)
        {
            // Keeps the button. On the ground, a task refused by the walk gate becomes Forward so
            // the walk continues; otherwise the task becomes Idle.
            if (!IsChoiceAllowed(in s, choice.Task, choice.Button))
                choice.Task = s.Player(Player).State != AirState && !IsTaskAllowed(in s, choice.Task)
                    ? FightTask.Forward : FightTask.Idle;
            return choice;
        }
        /// <summary>
        /// MinValue means the resolver update, a Step and a walk observation have not happened yet.
        /// </summary>
        long _resolverFrame = long.MinValue, _stepFrame = long.MinValue;
        long _walkObservedFrame = long.MinValue;

        /// <summary>우리 공격 명중으로 결정 창(<see cref="CancelOpen"/>)을 열지 여부.</summary>
        public bool CancelWindow { get; set; } = true;

        public FighterBrain(int player, InputTiming timing = null, ITaskSource source = null,
            FighterStateResolver sharedResolver = null)
        {
            Player = player;
            Timing = timing ?? InputTiming.LoadDefault();
            _resolver = sharedResolver ?? new FighterStateResolver();
            _ownResolver = sharedResolver == null;
            // Each brain owns its own tree instance and runner; the context links the tree back to
            // this brain, its timing and its source.
            _runner = new BTRunner(FighterTree.Build(), 1, player);
            _runner.Context.Timing = Timing;
            _runner.Context.Source = source;
            _runner.Context.Brain = this;
        }

        public int Player { get; }
        public InputTiming Timing { get; }
        public bool WaitForActionable { get; set; }
        public bool WaitingForActionable { get; internal set; }

        /// <summary>결정 창 개방: 외부에서 연 창 또는 <see cref="CancelOpen"/>.
        /// 창이 열려 있으면 경직 중에도 결정을 보류하지 않는다.</summary>
        public bool DecisionWindowOpen
        {
            // Either an externally opened window or the cancel window lets the tree decide while
            // the fighter is committed.
            get => _externalWindow || CancelOpen;
            set => _externalWindow = value;
        }

        /// <summary>결정 창: 우리 공격(또는 잡기)이 명중했고 상대가 피격 중일 때 열린다.</summary>
        public bool CancelOpen { get; private set; }

        void UpdateCancel()
        {
            var me = _resolver[Player];
            // Opens only when enabled, our attack connected, we are attacking or throwing, and the
            // opponent is in hit stun or knockdown.
            CancelOpen = CancelWindow && me.AttackConnected &&
                (me.Condition == FighterCondition.Attacking || me.Condition == FighterCondition.Thrown) &&
                (me.OppCondition is FighterCondition.HitStun or FighterCondition.Knockdown);
        }

        /// <summary>결정을 기다린 프레임 수.</summary>
        public long DecisionWaitFrames { get; private set; }
        public ITaskSource Source { get => _runner.Context.Source; set => _runner.Context.Source = value; }
        public BTNodeView Root => _runner.Root;
        /// <summary>상태 조건 원천 — 우리 캐릭터의 관측 상태.</summary>
        public FighterView View => _resolver[Player];
        public FighterView OpponentView => _resolver[1 - Player];
        public FighterStateResolver Resolver => _resolver;
        public TaskChoice LastChoice { get; private set; }
        public bool LastCancelled { get; private set; }
        /// <summary>뒤 방향(우리 기준)을 연속으로 누른 틱 수.</summary>
        public int HeldBack { get; private set; }
        public int HeldDown { get; private set; }

        public bool AwaitingDecision { get; private set; }

        public long Decisions { get; private set; }
        public long Cancels { get; private set; }
        public BTDecisionTrace LastTrace { get; private set; }
        public event Action<BTDecisionTrace> Traced;
        public void SetChoice(TaskChoice choice)
        {
            // The choice is stored as pending, so the policy selector uses it before asking the
            // source; _retick makes the next Step re-run the tree even on the same frame.
            choice.Valid = true;
            _runner.Context.Choice = choice;
            _retick = true;
        }

        public void Observe(in GameState s)
        {
            // Skips a shared resolver and repeated calls on the same frame.
            if (!_ownResolver || s.Frame == _resolverFrame) return;
            _resolver.Update(in s); _resolverFrame = s.Frame;
        }
        /// <summary>The pad a player plays on the next frame: its brain's step in task mode (none while
        /// the brain waits for a decision), otherwise its held decision.</summary>
        public static PadButtons Pad(FighterBrain brain, in GameState s, PadButtons held) => brain != null ? brain.Step(in s, s.Frame).Buttons : held;
        public (PadButtons Buttons, string Label) Step(in GameState s, long frame, double time = 0)
        {
            // 같은 프레임에 다시 불리면 같은 결과를 돌려준다.
            if (frame == _stepFrame && !_retick) return _lastResult;
            // Observing before UpdateCancel keeps the cancel window based on this frame's state.
            Observe(in s);
            UpdateCancel();
            // Stall detection runs once per frame even if Step is called again.
            if (_walkObservedFrame != frame)
            {
                // 후진 중 방향을 누르는데 X가 그대로면 벽에 막힌 것으로 센다.
                if (LastChoice.Valid && LastChoice.Task == FightTask.Back && s.Player(Player).State == PlayerStates.Walk &&
                    _walkObservedFrame != long.MinValue && s.Player(Player).X == _walkX)
                {
                    // Counts only frames where the last output held a horizontal direction, so
                    // standing still is not mistaken for a wall.
                    if ((_lastResult.Buttons & (PadButtons.Left | PadButtons.Right)) != 0) _backWalkStill++;
                }
                else _backWalkStill = 0;
                _walkObservedFrame = frame; _walkX = s.Player(Player).X;
            }

            // Per-tick flags are cleared here because the tree nodes set them during this tick.
            var ctx = _runner.Context;
            ctx.HasView = true;
            ctx.View = _resolver[Player];
            ctx.AwaitingDecision = false;
            ctx.CancelledNow = false;
            ctx.StartedNow = false;
            WaitingForActionable = false;
            // Forces the runner to evaluate again on a frame it has already ticked.
            if (_retick) _runner.InvalidateTick();
            _retick = false;
            (PadButtons Buttons, string Label) result = _runner.Step(in s, frame, time);
            if (WaitingForActionable) DecisionWaitFrames++;
            if (ctx.CancelledNow)
            {
                LastCancelled = true;
                Cancels++;
                Trace(frame, cancelled: true);
            }

            // 태스크 소스가 아직 결정하지 않았으면 입력 없이 기다린다.
            if (ctx.AwaitingDecision)
            {
                AwaitingDecision = true;
                _retick = true; // 결정이 들어오는 프레임에 경로를 재실행한다
                // This return leaves the frame cache, the held counters and LastOwnPad untouched.
                return (0, "모델 결정 대기");
            }
            AwaitingDecision = false;
            if (ctx.StartedNow)
            {
                LastChoice = ctx.Started;
                // Records whether the choice was made in the air, which exempts it from the
                // forward-walk attack gate.
                _lastChoiceWasAirborne = s.Player(Player).State == AirState;
                LastCancelled = false;
                Decisions++;
                Trace(frame, cancelled: false);
            }

            // 드릴 파동을 시작하면 공중 펀치 추격을 준비한다.
            if (ctx.StartedNow && ctx.Started.Task == FightTask.Qcf)
            {
                // A Qcf start resets the follow-up state and takes its punch from the chosen
                // button.
                _followArmed = true; _followSeenSpecial = false;
                _followLeft = 0; _followAge = 0;
                _followPunch = FollowUpPunch.Punch(ctx.Started.Button);
                _followPrevY = s.Player(Player).Y;
            }
            else if (_followArmed)
            {
                var me = s.Player(Player);
                if (me.State == SpecialMoveState) _followSeenSpecial = true;
                // When Ready reports true from the previous Y and the current distance, the punch
                // is pressed for PressFrames frames and counted.
                if (_followLeft == 0 && _followPrevY is var py &&
                    FollowUpPunch.Ready(in me, py, s.Distance))
                { _followLeft = FollowUpPunch.PressFrames; FollowUpPresses++; }
                if (_followLeft > 0)
                { result = (result.Buttons | _followPunch, "공중 펀치"); if (--_followLeft == 0) _followArmed = false; }
                // 너무 오래 기다렸거나 필살기가 끝났으면 추격을 포기한다.
                else if (++_followAge > FollowUpPunch.GiveUpFrames || _followSeenSpecial && me.State != SpecialMoveState)
                    _followArmed = false;
                // Stored every frame so Ready always compares against the previous frame's height.
                _followPrevY = me.Y;
            }

            // Mirrors the pad when facing left, so Left always means back and the held counters
            // work on either side.
            var own = ctx.View.FacingRight ? result.Buttons : result.Buttons.MirrorHorizontal();
            // Counts consecutive frames; any frame without the direction resets the count to 0.
            HeldBack = (own & PadButtons.Left) != 0 ? HeldBack + 1 : 0;
            HeldDown = (own & PadButtons.Down) != 0 ? HeldDown + 1 : 0;
            ctx.LastOwnPad = own;
            _stepFrame = frame;
            _lastResult = result;
            return result;
        }

        void Trace(long frame, bool cancelled)
        {
            // Step records a cancel before updating LastChoice, so a cancelled trace names the
            // task that was interrupted.
            var task = cancelled ? LastChoice : _runner.Context.Started;
            LastTrace = new BTDecisionTrace { Frame = frame, Player = Player, Condition = View.Condition, Task = task.Task, Button = task.Button, Source = task.Source, Path = ActivePath(), Cancelled = cancelled };
            Traced?.Invoke(LastTrace);
        }

        /// <summary>학습 모델과 같은 관측 벡터를 채운다.</summary>
        public void EncodeObservation(in GameState s, float[] o)
        {
            // Encodes the last choice, the held-direction counts and the cancel flag together with
            // both views.
            var cur = View; var opp = OpponentView;
            TaskObservation.Encode(in s, in cur, in opp, LastChoice.Task, LastChoice.Button,
                HeldBack, HeldDown, LastCancelled, o);
        }

        public void Reset()
        {
            _runner.Reset();
            // Clearing the pending choice and the last pad keeps the next round from starting with
            // stale input.
            var c = _runner.Context; c.Choice = default; c.LastOwnPad = 0;
            _walkObservedFrame = long.MinValue; _backWalkStill = 0;
            LastChoice = default;
            _lastChoiceWasAirborne = false;
            _followArmed = false; _followLeft = 0;
            LastCancelled = false;
            HeldBack = HeldDown = 0;
            AwaitingDecision = false; _retick = false;
            WaitingForActionable = false;
            // 자체 판정기면 함께 리셋한다.
            if (_ownResolver) _resolver.Reset();
            // Clearing both frame markers makes the next Step and Observe run in full.
            _resolverFrame = _stepFrame = long.MinValue;
        }

        /// <summary>마지막으로 선택된 트리 경로(인스펙터 표시용): 루트부터 마지막 프레임에 평가된 분기를 따라간다.</summary>
        public string ActivePath()
        {
            // At each level, follows the first child ticked on the runner's last frame that did
            // not fail and is not an action; the path ends when no such child exists.
            var path = new System.Collections.Generic.List<string>();
            for (BTNodeView node = _runner.Root; node != null;)
            {
                path.Add(node.Name);
                BTNodeView deeper = null;
                foreach (var child in node.Children)
                    if (child.LastTickFrame == _runner.LastTickFrame && child.Status != BTStatus.Failure && child.Kind != BTNodeKind.Action) { deeper = child; break; }
                node = deeper;
            }
            return string.Join("/", path);
        }
    }
}
