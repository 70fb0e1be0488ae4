/*
 * Runs a scripted player-2 opponent against the learner in a practice fight loaded from a save
 * state. The arena hands itself to the FighterBrain that drives P2, and Decide takes that brain
 * and returns P2's next task. In attack mode, P2 moves around through drills or weighted random
 * movement. In other modes it throws timed attacks, jump-ins or projectiles. Begin must run first:
 * it loads the state, randomises the spacing, checks that the fight is fresh and clears the frame
 * deadlines that Decide compares against.
 */
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Emulation.MameBridge;
using SF2AI.BehaviorTree;
using System;
using System.IO;
using System.Linq;

namespace SF2AI.Agents;

public sealed class BasicPracticeArena : ITaskSource
{
    /// <summary>
    /// P1/P2 State value treated as airborne; it gates the jump branches in Decide and DrillMove.
    /// </summary>
    private const int JumpingState = 4;

    /// <summary>
    /// Moves P2 may pick when the learner takes off during a drill; Back is listed twice, so it is
    /// drawn 2 times in 8.
    /// </summary>
    private static readonly FightTask[] DrillMoves = [
        FightTask.Idle, FightTask.Forward, FightTask.Back,
        FightTask.Crouch, FightTask.Back, FightTask.CrouchBack,
        FightTask.JumpUp, FightTask.JumpForward
    ];

    private readonly MameBridgeEmulator _emu;
    private readonly TrainingOptions _opt;
    private readonly BasicPracticeConfig _config;
    private readonly Random _random;
    private readonly FighterBrain _opponent;
    private readonly int _environment;
    private string? _assignedProfile;
    /// <summary>
    /// An assigned profile overrides the configured practice mode, with BasicPracticeProgress
    /// deriving the mode from it.
    /// </summary>
    public string Mode => string.IsNullOrEmpty(_assignedProfile)
        ? _opt.PracticeMode : BasicPracticeProgress.Mode(_assignedProfile);
    /// <summary>
    /// Attack mode splits environments into three groups by index, e.g. environment 7 gives 7 % 12
    /// / 4 = 1; other modes map the profile, else four groups, e.g. environment 10 gives 10 % 12 /
    /// 3 = 3.
    /// </summary>
    private int Group => Mode == "attack"
        ? _environment % 12 / 4
        : _assignedProfile switch
        {
            "standing" => 0,
            "low" => 1,
            "jump_attack" or "jump_crossup" => 2,
            "projectile" or "dodge_projectile" => 3,
            _ => _environment % 12 / 3
        };
    public int Seed { get; }
    /// <summary>
    /// Without an assigned profile, attack mode cycles through the configured profiles by
    /// environment index, and every other case yields an empty string.
    /// </summary>
    public string AttackProfile => Mode != "attack" || string.IsNullOrEmpty(_assignedProfile)
        ? (Mode != "attack" || _config.AttackProfiles.Length == 0 ? "" : _config.AttackProfiles[_environment % _config.AttackProfiles.Length])
        : _assignedProfile;
    /// <summary>
    /// When neither an assigned nor an attack profile exists, the group index picks a default name
    /// from the mode's list.
    /// </summary>
    public string Profile => string.IsNullOrEmpty(_assignedProfile)
        ? (string.IsNullOrEmpty(AttackProfile)
            ? (Mode == "attack" ? (new[] { "stationary", "walker", "walker_jumper" })[Group] : (new[] { "standing", "low", "jump_attack", "projectile" })[Group])
            : AttackProfile)
        : _assignedProfile;

    public BasicPracticeArena(MameBridgeEmulator emu, TrainingOptions opt, int environment, int seed, BasicPracticeConfig config)
    {
        _emu = emu;
        _opt = opt;
        Seed = seed;
        _random = new Random(seed);
        _config = config;
        _environment = environment;
        // Player index 1 is P2, and its brain gets this arena as its task source.
        _opponent = new FighterBrain(1, new InputTiming { TargetWalking = false }, this, null)
        {
            WaitForActionable = true,
            FormalCommandMask = true
        };
    }

    public void Assign(string? profile) => _assignedProfile = profile;

    private bool Crossup => _assignedProfile == "jump_crossup";
    public string Name => $"practice BT: {Profile}";

    private GameState _state;
    public GameState Begin()
    {
        // A prepared save state of the chosen character versus Ryu is required, and a missing file
        // is fatal.
        var statePath = Path.Combine(ProjectPaths.States, "vs", $"{_opt.Character}_vs_ryu.state");
        if (!File.Exists(statePath)) throw new FileNotFoundException("Verified 2P practice state required", statePath);
        _emu.LoadState(statePath);
        _state = _emu.Read();
        for (var i = 0; i < 180; i++) _state = _emu.Step(PadButtons.None, PadButtons.None, 1);
        // P2 walks back or forward for 0 to 34 frames, both directions using the same range, so
        // episodes start at varied spacing; mirroring keeps Left meaning back when P2 faces left.
        var back = _random.Next(2) == 0; var backFrames = back ? _random.Next(0, 35) : _random.Next(0, 35);
        for (var i = 0; i < backFrames; i++)
        {
            var pad = back ? PadButtons.Left : PadButtons.Right;
            if (!_state.P2.FacingRight) pad = pad.MirrorHorizontal();
            _state = _emu.Step(PadButtons.None, pad, 1);
        }
        _state = _emu.Step(PadButtons.None, PadButtons.None, 4);
        if (_config.InfiniteVitals) _state = _emu.RestorePracticeVitals();
        // Any other phase, lost health or already counted round wins abort setup instead of
        // training from a wrong start.
        if (_state.Phase != GamePhase.Fight || _state.P1.Health != _state.MaxHealth || _state.P2.Health != _state.MaxHealth || _state.P1.RoundWins != 0 || _state.P2.RoundWins != 0)
            throw new System.InvalidOperationException("Practice preparation must end in a healthy 2P fight");
        _opponent.Reset();
        // Deadlines are absolute frame numbers, so zeroing them makes the first Decide act at once
        // even if the loaded state's frame counter is lower.
        _until = _attackAt = 0;
        LastOpponentPad = PadButtons.None;
        _drillStarted = false;
        return _state;
    }

    public GameState RestoreVitals()
    {
        if (_config.InfiniteVitals) _state = _emu.RestorePracticeVitals();
        return _state;
    }

    /// <summary>
    /// Each frame P2's brain reads the current state before the emulator advances one frame with
    /// both pads; LastOpponentPad keeps only the final frame's buttons.
    /// </summary>
    public GameState Step(PadButtons learner, int frames)
    {
        for (var i = 0; i < frames; i++)
        {
            LastOpponentPad = _opponent.Step(ref _state, _state.Frame).Buttons;
            _state = _emu.Step(learner, LastOpponentPad, 1);
        }
        return _state;
    }

    public PadButtons LastOpponentPad { get; private set; }
    public TaskChoice OpponentChoice => _opponent.LastChoice;
    private FightTask _move;
    private FightTask _drillJumpMove;
    /// <summary>
    /// _until is when the current movement expires; _attackAt is the earliest frame for the next
    /// non-attack-mode action.
    /// </summary>
    private long _until, _attackAt;
    /// <summary>
    /// Coin flip drawn with each attack; when set, a guard-mode jump-in attack waits until P2's Y
    /// drops.
    /// </summary>
    private bool _falling;
    /// <summary>
    /// Starting at -1 means the first Decide call can never count as landing.
    /// </summary>
    private long _lastY2Frame = -1;
    private int _lastY2;
    private bool _learnerAir, _drillStarted;
    private int _drillMode, _drillTarget;

    /// <summary>
    /// Drill opponent keyed to P1's jumps: takeoff chooses an air move, landing re-rolls the drill
    /// mode, modes 0 and 1 hold a distance and mode 2 moves by weighted random choice.
    /// </summary>
    private FightTask DrillMove(in GameState s, long frame, (float[] Weights, int[] Jab, int[] Around) drill)
    {
        var jumping = s.P1.State == JumpingState;
        if (jumping && !_learnerAir) _drillJumpMove = DrillMoves[_random.Next(DrillMoves.Length)];
        // Runs on the learner's landing or on the first call; resetting _until makes mode 2 pick a
        // fresh move immediately.
        if (!jumping && _learnerAir || !_drillStarted)
        {
            _drillStarted = true;
            var x = _random.NextDouble() * drill.Weights.Sum();
            var m = 0;
            while (m < 2 && (x -= drill.Weights[m]) > 0) m++;
            _drillMode = m; _drillTarget = m == 0 ? _random.Next(drill.Jab[0], drill.Jab[1] + 1) : _random.Next(drill.Around[0], drill.Around[1] + 1);
            _until = 0;
        }
        _learnerAir = jumping;
        if (jumping)
        {
            var task = _drillJumpMove;
            // A jump is returned once and then replaced by Idle, so P2 jumps at most once per
            // learner jump, while a non-jump move repeats for the whole airtime.
            if (FightTasks.IsJump(task)) _drillJumpMove = FightTask.Idle;
            return task;
        }
        if (_drillMode < 2)
        {
            // A ±4 dead band avoids jitter: with target 60, P2 advances above 64, backs off below
            // 56 and idles between.
            var farther = s.Distance > _drillTarget + 4;
            var closer = s.Distance < _drillTarget - 4;
            return farther ? FightTask.Forward : closer ? FightTask.Back : FightTask.Idle;
        }
        // Without profile weights, P2 chooses evenly among Idle, Forward and Back.
        var weights = BasicLessonActions.Default.OpponentMoves(Profile) ?? [1, 1, 1, 0, 0];
        if (frame >= _until)
        {
            var x = _random.NextDouble() * weights.Sum();
            var i = 0;
            while (i < 4 && (x -= weights[i]) > 0) i++;
            _move = new[] { FightTask.Idle, FightTask.Forward, FightTask.Back, FightTask.JumpUp, FightTask.JumpForward }[i];
            _until = frame + _random.Next(_config.MoveMin, _config.MoveMax + 1);
        }
        return _move;
    }

    public TaskChoice Decide(FighterBrain brain, in GameState s, long frame)
    {
        var task = FightTask.Idle; var button = (TaskButton)_random.Next(6);
        // Counts as landing when P2's Y fell since the previous, earlier call.
        var landing = _lastY2Frame >= 0 && frame > _lastY2Frame && s.P2.Y < _lastY2;
        _lastY2 = s.P2.Y; _lastY2Frame = frame;
        if (s.P2.State == JumpingState)
        {
            // Guard jump-ins attack only once P2 is not already attacking and has held its
            // condition for 8 frames, and, on falling episodes, only while Y drops.
            if (Mode == "guard" && Group == 2 && !s.P2.AttackFlag && brain.View.FramesInCondition >= 8 && (!_falling || landing))
                task = FightTask.Attack;
        }
        else if (Mode == "attack" && BasicLessonActions.Default.DrillOf(Profile) is { } drill)
        {
            task = DrillMove(in s, frame, drill);
        }
        else if (Mode == "attack")
        {
            var weights = BasicLessonActions.Default.OpponentMoves(Profile);
            if (frame >= _until && weights is not null)
            {
                var x = _random.NextDouble() * weights.Sum();
                var i = 0;
                while (i < 4 && (x -= weights[i]) > 0) i++;
                _move = new[] { FightTask.Idle, FightTask.Forward, FightTask.Back, FightTask.JumpUp, FightTask.JumpForward }[i];
                _until = frame + _random.Next(_config.MoveMin, _config.MoveMax + 1);
            }
            else if (frame >= _until)
            {
                // Without weights, Forward and Back each get 1 in 4; group 2 adds a fifth outcome
                // that jumps, making each 1 in 5.
                var r = _random.Next(Group == 2 ? 5 : 4);
                _move = r switch { 0 => FightTask.Forward, 1 => FightTask.Back, 4 => _random.Next(2) == 0 ? FightTask.JumpUp : FightTask.JumpForward, _ => FightTask.Idle };
                _until = frame + _random.Next(_config.MoveMin, _config.MoveMax + 1);
            }
            task = _move;
        }
        else if (frame >= _attackAt)
        {
            if (Group == 3)
            {
                var active = false;
                // Slots 0 and 1 are checked, so P2 fires only when none of its projectiles is
                // live.
                for (int i = 0; i < 2; i++) active |= s.Projectile(i).Alive && s.Projectile(i).Owner == 1;
                if (!active) { task = FightTask.Qcf; button = (TaskButton)_random.Next(3); }
            }
            else
            {
                // Jump-in groups hold a configured distance window, narrower bounds for crossups;
                // other groups walk in until within 42.
                if (Group == 2 && s.Distance > (Crossup ? _config.CrossupMax : _config.JumpInMax)) task = FightTask.Forward;
                else if (Group == 2 && s.Distance < (Crossup ? _config.CrossupMin : _config.JumpInMin)) task = FightTask.Back;
                else if (Group != 2 && s.Distance > 42) task = FightTask.Forward;
                else task = Group == 0 ? FightTask.Attack : Group == 1 ? FightTask.CrouchAttack : FightTask.JumpUp;
            }
            // Only attacks and jumps start the wait; approach steps retry on the next call.
            if (FightTasks.IsAttack(task) || FightTasks.IsJump(task))
            {
                _attackAt = frame + _random.Next(_config.WaitMin, _config.WaitMax + 1);
                _falling = _random.Next(2) == 0;
            }
            // The low group draws buttons 3 to 5 and projectiles 0 to 2, while other tasks use any
            // of 0 to 5.
            if (Group == 1) button = (TaskButton)_random.Next(3, 6);
        }
        return new(task, button, Name, frame);
    }
}
