/*
 * Turns game state into controller input for one fighter using a behavior tree that advances one
 * frame at a time. BTRunner ticks the root at a fixed cadence. Selectors, sequences and decorators
 * pass each tick down to predicate leaves and BTAction leaves, and the action leaf that runs
 * records itself in the shared BTContext as Chosen. Between ticks the runner replays that action's
 * timed InputStep list, mirrored when the run started facing left. CharacterMoves supplies
 * per-character move factories, PlayerTrees assembles them into a fixed priority tree, and Moves
 * offers standalone move builders.
 */
using System;
using System.Collections.Generic;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.BehaviorTree
{
    /// <summary>Per-tick context passed down the tree.</summary>
    public sealed class BTContext
    {
        /// <summary>
        /// Snapshot the runner stores before each tree tick; Me, Opponent and every condition read
        /// it.
        /// </summary>
        public GameState State;
        public long Frame;
        public double Time;
        /// <summary>
        /// Own slot index. Opponent is taken as slot 1 - Player, so only 0 and 1 make sense here.
        /// </summary>
        public int Player;
        /// <summary>Set by whichever leaf action ran this tick.</summary>
        public BTAction Chosen;
        /// <summary>The action that was running last tick.</summary>
        public BTAction Previous;

        /// <summary>
        /// When true, FacingRight uses View.FacingRight instead of comparing positions.
        /// </summary>
        public bool HasView;
        public FighterView View;
        public TaskChoice Choice;
        public ITaskSource Source;
        public bool AwaitingDecision;
        public PadButtons LastOwnPad;
        public InputTiming Timing;
        public bool CancelledNow;
        public FighterBrain Brain;
        public TaskChoice Started;
        public bool StartedNow;

        public PlayerState Me => State.Player(Player);
        /// <summary>
        /// Without a view, FacingRight is true when the state lacks a Position field. Otherwise it
        /// is false only when this fighter is strictly right of the opponent: X 200 against 100
        /// gives facing left, and equal X gives facing right.
        /// </summary>
        public PlayerState Opponent => State.Player(1 - Player);
        /// <summary>Facing from the control-slot view when there is one, else from
        /// positions.</summary>
        public bool FacingRight => HasView ? View.FacingRight
            : !State.Has(GameStateFields.Position) || !(Me.X > Opponent.X);
    }

    /// <summary>Base node. Status is exposed as a <see cref="BTNodeView"/> so the
    /// overlay reads the same typed tree the runner ticks.</summary>
    public abstract class BTNode : BTNodeView
    {
        protected BTNode(string name, BTNodeKind kind) : base(name, kind) { }

        /// <summary>
        /// Every evaluation goes through here, so the overlay sees each node's latest frame, time
        /// and status. Status also serves as memory: BTCooldown reads a non-action child's Status
        /// from the previous tick.
        /// </summary>
        public BTStatus Tick(BTContext ctx)
        {
            LastTickFrame = ctx.Frame;
            LastTickTime = ctx.Time;
            Status = Execute(ctx);
            return Status;
        }

        protected abstract BTStatus Execute(BTContext ctx);

        /// <summary>Called when this subtree stops running without finishing.</summary>
        public virtual void Abort()
        {
            // Recurses into each child that is a BTNode. Composites reset their own cursor before
            // calling this, and BTAction overrides it to drop its run.
            foreach (var c in Children)
                (c as BTNode)?.Abort();
        }

        /// <summary>
        /// The cast throws InvalidCastException if a child is a plain BTNodeView rather than a
        /// BTNode.
        /// </summary>
        protected BTNode Child(int i) => (BTNode)Children[i];

        /// <summary>
        /// Appends children in call order, which for selectors and sequences is also their
        /// evaluation priority. It returns this node so trees can be written as nested expressions.
        /// </summary>
        public BTNode With(params BTNode[] children)
        {
            foreach (var c in children) Add(c);
            return this;
        }
    }

    /// <summary>Selector: try children in order; if one is running keep running it,
    /// otherwise abort higher-priority children that were running before.</summary>
    public sealed class BTSelector : BTNode
    {
        /// <summary>
        /// Index of the child that returned Running on the previous tick, or -1 when none did.
        /// </summary>
        private int _running = -1;
        public BTSelector(string name) : base(name, BTNodeKind.Selector) { }

        protected override BTStatus Execute(BTContext ctx)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                var s = Child(i).Tick(ctx);
                // The first child that does not fail decides the result. Later children are not
                // ticked this frame, so their Status keeps its old value.
                if (s != BTStatus.Failure)
                {
                    // Switching to a different child, whether higher or lower in order, aborts the
                    // old one so its run and cursors restart next time. Example: child 3 was
                    // running and now child 1 succeeds or runs, so child 3 is aborted and _running
                    // becomes 1 if child 1 is Running, else -1.
                    if (_running >= 0 && _running != i)
                        Child(_running).Abort();
                    _running = s == BTStatus.Running ? i : -1;
                    return s;
                }
            }
            _running = -1;
            return BTStatus.Failure;
        }

        /// <summary>
        /// The cursor is cleared before recursing, so a later tick will not abort a child that was
        /// already aborted here.
        /// </summary>
        public override void Abort()
        {
            _running = -1;
            base.Abort();
        }
    }

    /// <summary>Sequence: run children in order. Conditions are re-checked from the start
    /// each tick, which is what lets them abort a running action.</summary>
    public sealed class BTSequence : BTNode
    {
        /// <summary>
        /// Index of the child that returned Running last tick, or 0 when idle.
        /// </summary>
        private int _index;
        public BTSequence(string name) : base(name, BTNodeKind.Sequence) { }

        protected override BTStatus Execute(BTContext ctx)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                // Non-condition children before the cursor are skipped, but conditions are
                // re-ticked. Example [cond, action]: on tick 1 the action runs and _index becomes
                // 1; on tick 2 only cond and then the action are evaluated, and the action
                // continues its run.
                if (i < _index && Child(i).Kind != BTNodeKind.Condition)
                    continue; // already done
                var s = Child(i).Tick(ctx);
                if (s == BTStatus.Running)
                {
                    _index = i;
                    return s;
                }
                if (s == BTStatus.Failure)
                {
                    // A condition ahead of the running child failed, so that child is aborted
                    // before the cursor resets. This is how a guard condition cancels an action
                    // mid-run.
                    if (_index > i)
                        Child(_index).Abort();
                    _index = 0;
                    return s;
                }
            }
            _index = 0;
            return BTStatus.Success;
        }

        public override void Abort()
        {
            _index = 0;
            base.Abort();
        }
    }

    /// <summary>Leaf predicate over the game state. No side effects, no input.</summary>
    public sealed class BTCondition : BTNode
    {
        /// <summary>
        /// Sees only the state and player index, so it cannot depend on runner bookkeeping such as
        /// Chosen or Frame.
        /// </summary>
        private readonly Func<GameState, int, bool> _test;
        public BTCondition(string name, Func<GameState, int, bool> test) : base(name, BTNodeKind.Condition) => _test = test;
        protected override BTStatus Execute(BTContext ctx) => _test(ctx.State, ctx.Player) ? BTStatus.Success : BTStatus.Failure;
    }

    /// <summary>Condition that can see the whole context.</summary>
    public sealed class BTCheck : BTNode
    {
        private readonly Func<BTContext, bool> _test;
        /// <summary>
        /// Has the Condition kind, so BTSequence re-evaluates it on every tick just like
        /// BTCondition.
        /// </summary>
        public BTCheck(string name, Func<BTContext, bool> test) : base(name, BTNodeKind.Condition) => _test = test;
        protected override BTStatus Execute(BTContext ctx) => _test(ctx) ? BTStatus.Success : BTStatus.Failure;
    }

    /// <summary>Gates its child: once the child starts running or finishes, it cannot
    /// start again until <see cref="Frames"/> frames have passed.</summary>
    public sealed class BTCooldown : BTNode
    {
        /// <summary>
        /// First frame on which the child may start again; long.MinValue makes it ready on the very
        /// first tick.
        /// </summary>
        private long _readyAt = long.MinValue;
        public BTCooldown(string name, int frames, BTNode child) : base(name, BTNodeKind.Decorator)
        {
            Frames = frames;
            Add(child);
        }

        public int Frames { get; }

        protected override BTStatus Execute(BTContext ctx)
        {
            var child = Child(0);
            // An action already started bypasses the gate, so its own cooldown never cuts off a
            // run in progress. For other children, the previous tick's Status stands in.
            bool running = child is BTAction a ? a.Active : child.Status == BTStatus.Running;
            if (!running && ctx.Frame < _readyAt)
                return BTStatus.Failure;

            var s = child.Tick(ctx);
            // Example with Frames 30: an action starts at frame 100, so _readyAt becomes 130. It
            // finishes at 120, which moves _readyAt to 150. Until frame 150 this node fails
            // without ticking the child, and Tick sets the child's Status to the returned value.
            if (s != BTStatus.Failure && child.Status != BTStatus.Running)
                _readyAt = ctx.Frame + Frames;
            else if (s == BTStatus.Running && _readyAt < ctx.Frame)
                _readyAt = ctx.Frame + Frames;
            return s;
        }
    }

    /// <summary>Runs the child until it has succeeded <see cref="Count"/> times, then
    /// succeeds. A failure of the child resets the count.</summary>
    public sealed class BTRepeat : BTNode
    {
        /// <summary>
        /// Child successes counted so far in the current cycle.
        /// </summary>
        private int _done;
        public BTRepeat(string name, int count, BTNode child) : base(name, BTNodeKind.Decorator)
        {
            Count = count;
            Add(child);
        }

        public int Count { get; }

        protected override BTStatus Execute(BTContext ctx)
        {
            var s = Child(0).Tick(ctx);
            if (s == BTStatus.Failure)
            {
                _done = 0;
                return s;
            }
            if (s == BTStatus.Success)
            {
                _done++;
                // A Count of zero or less succeeds on the first child success.
                if (_done >= Count)
                {
                    _done = 0;
                    return BTStatus.Success;
                }
            }
            // While short of Count, a success reports Running so the parent keeps this node as its
            // running child. The child action restarts on the next tick because it cleared its run
            // when it succeeded. With Count 2 and a 15-frame action, the node succeeds after 30
            // frames.
            return BTStatus.Running;
        }

        public override void Abort() { _done = 0; base.Abort(); }
    }

    /// <summary>The leaf that produces input. Runs its steps, then Succeeds.</summary>
    public sealed class BTAction : BTNode
    {
        private InputStep[] _steps;
        private int _total;
        private bool _mirror;        // whether the current run started mirrored
        /// <summary>
        /// When non-null, Execute rebuilds _steps and _total from it at the start of every run, so
        /// Length reflects the latest build.
        /// </summary>
        private readonly Func<BTContext, InputStep[]> _factory;
        /// <summary>
        /// -1 means idle; otherwise it is the frame the current run started, which anchors
        /// Remaining and InputAt.
        /// </summary>
        private long _startFrame = -1;

        public BTAction(string name, params InputStep[] steps) : base(name, BTNodeKind.Action)
        {
            _steps = steps;
            // _total is the run length in frames; InputStep guarantees each step adds at least
            // one.
            foreach (var s in steps) _total += s.Frames;
        }

        /// <summary>The steps are built fresh by the factory each time the action starts.</summary>
        public BTAction(string name, Func<BTContext, InputStep[]> factory) : base(name, BTNodeKind.Action)
        {
            _factory = factory;
            _steps = System.Array.Empty<InputStep>();
        }

        public int Length => _total;

        /// <summary>Started and not finished.</summary>
        public bool Active => _startFrame >= 0;
        /// <summary>
        /// Example: _total 15 started at frame 100, so at frame 110 this gives 5 and from frame 115
        /// on it gives 0.
        /// </summary>
        public long Remaining(long frame) => _startFrame >= 0 ? System.Math.Max(0L, _total - (frame - _startFrame)) : 0;

        /// <summary>Drop the current run and its protection.</summary>
        public void ForceReset()
        {
            // Unlike Abort, this ignores Protected and also clears it.
            _startFrame = -1;
            Protected = false;
        }

        public bool Uninterruptible { get; set; }

        protected override BTStatus Execute(BTContext ctx)
        {
            // Starting a run: build the steps if there is a factory, then latch the start frame
            // and the mirror flag.
            if (_startFrame < 0)
            {
                if (_factory != null)
                {
                    _steps = _factory(ctx) ?? System.Array.Empty<InputStep>();
                    _total = 0;
                    foreach (var s in _steps) _total += s.Frames;
                    // A null or empty factory result fails the tick without starting a run, so a
                    // selector falls through to its next child. Fixed-step actions never take this
                    // path and so never fail.
                    if (_total == 0) return BTStatus.Failure;
                }
                // Mirroring is decided once here and kept for the whole run, even if the fighters
                // cross over.
                _startFrame = ctx.Frame;
                _mirror = !ctx.FacingRight;   // numpad steps are authored for facing right
            }
            // Set on each running tick and on the finishing tick. BTRunner reads it after the tree
            // tick to pick the action whose input it replays.
            ctx.Chosen = this;
            // Example: steps of 3 and 12 frames started at frame 100 run through frame 114 and
            // succeed on the first tick at or after 115. The start frame is cleared so the next
            // tick starts a fresh run.
            if (ctx.Frame - _startFrame >= _total)
            {
                _startFrame = -1;
                return BTStatus.Success;
            }
            return BTStatus.Running;
        }

        /// <summary>The input this action wants on the given absolute frame.</summary>
        public PadButtons InputAt(long frame)
        {
            if (_startFrame < 0) return PadButtons.None;
            long rel = frame - _startFrame;
            if (rel < 0 || rel >= _total) return PadButtons.None;
            // Walks the steps, subtracting each length until the offset lands inside one. For
            // steps of 2, 2, 2 and 18 frames, offset 5 becomes 3 and then 1, which selects the
            // third step.
            foreach (var s in _steps)
            {
                if (rel < s.Frames)
                    return _mirror ? s.Buttons.MirrorHorizontal() : s.Buttons;
                rel -= s.Frames;
            }
            return PadButtons.None;
        }

        /// <summary>While true, <see cref="Abort"/> leaves the current run in place.</summary>
        public bool Protected
        {
            get => _protected;
            set => _protected = value;
        }
        private bool _protected;

        /// <summary>
        /// A protected run survives aborts from composites and from BTRunner.Reset. BTRunner clears
        /// the flag after every tree tick, so protection lasts one tick at a time.
        /// </summary>
        public override void Abort() { if (!_protected) _startFrame = -1; }
    }

    /// <summary>One line of an input sequence. Buttons are expressed facing-right.</summary>
    public readonly struct InputStep
    {
        public readonly PadButtons Buttons;
        public readonly int Frames;
        public InputStep(PadButtons buttons, int frames = 1)
        {
            Buttons = buttons;
            // Frames of 0 or less become 1, so every step occupies time and InputAt's walk always
            // advances.
            Frames = Math.Max(1, frames);
        }

        /// <summary>
        /// Hold is the constructor under another name. Numpad below ORs FromNumpad's direction bits
        /// with the buttons, so one step can hold a direction and press attacks together.
        /// </summary>
        public static InputStep Hold(PadButtons b, int frames) => new(b, frames);

        /// <summary>A numpad direction (1..9) plus optional buttons.
        /// 1 2 3 = down-back, down, down-forward; 4 5 6 = back, neutral, forward.</summary>
        public static InputStep Numpad(int n, int frames = 1, PadButtons buttons = PadButtons.None) =>
            new(PadButtonsExtensions.FromNumpad(n) | buttons, frames);
    }

    /// <summary>Drives a tree one frame at a time at the decision rate, and returns
    /// the composed input for the frame in between.</summary>
    public sealed class BTRunner
    {
        /// <summary>
        /// A single context is reused for every tick; Step overwrites the per-tick fields before
        /// each root tick.
        /// </summary>
        private readonly BTContext _ctx = new();
        public long LastTickFrame { get; private set; } = -1;
        /// <summary>
        /// The action whose input is replayed between ticks; it is the Chosen of the last tree
        /// tick.
        /// </summary>
        private BTAction _active;

        public BTRunner(BTNode root, int tickEveryFrames = 1, int player = 0)
        {
            Root = root;
            // Values below 1 become 1, which means a tree tick on every frame.
            TickEveryFrames = Math.Max(1, tickEveryFrames);
            _ctx.Player = player;
        }

        public BTNode Root { get; }
        public int TickEveryFrames { get; set; }
        public BTAction Active => _active;
        public BTContext Context => _ctx;

        public (PadButtons Buttons, string Action) Step(in GameState state, long frame, double time)
        {
            // Example with TickEveryFrames 4 and the last tick at frame 100: frames 101 to 103
            // replay the held action, and frame 104 ticks the tree again.
            if (LastTickFrame < 0 || frame - LastTickFrame >= TickEveryFrames)
            {
                _ctx.State = state;
                _ctx.Frame = frame;
                _ctx.Time = time;
                // Chosen is cleared so that a tick in which no action runs leaves no active action
                // and yields neutral input.
                _ctx.Chosen = null;
                _ctx.Previous = _active;
                Root.Tick(_ctx);
                // Protection is cleared after the root tick, so it only shields against Abort
                // calls made during that tick. If another action was chosen, the Abort below finds
                // the flag cleared and stops the old run.
                if (_ctx.Previous != null) _ctx.Previous.Protected = false;
                LastTickFrame = frame;

                // Only the replaced action is aborted; an action chosen again keeps its run.
                if (_active != null && _active != _ctx.Chosen)
                    _active.Abort();
                _active = _ctx.Chosen;
            }

            // A finished or missing action yields neutral input. It reports the finished action's
            // name, or the root's name when nothing was chosen.
            if (_active == null || !_active.Active)
                return (PadButtons.None, _active?.Name ?? Root.Name);
            return (_active.InputAt(frame), _active.Name);
        }

        /// <summary>Make the next <see cref="Step"/> re-tick regardless of cadence.
        /// The currently held input stays.</summary>
        public void InvalidateTick() => LastTickFrame = -1;

        public void Reset()
        {
            // Any action still marked Protected keeps its run through this recursive Abort.
            Root.Abort();
            _active = null;
            LastTickFrame = -1;
        }
    }

    /// <summary>Per-character motion tables, expressed facing-right and mirrored at runtime
    /// like every other authored InputStep.</summary>
    public sealed class CharacterMoves
    {
        public string Name;
        /// <summary>Fireball when the opponent is at or beyond this range.</summary>
        public int Range = 110;
        /// <summary>
        /// Each entry is a factory, so every call returns a new BTAction with its own run state. A
        /// null Projectile makes PlayerTrees leave out the projectile branch.
        /// </summary>
        public System.Func<BTAction> Projectile;
        public System.Func<BTAction> AntiAir;
        /// <summary>One point-blank special, tried first when close.</summary>
        public System.Func<BTAction> CloseSpecial;

        /// <summary>
        /// Lookup uses the default case-sensitive string comparer, so keys must match exactly; For
        /// maps any miss to the ryu entry.
        /// </summary>
        public static readonly Dictionary<string, CharacterMoves> Table = new()
        {
            ["ryu"]   = Shoto("ryu"),
            ["ken"]   = Shoto("ken"),
            ["sagat"] = new CharacterMoves
            {
                Name = "sagat", Range = 130,
                Projectile = () => Motion("타이거 샷", PadButtons.MP, 2, 3, 6),
                AntiAir = () => Motion("타이거 어퍼컷", PadButtons.HP, 6, 2, 3),
                CloseSpecial = () => Normal("앉아 강발", 2, PadButtons.HK, 22),
            },
            ["dhalsim"] = new CharacterMoves
            {
                Name = "dhalsim", Range = 160,
                Projectile = () => Motion("요가 파이어", PadButtons.MP, 2, 3, 6),
                AntiAir = () => Normal("앉아 강펀치", 2, PadButtons.HP, 20),
                CloseSpecial = () => Motion("요가 플레임", PadButtons.HP, 6, 3, 2, 1, 4),
            },
            ["guile"]   = Charger("guile", "소닉 붐", "서머솔트 킥", PadButtons.HK),
            ["chunli"]  = Charger("chunli", "기공권", "스피닝 버드 킥", PadButtons.MK),
            ["vega"]    = Charger("vega", "롤링 크리스탈 플래시", "플라잉 바르셀로나", PadButtons.HK),
            ["bison"]   = Charger("bison", "사이코 크러셔", "더블 니 프레스", PadButtons.HK),
            ["balrog"] = new CharacterMoves
            {
                Name = "balrog", Range = 100,
                Projectile = () => ChargeMove("대시 스트레이트", 4, 6, PadButtons.HP),
                AntiAir = () => Normal("앉아 강펀치", 2, PadButtons.HP, 20),
                CloseSpecial = () => ChargeMove("대시 어퍼", 4, 6, PadButtons.HK),
            },
            ["blanka"] = new CharacterMoves
            {
                Name = "blanka", Range = 110,
                Projectile = () => ChargeMove("롤링 어택", 4, 6, PadButtons.HP),
                AntiAir = () => Normal("앉아 강펀치", 2, PadButtons.HP, 20),
                CloseSpecial = () => Mash("일렉트릭 썬더", PadButtons.HP),
            },
            ["honda"] = new CharacterMoves
            {
                Name = "honda", Range = 100,
                Projectile = () => ChargeMove("스모 헤드버트", 4, 6, PadButtons.HP),
                AntiAir = () => Normal("앉아 강펀치", 2, PadButtons.HP, 20),
                CloseSpecial = () => Mash("백열 손바닥", PadButtons.MP),
            },
            ["zangief"] = new CharacterMoves
            {
                Name = "zangief", Range = 70,
                Projectile = null,
                AntiAir = () => new BTAction("더블 래리어트",
                    InputStep.Numpad(5, 3, PadButtons.LP | PadButtons.MP | PadButtons.HP),
                    InputStep.Numpad(5, 30)),
                CloseSpecial = () => new BTAction("스크루 파일드라이버",
                    InputStep.Numpad(6, 2), InputStep.Numpad(3, 2), InputStep.Numpad(2, 2),
                    InputStep.Numpad(1, 2), InputStep.Numpad(4, 2),
                    InputStep.Numpad(7, 2, PadButtons.HP), InputStep.Numpad(5, 16)),
            },
        };

        /// <summary>
        /// Frames the first direction is held in ChargeMove before the release. Charger anti-airs
        /// use it to hold down before pressing up.
        /// </summary>
        const int Charge = 64;                 // hold back this long

        /// <summary>Motion input: each numpad direction for 2 frames, the button on the
        /// last one, then back to neutral.</summary>
        private static BTAction Motion(string name, PadButtons button, params int[] numpads)
        {
            // Each direction is held for 2 frames, the button comes on the last one, then 18
            // neutral frames follow. Example: directions 2, 3, 6 with MP give 2+2+2+18 = 24
            // frames.
            var s = new List<InputStep>();
            for (int i = 0; i < numpads.Length; i++)
                s.Add(InputStep.Numpad(numpads[i], 2, i == numpads.Length - 1 ? button : PadButtons.None));
            s.Add(InputStep.Numpad(5, 18));
            return new BTAction(name, s.ToArray());
        }

        /// <summary>
        /// Holds from for 64 frames, then to plus the button for 3, then 16 neutral frames: 83
        /// frames in all.
        /// </summary>
        private static BTAction ChargeMove(string name, int from, int to, PadButtons button) =>
            new(name, InputStep.Numpad(from, Charge), InputStep.Numpad(to, 3, button), InputStep.Numpad(5, 16));

        /// <summary>
        /// Seven 2-frame neutral steps with the button on four of them, then 10 neutral frames: 24
        /// frames in all.
        /// </summary>
        private static BTAction Mash(string name, PadButtons button) => new(name,
            InputStep.Numpad(5, 2, button), InputStep.Numpad(5, 2), InputStep.Numpad(5, 2, button),
            InputStep.Numpad(5, 2), InputStep.Numpad(5, 2, button), InputStep.Numpad(5, 2),
            InputStep.Numpad(5, 2, button), InputStep.Numpad(5, 10));

        /// <summary>
        /// The direction plus the button for 3 frames, then the same direction alone for recover
        /// frames; the default totals 17 frames.
        /// </summary>
        private static BTAction Normal(string name, int numpad, PadButtons button, int recover = 14)
            => new(name, InputStep.Numpad(numpad, 3, button), InputStep.Numpad(numpad, recover));

        /// <summary>
        /// Shared by the ryu and ken entries: range 130 with the 2-3-6, 6-2-3 and 2-1-4 motions.
        /// </summary>
        private static CharacterMoves Shoto(string n) => new()
        {
            Name = n, Range = 130,
            Projectile = () => Motion("파동권", PadButtons.MP, 2, 3, 6),
            AntiAir = () => Motion("승룡권", PadButtons.HP, 6, 2, 3),
            CloseSpecial = () => Motion("용권선풍각", PadButtons.MK, 2, 1, 4),
        };

        /// <summary>
        /// Back-to-forward with MP as the projectile, down-to-up with aaButton as the anti-air, and
        /// range 130.
        /// </summary>
        private static CharacterMoves Charger(string n, string proj, string aa, PadButtons aaButton)
            => new()
            {
                Name = n, Range = 130,
                Projectile = () => ChargeMove(proj, 4, 6, PadButtons.MP),
                AntiAir = () => ChargeMove(aa, 2, 8, aaButton),
                CloseSpecial = () => Normal("앉아 강발", 2, PadButtons.HK, 22),
            };

        /// <summary>
        /// A null name is looked up as "" and therefore also falls back to the ryu entry.
        /// </summary>
        public static CharacterMoves For(string name)
            => Table.TryGetValue(name ?? "", out var m) ? m : Table["ryu"];
    }

    /// <summary>Tree for one character, player-parameterized so the same shape serves
    /// either player slot.
    ///
    /// Selector priority:
    ///   grab escape -> hit stun -> anti-air -> throw -> air guard -> guard
    ///   -> close attack -> projectile -> approach -> idle crouch block.</summary>
    public static class PlayerTrees
    {
        /// <summary>y above this = airborne.</summary>
        private const int Ground = 40;

        private static PlayerState Me(GameState s, int p) => s.Player(p);
        /// <summary>
        /// Assumes exactly two slots, 0 and 1.
        /// </summary>
        private static PlayerState Op(GameState s, int p) => s.Player(1 - p);

        /// <summary>
        /// Each move factory is called once here, so the returned tree owns its action instances,
        /// and a second Build gives independent run state.
        /// </summary>
        public static BTNode Build(string character)
        {
            var moves = CharacterMoves.For(character);
            var root = new BTSelector("Root");

            // Highest priority: while own State equals 8, alternate back and forward with paired
            // buttons every 2 frames.
            root.Add(new BTSequence("잡힘 탈출").With(
                new BTCondition("잡힘?", (s, p) => Me(s, p).State == 8),
                new BTAction("연타", InputStep.Numpad(4, 2, PadButtons.LP | PadButtons.LK),
                             InputStep.Numpad(6, 2, PadButtons.MP | PadButtons.MK))));

            // While own state is Hit, hold neutral, which pre-empts every branch below and aborts
            // whatever was running.
            root.Add(new BTSequence("행동 불가").With(
                new BTCondition("맞는 중?", (s, p) => Me(s, p).State == PlayerStates.Hit),
                new BTAction("대기", InputStep.Numpad(5, 2))));

            // Fires when the opponent's Y is above 55, which is stricter than Ground, and the
            // distance is under 130. A 30-frame cooldown stops it from repeating at once.
            root.Add(new BTSequence("대공").With(
                new BTCondition("상대 점프?", (s, p) => Op(s, p).Y > 55 && Op(s, p).State != PlayerStates.Hit),
                new BTCondition("거리 < 130", (s, p) => s.Distance < 130),
                new BTCooldown("대공 쿨다운 30f", 30, moves.AntiAir())));

            // A throw attempt needs the opponent on the ground and within 50. It holds forward
            // plus HP for 4 frames, then 14 neutral frames, with a 20-frame cooldown.
            root.Add(new BTSequence("잡기").With(
                new BTCondition("밀착 < 50", (s, p) => s.Distance < 50),
                new BTCondition("상대 지상?", (s, p) => Op(s, p).Y <= Ground && Op(s, p).State != PlayerStates.Hit),
                new BTCooldown("잡기 쿨다운 20f", 20,
                    new BTAction("앞+강펀치(잡기)", InputStep.Numpad(6, 4, PadButtons.HP), InputStep.Numpad(5, 14)))));

            // Comes before the crouching guard, so an airborne attack within 45 to 159 is blocked
            // standing and a grounded one crouching. Below 45 neither guard applies and the close
            // branch takes over.
            root.Add(new BTSequence("공중 가드").With(
                new BTCondition("상대 공중 공격?", (s, p) => Op(s, p).State == PlayerStates.Attack && Op(s, p).Y > Ground),
                new BTCondition("거리 45~160", (s, p) => s.Distance >= 45 && s.Distance < 160),
                new BTAction("서서 막기", InputStep.Numpad(4, 14))));

            root.Add(new BTSequence("가드").With(
                new BTCondition("상대 공격 중?", (s, p) => Op(s, p).State == PlayerStates.Attack),
                new BTCondition("거리 45~160", (s, p) => s.Distance >= 45 && s.Distance < 160),
                new BTAction("앉아 막기", InputStep.Numpad(1, 14))));

            // Tries the character's close special behind a 120-frame cooldown, then falls back to
            // two crouching MK pokes of 15 frames each.
            var close = new BTSelector("근접");
            if (moves.CloseSpecial != null)
                close.Add(new BTCooldown("필살 쿨다운 120f", 120, moves.CloseSpecial()));
            close.Add(new BTRepeat("앉아 중발 2회", 2,
                new BTAction("앉아 중발", InputStep.Numpad(2, 3, PadButtons.MK), InputStep.Numpad(2, 12))));
            root.Add(new BTSequence("근접 공격").With(
                new BTCondition("거리 < 80", (s, p) => s.Distance < 80),
                close));

            // The closure reads moves.Range when it runs. With range 130, distances 80 to 129 fall
            // through to walking forward, as do distances of 130 or more while the cooldown
            // blocks.
            if (moves.Projectile != null)
                root.Add(new BTSequence("견제").With(
                    new BTCondition($"거리 ≥ {moves.Range}", (s, p) => s.Distance >= moves.Range),
                    new BTCooldown("견제 쿨다운 75f", 75, moves.Projectile())));

            root.Add(new BTSequence("접근").With(
                new BTCondition("거리 ≥ 80", (s, p) => s.Distance >= 80),
                new BTAction("앞으로 걷기", InputStep.Numpad(6, 8))));

            // The fallback leaf has fixed steps and cannot fail, so the root never returns Failure
            // and a tick always leaves some action chosen.
            root.Add(new BTAction("대기 중 앉아 막기", InputStep.Numpad(1, 6)));
            return root;
        }
    }

    /// <summary>The moves every character needs regardless of its table entry.</summary>
    public static class Moves
    {
        /// <summary>Hadouken skeleton, facing right: down, down-fwd, fwd + punch, fwd.</summary>
        public static BTAction Hadouken(string name = "파동권", PadButtons punch = PadButtons.MP) => new(name,
            InputStep.Numpad(2, 2), InputStep.Numpad(3, 2), InputStep.Numpad(6, 2, punch), InputStep.Numpad(6, 1));

        public static BTAction Shoryuken(string name = "승룡권", PadButtons punch = PadButtons.HP) => new(name,
            InputStep.Numpad(6, 2), InputStep.Numpad(2, 2), InputStep.Numpad(3, 2, punch), InputStep.Numpad(5, 20));

        public static BTAction Tatsumaki(string name = "용권선풍각", PadButtons kick = PadButtons.MK) => new(name,
            InputStep.Numpad(2, 2), InputStep.Numpad(1, 2), InputStep.Numpad(4, 2, kick), InputStep.Numpad(5, 20));

        /// <summary>
        /// Walk holds one direction for the given frames. Press below holds the button for hold
        /// frames, then the direction alone for recover frames: 15 frames with the defaults.
        /// </summary>
        public static BTAction Walk(string name, int numpad, int frames) => new(name, InputStep.Numpad(numpad, frames));

        /// <summary>A button held for <paramref name="hold"/> frames, then
        /// <paramref name="recover"/> frames on the same direction.</summary>
        public static BTAction Press(string name, int numpad, PadButtons button, int hold = 3, int recover = 12) => new(name,
            InputStep.Numpad(numpad, hold, button), InputStep.Numpad(numpad, recover));
    }
}
