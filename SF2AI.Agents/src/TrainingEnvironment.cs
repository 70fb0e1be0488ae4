/*
 * Runs many emulator-backed fighting-game training environments from one Unity component and steps
 * the ML-Agents academy by hand. Begin builds or restores lesson progress, opens the CSV logs,
 * creates one emulator per environment in parallel and splits the environments into two groups:
 * versus matches at the tail and single-player agents at the front. It then wires each agent's
 * events to the logs and to the progress object. Each Update runs repeated rounds of decision
 * requests, one EnvironmentStep, simulation, result application and AfterApply for about 40 ms.
 * With several plain agents and no matches, StepAsync replaces this loop, and each agent's
 * simulation runs as its own task with no frame-wide barrier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.MLAgents;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Core.Training;
using SF2AI.Emulation.MameBridge;
namespace SF2AI.Agents
{
/// <summary>
/// 모든 훈련 환경을 묶어 Academy.EnvironmentStep를 한 번에 호출.
/// 에뮬레이터 초기화는 병렬로 실행
/// </summary>
public sealed class TrainingEnvironment : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Single-player agents. A list index here is also the environment index, and StepAsync's
    /// _tasks array uses the same index.
    /// </summary>
    private readonly List<SF2Agent> _agents = new List<SF2Agent>();
    /// <summary>
    /// Versus matches. Each one owns an emulator taken from the tail of the environment range.
    /// </summary>
    private readonly List<VersusMatch> _matches = new List<VersusMatch>();
    /// <summary>
    /// One fighter per match, or two in self-play (teams 0 and 1).
    /// </summary>
    private readonly List<VersusAgent> _vsAgents = new List<VersusAgent>();
    /// <summary>
    /// Pool opponents loaded for versus matches. They are kept only so OnDestroy can dispose them.
    /// </summary>
    private readonly List<PoolOpponent> _poolOpponents = new List<PoolOpponent>();
    /// <summary>
    /// Options passed to Begin. AfterApply later switches PracticeMode to "guard" when the attack
    /// stage is passed.
    /// </summary>
    private TrainingOptions _opt;
    /// <summary>
    /// General stats, match results and task usage writers. All stay null when no stats file is
    /// configured.
    /// </summary>
    private StreamWriter _csv, _matchCsv, _taskCsv;
    private StreamWriter _techniqueCsv;
    private string _techniqueTotalsPath;
    /// <summary>
    /// Collects every technique row an agent emits. FlushUsage rewrites the totals file from it in
    /// full.
    /// </summary>
    private readonly TechniqueLogSummary _techniqueTotals = new TechniqueLogSummary();
    private readonly List<MameBridgeEmulator> _emus = new List<MameBridgeEmulator>();
    /// <summary>
    /// Shared usage table that every agent's usage is merged into on each flush.
    /// </summary>
    private readonly TaskUsage _usage = new TaskUsage();
    private StreamWriter _practiceCsv;
    /// <summary>
    /// Lesson queue or fixed practice progress. It stays null unless practice or ladder lessons run
    /// with automatic lessons.
    /// </summary>
    private BasicPracticeProgress _practiceProgress;
    private float _lastPracticeSave;
    /// <summary>
    /// Set once the practice queue reports completion, so AfterApply stops changing or saving
    /// progress.
    /// </summary>
    private bool _practiceStopRequested;
    /// <summary>
    /// Character id to name, the reverse of the RAM map's name to id table. Match CSV rows use it.
    /// </summary>
    private Dictionary<int, string> _charNames;
    private float _lastUsageFlush;
    public const float UsageFlushSeconds = 120f;
    private long _steps;
    /// <summary>
    /// Simulation and academy durations, accumulated across frames for the periodic report and the
    /// bench line.
    /// </summary>
    private Stopwatch _simTime = new Stopwatch(), _academyTime = new Stopwatch();
    private Stopwatch _wall = new Stopwatch();
    private float _lastReport;
    /// <summary>
    /// Stops Update for good. It is set on a step exception or when the stop-rounds count is
    /// reached.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Options used by practice environments: opt itself in plain practice, a lesson clone in
    /// ladder runs, otherwise null.
    /// </summary>
    private TrainingOptions _popt;
    /// <summary>
    /// Agents that have a practice arena, in creation order. AfterApply pairs _practiceAgents[i]
    /// with progress row i.
    /// </summary>
    private readonly List<SF2Agent> _practiceAgents = new List<SF2Agent>();
    private LadderProgress _ladder;
    private float _lastLadderSave;
    /// <summary>
    /// Counts "SF2/VsRoundWin" stat events for the stop-rounds check in Record.
    /// </summary>
    private int _roundEvents;

    public int Agents { get { return _agents.Count; } }
    public long Steps { get { return _steps; } }
    public double DecisionsPerSecond
    {
        // Decisions from all agents divided by wall time since Begin started _wall, or 0 before
        // any time has passed.
        get { return _wall.Elapsed.TotalSeconds > 0 ? TotalDecisions / _wall.Elapsed.TotalSeconds : 0; }
    }
    public long TotalDecisions
    {
        // Sums both lists. For example, three agents with 100 decisions each plus two fighters
        // with 50 each gives 400.
        get { long n = 0; foreach (SF2Agent a in _agents) n += a.Decisions; foreach (VersusAgent v in _vsAgents) n += v.Decisions; return n; }
    }


    /// <summary>ladder 경기 환경 수: 전체 환경에서 레슨 전용 환경을 뺀 수.</summary>
    private static int LadderMatchEnvs(TrainingOptions opt) => opt.Envs - Math.Max(0, opt.LadderLessonEnvs);

    /// <summary>ladder 레슨은 전투 보상과 섞이지 않도록 별도의 연습 옵션으로 분리한다.</summary>
    private static TrainingOptions LessonOptions(TrainingOptions opt)
    {
        // Works on a clone so the lesson settings never leak into the options the ladder match
        // agents use. With Ladder off, lesson agents take the practice path and not the ladder
        // path.
        TrainingOptions lesson = opt.Clone();
        lesson.Ladder = false;
        lesson.PracticeMode = "attack";
        lesson.PracticeConfigFile = opt.LadderPracticeConfig;
        lesson.PracticeProgressFile = opt.LadderPracticeProgress;
        // 레슨은 완료 신호 파일 없이 계속한다.
        lesson.PracticeStopFile = null;
        // 레슨 전용 환경 수만큼만 실행한다.
        lesson.Envs = Math.Max(0, opt.LadderLessonEnvs);
        // For example, Envs 10 with LadderLessonEnvs 3 gives a lesson copy with Envs 3. A negative
        // lesson count becomes 0.
        return lesson;
    }

    /// <summary>
    /// Must run once before Update does any work, because Update returns while both agent lists are
    /// empty.
    /// </summary>
    public void Begin(TrainingOptions opt)
    {
        _opt = opt;
        BasicLessonActions.UseCharacter(opt.Character, opt.ExtendedTasks);
        // Ladder without a lesson config gives null. Ladder with a config gives the lesson clone.
        // Otherwise the value is opt when Practice is set, and null when it is not.
        _popt = opt.Ladder && string.IsNullOrEmpty(opt.LadderPracticeConfig) ? null :
            opt.Ladder ? LessonOptions(opt) : opt.Practice ? opt : null;
        if (_popt != null)
        {
            // Progress is built only for automatic lessons. Without them, practice arenas still
            // run but nothing here tracks or switches lessons.
            BasicPracticeConfig practiceConfig = BasicPracticeConfig.Load(_popt.PracticeConfigFile);
            if (practiceConfig.AutomaticLessons)
            {
                // A progress file that exists but loads as null means the saved state could not be
                // read. Throwing here keeps a run from silently starting over with every lesson
                // unpassed.
                _practiceProgress = practiceConfig.DynamicLessons ? BasicPracticeProgress.Load(_popt.PracticeProgressFile) : null;
                if (practiceConfig.DynamicLessons && System.IO.File.Exists(_popt.PracticeProgressFile) && _practiceProgress == null)
                    throw new InvalidOperationException("Cannot restore saved lesson progress; refusing to reset passed lessons");
                if (_practiceProgress != null && _practiceProgress.QueueMode)
                {
                    // Preserve saved lessons and add catalog lessons missing from the saved progress.
                    foreach (string profile in BasicPracticeProgress.LessonCatalog)
                        if (!_practiceProgress.Lessons.Any(x => x.Profile == profile))
                            _practiceProgress.Lessons.Add(new BasicPracticeProgress.Lesson { Profile = profile });
                }
                // Only a repeat-on-restart queue may change its row count. Extra rows are dropped,
                // and new rows copy the first row's profile or the first catalog lesson. Example:
                // saved 1 row, run needs 3, so rows with Env 1 and Env 2 are appended.
                if (_practiceProgress != null && _practiceProgress.QueueMode && practiceConfig.RepeatPassedOnRestart &&
                    _practiceProgress.Environments.Count != _popt.Envs)
                {
                    List<BasicPracticeProgress.Row> envRows = _practiceProgress.Environments;
                    if (envRows.Count > _popt.Envs) envRows.RemoveRange(_popt.Envs, envRows.Count - _popt.Envs);
                    while (envRows.Count < _popt.Envs) envRows.Add(new BasicPracticeProgress.Row {
                        Env = envRows.Count,
                        Profile = envRows.Count > 0 ? envRows[0].Profile : BasicPracticeProgress.LessonCatalog[0]
                    });
                }
                // Any mismatch in mode, row count, target or lesson set ends the run. Without
                // RepeatPassedOnRestart, a changed environment count is never resized and so fails
                // here.
                if (_practiceProgress != null && (!_practiceProgress.QueueMode || _practiceProgress.Environments.Count != _popt.Envs ||
                    _practiceProgress.Target != practiceConfig.CompletionTarget || _practiceProgress.Lessons.Count !=
                    BasicPracticeProgress.LessonCatalog.Length || !_practiceProgress.Lessons.Select(x => x.Profile).OrderBy(x => x).SequenceEqual(
                    BasicPracticeProgress.LessonCatalog.OrderBy(x => x))))
                    throw new InvalidOperationException("Saved lesson queue does not match this run");
                // Only reached when nothing was restored. Dynamic lessons start a queue, and
                // static ones build fixed progress from the attack profiles.
                if (_practiceProgress == null) _practiceProgress = practiceConfig.DynamicLessons
                    ? BasicPracticeProgress.CreateQueue(practiceConfig.CompletionTarget, _popt.Envs)
                    : new BasicPracticeProgress(_popt.PracticeMode, practiceConfig.CompletionTarget, _popt.Envs, practiceConfig.AttackProfiles);
                // On restart, a lesson counts as passed only when it is excluded by config. That
                // is a combo under ExcludeCombos, or a basic lesson under SkipBasicLessons that is
                // not listed in SkipBasicExcept. Example: SkipBasicLessons on, ExcludeCombos off,
                // so all combos reopen and basics outside the exception list stay passed.
                if (practiceConfig.DynamicLessons && practiceConfig.RepeatPassedOnRestart && _practiceProgress.QueueMode)
                {
                    foreach (BasicPracticeProgress.Lesson lesson in _practiceProgress.Lessons)
                        lesson.Passed = (practiceConfig.ExcludeCombos && BasicPracticeProgress.IsComboLesson(lesson.Profile)) ||
                            (practiceConfig.SkipBasicLessons && !BasicPracticeProgress.IsComboLesson(lesson.Profile) &&
                                ! (practiceConfig.SkipBasicExcept ?? Array.Empty<string>()).Contains(lesson.Profile));
                    foreach (BasicPracticeProgress.Row row in _practiceProgress.Environments) row.Passed = false;
                    _practiceProgress.Complete = false;
                }
                if (practiceConfig.DynamicLessons && _practiceProgress.QueueMode)
                {
                    // Excluded catalog lessons are marked passed, reassigned away from and then removed
                    // rather than left forever unavailable and never advanced.
                    foreach (string excluded in BasicPracticeProgress.Excluded)
                        foreach (BasicPracticeProgress.Lesson lesson in _practiceProgress.Lessons.Where(x => x.Profile == excluded)) lesson.Passed = true;
                    // Reassignment runs while excluded lessons still exist and are marked passed.
                    // Rows sitting on them therefore move to open lessons before those entries are
                    // removed.
                    _practiceProgress.ReassignCompleted();
                    _practiceProgress.Lessons.RemoveAll(x => BasicPracticeProgress.Excluded.Contains(x.Profile));
                    if (practiceConfig.RepeatPassedOnRestart)
                    {
                        // Open lessons from the active group: combos when SkipBasicLessons is on,
                        // basics when it is off, plus the exception list. Order is catalog
                        // position (only in sequential mode), then basic before combo, then
                        // required before optional, then fewest successes.
                        List<BasicPracticeProgress.Lesson> assignable = _practiceProgress.Lessons
                            .Where(x => !x.Passed && (BasicPracticeProgress.IsComboLesson(x.Profile) == practiceConfig.SkipBasicLessons ||
                                (practiceConfig.SkipBasicExcept ?? Array.Empty<string>()).Contains(x.Profile)))
                            .OrderBy(x => practiceConfig.SequentialLessons ? Array.IndexOf(BasicPracticeProgress.LessonCatalog, x.Profile) : 0)
                            .ThenBy(x => BasicPracticeProgress.IsComboLesson(x.Profile) ? 1 : 0)
                            .ThenBy(x => BasicLessonActions.Default.IsOptional(x.Profile) ? 1 : 0)
                            .ThenBy(x => x.Successes).ToList();
                        // Rows take assignable lessons round-robin. For example, 3 lessons and 5
                        // rows give lessons 0, 1, 2, 0, 1. A row keeps its counters only when its
                        // profile does not change.
                        for (int e = 0; e < _practiceProgress.Environments.Count && assignable.Count > 0; e++)
                        {
                            BasicPracticeProgress.Row row = _practiceProgress.Environments[e];
                            string profile = assignable[e % assignable.Count].Profile;
                            if (row.Profile != profile)
                            {
                                row.Profile = profile;
                                row.Score = row.Peak = row.Reward = 0;
                                row.Successes = row.Failures = row.Resets = 0;
                            }
                        }
                    }
                }
                if (_practiceProgress != null)
                {
                    // These settings come from the config on every start. A negative
                    // ComboStreakRuns keeps the saved value.
                    _practiceProgress.DodgeWindow = practiceConfig.DodgeWindow;
                    if (practiceConfig.ComboStreakRuns >= 0) _practiceProgress.ComboStreakRuns = practiceConfig.ComboStreakRuns;
                    _practiceProgress.SkipAfter = practiceConfig.SkipAfter;
                }
                // ladder 레슨: 환경마다 트랙을 하나 정한다 — 환경이 하나면 "all", 첫 환경은 "basic",
                // 나머지는 "combo". 현재 과제가 없거나 이미 통과했거나 트랙과 맞지 않으면
                // 그 트랙에서 과제를 다시 배정한다.
                if (opt.Ladder && _practiceProgress != null && _practiceProgress.QueueMode)
                    for (int i = 0; i < _practiceProgress.Environments.Count; i++)
                    {
                        BasicPracticeProgress.Row row = _practiceProgress.Environments[i];
                        row.Track = _practiceProgress.Environments.Count == 1 ? "all" : i == 0 ? "basic" : "combo";
                        // A row whose profile is no longer in the lesson list, such as a removed
                        // excluded lesson, also gets a new assignment. Passed is cleared on every
                        // row, including rows that keep their lesson.
                        var lesson = _practiceProgress.Lessons.FirstOrDefault(x => x.Profile == row.Profile);
                        if (lesson == null || lesson.Passed || (row.Track != "all" &&
                            BasicPracticeProgress.IsComboLesson(row.Profile) != (row.Track == "combo")))
                            _practiceProgress.AssignTrack(row);
                        row.Passed = false;
                    }
                // With dynamic lessons, every unpassed row resumes from a zero score and keeps its
                // other counters.
                if (practiceConfig.DynamicLessons)
                    foreach (BasicPracticeProgress.Row row in _practiceProgress.Environments)
                        if (!row.Passed) row.Score = 0;
                if (_popt.DemoLessons != null && _practiceProgress.QueueMode)
                {
                    // 데모 과제만 남기고 나머지 과제는 통과 처리한다
                    foreach (BasicPracticeProgress.Lesson lesson in _practiceProgress.Lessons)
                        lesson.Passed = !_popt.DemoLessons.Contains(lesson.Profile);
                    for (int i = 0; i < _practiceProgress.Environments.Count; i++)
                    {
                        BasicPracticeProgress.Row row = _practiceProgress.Environments[i];
                        // Demo lessons are spread round-robin with all counters cleared. For
                        // example, 2 demo lessons over 3 rows give d0, d1, d0.
                        row.Profile = _popt.DemoLessons[i % _popt.DemoLessons.Length];
                        row.Passed = false;
                        row.Score = row.Peak = row.Reward = 0;
                        row.Successes = row.Failures = row.Resets = 0;
                    }
                    _practiceProgress.Complete = false;
                }
            }
        }
        // Update calls EnvironmentStep itself. That keeps it after decision requests and before
        // simulation in each step.
        Academy.Instance.AutomaticSteppingEnabled = false;
        RamMap map = RamMap.LoadDefault();
        if (opt.Arcade && !opt.FixedOpponents && !map.IsKnown("bonus_progress"))
            UnityEngine.Debug.LogWarning("[SF2AI] 아케이드: 보너스는 정책으로 조작하지만 피해·파괴 RAM 주소 미검증으로 보너스 성과 보상은 비활성입니다.");
        _charNames = new Dictionary<int, string>();
        // Inverts name to id. If two names share an id, the name enumerated last wins.
        foreach (KeyValuePair<string, int> pair in map.CharIds) _charNames[pair.Value] = pair.Key;
        StageStatePool pool = new StageStatePool(opt.Character, map.CharIds);
        if (opt.StatsFile != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(opt.StatsFile)));
            // AutoFlush puts each row on disk at once, so the logs survive an abnormal exit.
            _csv = new StreamWriter(opt.StatsFile, append: true) { AutoFlush = true };
            _csv.WriteLine("time,agent,key,value");
            // 경기 결과 별도 파일: 학습 통계 CSV와 섞지 않고 승률·피해량을 분석
            string dir = Path.GetDirectoryName(Path.GetFullPath(opt.StatsFile));
            // Match results are appended with a header only when the file is new or empty, so
            // restarts keep a single header.
            _matchCsv = OpenCsv(Path.Combine(dir, "matches.csv"),
                "time,env,env_decisions,mode,episode,start_stage,stage,opponent,result,my_rounds,opp_rounds,my_health,dealt,taken,frames,agent_decisions,hits_landed,attacks_blocked,hits_taken,blocks,knockdowns_taken,knockdowns_dealt,throws_landed,thrown,specials,jumps,perfect_rounds,fight_seconds,special_hits,whiffs,reward,walk_distance,forward_jump_takeoffs,back_jump_takeoffs,air_attack_starts,tatsumaki_starts,rising_air_attacks,falling_air_attacks,combos,hadoken_starts,shoryuken_starts,proj_faced,proj_dodged,proj_hit,proj_blocked,proj_tatsu,timeout_wins");
            if (opt.TechniqueRewardLog)
            {
                _techniqueCsv = OpenCsv(Path.Combine(dir, "techniques.csv"),
                    SF2Agent.TechniqueHeader);
                // Only the path is kept here. FlushUsage rewrites the whole totals file each time.
                _techniqueTotalsPath = Path.Combine(dir, "technique_totals.csv");
            }

            // 과제 집계 CSV: 결정 순간의 상황별로 각 과제가 선택된 횟수 (과제(BT) 모드에서만)
            if (opt.ActionMode == ActionMode.Tasks)
                _taskCsv = OpenCsv(Path.Combine(dir, "tasks.csv"), "time,env_decisions,situation,task,task_name,button,button_name,count");
            // Practice rows go here, and the same rows also feed _practiceProgress through
            // PracticeEvent.
            if (_popt != null) _practiceCsv = OpenCsv(Path.Combine(dir, "practice.csv"),
                SF2Agent.PracticeHeader);
        }
        // The twelve roster opponents, in the order fixed-opponent start states are looked up.
        string[] roster = { "ryu", "honda", "blanka", "guile", "ken", "chunli", "zangief", "dhalsim", "balrog", "vega", "sagat", "bison" };
        List<StageStatePool.Entry> fixedOpp = new List<StageStatePool.Entry>();
        if (opt.FixedOpponents)
        {
            for (int k = 0; k < roster.Length; k++)
            {
                // The first eight opponents use stage 8 start states, and later ones use stage
                // k+1. For example, k=8 gives stage 9 and k=11 gives stage 12. Each state file
                // must exist on disk, or Begin throws. fixedOpp is later indexed by environment
                // number.
                int stage = k < 8 ? 8 : k + 1;
                var entry = pool.Entries.FirstOrDefault(e => e.Stage == stage && e.Opponent == roster[k] && File.Exists(pool.PathOf(e)));
                if (entry == null)
                    throw new InvalidOperationException($"fixed-opponents missing: stage {stage} {roster[k]}");
                fixedOpp.Add(entry);
            }
        }
        if (opt.Ladder)
        {
            // Loads saved ladder progress or starts fresh. Unless read-only, it saves at once so
            // the file exists from the start.
            _ladder = LadderProgress.Load(opt.LadderProgressFile) ?? LadderProgress.Create();
            if (!opt.LadderReadOnly) _ladder.Save(opt.LadderProgressFile);
            _ladder.MaxStage = 12;
            // With fixed starts, environments 0–7 each begin at a fixed roster opponent, and two
            // rotating slots start at environment 8. Without them, every ladder match environment
            // has its own slot.
            _ladder.SlotEnvBase = opt.LadderFixedStarts ? 8 : 0;
            _ladder.EnsureSlots(opt.LadderFixedStarts ? 2 : LadderMatchEnvs(opt));
            // Every opponent's stage-1 ladder start state is checked before any emulator is
            // created, so a missing file fails fast.
            foreach (LadderProgress.Opponent opponent in _ladder.Opponents)
            {
                string start = Path.Combine(ProjectPaths.States, opt.Character, "ladder", "stage01_" + opponent.Name + ".state");
                if (!File.Exists(start))
                    throw new InvalidOperationException("ladder start state missing: stage 1 " + opponent.Name);
            }
        }
        MameBridgeEmulator[] emus = new MameBridgeEmulator[opt.Envs];
        // Each iteration writes only its own array slot, so the parallel construction needs no
        // locking.
        Parallel.For(0, opt.Envs, i => emus[i] = new MameBridgeEmulator(map));
        CpuLayout.Apply(emus);
        _emus.AddRange(emus);
        // Seeded from the tick count, so curriculum sampling differs between runs.
        var sampler = new CurriculumSampler(pool, opt, Environment.TickCount);
        // Self-play puts every environment in versus. A version pool takes round(Envs × PoolRatio)
        // environments, at least 1. Examples: Envs 8 with ratio 0.25 gives 2, and ratio 0.01 gives
        // round(0.08) = 0, which is raised to 1.
        int vsEnvs = opt.SelfPlay ? opt.Envs :
            (opt.PoolModels.Count > 0 && opt.PoolRatio > 0)
                ? Math.Max(1, (int)Math.Round(opt.Envs * opt.PoolRatio)) : 0;
        vsEnvs = Math.Min(vsEnvs, opt.Envs);
        // Versus takes the last vsEnvs emulators. The loop below only builds single-player agents
        // for the first Envs − vsEnvs.
        if (vsEnvs > 0) SetupVersus(opt, map, emus, opt.Envs - vsEnvs, vsEnvs);
        for (int i = 0; i < opt.Envs - vsEnvs; i++)
        {
            MameBridgeEmulator emu = emus[i];
            if (opt.Arcade && !opt.FixedOpponents) emu.PrepareArcade();
            // Lesson environments follow the ladder match environments. For example, Envs 10 with
            // LadderLessonEnvs 2 makes environments 8 and 9 lessons with lessonEnv 0 and 1.
            bool ladderLesson = opt.Ladder && i >= LadderMatchEnvs(opt);
            TrainingOptions agentOpt = ladderLesson ? _popt : opt;
            int lessonEnv = ladderLesson ? i - LadderMatchEnvs(opt) : i;
            string ladderStart = opt.Ladder && !ladderLesson && opt.LadderFixedStarts && i < 8
                ? LadderProgress.Roster[i] : null;
            // Fixed starts map environment 8 to slot 0 and 9 to slot 1, and environments 0–7 get
            // −1. Without fixed starts, the slot is the environment index. Lesson environments
            // always get −1.
            int ladderSlot = opt.Ladder && !ladderLesson
                ? (opt.LadderFixedStarts ? (i >= 8 ? i - 8 : -1) : i) : -1;
            // XOR with i×7919 gives each environment a different seed, even though all of them
            // read the same tick count.
            BasicPracticeArena arena = agentOpt.Practice ? new BasicPracticeArena(emu, agentOpt, lessonEnv,
                Environment.TickCount ^ (i * 7919), BasicPracticeConfig.Load(agentOpt.PracticeConfigFile)) : null;
            // Queue mode starts each arena on the lesson its progress row holds.
            if (arena != null && _practiceProgress != null && _practiceProgress.QueueMode)
                arena.Assign(_practiceProgress.Environments[lessonEnv].Profile);
            // Practice steps go through the arena. Otherwise the emulator steps with the second
            // pad held at no buttons.
            Func<PadButtons, int, GameState> stepFunc = arena != null ?
                arena.Step : (p, n) => emu.Step(p, PadButtons.None, n);
            // The arcade start callback is passed only for arcade runs without fixed opponents.
            // Ladder progress is passed only to ladder match environments.
            SF2Agent agent = SF2Agent.Create(i, emu, stepFunc, agentOpt, sampler,
                transform, agentOpt.Arcade && !agentOpt.FixedOpponents ? () => emu.BeginArcade(opt.Character, opt.ArcadeStartDelayMax) : (Func<GameState>)null,
                agentOpt.FixedOpponents ? fixedOpp[i] : null, arena, ladderStart,
                opt.Ladder && !ladderLesson ? _ladder : null,
                lessonEnv, ladderSlot);
            if (arena != null) _practiceAgents.Add(agent);
            if (opt.Ladder && !ladderLesson)
                UnityEngine.Debug.Log($"[SF2AI] ladder: env {i + 1}, {(ladderStart != null ? "start opponent " + ladderStart : "rotating slot " + ladderSlot)}, straight to the ending{(opt.LadderReadOnly ? " (read-only)" : "")}");
            if (arena != null) UnityEngine.Debug.Log($"[SF2AI] basic practice: env {i + 1}, {agentOpt.PracticeMode}, BT {arena.Profile}, seed {arena.Seed}");
            if (opt.FixedOpponents) UnityEngine.Debug.Log($"[SF2AI] 고정 상대: 환경 {i + 1}, {fixedOpp[i].Stage}스테이지 {fixedOpp[i].Opponent}");
            agent.Inline = false;
            agent.Stat += (k, v) => Record(agent.Id, k, v);
            agent.MatchEnded += m => WriteMatch(agent.Id, m);
            // Every technique row is written to the CSV and also added to the totals, even when no
            // CSV is open.
            agent.TechniqueEvent += row => { _techniqueCsv?.WriteLine(row); _techniqueTotals.Accept(row); };
            // Practice rows update progress counters that AfterApply reads on its next call.
            agent.PracticeEvent += row => { _practiceCsv?.WriteLine(row); _practiceProgress?.Accept(row); };
            if (!string.IsNullOrEmpty(opt.DemoDir))
            {
                // Demo recording gives each environment its own file named by its two-digit index.
                // For example, environment 3 records "jump03".
                agent.Teacher = true;
                var rec = agent.gameObject.AddComponent<Unity.MLAgents.Demonstrations.DemonstrationRecorder>();
                rec.DemonstrationName = "jump" + i.ToString("D2");
                rec.DemonstrationDirectory = opt.DemoDir;
                rec.NumStepsToRecord = opt.DemoSteps;
                rec.Record = true;
            }
            _agents.Add(agent);
        }
        // Wall time starts after setup, so emulator creation and state generation do not lower the
        // decisions-per-second rate.
        _wall.Start();
        if (vsEnvs > 0) UnityEngine.Debug.Log($"[SF2AI] train-env versus: {vsEnvs} env(s) {(opt.SelfPlay ? "self-play (teams 0/1)" : "version pool: " + string.Join(", ", _matches.ConvertAll(m => m.Opponent)))}, arcade env(s) {opt.Envs - vsEnvs}");
        UnityEngine.Debug.Log($"[SF2AI] train-env: {opt.Character}, {opt.Envs} env(s), decision {(opt.ActionMode == ActionMode.Tasks ? "at the BT's RL selector" : opt.DecisionFrames + "f")}, " +
            $"episode-mode {(opt.Arcade ? "arcade (bonus policy control)" : "stage-pool")}, fixed-opponents {opt.FixedOpponents}, curriculum {opt.Sampling}, pool {pool.Entries.Count} start state(s), " +
            $"{(opt.Sequential ? "sequential" : "parallel")} stepping, action mode {opt.ActionMode}, trainer {(Academy.Instance.IsCommunicatorOn ? "connected" : "none (heuristic)")}");
        UnityEngine.Debug.Log("[SF2AI] train-env rewards: " + UnityEngine.JsonUtility.ToJson(opt.Rewards));
        if (_popt != null) UnityEngine.Debug.Log("[SF2AI] PRACTICE REWARD ONLY: " + _popt.PracticeMode + "; " +
            JsonConvert.SerializeObject(BasicPracticeConfig.Load(_popt.PracticeConfigFile)) +
            "; attack=actual damage/maxHP only, guard=actual block only; arcade terms disabled");
        if (opt.Ladder) UnityEngine.Debug.Log("[SF2AI] LADDER REWARDS ONLY: dealt/maxHP (combo: combo total x hits; forward-jump falling attack x1.5; non-combo tatsumaki per round 100%/50%/0), -taken/maxHP, round win +(sec*100 + own hp*100 or 30000 perfect)/10000, round loss -(same for the opponent) and the round's damage reward back, match loss: the episode's reward back; every other reward term off");
        UnityEngine.Debug.Log($"[SF2AI] train-env frame discount: enabled={opt.FrameDiscount} gamma={opt.DiscountGamma} unit={opt.DiscountUnitFrames}");
        UnityEngine.Debug.Log($"[SF2AI] decision-readiness: {(opt.WaitForActionable ? "actionable (airborne decisions enabled)" : "legacy")}");
        // These reward settings are logged only for plain runs. The practice and ladder messages
        // above state that those terms are off in those modes.
        if (_popt == null && !opt.Ladder)
        {
            UnityEngine.Debug.Log($"[SF2AI] non-projectile special whiff: penalty={opt.NonProjectileWhiffPenalty}, HP grace={opt.SpecialDamageGraceFrames} frames");
            UnityEngine.Debug.Log($"[SF2AI] command/timer: nonformal=-{opt.NonFormalCommandPenalty}, formal command mask={opt.FormalCommandMask}, elapsed per game timer tick=-{opt.ElapsedTimerPenalty}, refund normal win={opt.RefundTimerOnWin}, timeout flat=-{opt.Rewards.TimeOver}; character air mask enabled");
            UnityEngine.Debug.Log($"[SF2AI] round reward decay: enabled={opt.RoundRewardDecay}, guard ratio={opt.GuardDecayRatio}, special guard half, tatsumaki ratio={opt.TatsumakiDecayRatio} (actual casts, reset each round); timeout-no-win={opt.TimeoutNoWin}; technique log={opt.TechniqueRewardLog}; tatsumaki move bonus excluded={opt.RoundRewardDecay}");
            UnityEngine.Debug.Log($"[SF2AI] tatsumaki damage reward: multiplier={opt.TatsumakiDamageMultiplier}, ignore chip={opt.IgnoreTatsumakiChip}");
            UnityEngine.Debug.Log($"[SF2AI] forward approach normal contact: hit={opt.ApproachHitBonus}, guard={opt.ApproachGuardBonus} (once per attack)");
            UnityEngine.Debug.Log($"[SF2AI] round-end vitals: enabled={opt.RoundEndVitals}, health max={opt.ArcadeWinHealthMax}, time max={opt.ArcadeWinTimeMax} (win +own health/+time, loss -opponent health/-time)");
            UnityEngine.Debug.Log($"[SF2AI] sized contact={opt.SizedContactBonuses}: forward jump hit .10/.15/.20 guard .025/.05/.075; moved normal .10/.15/.20 guard half; moved special .15/.20/.25 guard zero; own guard={opt.OwnGuardBonus}; move credit={opt.ArcadeMoveMinPixels}px/{opt.ArcadeMoveCreditFrames}f; forward walk gates normals only, specials remain available");
        }
    }

    /// <summary>대전 환경 생성: 환경 뒤쪽 count개를 버전 풀 상대와의 경기로 쓴다
    /// (자가대전이면 같은 경기에서 team 0/1 에이전트 둘이 양쪽을 제어).</summary>
    private void SetupVersus(TrainingOptions opt, RamMap map, MameBridgeEmulator[] emus, int first, int count)
    {
        // Each versus environment gets one match and one or two fighters, and all of them use
        // emulators from index first onward.
        ModelRegistry reg = ModelRegistry.Instance;
        for (int i = 0; i < count; i++)
        {
            MameBridgeEmulator emu = emus[first + i];
            string oppPath = null, oppKey = "self", oppCharacter = opt.Character;
            PoolOpponent pool = null;
            if (!opt.SelfPlay)
            {
                // Pool entries cycle by environment and are either "character/version" or just
                // "version", which means the trained character. For example, 3 models over 5
                // environments give entries 0, 1, 2, 0, 1.
                string[] mv = opt.PoolModels[i % opt.PoolModels.Count].Split('/');
                oppCharacter = mv.Length == 2 ? mv[0] : opt.Character;
                ModelEntry e = reg.Find(oppCharacter, mv[mv.Length - 1]);
                // The run stops when a listed version is not in the registry or cannot run.
                if (e == null || !e.RuntimeReady) throw new InvalidOperationException("pool version not runnable: " + opt.PoolModels[i % opt.PoolModels.Count]);
                oppPath = reg.SentisPath(e);
                oppKey = oppCharacter + "/" + e.Name;
                // Air decision frames come from the entry's preset when one exists, and are 0
                // otherwise.
                pool = new PoolOpponent(oppPath, oppKey, opt.DecisionFrames,
                    string.IsNullOrWhiteSpace(e.PresetJson) ? 0 : TrainingPreset.FromJson(e.PresetJson).AirDecisionFrames, e.Character);
                _poolOpponents.Add(pool);
            }
            string state = EnsureVersusState(map, opt.Character, oppCharacter);
            // The for variable is shared across iterations, so the closures below capture this
            // per-iteration copy and not i.
            int env = i;
            // Each match gets seed 2000 + i.
            var match = new VersusMatch(emu, (a, b, n) => emu.Step(a, b, n), opt, new List<string> { state }, 2000 + i, pool);
            VersusAgent fighter = VersusAgent.Create(match, 0, opt, transform);
            // Stat and match ids are 100 + env for team 0 and 200 + env for team 1. Single-player
            // agents use their own index, so the ids stay distinct in the logs.
            fighter.Stat += (k, v) => Record(100 + env, k, v);
            fighter.MatchEnded += m => WriteMatch(100 + env, m);
            _vsAgents.Add(fighter);
            if (opt.SelfPlay)
            {
                VersusAgent second = VersusAgent.Create(match, 1, opt, transform);
                second.Stat += (k, v) => Record(200 + env, k, v);
                second.MatchEnded += m => WriteMatch(200 + env, m);
                _vsAgents.Add(second);
            }
            _matches.Add(match);
        }
    }

    private static string EnsureVersusState(RamMap map, string p1, string p2)
    {
        // Start states are cached per character pair. Once the file exists, no emulator is
        // created.
        string path = Path.Combine(ProjectPaths.States, "vs", p1 + "_vs_" + p2 + ".state");
        if (File.Exists(path)) return path;
        // The temporary emulator only builds the state file and is disposed afterward. A failed
        // build throws with the maker's evidence text.
        using (var emu = new MameBridgeEmulator(map))
        {
            (bool ok, string evidence) = VersusStartMaker.Make(emu, () => { },
                p => emu.SetButtons(1, p), map.CharIds[p1], map.CharIds[p2], path);
            if (!ok) throw new InvalidOperationException($"versus state {p1} vs {p2}: {evidence}");
            UnityEngine.Debug.Log("[SF2AI] train-env: generated " + path);
            return path;
        }
    }

    private static StreamWriter OpenCsv(string path, string header)
    {
        // A header is written only for a missing or empty file. An existing file with rows is
        // appended to without one.
        bool isNew = !File.Exists(path) || new FileInfo(path).Length == 0;
        var w = new StreamWriter(path, append: true) { AutoFlush = true };
        if (isNew) w.WriteLine(header);
        return w;
    }

    private void WriteMatch(int env, MatchRecord m)
    {
        // Each row carries the run-wide decision count at the moment the match ends, plus
        // character names.
        _matchCsv?.WriteLine(m.ToCsv(env, TotalDecisions, _charNames));
    }

    private void FlushUsage()
    {
        // Totals are rewritten on every flush. Task usage is only written in task mode, when
        // _taskCsv exists.
        _techniqueTotals.Write(_techniqueTotalsPath);
        if (_taskCsv == null) return;
        // Usage from every agent is merged into the shared table, and rows are written only when
        // the table has any.
        foreach (SF2Agent a in _agents) a.Usage.MergeInto(_usage);
        foreach (VersusAgent v in _vsAgents) v.Usage.MergeInto(_usage);
        if (_usage.Rows > 0) _usage.Write(_taskCsv, TotalDecisions);
    }

    private void Record(int agent, string key, float value)
    {
        // Round wins are counted, and the run quits at twice StopRounds. For example, StopRounds 5
        // quits on the 10th event. _failed stops later steps and prevents a second quit.
        if (key == "SF2/VsRoundWin" && _opt.StopRounds > 0 && ++_roundEvents >= 2 * _opt.StopRounds && !_failed)
        {
            UnityEngine.Debug.Log($"[SF2AI] stop-rounds reached: {_opt.StopRounds} rounds, steps {_steps}, decisions {TotalDecisions}, wall {_wall.Elapsed.TotalSeconds:0}s");
            _failed = true;
            Quit(0);
        }
        Academy.Instance.StatsRecorder.Add(key, value);
        // Invariant culture and the round-trip "o" timestamp keep the rows parseable no matter the
        // machine locale.
        _csv?.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:o},{1},{2},{3}", DateTime.Now, agent, key, value));
    }

    // 연습 진행 파일과 ladder 진행 파일도 주기적으로 저장한다. 실행이 비정상 종료돼도
    // 그 전까지 확정된 과제 행은 재개 때 다시 서빙하지 않는다
    private void AfterApply()
    {
        // 연습 레슨 진행도 동적 전환
        if (_practiceProgress != null && !_practiceStopRequested)
        {
            // Completed rows get new lessons, and the progress file is saved only when something
            // changed. Each changed index refers to both a progress row and the practice agent at
            // the same position.
            if (_practiceProgress.QueueMode && !_practiceProgress.AllPassed)
            {
                List<int> changed = _practiceProgress.ReassignCompleted();
                if (changed.Count > 0) _practiceProgress.Save(_popt.PracticeProgressFile);
                foreach (int i in changed) _practiceAgents[i].AssignPractice(_practiceProgress.Environments[i].Profile);
            }
            // Agents on passed rows pause. StepAsync does not start simulations for paused agents.
            foreach (SF2Agent agent in _practiceAgents)
                if (_practiceProgress.Environments[agent.PracticeRow].Passed)
                    agent.PausePractice();
            // In ladder runs, lesson practice never finishes. Once every lesson passes, the basic
            // lessons reopen, while combo lessons stay passed.
            if (_practiceProgress.AllPassed && _opt.Ladder)
            {
                // ladder: 모든 과제를 통과하면 기본 과제를 미통과로 되돌리고
                // 처음 과제부터 다시 서빙한다.
                foreach (var l in _practiceProgress.Lessons) if (!BasicPracticeProgress.IsComboLesson(l.Profile)) l.Passed = false;
                foreach (var r in _practiceProgress.Environments) { r.Passed = false; r.Score = 0; r.Streak = 0; }
                _practiceProgress.LastEvent = "기본 과제 한 바퀴 통과 → 처음 과제부터 다시";
                // The first reopened lesson in catalog order. Rows get it only when no row has a
                // track.
                var next = _practiceProgress.Lessons.Where(l => !l.Passed)
                    .OrderBy(l => Array.IndexOf(BasicPracticeProgress.LessonCatalog, l.Profile)).FirstOrDefault();
                if (_practiceProgress.Environments.Any(r => r.Track != null))
                {
                    // 트랙이 있으면 행마다 트랙에서 과제를 다시 정하고 그 과제를 서빙한다
                    for (int i = 0; i < _practiceAgents.Count; i++)
                    {
                        _practiceProgress.AssignTrack(_practiceProgress.Environments[i]);
                        _practiceAgents[i].AssignPractice(_practiceProgress.Environments[i].Profile);
                    }
                }
                else if (next != null)
                    for (int i = 0; i < _practiceAgents.Count; i++)
                    {
                        _practiceProgress.Environments[i].Profile = next.Profile;
                        _practiceAgents[i].AssignPractice(next.Profile);
                    }
                UnityEngine.Debug.Log("[SF2AI] " + _practiceProgress.LastEvent);
            }
            else if (_practiceProgress.AllPassed)
            {
                // Outside the ladder, passing everything either finishes the queue or moves
                // practice from attack to guard. A missing stop file throws, which Update catches
                // and turns into exit code 3.
                _practiceProgress.Advance();
                if (_practiceProgress.Complete)
                {
                    _practiceStopRequested = true;
                    _practiceProgress.Save(_popt.PracticeProgressFile);
                    if (string.IsNullOrEmpty(_opt.PracticeStopFile))
                        throw new InvalidOperationException("Practice completion stop file missing");
                    File.WriteAllText(_opt.PracticeStopFile, DateTime.UtcNow.ToString("o"));
                }
                else
                {
                    _opt.PracticeMode = "guard";
                    foreach (SF2Agent agent in _agents) agent.NextPracticeStage();
                }
                UnityEngine.Debug.Log("[SF2AI] " + _practiceProgress.LastEvent);
            }
            // Progress is also saved at most about once per second, so an abnormal exit loses
            // little.
            if (UnityEngine.Time.realtimeSinceStartup - _lastPracticeSave > 1f)
            {
                _lastPracticeSave = UnityEngine.Time.realtimeSinceStartup;
                _practiceProgress.Save(_popt.PracticeProgressFile);
            }
        }
        // Ladder progress is saved about every two seconds, unless read-only.
        if (_ladder != null && !_opt.LadderReadOnly && UnityEngine.Time.realtimeSinceStartup - _lastLadderSave > 2f)
        {
            _lastLadderSave = UnityEngine.Time.realtimeSinceStartup;
            _ladder.Save(_opt.LadderProgressFile);
        }
    }

    private void Update()
    {
        // Does nothing before Begin has created agents, or after a failure.
        if ((_agents.Count == 0 && _vsAgents.Count == 0) || _failed) return;
        // The loop runs at least one step and keeps going until about 40 ms have passed since this
        // frame began.
        float budget = UnityEngine.Time.realtimeSinceStartup + 0.04f;
        try
        {
            if (AsyncHost) StepAsync(budget);
            else do
            {
                // Decisions are requested before EnvironmentStep, so the academy handles them in
                // the same step.
                foreach (SF2Agent agent in _agents) if (agent.NeedsDecision) agent.RequestDecision();
                foreach (VersusAgent fighter in _vsAgents) if (fighter.NeedsDecision) fighter.RequestDecision();
                _academyTime.Start();
                Academy.Instance.EnvironmentStep();
                _academyTime.Stop();
                // Matches prepare before simulation starts, and the prepare calls run one after
                // another on this thread.
                foreach (VersusMatch m in _matches) m.PrepareStep();
                _simTime.Start();
                // Simulation runs on this thread when sequential mode is set or there is only one
                // environment.
                if (_opt.Sequential || _agents.Count + _matches.Count == 1)
                {
                    foreach (SF2Agent agent in _agents) agent.Simulate();
                    foreach (VersusMatch m in _matches) m.Simulate();
                }
                else
                {
                    // 에뮬레이터가 환경마다 따로 도니 시뮬레이션 구간은 전부 병렬 처리
                    var work = new List<Action>(_agents.Count + _matches.Count);
                    foreach (SF2Agent agent in _agents) work.Add(agent.Simulate);
                    foreach (VersusMatch m in _matches) work.Add(m.Simulate);
                    // Parallel.ForEach returns only after every environment has finished. That
                    // acts as the barrier before results are applied.
                    Parallel.ForEach(work, action => action());
                }
                _simTime.Stop();
                // AfterApply runs after the single-player results and before the versus results,
                // so progress sees this step's practice rows.
                foreach (SF2Agent agent in _agents) agent.ApplyResults();
                AfterApply();
                foreach (VersusAgent fighter in _vsAgents) fighter.ApplyResults();
                _steps++;
            }
            while (UnityEngine.Time.realtimeSinceStartup < budget);
        }
        catch (Exception e)
        {
            _failed = true;
            // Exceptions from parallel work arrive as AggregateException and are flattened so the
            // inner exception is logged. The run then exits with code 3.
            UnityEngine.Debug.LogError("[SF2AI] train-env step failed: " + (e is AggregateException ag ? ag.Flatten().InnerException : e));
            Quit(3);
            return;
        }
        // Usage and technique totals are written about every 120 seconds.
        if (UnityEngine.Time.realtimeSinceStartup - _lastUsageFlush > UsageFlushSeconds)
        {
            _lastUsageFlush = UnityEngine.Time.realtimeSinceStartup;
            FlushUsage();
        }
        if (UnityEngine.Time.realtimeSinceStartup - _lastReport > 30f)
        {
            _lastReport = UnityEngine.Time.realtimeSinceStartup;
            UnityEngine.Debug.Log($"[SF2AI] train-env steps {_steps}, decisions/s {DecisionsPerSecond:0}, " +
                $"simulate {_simTime.Elapsed.TotalSeconds:0.0}s academy {_academyTime.Elapsed.TotalSeconds:0.0}s wall {_wall.Elapsed.TotalSeconds:0.0}s");
            // Each reward term is summed over every agent and fighter. Zero terms are left out,
            // and the others are printed with a sign, such as "+1.25".
            float[] sum = new float[RewardTerms.Count];
            foreach (SF2Agent a in _agents) for (int t = 0; t < sum.Length; t++) sum[t] += a.RewardMemory.Terms[t];
            foreach (VersusAgent v in _vsAgents) for (int t = 0; t < sum.Length; t++) sum[t] += v.RewardMemory.Terms[t];
            var parts = new List<string>();
            for (int t = 0; t < sum.Length; t++)
                if (sum[t] != 0f) parts.Add(RewardTerms.Names[t] + " " + sum[t].ToString("+0.00;-0.00", CultureInfo.InvariantCulture));
            UnityEngine.Debug.Log("[SF2AI] train-env reward terms: " + string.Join(", ", parts));
        }
        // Bench mode logs one summary line and exits with code 0 once the wall time reaches
        // BenchSeconds.
        if (_opt.BenchSeconds > 0 && _wall.Elapsed.TotalSeconds >= _opt.BenchSeconds)
        {
            UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[SF2AI] bench envs={0} mode={1} steps={2} decisions={3} seconds={4:0.0} decisions_per_s={5:0.0} simulate_s={6:0.0} academy_s={7:0.0}",
                _agents.Count + _matches.Count, _opt.Sequential ? "sequential" : "parallel", _steps, TotalDecisions,
                _wall.Elapsed.TotalSeconds, DecisionsPerSecond,
                _simTime.Elapsed.TotalSeconds, _academyTime.Elapsed.TotalSeconds));
            Quit(0);
        }
    }

    private static void Quit(int code) => UnityEngine.Application.Quit(code);

    private static int ArgInt(string name, int fallback)
    {
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, name);
        // For example, "-batch-wait-ms 3" gives 3. A missing name, a missing value or a
        // non-integer gives the fallback.
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int v) ? v : fallback;
    }

    // -batch-wait-ms N: 배치 합치기 대기 상한(ms). 0(기본)이면 합치기 대기를 하지 않는다.
    private static readonly int BatchWaitMs = ArgInt("-batch-wait-ms", 0);

    /// <summary>
    /// The async path is used only for parallel runs with more than one single-player agent and no
    /// versus environments.
    /// </summary>
    private bool AsyncHost => !_opt.Sequential && _matches.Count == 0 && _vsAgents.Count == 0 && _agents.Count > 1;

    /// <summary>
    /// One running simulation task per agent, at the same index as _agents. A null slot means the
    /// agent is idle.
    /// </summary>
    private Task[] _tasks;
    private float _nextBookkeeping;
    /// <summary>
    /// Ensures the first pass calls EnvironmentStep even if no decision was requested.
    /// </summary>
    private bool _asyncStarted;

    /// <summary>끝난 시뮬레이션 결과를 하나 수거해 반영한다(예외는 여기서 전파).</summary>
    private void Harvest(int i)
    {
        // The slot is cleared before the fault check, so each task is harvested only once. A fault
        // throws the task's AggregateException, which Update flattens.
        Task t = _tasks[i];
        if (t == null) return;
        _tasks[i] = null;
        if (t.IsFaulted) throw t.Exception;
        _agents[i].ApplyResults();
    }

    /// <summary>배리어 없는 시뮬레이션 틱.</summary>
    private void StepAsync(float until)
    {
        // On first use, the task slots are created and every agent is switched to RunToDecision.
        if (_tasks == null)
        {
            _tasks = new Task[_agents.Count];
            foreach (SF2Agent agent in _agents) agent.RunToDecision = true;
        }
        var accepted = new List<Task>(_agents.Count);
        do
        {
            bool any = false;
            // 끝난 시뮬레이션을 수거하고 결정이 필요한 에이전트에 결정을 요청한다
            for (int i = 0; i < _agents.Count; i++)
            {
                if (_tasks[i] != null)
                {
                    // Agents whose simulation is still running are skipped this pass.
                    if (!_tasks[i].IsCompleted) continue;
                    Harvest(i);
                }
                if (_agents[i].NeedsDecision) { _agents[i].RequestDecision(); any = true; }
            }
            // 연습 진행 정리는 0.25초에 한 번
            if (UnityEngine.Time.realtimeSinceStartup >= _nextBookkeeping)
            {
                _nextBookkeeping = UnityEngine.Time.realtimeSinceStartup + 0.25f;
                // 진행도 전환 전에 연습 환경의 결과를 확정한다
                for (int i = 0; i < _agents.Count; i++) if (_tasks[i] != null && _practiceAgents.Contains(_agents[i]))
                    { _tasks[i].Wait(); Harvest(i); }
                AfterApply();   // 연습 진행도 전환
                for (int i = 0; i < _agents.Count; i++)
                {
                    // Picks up agents that need a decision after AfterApply and have nothing
                    // pending.
                    if (_tasks[i] == null && !_agents[i].HasPending && _agents[i].NeedsDecision)
                    { _agents[i].RequestDecision(); any = true; }
                }
            }
            // Decision batching: the loop waits until at least half the agents need a decision, or
            // until BatchWaitMs is used up. For example, 7 agents need 4, from (7+1)/2. Each wait
            // uses the time left, at least 1 ms, and WaitAny returns −1 on timeout.
            if (any && BatchWaitMs > 0)
            {
                // 합치기 구간: 결정을 기다리는 에이전트가 절반이 될 때까지 최대 BatchWaitMs 대기
                int waiting = 0;
                for (int i = 0; i < _agents.Count; i++) if (_tasks[i] == null && _agents[i].NeedsDecision) waiting++;
                Stopwatch merge = Stopwatch.StartNew();
                while (waiting < (_agents.Count + 1) / 2 && merge.Elapsed.TotalMilliseconds < BatchWaitMs)
                {
                    accepted.Clear();
                    for (int i = 0; i < _agents.Count; i++) if (_tasks[i] != null) accepted.Add(_tasks[i]);
                    if (accepted.Count == 0) break;
                    int wait = Math.Max(1, (int)(BatchWaitMs - merge.Elapsed.TotalMilliseconds));
                    if (Task.WaitAny(accepted.ToArray(), wait) < 0) break;   // 시간 초과
                    for (int i = 0; i < _agents.Count; i++) if (_tasks[i] != null && _tasks[i].IsCompleted)
                    {
                        Harvest(i);
                        if (_agents[i].NeedsDecision) { _agents[i].RequestDecision(); waiting++; }
                    }
                }
            }
            // EnvironmentStep runs only when new decisions were requested, or on the first pass.
            if (any || !_asyncStarted)
            {
                _asyncStarted = true;
                _academyTime.Start();
                Academy.Instance.EnvironmentStep();
                _academyTime.Stop();
                _steps++;
            }
            // 결정이 필요 없는 에이전트의 시뮬레이션을 시작한다
            accepted.Clear();
            // Simulation starts for idle agents that are not paused and not waiting for a
            // decision.
            for (int i = 0; i < _agents.Count; i++)
            {
                SF2Agent a = _agents[i];
                if (_tasks[i] == null && !a.PracticePaused && !a.NeedsDecision) _tasks[i] = Task.Run(a.Simulate);
                if (_tasks[i] != null) accepted.Add(_tasks[i]);
            }
            // Leaves the frame early when nothing is running, for example when every agent is
            // paused or waiting.
            if (accepted.Count == 0) break;   // 실행 중인 시뮬레이션 없음
            // Waits at most 5 ms for any task to finish, and counts that wait as simulation time.
            if (!accepted.Any(t => t.IsCompleted))
            {
                _simTime.Start();
                Task.WaitAny(accepted.ToArray(), 5);   // 다음 결과까지 최대 5ms 대기
                _simTime.Stop();
            }
        }
        while (UnityEngine.Time.realtimeSinceStartup < until);
    }

    private void OnDestroy()
    {
        // Waits up to 5 s for running simulations and ignores their faults, so tasks stop before
        // the emulators they use are disposed.
        if (_tasks != null) try { Task.WaitAll(_tasks.Where(t => t != null).ToArray(), 5000); } catch { }
        Parallel.ForEach(_emus, e => e.Dispose());
        _emus.Clear();
        foreach (PoolOpponent pool in _poolOpponents) pool.Dispose();
        _poolOpponents.Clear();
        // Flushed before the task CSV closes, because FlushUsage writes to it.
        FlushUsage();
        _matchCsv?.Dispose();
        _taskCsv?.Dispose();
        _techniqueCsv?.Dispose();
        _practiceCsv?.Dispose();
        _csv?.Dispose();
    }
}
}
