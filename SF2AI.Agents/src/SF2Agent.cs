/*
 * Runs one fighter of an emulated fighting game as an ML-Agents agent and turns emulator frames
 * into observations, action masks and rewards. Create builds the GameObject and configures the
 * reward trackers. OnEpisodeBegin loads a start state for the active mode (practice, ladder, fixed
 * opponent, arcade or curriculum). OnActionReceived stores either a raw pad or a brain choice,
 * Simulate advances the emulator through Advance, and ApplyResults hands the buffered reward, CSV
 * rows, stats, logs and match records to ML-Agents and the event listeners. The current state _s,
 * the step reward _reward and those buffers are shared by all of these, so Simulate must run
 * before ApplyResults for each decision.
 */
using System.Collections.Generic;                                 // List<>
using System.Globalization;                                       // InvariantCulture — reward numbers need "."
using System.IO;
using System.IO.Compression;                                      // GZip — the frame log stays small
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Training;
using SF2AI.Core.Fighting;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;
using UnityEngine;

namespace SF2AI.Agents;

/// <summary>
/// One fighter.  The agent decides at decision points and the emulator runs between
/// those decisions, either from a raw pad action or through the behaviour-tree brain;
/// rewards, statistics and CSV traces are collected here and handed out by ApplyResults.
/// </summary>
public sealed class SF2Agent : Agent
{
    /// <summary>
    /// Written into BehaviorParameters by Create, so every agent built here shares one behavior and
    /// one trainer configuration.
    /// </summary>
    public const string BehaviorName = "SF2";

    IEmulator _emu;
    /// <summary>
    /// Every emulator step in this class goes through this delegate: Advance passes the pad and a
    /// frame count and receives the state after those frames. _emu itself is used only to load and
    /// read states and for curriculum discovery.
    /// </summary>
    System.Func<PadButtons, int, GameState> _step;
    TrainingOptions _opt;
    FormalCommandCatalog _formalCommands;
    BasicPracticeArena _practiceArena;
    BasicPracticeReward _practiceReward;
    BasicPracticeConfig _practiceConfig;
    /// <summary>
    /// Set by PausePractice and cleared by NextPracticeStage; while set, Simulate returns at once
    /// and NeedsDecision stays false.
    /// </summary>
    bool _practicePaused;
    CurriculumSampler _curriculum;
    /// <summary>
    /// Entry the current episode started from; its Stage seeds _bestStage and is passed to the
    /// match tracker, and ladder and practice runs build their own entries.
    /// </summary>
    StageStatePool.Entry _start;
    StageStatePool.Entry _fixedStart;
    /// <summary>
    /// Recomputed on every Advance and read by ArcadeReward during that same step, so it never
    /// carries over between steps.
    /// </summary>
    float _approachContactReward;
    (float JumpContact, float MoveContact, float OwnGuard) _sizedRewards;
    /// <summary>
    /// Supplies the first state of an arcade run; OnEpisodeBegin throws in arcade mode when it is
    /// missing.
    /// </summary>
    System.Func<GameState> _beginArcade;
    float _bonusReward;
    int _arcadeStageReached;
    GameState _s;
    /// <summary>
    /// Latest state reached from a Fight-phase frame, other than one entering Bonus; PayVitals
    /// reads the remaining health and timer from it, falling back to the current state when none
    /// has been seen this episode.
    /// </summary>
    GameState _roundEndState;
    bool _hasRoundEndState;
    /// <summary>
    /// Set when a round is won after the timer ran out and TimeoutNoWin withholds the win; AddMatch
    /// then relabels the match result and ArcadeReward pays no match reward.
    /// </summary>
    bool _matchHadTimeoutWin;
    int _timeoutWins;
    long _episodeFrames;
    bool _wonMatch;
    int _bestStage;
    /// <summary>
    /// Hit points dealt and taken during Fight frames only; reported as stats once the episode
    /// ends.
    /// </summary>
    int _dealt, _taken;
    FighterBrain _brain;
    /// <summary>
    /// Set when a brain choice is made and cleared by Simulate, which counts it as one decision
    /// before running the brain.
    /// </summary>
    bool _pendingChoice;
    /// <summary>
    /// Raw pad decoded in OnActionReceived when there is no brain; Simulate consumes it and holds
    /// it for DecisionFrames frames.
    /// </summary>
    PadButtons? _pending;
    /// <summary>
    /// Reward collected since the last ApplyResults, which passes it to AddReward and zeroes it.
    /// </summary>
    float _reward;
    /// <summary>
    /// Set by Simulate once the episode ended, so that ApplyResults ends or interrupts the episode
    /// exactly once.
    /// </summary>
    bool _finished;
    /// <summary>
    /// Reward of the current match; AddMatch copies it into the match record and zeroes it.
    /// </summary>
    float _matchReward;
    ExecutionCounts _execution;
    int _episode;
    string _ladderOpp;
    LadderProgress _ladder;
    int _ladderStage;
    /// <summary>
    /// Counts decisions made while the combo window was open at mask time that were neither the
    /// lesson's first nor second move; the first move resets it.
    /// </summary>
    int _comboOpenWithout;
    /// <summary>
    /// Last formal mask written, with the lesson, distance and air frame it was built for;
    /// TeacherAction chooses from these rather than recomputing them.
    /// </summary>
    bool[] _lastMask;
    string _lastMaskLesson;
    int _lastMaskDist;
    /// <summary>
    /// When set, together with a brain and the formal command mask, Heuristic returns the scripted
    /// TeacherAction instead of random play.
    /// </summary>
    public bool Teacher;
    /// <summary>
    /// True when the lesson allows the task at index 8 in the air and defines an air forcing count;
    /// _airOpenWithout counts airborne decisions made while it was open without choosing that task.
    /// </summary>
    bool _airAttackOpen;
    int _airOpenWithout;
    /// <summary>
    /// Grounded practice decisions since the lesson's forced task was last chosen; the lesson's
    /// ForcedTask reads it when the mask is built.
    /// </summary>
    int _groundWithoutForce;
    public const int TransitionChunk = 1;
    /// <summary>
    /// Step counter for scripted transitions: START is pressed when it is a multiple of five, so
    /// the game sees one press followed by four released steps.
    /// </summary>
    int _scriptTick;
    /// <summary>
    /// Opened lazily by LogFrame and disposed in OnDestroy.
    /// </summary>
    StreamWriter _frameLog;
    /// <summary>
    /// Created only when situation rewards are active outside practice; _situRound sums its
    /// payments since the last per-round report.
    /// </summary>
    SituationRewardTracker _situ;
    float _situRound;
    public const float LadderHadokenMultiplier = 1.5f;
    public const float LadderTakenMultiplier = 1f;
    public const int LadderComboGapFrames = 40;
    public const float LadderTatsumakiPenalty = 0.05f;
    public const float LadderDodgeReward = 0.05f;
    public const int LadderDodgeRewardsPerRound = 5;
    public const float LadderFallingMultiplier = 1.5f;
    /// <summary>
    /// Per-round ladder accounting, reset to default when a Fight phase begins and when a ladder
    /// stage is loaded.
    /// </summary>
    LadderRound _ladderRound;
    /// <summary>
    /// Ladder reward summed since rung 1 was loaded; when the match is lost, LadderReward subtracts
    /// its positive part.
    /// </summary>
    float _ladderEpisodeReward;
    public const float LadderTatsumakiDecay = 0.5f;
    public const float LadderBonusScale = 0.0001f;
    /// <summary>
    /// Special id and choice of the last commanded special still awaiting a start, a failure or a
    /// 45-frame timeout in the technique log.
    /// </summary>
    int _cmdSpecial;
    TaskChoice _cmdChoice;

    /// <summary>CSV header of the practice event rows.</summary>
    public const string PracticeHeader =
        "time,env,episode,frame,mode,profile,seed,event,trial,task,button,distance,"
        + "p1_x,p1_y,p2_x,p2_y,p1_state,p2_state,p1_pad,p2_pad,damage_hp,reward,"
        + "jump_direction,air_vy,walk_total_px,p1_health,p2_health,"
        + "attack_start_frame,attack_task,attack_button,attack_distance,"
        + "attack_jump,attack_vy,attack_walk_px,expected_hp,actual_attack_type";

    /// <summary>CSV header of the technique reward rows.</summary>
    public const string TechniqueHeader =
        "time,env,episode,round,frame,event,cast_id,character,technique,task,button,damage_hp,"
        + "base_reward,multiplier,damage_reward,extra_reward,guard_ordinal,tatsumaki_ordinal,outcome,"
        + "start_opponent,stage,distance,p1_state,p2_state,p2_jump_attack,p1_hp,p2_hp,timer,detail";
    public bool PracticePaused => _practicePaused;
    /// <summary>
    /// Both events fire only from ApplyResults, which replays the rows buffered during simulation,
    /// so listeners never run inside an emulator step.
    /// </summary>
    public event System.Action<string> PracticeEvent;
    public event System.Action<string> TechniqueEvent;
    /// <summary>Discounted reward collected since the last decision.</summary>
    public FrameRewardAccumulator FrameReward => _frameReward;
    /// <summary>
    /// Completes a match record: a win is relabelled "timeout_win" when TimeoutNoWin is on and a
    /// round of the match was won at timeout, and the match reward and execution counts are
    /// attached and then reset for the next match. Records are queued and reach MatchEnded only in
    /// ApplyResults or PausePractice.
    /// </summary>
    void AddMatch(MatchRecord m)
    {
        if (_opt.TimeoutNoWin && _matchHadTimeoutWin && m.Result == "win") m.Result = "timeout_win";
        m.TimeoutWins = _timeoutWins;
        m.Reward = _matchReward; m.Execution = _execution;
        _execution = new ExecutionCounts(); _matchReward = 0; _matches.Add(m);
    }
    /// <summary>
    /// Row index written into practice CSV rows; Create uses the agent id when no row is given.
    /// </summary>
    public int PracticeRow { get; private set; }

    /// <summary>Name of the ladder opponent this env fights (null off-ladder).</summary>
    public string LadderOpponent => _ladderOpp;
    /// <summary>Rung this env is currently on (1–12).</summary>
    public int LadderStage => _ladderStage;

    public event System.Action<MatchRecord> MatchEnded;
    public event System.Action<string, float> Stat;                 // name, value (logged to TensorBoard)

    /// <summary>
    /// Zero-based; file names, logs and error messages show Id + 1.
    /// </summary>
    public int Id { get; private set; }

    /// <summary>Current emulator state.</summary>
    public GameState State => _s;
    public ActionMode Mode => _opt.ActionMode;
    public FighterBrain Brain => _brain;
    /// <summary>
    /// True while a raw pad or a brain choice still waits for Simulate; NeedsDecision is false
    /// while it holds.
    /// </summary>
    public bool HasPending => _pending != null || _pendingChoice;

    /// <summary>
    /// When set, <see cref="Simulate"/> keeps going until the agent owes a decision
    /// or the episode ends.
    /// </summary>
    public bool RunToDecision { get; set; }

    /// <summary>
    /// Task mode observes the task encoding and has two branches, one for tasks and one for
    /// buttons; every other mode observes the raw encoding and has move and attack branches. Create
    /// may still replace this spec for a per-character action set or the formal command mask.
    /// </summary>
    public static (int obs, ActionSpec spec) SpecFor(ActionMode m) => m switch
    {
        ActionMode.Tasks => (TaskObservation.Size, ActionSpec.MakeDiscrete(FightTasks.Count, FightTasks.ButtonCount)),
        _ => (ObservationEncoder.Size, ActionSpec.MakeDiscrete(ActionDecoder.MoveCount, ActionDecoder.AttackCount)),
    };
    /// <summary>
    /// Number of tasks in this character's action set; TaskAt maps an action index to its task id,
    /// which the lesson rules compare against (for example the task id 8 used for air attacks).
    /// </summary>
    int TaskCount => _actions.Count;
    int TaskAt(int index) => (int)_actions.Task(index);

    /// <summary>
    /// Builds the agent's GameObject, behavior parameters and reward trackers.  The
    /// object is activated last, so ML-Agents initialises with the final spec.
    /// </summary>
    public static SF2Agent Create(int id, IEmulator emu, System.Func<PadButtons, int, GameState> step, TrainingOptions opt,
        CurriculumSampler curriculum, Transform parent = null, System.Func<GameState> beginArcade = null, StageStatePool.Entry fixedStart = null,
        BasicPracticeArena practice = null, string ladderOpponent = null, LadderProgress ladder = null, int practiceRow = -1, int ladderSlot = -1)
    {
        // Builds the agent inactive, fits its behavior parameters, sets reward trackers and mode
        // state, and activates it last, so ML-Agents initialises with the final observation size
        // and action spec.
        var go = new GameObject($"SF2Agent_{id}");
        go.SetActive(false);                                          // fitted while inactive; ML-Agents' policy
        if (parent != null) go.transform.SetParent(parent);            // initialises on activation
        var bp = go.AddComponent<BehaviorParameters>();
        bp.BehaviorName = BehaviorName;
        // The spec is chosen in stages: SpecFor by mode, then the per-character task count when
        // the set is not the base one, then a single flat branch under the formal command mask.
        // With 10 tasks and six buttons the flat branch has 60 actions; the mask and decoding code
        // below assume six buttons per task.
        var (obs, spec) = SpecFor(opt.ActionMode);
        var actions = ActionSet.For(opt.Character, opt.ExtendedTasks);
        if (opt.ActionMode == ActionMode.Tasks && !actions.IsBase)
            spec = ActionSpec.MakeDiscrete(actions.Count, FightTasks.ButtonCount);   // per-character spec
        if (opt.FormalCommandMask)
            spec = ActionSpec.MakeDiscrete(actions.Count * FightTasks.ButtonCount);
        bp.BrainParameters.VectorObservationSize = obs;
        // Frame discounting replaces the observation size with the accumulator's size, matching
        // CollectObservations, which then appends the elapsed frames and the discounted reward
        // after the task observation.
        if (opt.FrameDiscount) bp.BrainParameters.VectorObservationSize = FrameRewardAccumulator.ObservationSize;
        bp.BrainParameters.ActionSpec = spec;
        bp.BehaviorType = BehaviorType.Default;
        var agent = go.AddComponent<SF2Agent>();
        agent.Id = id; agent._emu = emu; agent._step = step; agent._opt = opt;
        agent._practiceArena = practice;
        // Practice config and reward exist only in practice mode; Ended reads _practiceConfig only
        // when Practice is set.
        if (opt.Practice)
        {
            agent._practiceConfig = BasicPracticeConfig.Load(opt.PracticeConfigFile);
            agent._practiceReward = new BasicPracticeReward(opt.PracticeMode, agent._practiceConfig);
        }
        // Loaded here when a penalty is configured; PenalizeNonFormalCommand also loads it on
        // first use.
        if (opt.NonFormalCommandPenalty > 0f) agent._formalCommands = FormalCommandCatalog.LoadDefault();
        agent._frameReward.Gamma = opt.DiscountGamma;
        agent._frameReward.UnitFrames = opt.DiscountUnitFrames;
        agent._actionCredit.WindowFrames = opt.ArcadeMoveCreditFrames;
        agent._actionCredit.MinMovePixels = opt.ArcadeMoveMinPixels;
        agent._approachContact.WindowFrames = opt.ArcadeMoveCreditFrames;
        agent._approachContact.MinMovePixels = opt.ArcadeMoveMinPixels;
        agent._approachContact.HitBonus = opt.ApproachHitBonus;
        agent._approachContact.GuardBonus = opt.ApproachGuardBonus;
        agent._sizedContact.WindowFrames = opt.ArcadeMoveCreditFrames;
        agent._sizedContact.MinMovePixels = opt.ArcadeMoveMinPixels;
        agent._sizedContact.OwnGuardBonus = opt.OwnGuardBonus;
        // Without RoundRewardDecay the ratios and the special multiplier are 1, so guard and
        // Tatsumaki rewards keep their full value for every use in a round.
        agent._sizedContact.GuardDecayRatio = opt.RoundRewardDecay ? opt.GuardDecayRatio : 1f;
        agent._sizedContact.SpecialGuardMultiplier = opt.RoundRewardDecay ? 0.5f : 1f;
        agent._sizedContact.ExcludeTatsumakiBonus = opt.RoundRewardDecay;
        agent._tatsumakiDamage.DecayRatio = opt.RoundRewardDecay ? opt.TatsumakiDecayRatio : 1f;
        // Situation rewards stay off in practice even when configured.
        if (opt.Situations != null && opt.Situations.Active && !opt.Practice)
            agent._situ = new SituationRewardTracker(opt.Situations, opt.Character);
        agent._curriculum = curriculum; agent._beginArcade = beginArcade; agent._fixedStart = fixedStart; agent._actions = actions;
        agent._ladderOpp = ladderOpponent; agent._ladder = ladder; agent._ladderSlot = ladderSlot;
        agent.PracticeRow = practiceRow >= 0 ? practiceRow : id;
        // A MaxStep of 0 means ML-Agents never ends episodes by step count; they end through Ended
        // and ApplyResults instead.
        agent.MaxStep = 0;
        // Only task mode gets a brain; in every other mode _brain stays null and actions are
        // decoded straight into pad buttons.
        if (opt.ActionMode == ActionMode.Tasks)
            agent._brain = new FighterBrain(0, InputTiming.LoadDefault());
        if (agent._brain != null) agent._brain.Resolver.LearnBonus = opt.Arcade;
        if (agent._brain != null) agent._brain.WaitForActionable = opt.WaitForActionable;
        if (agent._brain != null) agent._brain.FormalCommandMask = opt.FormalCommandMask;
        // Activating the object last lets ML-Agents initialise the agent with the parameters set
        // above.
        go.SetActive(true);
        return agent;
    }

    /// <summary>
    /// Loads the savestate for the current rung, named with a two-digit stage, for example
    /// "stage03_&lt;opponent&gt;.state" on rung 3. The loaded state must be a round start whose
    /// zero-based stage plus one equals the rung, with the expected opponent and no round wins on
    /// either side; otherwise it throws, so a wrong file stops the run instead of training on it.
    /// </summary>
    void LoadLadderStage()
    {
        var file = $"stage{_ladderStage:00}_{_ladderOpp}.state";
        var path = System.IO.Path.Combine(SF2AI.Core.ProjectPaths.States, _opt.Character, "ladder", file);
        _emu.LoadState(path);
        _s = _emu.Read();
        if (!SF2AI.Core.StageStartMaker.IsRoundStart(ref _s) ||
            _s.Stage + 1 != _ladderStage ||
            _curriculum.Pool.OpponentName(_s.P2.CharId) != _ladderOpp ||
            _s.P1.RoundWins != 0 || _s.P2.RoundWins != 0)
            throw new System.InvalidOperationException(
                $"ladder state mismatch: env={Id + 1}, file={file}, stage={_s.Stage + 1}, opponent={_s.P2.CharId}");
        _start = new StageStatePool.Entry { Stage = _ladderStage, Source = "ladder", Opponent = _ladderOpp, File = file };
        _ladderRound = default;
        // The ladder episode reward starts fresh only when rung 1 is loaded.
        if (_ladderStage == 1) _ladderEpisodeReward = 0;
    }

    /// <summary>
    /// Chooses the start state by mode in a fixed order, practice, ladder, fixed opponents, arcade
    /// and then curriculum, so when several flags are set the first one wins. It then resets every
    /// per-episode tracker, counter and pending action.
    /// </summary>
    public override void OnEpisodeBegin()
    {
        if (_opt.Practice)
        {
            _s = _practiceArena.Begin();
            _start = new StageStatePool.Entry { Stage = 0, Source = "practice", Opponent = "ryu", File = "" };
            _practiceReward.SetMode(_practiceArena.Mode, _practiceArena.AttackProfile, _practiceArena.Profile);
            _practiceJump = "none";
            _practiceStarts.Clear();
        }
        else if (_opt.Ladder)
        {
            // In mixed rotation each slot takes the next opponent in turn on every episode.
            if (_ladderSlot >= 0 && _ladder != null)                 // mixed: next ladder in rotation gets a turn
                _ladderOpp = _ladder.NextSlotOpponent(_ladderSlot);
            _ladderStage = 1;
            if (_ladderSlot < 0 && _ladder != null && !_opt.LadderReadOnly) _ladder.SetCurrent(_ladderOpp, 1);   // record intent (mixed: slot sidecar only)
            LoadLadderStage();
        }
        else if (_opt.FixedOpponents)
        {
            // Fixed-opponent starts are checked like ladder states and also require our own
            // fighter to be the configured character, so a wrong savestate throws rather than
            // silently training another matchup.
            _start = _fixedStart ?? throw new System.InvalidOperationException("fixed opponent start is missing");
            _emu.LoadState(_curriculum.Pool.PathOf(_start));
            _s = _emu.Read();
            if (!StageStartMaker.IsRoundStart(ref _s) || _s.Stage + 1 != _start.Stage ||
                _curriculum.Pool.OpponentName(_s.P2.CharId) != _start.Opponent ||
                _curriculum.Pool.OpponentName(_s.P1.CharId) != _opt.Character ||
                _s.P1.RoundWins != 0 || _s.P2.RoundWins != 0)
                throw new System.InvalidOperationException(
                    $"fixed opponent state mismatch: env={Id + 1}, file={_start.File}, phase={_s.Phase}, stage={_s.Stage + 1}, opponent={_s.P2.CharId}, wins={_s.P1.RoundWins}:{_s.P2.RoundWins}");
        }
        else if (_opt.Arcade)
        {
            if (_beginArcade == null) throw new System.InvalidOperationException("arcade starter is missing");
            _s = _beginArcade();
            _start = new StageStatePool.Entry { Stage = 1, Source = "arcade", File = "", Opponent = _curriculum.Pool.OpponentName(_s.P2.CharId) };
        }
        else
        {
            // Curriculum mode draws the next start entry from the sampler and loads its file from
            // the pool.
            _start = _curriculum.Next();
            _emu.LoadState(_curriculum.Pool.PathOf(_start));
            _s = _emu.Read();
        }

        _bonusReward = 0;
        _hasRoundEndState = false;
        _roundTimerCost = 0;
        _roundTimedOut = _matchHadTimeoutWin = false;
        _traceRound = 1; _timeoutWins = 0;
        _technique.Reset();
        _frameReward.Reset(); _actionCredit.Reset(); _specialWhiff.Reset();
        _tatsumakiDamage.Reset();
        _approachContact.Reset(); _approachContactReward = 0; _sizedContact.Reset(); _sizedRewards = default;
        _situ?.Reset(); _situRound = 0;
        _episodeFrames = 0; _wonMatch = false;
        _bestStage = _start.Stage;
        _dealt = _taken = 0; _pending = null; _pendingChoice = false; _finished = false; _episode++;
        _arcadeStageReached = 0;
        // Arcade runs count stage 1 as entered at once; Advance reports each higher stage when its
        // fight begins.
        if (_opt.Arcade && !_opt.FixedOpponents) { _stats.Add(("SF2/ArcadeStageEntered", 1f)); _arcadeStageReached = 1; }
        _matchTracker.Reset();
        _execution = new ExecutionCounts();
        // The brain is reset and observes the start state, so the first mask and observation of
        // the episode already see it.
        if (_brain != null) { _brain.Reset(); _brain.Observe(ref _s); }
        Stat?.Invoke("SF2/StartStage", _start.Stage);
    }

    /// <summary>
    /// With a brain, writes the task observation and, under frame discounting, the elapsed frames
    /// and discounted reward; otherwise writes the raw encoding. Sanitize returns a count, and any
    /// non-zero count is reported as a bad observation.
    /// </summary>
    public override void CollectObservations(VectorSensor sensor)
    {
        if (_brain != null)
        {
            _brain.EncodeObservation(ref _s, _tobs);
            if (ObservationEncoder.Sanitize(_tobs) > 0) Stat?.Invoke("SF2/BadObservation", 1f);
            sensor.AddObservation(_tobs);
            if (_opt.FrameDiscount) { sensor.AddObservation(_frameReward.Frames); sensor.AddObservation((float)_frameReward.Reward); }
            return;
        }
        ObservationEncoder.Encode(ref _s, 0, _obs);
        if (ObservationEncoder.Sanitize(_obs) > 0) Stat?.Invoke("SF2/BadObservation", 1f);
        sensor.AddObservation(_obs);
    }

    public override void WriteDiscreteActionMask(IDiscreteActionMask actionMask)
    {
        // Without a brain no mask is written, so every raw move and attack stays enabled.
        if (_brain == null) return;
        // The lesson is the practice profile and is null outside practice.
        var lesson = _opt != null && _opt.Practice && _practiceArena != null ? _practiceArena.Profile : null;
        var lessons = BasicLessonActions.Default;
        var air = _s.Player(0).State == PlayerStates.Jump;
        var dist = System.Math.Abs(_s.P2.X - _s.P1.X);
        // In the air no task is forced; on the ground the lesson may force one, based on how many
        // decisions passed without it and on the distance.
        var forced = air ? -1 : lessons.ForcedTask(lesson, _groundWithoutForce, dist);
        // The jump TASK (not its attack) re-masks mid-air, so the real vertical speed
        // comes from our own position rather than the brain's (already landing) view.
        var vy = air && _maskFrame >= 0 && _s.Frame > _maskFrame ? System.Math.Sign(_s.P1.Y - _maskY) : 0;
        // Saved for the next mask: if Y was 100 at the last mask and is now 92 a frame later, vy
        // is -1.
        _maskY = _s.P1.Y; _maskFrame = _s.Frame;
        var airFrame = AirFrame(air);
        // With a forced task only that task passes; otherwise the lesson decides from the task,
        // air flag, distance, vertical direction and air frame.
        bool Lesson(int task) =>
            forced < 0 ? lessons.IsAllowed(lesson, task, air, dist, vy, airFrame) : task == forced;
        // An open brain decision window lifts any ground forcing; _comboWindowAtMask records it
        // for grounded decisions so OnActionReceived can count combo follow-ups.
        var afterCombo = _brain.DecisionWindowOpen;
        _comboWindowAtMask = afterCombo && !air;
        if (afterCombo) forced = -1;                        // the brain's own decision window is open
        // Sets how many frames the brain idles in the air: the lesson's value for this air frame,
        // or the configured AirDecisionFrames outside practice.
        _brain.Timing.AirIdleFrames = lesson != null ? lessons.AirIdleFramesAt(lesson, airFrame) : (_opt != null ? _opt.AirDecisionFrames : 0);
        var force = lessons.AirForceAfter(lesson);
        _airAttackOpen = air && force >= 0 && lessons.IsAllowed(lesson, 8, true, dist, vy, airFrame);
        // For example, with a forcing count of 2, once two airborne decisions have passed with the
        // air attack open and not chosen, the next mask allows only task 8 until the agent lands
        // or chooses it.
        if (_airAttackOpen && _airOpenWithout >= force) forced = 8;    // never withdraw once chosen
        if (_opt != null && _opt.FormalCommandMask)
        {
            // The formal mask is one flat branch: action i is the task at index i / 6 with button
            // i % 6, so i = 50 is task index 8 with button 2.
            var n = TaskCount * 6;
            var mask = new bool[n];
            var allowed = 0;
            var xGuard = _s.P2.State == PlayerStates.Hit;
            for (var i = 0; i < n; i++)
            {
                // ComboAllows returns null when no combo rule applies, and the lesson rule decides
                // instead; in both the forced and free cases the brain's IsChoiceAllowed must also
                // accept the pair.
                mask[i] = (forced < 0
                        ? lessons.ComboAllows(lesson, TaskAt(i / 6), i % 6, xGuard, air, vy, dist,
                                _practiceReward != null && _practiceReward.ComboSecondLanded, afterCombo, false, airFrame) ?? Lesson(TaskAt(i / 6))
                        : TaskAt(i / 6) == forced)
                    && _brain.IsChoiceAllowed(ref _s, _actions.Task(i / 6), (SF2AI.Core.Fighting.TaskButton)(i % 6));
                if (mask[i]) allowed++;
            }

            // If nothing is allowed, the six buttons of task index 0 are opened so the branch is
            // never fully masked.
            if (allowed == 0)
                for (var b = 0; b < 6; b++) mask[b] = true;

            // Logging only: 48 is the first flat index of task index 8, so this checks whether any
            // air attack was offered on this mask.
            if (air && lesson != null && lesson.StartsWith("attack_") && lessons.Restricts(lesson))
            {
                var jump = false;
                for (var b = 0; b < 6; b++) jump |= mask[48 + b];       // task-8 attacks
                JumpMaskLog.Count(lesson, vy, jump, _brain.View.Vy);
            }

            for (var i = 0; i < n; i++) actionMask.SetActionEnabled(0, i, mask[i]);
            // Kept so TeacherAction can pick from exactly what the policy was offered.
            _lastMask = mask; _lastMaskLesson = lesson; _lastMaskDist = dist; _lastMaskAirFrame = airFrame;
            return;
        }

        // Without the formal mask only the task branch is masked; task index 0 always passes the
        // lesson but still needs the brain's approval, and every button stays enabled.
        for (var i = 0; i < TaskCount; i++)
            actionMask.SetActionEnabled(0, i, (Lesson(TaskAt(i)) || i == 0) && _brain.IsTaskAllowed(ref _s, _actions.Task(i)));
    }

    /// <summary>
    /// True while the first move of a practice combo has been chosen, the second has
    /// not, and the second may still follow: inside the profile's cancel window, or for
    /// a jump-in combo while the opponent is still reeling.
    /// </summary>
    bool ComboWindowOpen()
    {
        if (_brain == null || _opt == null || !_opt.Practice || _practiceArena == null ||
            _comboFirstFrame < 0 || _comboSecondChosen) return false;
        var profile = _practiceArena.Profile;
        if (profile == null || !profile.StartsWith("combo_")) return false;
        // Age is measured in frames since the first move; with a cancel window of (3, 10), a first
        // move at frame 200 and the current frame 205, the window is open.
        var age = _s.Frame - _comboFirstFrame;
        var lessons = BasicLessonActions.Default;
        var window = lessons.CancelWindowOf(profile);
        if (window != null) return age >= window.Value.Item1 && age <= window.Value.Item2;
        // Jump-in combos have no cancel window; they stay open for up to 90 frames while the
        // opponent is in the Hit state or state 6.
        return lessons.IsJumpInCombo(profile)
            && age <= 90 && (_s.P2.State == PlayerStates.Hit || _s.P2.State == 6);
    }

    /// <summary>Frames since takeoff from our own position; -1 when grounded or past a jump.</summary>
    int AirFrame(bool air)
    {
        // Counts from the last jump task chosen in practice; with takeoff at frame 1000 it returns
        // 12 at frame 1012 and -1 from frame 1091 on.
        if (!air || _jumpFrame < 0 || _s.Frame - _jumpFrame > 90) return -1;
        return (int)(_s.Frame - _jumpFrame);
    }

    /// <summary>
    /// Decodes the policy's action, updates the practice combo and air-attack counters, hands the
    /// sanitized choice to the brain (or stores a raw pad), and when Inline runs the simulation and
    /// reward flush at once.
    /// </summary>
    public override void OnActionReceived(ActionBuffers actions)
    {
        // Under frame discounting the accumulator restarts at each decision, so the next
        // observation covers only the frames since this one.
        if (_opt.FrameDiscount) _frameReward.Reset();
        var a = actions.DiscreteActions;
        if (_brain != null)
        {
            if (_s.Player(0).State == PlayerStates.Jump && _opt.Practice && _practiceArena != null)
                JumpMaskLog.Chosen(_practiceArena.Profile, Mathf.Clamp(a[0], 0, TaskCount * 6 - 1) / 6);
            // Task index chosen by the policy, used for the air-attack counters; under the formal
            // mask it is the flat action divided by six.
            var chosen = _opt.FormalCommandMask ? Mathf.Clamp(a[0], 0, TaskCount * 6 - 1) / 6 : a[0];
            if (_s.Player(0).State == PlayerStates.Jump && chosen == 8 && _pressAirFrame < 0)
                _pressAirFrame = AirFrame(true);
            // Grounded play or choosing task index 8 resets the counter; an airborne decision made
            // while the air attack was open and not taken increments it.
            if (_s.Player(0).State != PlayerStates.Jump || chosen == 8) _airOpenWithout = 0;
            else if (_airAttackOpen) _airOpenWithout++;
            // Under the formal mask a flat action of 50 gives task index 8 and button 2; otherwise
            // the two branches are clamped separately to the task and button ranges.
            var task = _opt.FormalCommandMask ? Mathf.Clamp(a[0], 0, TaskCount * 6 - 1) / 6 : Mathf.Clamp(a[0], 0, TaskCount - 1);
            var button = _opt.FormalCommandMask ? Mathf.Clamp(a[0], 0, TaskCount * 6 - 1) % 6 : Mathf.Clamp(a[1], 0, 5);
            // The brain may change the choice, and all tracking below uses the sanitized choice
            // rather than the raw policy output.
            var sanitized = _brain.SanitizeChoice(ref _s, new TaskChoice(_actions.Task(task), (SF2AI.Core.Fighting.TaskButton)button, "policy", _s.Frame));
            if (_opt.Practice && _practiceArena != null)
            {
                var lessons = BasicLessonActions.Default;
                var lesson = _practiceArena.Profile;
                // A first move opens a combo attempt and clears the follow-up state; a second move
                // closes it, and any other choice made while the window was open at mask time is
                // counted.
                if (lessons.IsFirstMove(lesson, (int)sanitized.Task, (int)sanitized.Button))
                {
                    _comboFirstFrame = _s.Frame; _comboSecondChosen = false; _comboOpenWithout = 0;
                }
                else if (lessons.IsSecondMove(lesson, (int)sanitized.Task, (int)sanitized.Button))
                    _comboSecondChosen = true;
                else if (_comboWindowAtMask) _comboOpenWithout++;
            }
            // Grounded practice decisions update the forcing counter only when the lesson has a
            // force task, and jump tasks record the takeoff frame that AirFrame counts from.
            if (_opt.Practice && _practiceArena != null && _s.Player(0).State != PlayerStates.Jump)
            {
                var still = BasicLessonActions.Default.ForceTaskOf(_practiceArena.Profile);
                if (still >= 0) _groundWithoutForce = (int)sanitized.Task == still ? 0 : _groundWithoutForce + 1;
                if (sanitized.Task == FightTask.JumpUp || sanitized.Task == FightTask.JumpForward ||
                    sanitized.Task == FightTask.JumpBack) { _jumpFrame = _s.Frame; _pressAirFrame = -1; }
            }
            _brain.SetChoice(sanitized);
            PenalizeNonFormalCommand(sanitized);
            Usage.Count(_brain.View, sanitized.Task, sanitized.Button);
            // Marks a decision for Simulate to count and to run the brain on; NeedsDecision stays
            // false until then.
            _pendingChoice = true;
        }
        else _pending = ActionDecoder.Decode(a[0], a[1], ActionDecoder.FacingRight(ref _s, 0));
        // When Inline is false an external controller calls Simulate and ApplyResults itself.
        if (Inline) { Simulate(); ApplyResults(); }
    }

    /// <summary>
    /// Charges the configured penalty when the chosen task and button are not a formal
    /// command of the character (modern rewards without the formal command mask only).
    /// </summary>
    void PenalizeNonFormalCommand(TaskChoice choice)
    {
        // Applies only with modern rewards, a positive penalty and no formal mask, since the
        // formal mask can already keep such choices out.
        if (_opt.FormalCommandMask || _opt.NonFormalCommandPenalty <= 0f || !_opt.ModernRewards) return;
        if (_formalCommands == null) _formalCommands = FormalCommandCatalog.LoadDefault();
        if (!_formalCommands.IsNonFormal(_opt.Character, choice.Task, choice.Button)) return;
        var penalty = _opt.NonFormalCommandPenalty;
        // The penalty is charged to the step reward, the match reward, its RewardMemory term and,
        // under frame discounting, the accumulator at the current frame, and it is traced as a
        // technique row.
        _reward -= penalty; _matchReward -= penalty;
        _trade.Terms[RewardTerms.NonFormalCommand] -= penalty;
        if (_opt.FrameDiscount) _frameReward.AddAtCurrentTime(-penalty);
        _stats.Add(("SF2/NonFormalCommandPenalty", -penalty));
        _stats.Add(("SF2/NonFormalCommand/" + ((int)choice.Task).ToString(), 1f));
        TraceTechnique(_s, "nonformal_command", "command_" + ((int)choice.Task).ToString(), 0f, 0f, 1f, 0f, -penalty, 0, choice);
    }

    /// <summary>
    /// Advances the emulator for one pending pad, one transition step or one brain run, optionally
    /// keeps going until a decision is owed, and records end-of-episode stats once the episode
    /// ended. Rewards stay buffered until ApplyResults.
    /// </summary>
    public void Simulate()
    {
        // A paused practice env does nothing, not even the end-of-episode check.
        if (_practicePaused) return;
        // A raw pad is held for DecisionFrames frames in a single Advance and counts as one
        // decision.
        if (_pending != null) { var pad = _pending.Value; _pending = null; Advance(pad, _opt.DecisionFrames); Decisions++; }
        else if (InTransition)
        {
            // Tap START on every fifth step until play resumes.
            var n = Inline || RunToDecision ? 1500 : 1;      // bounded: a broken state can't hang the game
            for (var i = 0; i < n && InTransition; i++)
                Advance(_scriptTick++ % 5 == 0 ? PadButtons.Start : PadButtons.None,
                    _opt.FrameDiscount ? 1 : _opt.DecisionFrames);
        }
        else if (_brain != null && !Ended) { if (_pendingChoice) Decisions++; _pendingChoice = false; RunBrain(); }
        else return;
        // Walks through transitions and brain frames until a decision is owed or the episode ends,
        // for at most 1500 iterations.
        if (Inline || RunToDecision)
            for (var guard = 0; guard++ < 1500 && !Ended;)
            {
                if (InTransition) Advance(_scriptTick++ % 5 == 0 ? PadButtons.Start : PadButtons.None,
                    _opt.FrameDiscount ? 1 : _opt.DecisionFrames);
                else if (_brain != null && !_brain.AwaitingDecision) RunBrain();
                else break;
            }
        // Any unfinished match is closed through the tracker, the episode summary stats are
        // queued, and _finished tells ApplyResults to end the episode.
        if (Ended)
        {
            var aborted = _matchTracker.Abort(_s, _episodeFrames, Decisions);
            if (aborted != null) AddMatch(aborted.Value);
            _matchReward = 0;
            _finished = true;
            _stats.Add(("SF2/StageReached", _bestStage));
            _stats.Add(("SF2/EpisodeFrames", _episodeFrames));
            _stats.Add(("SF2/DamageDealt", _dealt));
            _stats.Add(("SF2/DamageTaken", _taken));
            _stats.Add(("SF2/Ending", _s.Phase == GamePhase.Ending ? 1f : 0f));
        }
    }

    /// <summary>Let the brain drive the pad frame by frame until it asks for a new
    /// decision, play stops, or <see cref="MaxBrainFrames"/> frames have passed.</summary>
    void RunBrain()
    {
        // The pad returned by the brain is applied only when the brain is not yet asking for a
        // decision, so the frame at which it asks is left for the new choice.
        for (var guard = 0; guard < MaxBrainFrames && !Ended && Playable; guard++)
        {
            var pad = _brain.Step(ref _s, _s.Frame, 0d).Item1;
            if (_brain.AwaitingDecision) break;
            Advance(pad, 1);
        }
    }

    /// <summary>Upper bound on the frames one <see cref="RunBrain"/> call may drive.</summary>
    public const int MaxBrainFrames = 600;

    /// <summary>Hand the reward, rows, stats, logs and match records collected by the
    /// simulation to ML-Agents and the listeners; end the episode once it finished.</summary>
    public void ApplyResults()
    {
        if (_reward != 0) AddReward(_reward);
        _reward = 0;
        foreach (var row in _techniqueRows) TechniqueEvent?.Invoke(row);
        _techniqueRows.Clear();
        foreach (var row in _practiceRows) PracticeEvent?.Invoke(row);
        _practiceRows.Clear();
        foreach (var (name, value) in _stats) Stat?.Invoke(name, value);
        _stats.Clear();
        foreach (var line in _logs) Debug.Log(line);
        _logs.Clear();
        foreach (var m in _matches) MatchEnded?.Invoke(m);
        _matches.Clear();
        if (!_finished) return;
        _finished = false;
        if (Terminal) EndEpisode(); else EpisodeInterrupted();
    }

    /// <summary>
    /// Counts consumed raw pads and brain choices, not frames.
    /// </summary>
    public long Decisions { get; private set; }
    /// <summary>
    /// Bonus stages are playable only in arcade mode; in any other phase scripted input drives the
    /// game.
    /// </summary>
    bool Playable => _s.Phase == GamePhase.Fight || (_opt.Arcade && _s.Phase == GamePhase.Bonus);

    /// <summary>
    /// True between rounds or matches, while scripted input drives the game.
    /// </summary>
    public bool InTransition => !Ended && !Playable && !_finished;
    /// <summary>True when the agent owes a decision: not paused, not in a transition,
    /// nothing pending and the brain (if any) waiting for one.</summary>
    public bool NeedsDecision => !_practicePaused && !InTransition && !_finished && !HasPending && !Ended &&
                                 (_brain == null || _brain.AwaitingDecision);

    /// <summary>True when the game, or the match in fixed, practice or ladder mode, is over.</summary>
    bool Terminal => _s.Phase is GamePhase.Continue or GamePhase.Ending ||
        ((_opt.FixedOpponents || _opt.Practice) && (_s.P1.RoundWins >= 2 || _s.P2.RoundWins >= 2)) ||
        (_opt.Ladder && _s.P2.RoundWins >= 2);

    /// <summary>
    /// Practice with infinite vitals is capped by the config's window frames instead of
    /// MaxEpisodeFrames.
    /// </summary>
    bool Ended => Terminal ||
        _episodeFrames >= (_opt.Practice && _practiceConfig.InfiniteVitals
            ? _practiceConfig.WindowFrames : _opt.MaxEpisodeFrames);      // optional cost-control cutoff

    /// <summary>
    /// Stop this env's trial without a match result and hand control to the player.
    /// </summary>
    public void PausePractice()
    {
        if (_practicePaused) return;
        var aborted = _matchTracker.Abort(_s, _episodeFrames, Decisions);
        if (aborted != null) AddMatch(aborted.Value);
        foreach (var m in _matches) MatchEnded?.Invoke(m);
        _matches.Clear();
        EndEpisode();
        _practicePaused = true;
    }

    /// <summary>Open the next Basic practice stage for the player (pause → Next).</summary>
    public void NextPracticeStage()
    {
        // The flag is cleared before EndEpisode, so the next episode runs normally.
        _practicePaused = false;
        EndEpisode();
    }

    /// <summary>Switch this env to the given practice profile: pause → assign → next stage.</summary>
    public void AssignPractice(string profile)
    {
        // The new profile is assigned between the pause and the next stage, so the new episode is
        // set up with it.
        PausePractice();
        _practiceArena.Assign(profile);
        NextPracticeStage();
    }

    /// <summary>
    /// What the shaped rewards paid each term.
    /// </summary>
    public RewardMemory RewardMemory => _trade;

    /// <summary>
    /// CSV header of the per-frame log, one row per emulator step.
    /// </summary>
    public const string FrameLogHeader =
        "env,episode,frame,stage,round_timer,p1_hp,p2_hp,p1_x,p1_y,p2_x,p2_y,p1_state,p2_state,"
        + "p1_facing_right,p2_facing_right,p1_hit_not_blocked,p2_hit_not_blocked,"
        + "p1_round_wins,p2_round_wins,p1_pad";

    /// <summary>
    /// Writes one CSV row per Advance call, so a multi-frame step produces a single row for its
    /// final frame. The gzip file is created on first use, one per env: a FrameLogFile of
    /// "logs/run" with Id 0 writes "logs/run_env01.csv.gz".
    /// </summary>
    void LogFrame(in GameState s, PadButtons pad)
    {
        if (string.IsNullOrEmpty(_opt.FrameLogFile)) return;
        if (_frameLog == null)
        {
            // gzip at the fastest level, one file per env.
            var path = _opt.FrameLogFile + $"_env{Id + 1:00}.csv.gz";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            _frameLog = new StreamWriter(new GZipStream(File.Create(path), CompressionLevel.Fastest));
            _frameLog.WriteLine(FrameLogHeader);
        }
        _frameLog.WriteLine(string.Join(",",
            Id + 1, _episode, s.Frame, s.Stage + 1, s.RoundTimer, s.P1.Health, s.P2.Health,
            s.P1.X, s.P1.Y, s.P2.X, s.P2.Y, s.P1.State, s.P2.State,
            s.P1.FacingRight ? 1 : 0, s.P2.FacingRight ? 1 : 0,
            s.P1.HitNotBlocked ? 1 : 0, s.P2.HitNotBlocked ? 1 : 0,
            s.P1.RoundWins, s.P2.RoundWins, (int)pad));
    }

    // Headless and test-host builds can reject a shutdown flush; the captured frames stay on disk.
    void OnDestroy()
    {
        try { _frameLog?.Dispose(); } catch {}
        _frameLog = null;
    }

    /// <summary>
    /// Runs one emulator step and does all per-step bookkeeping: frame log, round-end snapshot,
    /// tracker updates, the mode's reward, situation scaling, match, curriculum and stage tracking,
    /// and finally practice vitals and ladder progress.
    /// </summary>
    void Advance(PadButtons pad, int frames)
    {
        var prev = _s;
        _s = _step(pad, frames);
        LogFrame(_s, pad);
        // Any step leaving a Fight frame, other than one into Bonus, replaces the snapshot, so
        // after a round ends it holds the first post-fight state.
        if (prev.Phase == GamePhase.Fight && _s.Phase != GamePhase.Bonus)
        {
            _roundEndState = _s; _hasRoundEndState = true;
        }
        _episodeFrames += frames;
        // Multi-frame steps let the brain observe the result; single-frame steps come from
        // RunBrain, where the brain sees each state through Step.
        if (_brain != null && frames > 1) _brain.Observe(ref _s);
        if (_brain != null && _brain.LastChoice.Valid)
            _trade.NoteTask(FightTasks.IsLocomotion(_brain.LastChoice.Task),
                FightTasks.IsAttack(_brain.LastChoice.Task),
                _brain.LastChoice.Frame, FightTasks.IsJump(_brain.LastChoice.Task));
        // The modern trackers observe every step, including transitions, with the brain's last
        // task and button, or zero without a brain.
        if (_opt.ModernRewards) _actionCredit.Observe(ref prev, ref _s, pad, _brain?.LastChoice.Task ?? 0);
        _approachContactReward = _opt.ModernRewards && (_opt.ApproachHitBonus > 0f || _opt.ApproachGuardBonus > 0f)
            ? _approachContact.Observe(ref prev, ref _s, pad, _brain?.LastChoice.Task ?? 0)
            : 0;
        _sizedRewards = _opt.ModernRewards && _opt.SizedContactBonuses ? _sizedContact.Observe(ref prev, ref _s, pad, _brain?.LastChoice.Task ?? 0, _brain?.LastChoice.Button ?? 0) : default;
        // Exactly one reward path runs per step: practice, then ladder, then modern arcade
        // rewards, then the configured reward set.
        var reward = _opt.Practice ? PracticeReward(prev, _s, pad, out var evt)
            : _opt.Ladder ? LadderReward(prev, _s, out evt)
            : _opt.ModernRewards ? ArcadeReward(prev, _s, out evt)
            : _opt.Rewards.Step(ref prev, ref _s, 0, out evt, _trade);
        if (_situ != null) reward = SituationStep(prev, reward);
        _reward += reward;
        if (_opt.FrameDiscount) _frameReward.Add(reward, frames);
        // In arcade mode rewards earned on or into the bonus stage do not count toward the match
        // reward.
        if (!_opt.Arcade || (prev.Phase != GamePhase.Bonus && _s.Phase != GamePhase.Bonus)) _matchReward += reward;
        if (evt == "round won" || evt == "match won") _stats.Add(("SF2/RoundWin", 1f));
        if (evt == "round lost" || evt == "round timed out") _stats.Add(("SF2/RoundWin", 0f));
        if ((evt == "round won" || evt == "match won" || evt == "round lost" || evt == "round timed out") &&
            _s.Has(GameStateFields.P2CharId))
            _stats.Add(($"SF2/OpponentRoundWin/{_curriculum.Pool.OpponentName(_s.P2.CharId)}",
                evt == "round lost" || evt == "round timed out" ? 0f : 1f));
        // Damage totals use only steps starting in Fight, with negative health clamped to 0.
        if (prev.Phase == GamePhase.Fight)
        {
            _execution.Step(prev, _s, pad);
            _dealt += Mathf.Max(0, prev.P2.Health - Mathf.Max(0, _s.P2.Health));
            _taken += Mathf.Max(0, prev.P1.Health - Mathf.Max(0, _s.P1.Health));
        }
        if (evt == "match won")
        {
            // The curriculum records only the first match win of an episode, and only without
            // modern rewards.
            if (!_opt.ModernRewards && !_wonMatch) _curriculum.RecordWin(_start);
            _wonMatch = true;
            _stats.Add(("SF2/MatchWin", 1f));
        }
        if (evt == "game over") _stats.Add(("SF2/MatchWin", 0f));

        var completedMatch = _matchTracker.Step(prev, _s, _episodeFrames, _episode, _start?.Stage ?? 0,
            _opt.Practice ? $"practice_{_practiceArena.Mode}" : _opt.Ladder ? "ladder" : _opt.FixedOpponents ? "fixed" : "arcade",
            Decisions);
        if (completedMatch != null) AddMatch(completedMatch.Value);

        // New stage starts are added to the curriculum pool only without modern rewards.
        var discovered = _opt.ModernRewards ? null : _curriculum.TryAddToPool(_emu, _s);
        if (discovered != null) _logs.Add($"[SF2AI] agent {Id}: new stage start saved {discovered.File}");
        if (_s.Has(GameStateFields.Stage)) _bestStage = Mathf.Max(_bestStage, _s.Stage + 1);
        if (_opt.Arcade && !_opt.FixedOpponents && _s.Phase == GamePhase.Fight && _s.Has(GameStateFields.Stage))
        {
            var s = _s.Stage + 1;
            // Stages above 12 are ignored, and each stage is reported once per episode.
            if (s > _arcadeStageReached && s <= 12)
            {
                _arcadeStageReached = s;
                _stats.Add(("SF2/ArcadeStageEntered", s));
            }
        }
        // Vitals are restored after the reward was computed, so each step's damage is still
        // measured before the health is refilled.
        if (_opt.Practice) _s = _practiceArena.RestoreVitals();

        // Ladder progress is checked after the reward step, which sees the same round-win
        // transition.
        if (_opt.Ladder) LadderStep(prev);
    }

    /// <summary>
    /// Adds this step's situation reward, reports the per-round situation counts, and
    /// scales the step reward by the situation multiplier when one is configured.
    /// </summary>
    float SituationStep(in GameState prev, float r)
    {
        var paid = _situ.Step(prev, _s);
        r += paid;
        _situRound += paid;
        // With SituationReclaim, situation payments also count toward the ladder episode reward
        // that a lost match subtracts.
        if (_opt.Ladder && _opt.SituationReclaim) _ladderEpisodeReward += paid;
        // A non-empty RoundCounts ends a round's report: the counts and the summed situation
        // reward are queued and the sum is reset.
        if (_situ.RoundCounts.Count > 0)
        {
            foreach (var (name, value) in _situ.RoundCounts) _stats.Add(($"SF2/Situation/{name}", value));
            _stats.Add(("SF2/SituationReward", _situRound));
            _situRound = 0;
        }
        // The multiplier scales the whole step reward including the situation payment: a base of
        // 0.1 plus 0.05 with multiplier 2 gives 0.3.
        if (_opt.Situations.HasMultipliers)
            r *= _situ.Multiplier(_s, _s.Has(GameStateFields.P2CharId) ? _curriculum.Pool.OpponentName(_s.P2.CharId) : null);
        return r;
    }

    /// <summary>Ladder progress: when a match is decided, record the result and move up a rung on a win.</summary>
    void LadderStep(in GameState prev)
    {
        // Only the step where a side first reaches two round wins counts; if both reach it
        // together, the match counts as a loss.
        bool win = _s.P1.RoundWins >= 2 && prev.P1.RoundWins < 2, loss = _s.P2.RoundWins >= 2 && prev.P2.RoundWins < 2;
        if (!win && !loss) return;
        var won = win && !loss;
        int defeated = _s.Has(GameStateFields.Stage) ? _s.Stage + 1 : _ladderStage;
        string opponent = _s.Has(GameStateFields.P2CharId) ? _curriculum.Pool.OpponentName(_s.P2.CharId) : null;
        if (!_opt.LadderReadOnly && _ladder != null) _ladder.Record(_ladderOpp, defeated, won, opponent);
        _stats.Add(($"SF2/Ladder/{_ladderOpp}/Stage{defeated}", won ? 1f : 0f));
        // A win on rung 3 moves the run to rung 4, while a loss keeps it on rung 3.
        _ladderStage = won ? defeated + 1 : defeated;
        // A rotation slot stores its opponent and rung in the slot record, otherwise the ladder's
        // current entry is updated; read-only ladders store nothing.
        if (_ladderSlot >= 0 && _ladder != null && !_opt.LadderReadOnly) _ladder.SetSlot(_ladderSlot, $"{_ladderOpp}|{_ladderStage}");
        else if (_ladder != null && !_opt.LadderReadOnly) _ladder.SetCurrent(_ladderOpp, _ladderStage);
    }

    // ---------------- Ladder ----------------
    float LadderReward(in GameState prev, in GameState cur, out string evt)
    {
        evt = null;
        if (cur.Phase == GamePhase.Fight && prev.Phase != GamePhase.Fight) _ladderRound = default;
        // A reference, so every update below persists in _ladderRound.
        ref var round = ref _ladderRound;
        if (_opt.TechniqueRewardLog)
        {
            _technique.Observe(prev, cur);
            if (_technique.Ended != null) TraceTechnique(cur, "end", _technique.Ended.Name, 0, 0, 1, 0, 0, _technique.Ended.Id);
            if (_technique.Started)
            {
                var ch = _brain?.LastChoice ?? default;
                _technique.Current.Task = (int)ch.Task; _technique.Current.Button = (int)ch.Button;
                if (cur.P1.JumpAttack)
                {
                    // Drift is measured toward the facing side at takeoff: facing right and 12 px
                    // to the right of takeoff gives a drift of 12, so "fwd" when the jump task was
                    // not one of 5, 6 or 7.
                    var drift = (cur.P1.X - round.JumpX) * (round.JumpRight ? 1 : -1);
                    var dir = round.JumpTask == 6 ? "fwd" : round.JumpTask == 7 ? "back" : round.JumpTask == 5 ? "up"
                        : drift > 8 ? "fwd" : drift < -8 ? "back" : "up";
                    _technique.Current.Name = "air_" + (cur.P1.Y < prev.P1.Y ? "falling" : "rising") + "_" + dir;
                }
                TraceTechnique(cur, "start", _technique.Current.Name, 0, 0, 1, 0, 0, -1);
                // A commanded special counts as executed when a special with the commanded id
                // starts; the extra column holds the frames it took.
                if (_cmdFrame >= 0 && cur.P1.State == PlayerStates.Special && cur.P1.SpecialId == _cmdSpecial)
                {
                    TraceTechnique(cur, "command_ok", "special_" + _cmdSpecial, 0, 0, 1, 0, cur.Frame - _cmdFrame, -1, _cmdChoice);
                    _cmdFrame = -1;
                }
            }
            // Runs once per new brain choice. Qcf, Dp and Qcb are mapped to the special ids 0, 4
            // and 2, which a later special start is compared with.
            if (_brain != null && _brain.LastChoice.Valid && _brain.LastChoice.Frame != _logChoiceFrame)
            {
                _logChoiceFrame = _brain.LastChoice.Frame;
                var choice = _brain.LastChoice;
                var special = choice.Task == FightTask.Qcf ? 0
                    : choice.Task == FightTask.Dp ? 4
                    : choice.Task == FightTask.Qcb ? 2 : -1;
                // A command still unresolved when the next decision arrives is logged as failed.
                if (_cmdFrame >= 0)
                {
                    TraceTechnique(cur, "command_fail", "special_" + _cmdSpecial, 0, 0, 1, 0, cur.Frame - _cmdFrame, -1, _cmdChoice, "next_decision");
                    _cmdFrame = -1;
                }
                if (special >= 0)
                {
                    _cmdFrame = cur.Frame; _cmdSpecial = special; _cmdChoice = choice;
                    TraceTechnique(cur, "command", "special_" + special, 0, 0, 1, 0, 0, -1, choice);
                }
            }
            // A command whose special has not started within 45 frames is logged as a timeout
            // failure.
            if (_cmdFrame >= 0 && cur.Frame - _cmdFrame > 45)
            {
                TraceTechnique(cur, "command_fail", "special_" + _cmdSpecial, 0, 0, 1, 0, cur.Frame - _cmdFrame, -1, _cmdChoice, "timeout");
                _cmdFrame = -1;
            }
            if (cur.Has(GameStateFields.P1Attacked) && cur.P2.State == PlayerStates.Hit && (prev.P2.State != PlayerStates.Hit || cur.P2.HitNotBlocked != prev.P2.HitNotBlocked))
            {
                var source = _technique.DamageSource(cur);
                TraceTechnique(cur, cur.P2.HitNotBlocked ? "contact_hit" : "contact_guard", source.Name, 0, 0, 1, 0, 0, source.Id);
            }
            if (cur.Has(GameStateFields.P2Attacked) &&
                ((cur.P1.State == PlayerStates.Hit && prev.P1.State != PlayerStates.Hit) || (cur.P1.State == PlayerStates.Throw && prev.P1.State != PlayerStates.Throw)))
            {
                var by = OpponentMove(prev, cur);
                round.LastTakenBy = by;
                TraceTechnique(cur, cur.P1.State == PlayerStates.Throw ? "taken_throw" : cur.P1.HitNotBlocked ? "taken_hit" : "taken_guard",
                    by, 0, 0, 1, 0, 0, -1, null, "my_state_" + prev.P1.State);
            }
            if (prev.P1.Health >= 0 && cur.P1.Health < prev.P1.Health)
                TraceTechnique(cur, "taken_damage", round.LastTakenBy ?? OpponentMove(prev, cur),
                    prev.P1.Health - System.Math.Max(0, cur.P1.Health), 0, 1, 0, 0, -1);
        }

        // MyBall stays true while any own fireball exists after one spawned, and ProjFrame records
        // the last frame it did, so damage within two frames of it can count as fireball damage.
        if (cur.Has(GameStateFields.Projectiles))
        {
            var ownNow = OwnFireball.AnyOwn(cur);
            var ownBefore = OwnFireball.AnyOwn(prev);
            if (OwnFireball.Spawned(prev, cur, _opt.Character)) { round.MyBall = true; round.CastProjectile = true; }
            if (!ownNow && !ownBefore) round.MyBall = false;
            if (round.MyBall) round.ProjFrame = cur.Frame;
        }

        // At least 1, so a missing max health cannot divide by zero.
        float maxHp = System.Math.Max(1, cur.MaxHealth);
        var r = 0f;
        var attacking = cur.P1.State == PlayerStates.Attack || cur.P1.State == PlayerStates.Special || (cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag);
        var wasAttacking = prev.P1.State == PlayerStates.Attack || prev.P1.State == PlayerStates.Special || (prev.P1.State == PlayerStates.Jump && prev.P1.AttackFlag);
        if (cur.P1.State == PlayerStates.Jump && prev.P1.State != PlayerStates.Jump)
        {
            round.JumpX = cur.P1.X;
            round.JumpRight = cur.P1.FacingRight;
            round.JumpTask = _brain != null ? (int)_brain.LastChoice.Task : -1;
        }
        // A new cast is counted when an attack starts, changes state, or a special changes its id
        // mid-attack; casts number the moves so damage and stun can be attributed to them.
        if (attacking && (!wasAttacking || cur.P1.State != prev.P1.State ||
            (cur.P1.State == PlayerStates.Special && cur.P1.SpecialId != prev.P1.SpecialId)))
        {
            round.Cast++;
            round.CastProjectile = false;
            round.SkillMove = null;
            if (cur.P1.State == PlayerStates.Special)
            {
                var ch = _brain?.LastChoice ?? default;
                var move = SkillCatalog.Identify(_opt.Character, cur.P1.SpecialId, ch.Valid, ch.Task, ch.Button);
                // Skill casts are counted per move per round; CastValue is paid from the
                // FromNth-th cast on, and at most PerRound times when PerRound is positive. With
                // FromNth 3 and PerRound 2, the third and fourth casts pay and the fifth does not.
                if (move != null && _opt.EffectiveSkills.TryGetValue(move, out var skill))
                {
                    round.Skills ??= new Dictionary<string, SkillRound>();
                    if (!round.Skills.TryGetValue(move, out var sr)) round.Skills[move] = sr = new SkillRound();
                    sr.Count++;
                    sr.Cast = round.Cast;
                    round.SkillMove = move;
                    if (skill.CastValue != 0f && sr.Count >= skill.FromNth &&
                        (skill.PerRound <= 0 || sr.Paid < skill.PerRound))
                    {
                        r += skill.CastValue;
                        sr.Paid++;
                        sr.PenaltyCast = round.Cast;
                        _stats.Add((move == "tatsumaki" ? "SF2/Ladder/TatsumakiPenalty" : "SF2/Ladder/Skill/" + move, 1f));
                    }
                }
            }
            // A jump attack made while descending and more than 16 px forward of takeoff marks the
            // cast as a falling attack for the damage multiplier.
            if (cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag && cur.P1.Y < prev.P1.Y &&
                (cur.P1.X - round.JumpX) * (round.JumpRight ? 1 : -1) > 16)
                round.FallCast = round.Cast;
        }

        var dealt = prev.P2.Health >= 0 ? System.Math.Max(0, prev.P2.Health - System.Math.Max(0, cur.P2.Health)) : 0;
        var taken = prev.P1.Health >= 0 ? System.Math.Max(0, prev.P1.Health - System.Math.Max(0, cur.P1.Health)) : 0;
        // A double KO pays neither damage dealt nor damage taken.
        if (cur.P1.Health == 0 && cur.P2.Health == 0 && dealt > 0 && taken > 0) { dealt = 0; taken = 0; }
        var stun = (cur.P2.State == PlayerStates.Hit && cur.P2.HitNotBlocked) || (cur.P2.State == 6 && round.InStun);
        // Damage more than LadderComboGapFrames after the last damage ends the stun chain, so a
        // fresh chain can start.
        if (dealt > 0 && round.InStun && cur.Frame - round.HpFrame > _opt.LadderComboGapFrames)
        {
            round.InStun = false;
            round.StunCasts = 0;
        }
        if (dealt > 0) { round.HpFrame = cur.Frame; round.HpCast = round.Cast; }
        if (stun && !round.InStun)
        {
            round.InStun = true;
            round.StunCasts = 1;
            // Damage up to 3 frames before the stun began is credited to the cast that dealt it;
            // otherwise the current cast starts the chain.
            round.StunCast = cur.Frame - round.HpFrame <= 3 ? round.HpCast : round.Cast;
        }
        else if (stun && dealt > 0 && round.HpCast != round.StunCast)
        {
            round.StunCasts++;
            round.StunCast = round.HpCast;
        }
        // A combo needs damage during stun from at least a second distinct cast.
        var combo = stun && dealt > 0 && round.StunCasts >= 2;
        if (!stun) round.InStun = false;

        if (dealt > 0)
        {
            var skillMultiplier = 1f;
            if (round.SkillMove != null && round.Skills != null && round.Skills.TryGetValue(round.SkillMove, out var sr) &&
                round.HpCast == sr.Cast && sr.Count > 0 && _opt.EffectiveSkills.TryGetValue(round.SkillMove, out var skill))
            {
                // A skill excluded from combos loses the count for this cast, and any cast penalty
                // already paid for it is refunded.
                if (combo && skill.ExcludeCombo && sr.ComboCast != sr.Cast)
                {
                    sr.ComboCast = sr.Cast;
                    sr.Count--;
                    if (sr.PenaltyCast == sr.Cast)
                    {
                        r -= skill.CastValue;
                        sr.Paid--;
                        sr.PenaltyCast = 0;
                    }
                }
                // Past FullDamageCasts casts the skill's damage is scaled by
                // AfterDamageMultiplier; IgnoreChip zeroes guarded damage.
                var after = (!skill.ExcludeCombo || (!combo && sr.ComboCast != sr.Cast)) &&
                    skill.FullDamageCasts > 0 && sr.Count > skill.FullDamageCasts ? skill.AfterDamageMultiplier : 1f;
                skillMultiplier = skill.IgnoreChip && cur.P2.State == PlayerStates.Hit && !cur.P2.HitNotBlocked ? 0f : after * skill.DamageMultiplier;
            }
            var falling = round.FallCast > 0 && round.HpCast == round.FallCast ? _opt.LadderFallingMultiplier : 1f;
            var melee = attacking && (cur.P1.State != PlayerStates.Special || !round.CastProjectile);
            var fireball = round.ProjFrame > 0 && cur.Frame - round.ProjFrame <= 2 && !melee ? _opt.LadderHadokenMultiplier : 1f;
            if (fireball > 1f) _stats.Add(("SF2/Ladder/HadokenDamageHP", dealt));
            // For example 20 hp dealt against a max health of 144 gives about 0.139, before the
            // falling, skill and fireball factors.
            var value = dealt / maxHp * falling * skillMultiplier * fireball;
            float pay;
            // Combo pay is the base times the chain length, capped at 10, minus what was already
            // paid. A single hit worth 0.1 pays 0.1; a second cast worth 0.1 makes the base 0.2
            // and the total 0.4, so 0.3 is paid.
            if (combo)
            {
                round.ComboBase += value;
                var total = round.ComboBase * System.Math.Min(10, round.StunCasts);
                pay = total - round.ComboPaid;
                round.ComboPaid = total;
            }
            else
            {
                round.ComboBase = value;
                round.ComboPaid = value;
                pay = value;
            }
            r += pay;
            round.DealtReward += pay;
            round.TakenP2 += dealt;
            if (_opt.TechniqueRewardLog)
            {
                var source = _technique.DamageSource(cur);
                TraceTechnique(cur, "damage", source.Name, dealt, dealt / maxHp, falling * skillMultiplier * fireball, pay, 0, source.Id, null,
                    stun ? "combo_hit_" + round.StunCasts : "single");
            }
        }
        if (taken > 0)
        {
            // Damage taken is charged at the full normalized value times the taken multiplier,
            // with no combo scaling.
            r -= taken / maxHp * _opt.LadderTakenMultiplier;
            round.TakenP1 += taken;
        }

        round.Dodge.IgnorePassSpecial = _opt.LadderRepeatSpecialId != 2;
        var dodges = round.Dodge.Step(prev, cur);
        if (_opt.TechniqueRewardLog && round.Dodge.Settled != null)
        {
            TraceTechnique(cur, "projectile", "opponent_projectile", 0, 0, 1, 0, 0, -1, null, round.Dodge.Settled);
            round.Dodge.Settled = null;
        }
        // Dodges pay at most LadderDodgeRewardsPerRound times per round; extra dodges pay nothing.
        while (dodges > 0 && round.DodgeRewards < _opt.LadderDodgeRewardsPerRound)
        {
            round.DodgeRewards++;
            r += _opt.LadderDodgeReward;
            _stats.Add(("SF2/Ladder/ProjectileDodgeReward", 1f));
            dodges--;
        }

        // The round bonus is timer times 100 plus 30000 for a perfect round or remaining health
        // times 100, then scaled: timer 40 and health 90 with a scale of 0.0001 gives 1.3.
        var timer = cur.Has(GameStateFields.RoundTimer) ? System.Math.Max(0, cur.RoundTimer) : 0;
        if (cur.P1.RoundWins > prev.P1.RoundWins)
        {
            r += (timer * 100 + (round.TakenP1 == 0 ? 30000 : System.Math.Max(0, cur.P1.Health) * 100)) * _opt.LadderBonusScale;
            evt = cur.P1.RoundWins >= 2 ? "match won" : "round won";
        }
        if (cur.P2.RoundWins > prev.P2.RoundWins)
        {
            // A lost round costs the opponent's bonus and takes back all damage reward paid this
            // round; losing the match also takes back the positive ladder episode reward.
            r -= (timer * 100 + (round.TakenP2 == 0 ? 30000 : System.Math.Max(0, cur.P2.Health) * 100)) * _opt.LadderBonusScale;
            r -= round.DealtReward;
            round.DealtReward = 0;
            evt = "round lost";
            if (cur.P2.RoundWins >= 2) r -= System.Math.Max(0f, _ladderEpisodeReward);
        }
        if (cur.P1.RoundWins > prev.P1.RoundWins) round.DealtReward = 0;
        if (_opt.TechniqueRewardLog && (cur.P1.RoundWins > prev.P1.RoundWins || cur.P2.RoundWins > prev.P2.RoundWins))
        {
            var won = cur.P1.RoundWins > prev.P1.RoundWins;
            TraceTechnique(cur, "round_end", won ? "round_won" : "round_lost", 0, 0, 1, 0, 0, -1, null,
                (won ? (round.TakenP1 == 0 ? "perfect" : "win") : (round.TakenP2 == 0 ? "perfect_loss" : "loss"))
                + "|timeout_" + (timer == 0 ? 1 : 0) + "|last_hit_by_" + (round.LastTakenBy ?? "none"));
        }
        // Penalties are included, so a lost match leaves the episode sum reduced accordingly.
        _ladderEpisodeReward += r;
        return r;
    }

    // ---------------- Practice tasks ----------------
    readonly List<string> _practiceRows = new List<string>();
    /// <summary>
    /// Direction of the last jump, classified from the pad at takeoff; OnEpisodeBegin resets it to
    /// "none".
    /// </summary>
    string _practiceJump = "none";
    /// <summary>
    /// Snapshot taken when a trial starts, keyed by trial number and copied into every later row of
    /// the same trial.
    /// </summary>
    readonly Dictionary<int, (TaskChoice Task, long Frame, int Distance, string Jump, float Vy, int Walk)> _practiceStarts =
        new Dictionary<int, (TaskChoice, long, int, string, float, int)>();
    readonly NonProjectileSpecialTracker _specialWhiff = new NonProjectileSpecialTracker();
    readonly TatsumakiDamageTracker _tatsumakiDamage = new TatsumakiDamageTracker();
    readonly ApproachContactTracker _approachContact = new ApproachContactTracker();
    readonly ArcadeActionCredit _actionCredit = new ArcadeActionCredit();
    readonly SizedContactTracker _sizedContact = new SizedContactTracker();
    /// <summary>
    /// One-based round number written in technique rows; ArcadeReward increments it when a round is
    /// decided.
    /// </summary>
    int _traceRound = 1;
    readonly TechniqueRewardTrace _technique = new TechniqueRewardTrace();
    readonly List<string> _techniqueRows = new List<string>();
    float _roundTimerCost; bool _roundTimedOut;

    /// <summary>
    /// Lets the practice reward tracker score the step and writes one CSV row per event it reports,
    /// with the trial's start snapshot attached.
    /// </summary>
    float PracticeReward(in GameState prev, in GameState cur, PadButtons pad, out string evt)
    {
        evt = null;
        if (cur.P1.RoundWins > prev.P1.RoundWins) evt = cur.P1.RoundWins >= 2 ? "match won" : "round won";
        else if (cur.P2.RoundWins > prev.P2.RoundWins) evt = "round lost";
        // A jump leaving stance or crouch with Up held is neutral without Left or Right; otherwise
        // forward when the horizontal direction matches the facing (Right while facing right) and
        // back when it does not.
        if ((prev.P1.State == PlayerStates.Stance || prev.P1.State == PlayerStates.Crouch) && cur.P1.State == PlayerStates.Jump && (pad & PadButtons.Up) != 0)
            _practiceJump = (pad & (PadButtons.Left | PadButtons.Right)) == 0 ? "neutral"
                : ((pad & PadButtons.Right) != 0) == prev.P1.FacingRight ? "forward" : "back";
        var reward = _practiceReward.Step(prev, cur, pad, _brain.LastChoice.Task, _brain.LastChoice.Button, _practiceJump);
        var inv = CultureInfo.InvariantCulture;
        foreach (var e in _practiceReward.Events)
        {
            // Practice events are summed into the Dealt term for damage, GuardSuccess for guards,
            // PracticeCombo for combo bonuses and PracticeFailure for the rest.
            var term = e.Kind == "damage" ? RewardTerms.Dealt : e.Kind == "guard_success" ? RewardTerms.GuardSuccess : e.Kind == "combo_bonus" ? RewardTerms.PracticeCombo : RewardTerms.PracticeFailure;
            _trade.Terms[term] += e.Reward;
            _stats.Add(($"SF2/Practice/{_practiceArena.Profile}/{e.Kind}", 1f));
            if (e.Kind == "attack_success" || e.Kind == "attack_failure")
            {
                JumpMaskLog.Result(_practiceArena.Profile, _pressAirFrame, e.Kind == "attack_success", cur.Distance);
                _pressAirFrame = -1;
            }
            if (e.Reward != 0f) _stats.Add(("SF2/PracticeReward/" + e.Kind, e.Reward));
            var choice = _brain.LastChoice;
            // Attack trials store our brain's choice; other practice modes store the opponent's
            // choice.
            if (e.Kind == "attempt_start" || e.Kind == "attempt_unqualified")
                _practiceStarts[e.Trial] = (_practiceArena.Mode == "attack" ? choice : _practiceArena.OpponentChoice,
                    cur.Frame, cur.Distance, _practiceJump, (float)_brain.View.Vy, _execution.WalkDistance);
            // A trial without a start snapshot writes default values, with "none" as its jump.
            _practiceStarts.TryGetValue(e.Trial, out var start);
            // Reward and expected HP use the round-trip format in the invariant culture, so the
            // CSV always has "." decimals.
            _practiceRows.Add(string.Join(",",
                System.DateTimeOffset.Now.ToString("O"), PracticeRow, _episode, cur.Frame,
                _practiceArena.Mode, _practiceArena.Profile, _practiceArena.Seed, e.Kind, e.Trial,
                (int)choice.Task, (int)choice.Button, cur.Distance,
                cur.P1.X, cur.P1.Y, cur.P2.X, cur.P2.Y, cur.P1.State, cur.P2.State,
                (int)pad, (int)_practiceArena.LastOpponentPad, e.Damage, e.Reward.ToString("R", inv),
                _practiceJump, _brain.View.Vy, _execution.WalkDistance, cur.P1.Health, cur.P2.Health,
                start.Frame, (int)start.Task.Task, (int)start.Task.Button, start.Distance,
                start.Jump ?? "none", start.Vy, start.Walk, e.ExpectedHP.ToString("R", inv), e.AttackType ?? ""));
        }
        return reward;
    }

    // ---------------- Arcade ----------------
    readonly float[] _obs = new float[ObservationEncoder.Size];
    readonly float[] _tobs = new float[TaskObservation.Size];
    readonly FrameRewardAccumulator _frameReward = new FrameRewardAccumulator();
    /// <summary>
    /// A value of -1 means no previous mask frame or no first combo move yet.
    /// </summary>
    long _maskFrame = -1; long _comboFirstFrame = -1;
    int _lastMaskAirFrame = -1;
    bool _comboSecondChosen, _comboWindowAtMask;
    long _jumpFrame = -1;
    int _pressAirFrame = -1;
    readonly SF2AI.Core.RewardMemory _trade = new SF2AI.Core.RewardMemory();
    long _logChoiceFrame = -1; long _cmdFrame = -1;

    /// <summary>
    /// Computes the modern arcade reward for one step. Each payment goes through Pay, which adds it
    /// to both the step reward and its RewardMemory term, except bonus-stage progress, which goes
    /// to the step reward only.
    /// </summary>
    float ArcadeReward(in GameState prev, in GameState cur, out string evt)
    {
        evt = null;
        var rw = _opt.Rewards;
        var r = 0f;
        GameState roundEnd;
        if (_opt.TechniqueRewardLog) {
            _technique.Observe(prev, cur);
            if (_technique.Ended != null) TraceTechnique(cur, "end", _technique.Ended.Name, 0, 0, 1, 0, 0, _technique.Ended.Id);
            if (_technique.Started) {
                var ch = _brain?.LastChoice ?? default; _technique.Current.Task = (int)ch.Task; _technique.Current.Button = (int)ch.Button;
                TraceTechnique(cur, "start", _technique.Current.Name, 0, 0, 1, 0, 0, -1);
            }
            if (cur.Has(GameStateFields.P1Attacked) && cur.P2.State == PlayerStates.Hit && (prev.P2.State != PlayerStates.Hit || cur.P2.HitNotBlocked != prev.P2.HitNotBlocked)) { var s = _technique.DamageSource(cur); TraceTechnique(cur, cur.P2.HitNotBlocked ? "contact_hit" : "contact_guard", s.Name, 0, 0, 1, 0, 0, s.Id); }
        }
        // Sized contact bonuses are paid on the step the tracker reports them, traced against the
        // cast that started the contact.
        if (_sizedRewards.JumpContact > 0) { Pay(RewardTerms.JumpContact, _sizedRewards.JumpContact); _stats.Add(("SF2/JumpContactReward", _sizedRewards.JumpContact)); TraceTechnique(cur, "jump_bonus", _sizedContact.ContactTechnique, 0, 0, 1, 0, _sizedRewards.JumpContact, _technique.FindFrame(_sizedContact.ContactStartedFrame)?.Id ?? 0); }
        if (_sizedRewards.MoveContact > 0) { Pay(RewardTerms.MoveContact, _sizedRewards.MoveContact); _stats.Add(("SF2/MoveContactReward", _sizedRewards.MoveContact)); TraceTechnique(cur, "move_bonus", _sizedContact.ContactTechnique, 0, 0, 1, 0, _sizedRewards.MoveContact, _technique.FindFrame(_sizedContact.ContactStartedFrame)?.Id ?? 0); }
        if (_sizedRewards.OwnGuard > 0) { Pay(RewardTerms.GuardSuccess, _sizedRewards.OwnGuard); _stats.Add(("SF2/OwnGuardReward", _sizedRewards.OwnGuard)); }
        if (_opt.TechniqueRewardLog && _sizedContact.NewGuard) TraceTechnique(cur, "guard", _sizedContact.LastGuardSpecial ? "opponent_special_or_chip" : "opponent_normal", 0, 0, 1, 0, _sizedRewards.OwnGuard, -1);
        const GameStateFields timerFields = GameStateFields.P1Health | GameStateFields.P2Health | GameStateFields.RoundTimer;
        // Time runs out when a fight step that does not enter Bonus takes a positive timer to 0
        // while both health values are known and non-negative.
        var timerExpired = prev.Phase == GamePhase.Fight && cur.Phase != GamePhase.Bonus &&
            prev.Has(timerFields) && cur.Has(timerFields) &&
            prev.RoundTimer > 0 && cur.RoundTimer == 0 && cur.P1.Health >= 0 && cur.P2.Health >= 0;
        if (timerExpired) _roundTimedOut = true;
        // Charges the timer per tick while fighting, and also for the last tick from 1 to 0; a
        // timer above 99 is ignored.
        if (_opt.ElapsedTimerPenalty > 0 && prev.Phase == GamePhase.Fight &&
            (cur.Phase == GamePhase.Fight || (prev.RoundTimer == 1 && cur.RoundTimer == 0)) &&
            prev.Has(GameStateFields.RoundTimer) && cur.Has(GameStateFields.RoundTimer) &&
            prev.RoundTimer <= 99 && prev.RoundTimer > cur.RoundTimer && cur.RoundTimer >= 0)
        {
            var elapsed = prev.RoundTimer - cur.RoundTimer;
            // Charged when one second passed or the step covered several frames: a timer going
            // from 57 to 56 with a penalty of 0.01 costs 0.01 and adds it to the round's timer
            // cost.
            if (elapsed == 1 || cur.Frame - prev.Frame > 1)
            {
                var timeCost = elapsed * _opt.ElapsedTimerPenalty;
                _roundTimerCost += timeCost; Pay(RewardTerms.ElapsedTimer, -timeCost); _stats.Add(("SF2/ElapsedTimerPenalty", -timeCost));
                TraceTechnique(cur, "timer_penalty", "timer", 0, 0, 1, 0, -timeCost, -1);
            }
        }
        // True when TimeoutNoWin is on and this round ran out of time; the round-win reward is
        // then withheld.
        var roundWinRewarded = _opt.TimeoutNoWin && _roundTimedOut;
        roundEnd = _hasRoundEndState ? _roundEndState : cur;

        if (_approachContactReward > 0) { Pay(RewardTerms.MoveHit, _approachContactReward); _stats.Add(("SF2/ApproachContactReward", _approachContactReward)); }

        // The Tatsumaki tracker runs only when one of its options can change the reward.
        var jumpDamageControl = _opt.RoundRewardDecay || _opt.TatsumakiDamageMultiplier != 1f || _opt.IgnoreTatsumakiChip;
        if (jumpDamageControl) _tatsumakiDamage.Observe(prev, cur, _opt.SpecialDamageGraceFrames);
        if (_tatsumakiDamage.Started) { _stats.Add(("SF2/TatsumakiUse", 1f)); _stats.Add(("SF2/TatsumakiUseOrdinal", _tatsumakiDamage.UseOrdinal)); TraceTechnique(cur, "tatsumaki_cast", "special_2", 0, 0, _tatsumakiDamage.CastMultiplier, 0, 0, -1); }
        if (_opt.NonProjectileWhiffPenalty > 0f)
        {
            var whiffs = _specialWhiff.Observe(prev, cur, _opt.SpecialDamageGraceFrames);
            if (whiffs > 0)
            {
                Pay(RewardTerms.NonProjectileWhiff, -_opt.NonProjectileWhiffPenalty * whiffs);
                _stats.Add(("SF2/NonProjectileSpecialWhiffs", whiffs));
            }
        }

        // Damage rewards are taken only from fight steps not entering Bonus. With capacity 144 and
        // DamageDealt 1, an 18 hp hit pays 0.125.
        if (prev.Phase == GamePhase.Fight && cur.Phase != GamePhase.Bonus)
        {
            // Health rewards are normalized by the state's own capacity, 144 when it is unknown.
            var capacity = cur.MaxHealth > 0 ? cur.MaxHealth : 144f;
            if (prev.P2.Health >= 0 && cur.P2.Health < prev.P2.Health)
            {
                var hp = prev.P2.Health - Mathf.Max(0, cur.P2.Health);
                var raw = rw.DamageDealt * hp / capacity;
                var reward = raw;
                float damageMultiplier = 1f;
                // Tatsumaki damage is scaled by its option and the decaying cast multiplier, or
                // set to zero for guarded chip when IgnoreTatsumakiChip is on.
                if (jumpDamageControl && _tatsumakiDamage.IsTatsumakiDamage)
                {
                    var ignoreChip = _opt.IgnoreTatsumakiChip && _tatsumakiDamage.IsGuardDamage;
                    damageMultiplier = ignoreChip ? 0 : _opt.TatsumakiDamageMultiplier * _tatsumakiDamage.CastMultiplier;
                    reward *= damageMultiplier;
                    _stats.Add(("SF2/TatsumakiDamageHP", hp));
                    _stats.Add(("SF2/TatsumakiDamageReward", reward));
                    _stats.Add((ignoreChip ? "SF2/TatsumakiChipDamageIgnored" : "SF2/TatsumakiDamageReduced", 1f));
                }
                Pay(RewardTerms.Dealt, reward);
                if (_opt.TechniqueRewardLog) {
                    var source = _technique.DamageSource(cur);
                    TraceTechnique(cur, "damage", source.Name, hp, raw, damageMultiplier, reward, 0, source.Id);
                    _stats.Add(($"SF2/TechniqueDamageHP/{source.Name}", hp));
                    _stats.Add(($"SF2/TechniqueDamageReward/{source.Name}", reward));
                }
                // Pays the extra share, so the total equals the damage reward times the
                // multiplier: with 1.5, another half of the damage reward.
                if (_actionCredit.MovementDamageEligible)
                    Pay(RewardTerms.MoveHit, reward * (_opt.ArcadeMoveDamageMultiplier - 1f));
            }
            if (prev.P1.Health >= 0 && cur.P1.Health < prev.P1.Health)
            {
                var below = rw.DamageTaken * (prev.P1.Health - Mathf.Max(0, cur.P1.Health)) / capacity;
                Pay(RewardTerms.Taken, -below);
                // Damage taken while our own special was credited gets the same extra-share
                // treatment with the special taken multiplier.
                if (_actionCredit.SpecialDamageTaken)
                    Pay(RewardTerms.OwnSpecialRisk, -below * (_opt.ArcadeSpecialTakenMultiplier - 1f));
            }
        }
        if (prev.Phase != GamePhase.Bonus && cur.Phase != GamePhase.Bonus)
        {
            if (prev.Has(GameStateFields.P1RoundWins) && cur.Has(GameStateFields.P1RoundWins) && cur.P1.RoundWins > prev.P1.RoundWins)
            {
                if (!roundWinRewarded)
                {
                    Pay(RewardTerms.Round, rw.RoundWin * (cur.P1.RoundWins - prev.P1.RoundWins));
                    // The timer cost is refunded after a clean round win that did not time out and
                    // in which the opponent did not gain a round in the same step.
                    if (_opt.RefundTimerOnWin && !_roundTimedOut && cur.P2.RoundWins == prev.P2.RoundWins && _roundTimerCost > 0)
                    {
                        Pay(RewardTerms.TimerRefund, _roundTimerCost);
                        _stats.Add(("SF2/TimerPenaltyRefund", _roundTimerCost));
                        TraceTechnique(cur, "timer_refund", "timer", 0, 0, 1, 0, _roundTimerCost, -1);
                    }
                    PayVitals(true); evt = "round won";
                }
                else { _matchHadTimeoutWin = true; _timeoutWins++; evt = "round timed out"; }
            }
            if (prev.Has(GameStateFields.P2RoundWins) && cur.Has(GameStateFields.P2RoundWins) && cur.P2.RoundWins > prev.P2.RoundWins)
            {
                Pay(RewardTerms.Round, -rw.RoundLoss * (cur.P2.RoundWins - prev.P2.RoundWins));
                PayVitals(false); evt = "round lost";
            }
        }
        // Runs on the step P1 first reaches two round wins; a 2-0 match pays MatchWin and a 2-1
        // match pays ArcadeMatchWinAfterLoss, unless a timeout win withheld the match reward.
        if (prev.Phase != GamePhase.Bonus && cur.Phase != GamePhase.Bonus &&
            prev.Has(GameStateFields.P1RoundWins) && cur.Has(GameStateFields.P1RoundWins) &&
            prev.P1.RoundWins < 2 && cur.P1.RoundWins == 2)
        {
            // Nothing for a match whose win came from a timed-out round.
            Pay(RewardTerms.Match, _opt.TimeoutNoWin && (_matchHadTimeoutWin || roundWinRewarded) ? 0f
                : (cur.P2.RoundWins == 0 ? rw.MatchWin : _opt.ArcadeMatchWinAfterLoss));
            // Without per-round vitals, the remaining health and time are paid once at the match
            // win.
            if (!_opt.RoundEndVitals) {
                if (!_opt.TimeoutNoWin || !(_matchHadTimeoutWin || roundWinRewarded)) {
                    // A win with 72 of 144 hp and ArcadeWinHealthMax 1 pays 0.5.
                    if (cur.Has(GameStateFields.P1Health) && cur.MaxHealth > 0) { float v = _opt.ArcadeWinHealthMax * Mathf.Max(0, Mathf.Min(1, (float)cur.P1.Health / cur.MaxHealth)); Pay(RewardTerms.WinHealth, v); _stats.Add(("SF2/WinHealthReward", v)); }
                }
                if (!_opt.TimeoutNoWin || !(_matchHadTimeoutWin || roundWinRewarded)) {
                    // A timer of 66 pays two thirds of ArcadeWinTimeMax; timers above 99 pay the
                    // full value.
                    if (cur.Has(GameStateFields.RoundTimer) && cur.RoundTimer >= 0) { float v = _opt.ArcadeWinTimeMax * Mathf.Min(1, cur.RoundTimer / 99f); Pay(RewardTerms.WinTime, v); _stats.Add(("SF2/WinTimeReward", v)); }
                }
            }
            evt = roundWinRewarded ? "round timed out" : (_opt.TimeoutNoWin && _matchHadTimeoutWin) ? "round won" : "match won";
        }
        // The time-over penalty is charged even on a step that also settles the round.
        if (timerExpired) { Pay(RewardTerms.TimeOver, -rw.TimeOver); _stats.Add(("SF2/TimeOverPenalty", rw.TimeOver)); }
        if (cur.Phase == GamePhase.Continue && prev.Phase != GamePhase.Continue) { Pay(RewardTerms.GameOver, -rw.GameOver); evt = "game over"; }
        if (cur.Phase == GamePhase.Ending && prev.Phase != GamePhase.Ending) { Pay(RewardTerms.Ending, rw.Ending); evt = "ending"; }
        // Bonus-stage progress pays only its increases, collected in _bonusReward until the stage
        // ends.
        if (prev.Phase == GamePhase.Bonus && cur.Phase == GamePhase.Bonus &&
            prev.Has(GameStateFields.BonusProgress) && cur.Has(GameStateFields.BonusProgress))
        { float v = _opt.BonusProgressReward * Mathf.Max(0, cur.BonusProgress - prev.BonusProgress); r += v; _bonusReward += v; }
        if (prev.Phase == GamePhase.Bonus && cur.Phase != GamePhase.Bonus)
        {
            _stats.Add(("SF2/BonusReward", _bonusReward)); _bonusReward = 0;
            _stats.Add(("SF2/BonusCompleted", 1f));
        }

        // A decided round clears the per-round contact, Tatsumaki and timer accounting.
        if (cur.P1.RoundWins > prev.P1.RoundWins || cur.P2.RoundWins > prev.P2.RoundWins)
        {
            TraceTechnique(cur, roundWinRewarded ? "round_end_timeout" : cur.P1.RoundWins > prev.P1.RoundWins ? "round_end_win" : "round_end_loss", "round", 0, 0, 1, 0, 0, -1);
            _sizedContact.ResetRoundRewards();
            _tatsumakiDamage.ResetRoundRewards();
            _roundTimerCost = 0; _roundTimedOut = false; _traceRound++;
        }
        return r;

        // Captures r, so every payment adds to the returned step reward and to the term's running
        // total.
        void Pay(int term, float value) { r += value; _trade.Terms[term] += value; }

        // With per-round vitals, pays the winner's remaining health and time from the round-end
        // snapshot; a loss charges the opponent's: losing with P2 at 72 of 144 hp and
        // ArcadeWinHealthMax 1 costs 0.5.
        void PayVitals(bool won)
        {
            if (!_opt.RoundEndVitals) return;
            float sign = won ? 1f : -1f;
            SF2AI.Core.PlayerState player = won ? roundEnd.P1 : roundEnd.P2;
            GameStateFields field = won ? GameStateFields.P1Health : GameStateFields.P2Health;
            if (roundEnd.Has(field) && roundEnd.MaxHealth > 0) {
                float remain = sign * _opt.ArcadeWinHealthMax * Mathf.Max(0f, Mathf.Min(1f, (float)player.Health / roundEnd.MaxHealth));
                Pay(won ? RewardTerms.WinHealth : RewardTerms.LossHealth, remain); _stats.Add((won ? "SF2/WinHealthReward" : "SF2/LossHealthPenalty", remain));
            }
            if (roundEnd.Has(GameStateFields.RoundTimer) && roundEnd.RoundTimer >= 0) {
                float secs = sign * _opt.ArcadeWinTimeMax * Mathf.Min(1f, roundEnd.RoundTimer / 99f);
                Pay(won ? RewardTerms.WinTime : RewardTerms.LossTime, secs); _stats.Add((won ? "SF2/WinTimeReward" : "SF2/LossTimePenalty", secs));
            }
        }
    }

    /// <summary>The opponent action that most likely caused what our fighter just took.</summary>
    static string OpponentMove(in GameState prev, in GameState cur)
    {
        if (cur.P1.State == PlayerStates.Throw) return "throw";
        // The current state is preferred while the opponent is attacking; otherwise the previous
        // state, as the attack may have ended on the hit frame.
        var p2 = cur.P2.State == PlayerStates.Attack || cur.P2.State == PlayerStates.Special || cur.P2.JumpAttack ? cur.P2 : prev.P2;
        if (p2.State == PlayerStates.Special) return "special_" + p2.SpecialId;
        if (p2.JumpAttack) return "air_normal";
        if (p2.State == PlayerStates.Attack) return "normal_" + p2.AtkKind + "_" + p2.AtkStrength + "_" + p2.AtkStance;
        // The two projectile slots are checked in both states for one owned by player 1.
        if (cur.Has(GameStateFields.Projectiles))
            for (var i = 0; i < 2; i++)
                if ((cur.Projectile(i).Alive && cur.Projectile(i).Owner == 1) ||
                    (prev.Projectile(i).Alive && prev.Projectile(i).Owner == 1))
                    return "projectile";
        return "unknown_state_" + p2.State;
    }

    /// <summary>
    /// Buffers one technique CSV row when the log is on. A cast id below 0 means the current cast;
    /// an explicit choice supplies the task and button instead of the cast record.
    /// </summary>
    void TraceTechnique(in GameState s, string evt, string technique, float hp = 0, float raw = 0, float multiplier = 1f, float reward = 0, float extra = 0, int castId = -1, TaskChoice? selectedChoice = null, string detail = "") {
        if (!_opt.TechniqueRewardLog) return;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var ch = selectedChoice ?? _brain?.LastChoice ?? default;
        int c = castId >= 0 ? castId : (_technique.Current?.Id ?? 0);
        var cast = selectedChoice.HasValue ? null : _technique.Find(c);
        // The outcome reads the opponent's state: Hit with HitNotBlocked is a hit, Hit without it
        // a guard, and a "guard" event is always a guard success.
        var outcome = evt == "guard" ? "guard_success" : s.P2.State == PlayerStates.Hit ? (s.P2.HitNotBlocked ? "hit" : "guard") : "unknown";
        _techniqueRows.Add(string.Join(",",
            System.DateTimeOffset.Now.ToString("O"), Id, _episode, _traceRound, s.Frame, evt, c,
            s.P1.CharId, technique ?? "unknown", cast != null ? cast.Task : (int)ch.Task, cast != null ? cast.Button : (int)ch.Button,
            hp.ToString("R", inv), raw.ToString("R", inv), multiplier.ToString("R", inv), reward.ToString("R", inv), extra.ToString("R", inv),
            _sizedContact.GuardOrdinal, _tatsumakiDamage.UseOrdinal, outcome,
            _opt.Ladder ? _ladderOpp : "", _opt.Ladder ? _ladderStage : s.Stage + 1, s.Distance,
            s.P1.State, s.P2.State, s.P2.JumpAttack ? 1 : 0, s.P1.Health, s.P2.Health, s.RoundTimer, detail));
    }

    /// <summary>
    /// Scripted demonstrator that picks a flat action allowed by the last formal mask; each action
    /// is task times 6 plus button.
    /// </summary>
    int TeacherAction()
    {
        const int B = 6;
        bool Ok(int task, int button) { var i = task * B + button; return i >= 0 && i < _lastMask.Length && _lastMask[i]; }
        int First(int task) { for (var b = 0; b < B; b++) if (Ok(task, b)) return task * B + b; return -1; }
        // Prefers the first allowed button of task index 0, then any allowed action, then action
        // 0.
        int Idle()
        {
            var none = First(0); if (none >= 0) return none;
            for (var i = 0; i < _lastMask.Length; i++) if (_lastMask[i]) return i;
            return 0;
        }
        var lessons = BasicLessonActions.Default;
        var les = _lastMaskLesson;
        if (les != null && les.StartsWith("combo_"))
        {
            var first = lessons.FirstOf(les);
            var second = lessons.SecondOf(les);
            var airborne = _s.Player(0).State == PlayerStates.Jump;
            if (ComboWindowOpen())
            {
                if (airborne) return Idle();
                var age = _s.Frame - _comboFirstFrame;
                // Ground combos wait at least three frames after the first move; jump-in combos
                // follow up as soon as the window allows.
                if ((lessons.IsJumpInCombo(les) || age >= 3) && second != null && Ok(second[0], second[1]))
                    return second[0] * B + second[1];
                return Idle();                           // the settle frame
            }
            // A grounded combo lesson strikes at 45 px or closer and walks in with task index 1
            // from further out.
            if (!lessons.IsJumpInCombo(les) && !airborne && first != null)
            {
                // Grounded setup: strike up close, walk in from further out.
                if (_lastMaskDist <= 45 && Ok(first[0], first[1])) return first[0] * B + first[1];
                var chase = First(1);
                if (_lastMaskDist > 45 && chase >= 0) return chase;
                return Idle();
            }
            if (airborne)
            {
                if (first != null && Ok(first[0], first[1])) return first[0] * B + first[1];
                return Idle();
            }
        }
        if (_s.Player(0).State == PlayerStates.Jump)
        {
            // In the air the teacher prefers button 5 of task index 8, then any air attack, unless
            // the lesson has its own attack window.
            if (Ok(8, 5)) return 8 * B + 5;
            var attack = First(8);
            if (attack < 0 || lessons.HasAttackWindow(les)) return Idle();
            return attack;
        }
        var preferred = lessons.ForceTaskOf(les);
        var band = lessons.JumpRangeOf(les);
        if (preferred < 0) return Idle();
        // The five-pixel shoulders keep the teacher's estimate off the edge.
        const int margin = 5;
        // The lesson's jump range is shrunk by the margin at both ends: a band of (60, 120)
        // accepts distances from 65 to 115.
        var minDist = band.HasValue ? band.Value.Item1 + margin : 0;
        var maxDist = band.HasValue ? band.Value.Item2 - margin : int.MaxValue;
        if (_lastMaskDist >= minDist && _lastMaskDist <= maxDist)
        {
            var first = First(preferred);
            if (first >= 0) return first;
        }
        // Too far uses task index 1 and too close task index 2; the preferred task is used outside
        // the band only when neither applies.
        var close = _lastMaskDist > maxDist ? 1 : (_lastMaskDist < minDist ? 2 : -1);
        if (close >= 0) { var a = First(close); if (a >= 0) return a; }
        var any = First(preferred);
        return any >= 0 && close < 0 ? any : Idle();
    }

    /// <summary>
    /// Supplies actions for heuristic play: the teacher when enabled, otherwise random choices
    /// among allowed actions or across the branch ranges.
    /// </summary>
    public override void Heuristic(in ActionBuffers actionsOut)
    {
        var da = actionsOut.DiscreteActions;
        if (Teacher && _brain != null && _opt.FormalCommandMask && _lastMask != null) { da[0] = TeacherAction(); return; }
        if (_brain != null)
        {
            if (_opt.FormalCommandMask)
            {
                var valid = new List<int>();
                for (var i = 0; i < TaskCount * 6; i++) if (_brain.IsChoiceAllowed(ref _s, _actions.Task(i / 6), (SF2AI.Core.Fighting.TaskButton)(i % 6))) valid.Add(i);
                // Random play picks only choices the brain allows; with none allowed it falls back
                // to the six buttons of the first task, as the action mask does.
                if (valid.Count == 0) for (var b = 0; b < 6; b++) valid.Add(b);
                // Picks uniformly among allowed flat actions, so random play never chooses a
                // masked one.
                da[0] = valid[UnityEngine.Random.Range(0, valid.Count)];
                return;
            }
            da[0] = UnityEngine.Random.Range(0, TaskCount);
            da[1] = UnityEngine.Random.Range(0, 6);
        }
        else
        {
            // The integer Range excludes its upper bound, so moves are 0 to 8 and attacks 0 to 6.
            da[0] = UnityEngine.Random.Range(0, 9);
            da[1] = UnityEngine.Random.Range(0, 7);
        }
    }

    /// <summary>
    /// Queued by the simulation and emitted through Stat by ApplyResults.
    /// </summary>
    readonly List<(string Name, float Value)> _stats = new List<(string, float)>();
    readonly List<string> _logs = new List<string>();
    readonly MatchTracker _matchTracker = new MatchTracker(0);
    readonly List<MatchRecord> _matches = new List<MatchRecord>();
    int _ladderSlot = -1;
    public TaskUsage Usage { get; } = new TaskUsage();

    /// <summary>False when AgentManager ticks one shared controller; true keeps standalone agent use compatible.</summary>
    public bool Inline { get; set; } = true;
    /// <summary>
    /// Base set until Create assigns the character's set; task and button indices are resolved
    /// through it.
    /// </summary>
    ActionSet _actions = ActionSet.Base;

    /// <summary>
    /// Our fighter's Y at the last mask, used with _maskFrame to get the vertical direction.
    /// </summary>
    int _maskY;

    /// <summary>
    /// Per-move counters for one ladder round: casts counted, the latest cast id, the cast already
    /// excluded as a combo, the cast whose penalty was paid, and the number of payments.
    /// </summary>
    sealed class SkillRound
    {
        public int Count;
        public int Cast;
        public int ComboCast;
        public int PenaltyCast;
        public int Paid;
    }

    /// <summary>
    /// Per-round ladder state, reset with default; the Skills dictionary is created only when a
    /// configured skill is first used.
    /// </summary>
    struct LadderRound
    {
        public int TakenP1;
        public int TakenP2;
        public int Cast;
        public int StunCast;
        public int StunCasts;
        public int HpCast;
        public int FallCast;
        public int JumpX;
        public bool InStun;
        public bool JumpRight;
        public long HpFrame;
        public float DealtReward;
        public float ComboBase;
        public float ComboPaid;
        public int DodgeRewards;
        public ProjectileDodgeTracker Dodge;
        public long ProjFrame;
        public Dictionary<string, SkillRound> Skills;
        public string SkillMove;
        public bool MyBall;
        public bool CastProjectile;
        public int JumpTask;
        public string LastTakenBy;
    }
}
