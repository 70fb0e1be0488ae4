/*
 * Runs one ML-Agents training child process at a time, follows its progress by tailing its learn
 * log, stats CSV and matches CSV, and hands finished models to a ModelRegistry. Start checks the
 * preset, writes the run's config and preset files, launches the Python trainer and records an
 * ActiveRun in active.json. Poll is meant to be called repeatedly: it reads only new lines through
 * per-file byte offsets, registers periodic demo versions, applies the stop time and calls Finish
 * once the process is gone. Finish registers the final ONNX, queues conversion and evaluation on a
 * chain of background tasks, raises RunFinished and may start the next queued character. The
 * pointer files active.json and postrun.json let a new instance reconnect to a child that is still
 * running or resume post-run work that was cut off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using SF2AI.Core.Fighting;

namespace SF2AI.Core.Training
{
    /// <summary>
    /// One local learning run at a time (one Street Fighter II MAME instance).
    /// Starts mlagents-learn as a child process, watches its log + stats files,
    /// can stop gracefully (writes a stop file the environment understands) or kill.
    /// A running run survives an app rebuild: the child keeps going, and this
    /// service writes a pointer file (active.json) that the next launch picks up.
    /// </summary>
    public sealed class TrainingService : ITrainingMonitor
    {
        /// <summary>
        /// Matches the trainer's periodic summary line. The groups are step, elapsed seconds and
        /// mean reward, so "Step: 50000. Time Elapsed: 120.5 s. Mean Reward: -0.25" yields 50000,
        /// 120.5 and -0.25. The reward may be negative and both numbers may lack decimals.
        /// </summary>
        static readonly Regex StepRe =
            new Regex(@"Step: (\d+)\. Time Elapsed: (\d+(?:\.\d+)?) s\. Mean Reward: (-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
        /// <summary>
        /// Gives the step a resumed run starts from, so _step is not shown as zero before the first
        /// summary line arrives.
        /// </summary>
        static readonly Regex ResumeRe =
            new Regex(@"Resuming training from step (\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Groups are the finished run number, the total runs, matches won and the stage reached.
        /// The token between "eval" and "run" is matched but not captured. FollowEvalLog uses all
        /// four groups.
        /// </summary>
        static readonly Regex EvalRunRe =
            new Regex(@"\[SF2AI\] eval \S+ run (\d+)/(\d+): matches won (\d+), stage (\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Created on first access. Construction can reconnect to a running child or resume
        /// post-run work, so that first access has side effects.
        /// </summary>
        static TrainingService _instance;
        public static TrainingService Instance =>
            _instance ?? (_instance = new TrainingService(ProjectPaths.Root));
        static TrainingEventLog Log => TrainingEventLog.Instance;

        /// <summary>
        /// Project root. Every run, results, venv and script path below is built from it.
        /// </summary>
        readonly string _root;
        ActiveRun _active;
        Process _proc;
        /// <summary>
        /// Byte offsets into learn.log, the stats CSV and matches.csv. ReadNewLines advances each
        /// one only past complete lines. ResetProgress zeroes them, so adopting or starting a run
        /// rereads those files from the beginning.
        /// </summary>
        long _logPos, _statsPos, _matchPos;
        /// <summary>
        /// Highest step seen so far. It only grows through Math.Max, from summary lines or the
        /// resume line.
        /// </summary>
        long _step;
        /// <summary>
        /// Largest SF2/StageReached value seen in the stats file for the current run.
        /// </summary>
        int _bestStage;
        /// <summary>
        /// Start of this run, or of the adopted run after a reconnect. Elapsed measures from it.
        /// </summary>
        DateTime _startedUtc;
        string _lastError;
        /// <summary>
        /// Last key passed to MarkActivity. ActivitySince is reset only when the key changes.
        /// </summary>
        string _lastActivityKey;
        /// <summary>
        /// Run id that _practiceLast belongs to. When DisplayRunId changes, the cached progress is
        /// dropped.
        /// </summary>
        string _practiceRun;
        /// <summary>
        /// Last successfully loaded practice progress. It is returned when a later Load gives null,
        /// so one failed read does not blank the view.
        /// </summary>
        BasicPracticeProgress _practiceLast;
        /// <summary>
        /// Run id for the ladder caches. Both _ladderLast and _ladderLessonsLast are cleared when
        /// it changes.
        /// </summary>
        string _ladderRun;
        LadderProgress _ladderLast;
        BasicPracticeProgress _ladderLessonsLast;
        /// <summary>
        /// Earliest time for the next TryReconnect attempt from Poll. Its default is the minimum
        /// value, so the first idle Poll tries at once.
        /// </summary>
        DateTime _nextReconnect;
        /// <summary>
        /// Run id whose preset.json was last read for the extended-task flag. _extValue holds the
        /// result.
        /// </summary>
        string _extRun;
        bool _extValue;
        /// <summary>
        /// Set by the first SF2/OpponentRoundWin stats row. From then on, OpponentWins uses the
        /// stats-based round counts instead of those derived from matches.
        /// </summary>
        bool _hasRoundStats;
        /// <summary>
        /// Throttles RegisterDemoVersions from Poll to at most once every 10 seconds.
        /// </summary>
        DateTime _nextDemoScan;
        /// <summary>
        /// Tail of a chain of background tasks. Each new post-run or compare-log task first waits
        /// on the previous one, so these jobs run one after another and never at the same time.
        /// </summary>
        Task _postRun;

        /// <summary>
        /// Formats the time left until a local time t. With 90 minutes left the hours part is 1 and
        /// the minutes part is 30. With 20 minutes left only minutes are shown. Past times give
        /// zero minutes.
        /// </summary>
        static string Remaining(DateTime t)
        {
            // Uses the local clock, so t must be local. StopAt converts to local before this is
            // called.
            var d = t - System.DateTime.Now;
            if (d < TimeSpan.Zero) return "0분";
            return d.TotalHours >= 1 ? $"{(int)d.TotalHours}시간 {d.Minutes}분" : $"{d.Minutes}분";
        }

        // 학습 후 작업 — 버전 변환·평가 — 은 창을 닫아도 이어지도록 파일에도 적어 둔다.
        // 앱이 다시 켜질 때 그대로 이어서 한다. 이미 변환된 버전은 건너뛰므로 다시 해도 안전하다.
        string PostRunFile => Path.Combine(RunsDir, "postrun.json");
        /// <summary>
        /// Contents of postrun.json. The three fields are exactly StartPostRun's arguments, so a
        /// new launch can call it again with the same values.
        /// </summary>
        sealed class PendingPostRun { public string RunId; public string Character; public int EvalRuns; }

        /// <summary>
        /// Overwrites any earlier pending entry. Failures are swallowed: the post-run work still
        /// starts, but it cannot be resumed after a restart.
        /// </summary>
        void SavePostRun(string runId, string character, int evalRuns)
        {
            try
            {
                Directory.CreateDirectory(RunsDir);
                File.WriteAllText(PostRunFile, JsonConvert.SerializeObject(
                    new PendingPostRun { RunId = runId, Character = character, EvalRuns = evalRuns }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps character ids to display names used in log and status text. "honda" and "ehonda"
        /// share one name.
        /// </summary>
        static readonly Dictionary<string, string> CharKo = new Dictionary<string, string>
        {
            { "ryu", "류" }, { "ken", "켄" }, { "honda", "혼다" }, { "ehonda", "혼다" }, { "chunli", "춘리" },
            { "blanka", "블랑카" }, { "zangief", "장기에프" }, { "guile", "가일" },
            { "dhalsim", "달심" }, { "balrog", "발로그" }, { "vega", "베가" },
            { "sagat", "사가트" }, { "bison", "바이슨" },
        };
        /// <summary>
        /// Returns the mapped display name. For null or unknown ids it returns the input unchanged,
        /// so a new id still prints as itself.
        /// </summary>
        static string Ko(string c) => c != null && CharKo.TryGetValue(c, out var k) ? k : c;

        // Hours for this training session only. Earlier sessions do not age this tab.
        public DateTime ActivitySince { get; private set; } = DateTime.Now;
        /// <summary>
        /// Fixes the order of opponents in OpponentWinsText. Opponent ids not listed here are
        /// counted but never shown there.
        /// </summary>
        public static readonly string[] OpponentOrder =
        {
            "honda", "blanka", "guile", "ken", "chunli", "zangief",
            "dhalsim", "ryu", "balrog", "vega", "sagat", "bison"
        };

        // ITrainingMonitor
        public void SetStopAt(DateTime local)
        {
            // With no active run the request is ignored, because the stop time lives only on
            // ActiveRun.
            if (_active == null) return;
            // Stored as a round-trip UTC string so it survives in active.json across a reconnect.
            // StopAt parses it back.
            _active.StopAtUtc = local.ToUniversalTime().ToString("o");
            // Persisted at once, so a rebuilt app that reconnects still stops at the same time.
            SaveActive();
            UnityEngine.Debug.Log($"[SF2AI] training {_active.RunId} stops at {local:yyyy-MM-dd HH:mm}");
            Log.Add(TrainingLogLevel.Notice, $"정지 예정 시각: {local:MM-dd HH:mm} (그때 자동으로 저장하고 멈춥니다)");
        }

        /// <summary>
        /// Null when there is no active run or the saved text does not parse. RoundtripKind keeps
        /// the UTC kind, so ToLocalTime converts exactly once.
        /// </summary>
        public DateTime? StopAt =>
            _active != null && DateTime.TryParse(_active.StopAtUtc, null, DateTimeStyles.RoundtripKind, out var t)
                ? t.ToLocalTime() : (DateTime?)null;

        public string StopAtText => StopAt is { } t ? $"{t:MM-dd HH:mm} 정지 예정 (남은 {Remaining(t)})" : null;

        /// <summary>
        /// While running it shows the run id, the step and, once known, the steps per second. While
        /// stopping it shows the save phase. Otherwise it falls back to PostRunStatus, which is
        /// null when no post-run work is going on.
        /// </summary>
        public string Activity
        {
            get
            {
                if (State == TrainingState.Running && _active != null)
                    return "학습 중 — " + _active.RunId + " " + TrainingStatus.FormatSteps(_step) + " 스텝"
                        + (StepsPerSecond > 0f ? $", 초당 {StepsPerSecond:0}" : "");
                if (State == TrainingState.Stopping && _active != null)
                    return "학습 정지 처리 중 — " + _active.RunId + " (체크포인트·ONNX 저장)";
                return PostRunStatus;
            }
        }

        /// <summary>
        /// Poll passes "train", "stop" or the current post-run text. Each new post-run text, such
        /// as moving on to the next version, therefore restarts ActivitySince. The shown duration
        /// covers only the current phase.
        /// </summary>
        void MarkActivity(string key)
        {
            if (key == _lastActivityKey) return;
            _lastActivityKey = key;
            ActivitySince = DateTime.Now;
        }

        // 현재 실행의 단계별 기본학습 진행.
        public BasicPracticeProgress PracticeProgress
        {
            get
            {
                // Follows DisplayRunId, so after a run ends its progress stays visible until
                // another run is adopted.
                if (string.IsNullOrEmpty(DisplayRunId)) return null;
                string path = Path.Combine(RunDir(DisplayRunId), "basic_progress.json");
                // Sets the lesson actions to this run's character and extended flag before every
                // load. Reading this property therefore has that side effect each time.
                BasicLessonActions.UseCharacter(RunCharacter(DisplayRunId), RunExtended(DisplayRunId));
                // A different run drops the cached value, so progress from the previous run is
                // never shown for the new one.
                if (_practiceRun != DisplayRunId)
                {
                    _practiceRun = DisplayRunId;
                    _practiceLast = null;
                }
                // A missing file clears the cache, unlike a failed Load below, which keeps the
                // last value.
                if (!File.Exists(path)) { _practiceLast = null; return null; }
                var loaded = BasicPracticeProgress.Load(path);
                if (loaded != null) _practiceLast = loaded;
                return _practiceLast;
            }
        }

        public LadderProgress LadderProgress
        {
            get
            {
                if (string.IsNullOrEmpty(DisplayRunId)) return null;
                // Also clears _ladderLessonsLast. LadderLessons has no run check of its own and
                // relies on this reset.
                if (_ladderRun != DisplayRunId)
                {
                    _ladderRun = DisplayRunId;
                    _ladderLast = null;
                    _ladderLessonsLast = null;
                }
                string path = Path.Combine(RunDir(DisplayRunId), "ladder_progress.json");
                // No file means no ladder progress yet for this run, so the cache is cleared and
                // null is returned.
                if (!File.Exists(path)) { _ladderLast = null; return null; }
                var loaded = SF2AI.Core.Training.LadderProgress.Load(path);
                if (loaded != null) _ladderLast = loaded;
                return _ladderLast;
            }
        }

        public BasicPracticeProgress LadderLessons
        {
            get
            {
                if (string.IsNullOrEmpty(DisplayRunId)) return null;
                string path = Path.Combine(RunDir(DisplayRunId), "ladder_lessons_progress.json");
                // A missing file returns null but leaves _ladderLessonsLast as it was. Only the
                // run-change check in LadderProgress clears it.
                if (!File.Exists(path)) return null;
                BasicLessonActions.UseCharacter(RunCharacter(DisplayRunId), RunExtended(DisplayRunId));
                var loaded = BasicPracticeProgress.Load(path);
                if (loaded != null) _ladderLessonsLast = loaded;
                return _ladderLessonsLast;
            }
        }

        /// <summary>
        /// Text before the first underscore: "ryu_03" gives "ryu". An id with no underscore, or one
        /// starting with an underscore, is returned whole.
        /// </summary>
        static string RunCharacter(string runId)
        {
            int cut = runId.IndexOf('_');
            return cut <= 0 ? runId : runId.Substring(0, cut);
        }

        /// <summary>
        /// Reads preset.json once per run id and caches the flag. A missing file or a parse error
        /// gives false, and that result stays cached for that id.
        /// </summary>
        bool RunExtended(string runId)
        {
            if (runId == _extRun) return _extValue;
            _extRun = runId;
            try
            {
                string presetFile = Path.Combine(RunDir(runId), "preset.json");
                _extValue = File.Exists(presetFile) && TrainingPreset.FromJson(File.ReadAllText(presetFile)).ExtendedTasks;
            }
            catch { _extValue = false; }
            return _extValue;
        }

        public ModelRegistry Registry { get; set; }
        /// <summary>
        /// One RewardPoint per summary line, in the order read. StepsPerSecond and the silence
        /// warning depend on it.
        /// </summary>
        readonly List<RewardPoint> _rewards = new List<RewardPoint>();
        /// <summary>
        /// Stage number mapped to the count of SF2/StageReached rows. Repeats are counted on
        /// purpose, as the comment in ReadStats explains.
        /// </summary>
        readonly Dictionary<int, int> _stageCounts = new Dictionary<int, int>();
        /// <summary>
        /// Arcade entries per stage, only for stages 1 to 12, taken from SF2/ArcadeStageEntered
        /// rows.
        /// </summary>
        readonly Dictionary<int, int> _arcadeStageCounts = new Dictionary<int, int>();
        /// <summary>
        /// Arcade clears per stage, counted from match wins in ReadMatches, and only while the
        /// preset is arcade mode.
        /// </summary>
        readonly Dictionary<int, int> _arcadeStageClears = new Dictionary<int, int>();
        /// <summary>
        /// Matches and match wins per opponent id, counted from arcade and fixed match rows.
        /// </summary>
        readonly Dictionary<string, (int Matches, int Wins)> _oppWins = new Dictionary<string, (int, int)>();
        /// <summary>
        /// Rounds and wins per opponent taken from stats rows, one round per row.
        /// </summary>
        readonly Dictionary<string, (int Rounds, int Wins)> _oppRounds = new Dictionary<string, (int, int)>();
        /// <summary>
        /// Rounds and wins per opponent derived from match scores. It is used when the stats file
        /// has no round rows.
        /// </summary>
        readonly Dictionary<string, (int Rounds, int Wins)> _oppRoundsFromMatches = new Dictionary<string, (int, int)>();
        /// <summary>
        /// Per practice profile: C sums success outcomes, F sums failure outcomes, and S sums
        /// invalid or ambiguous ones.
        /// </summary>
        readonly Dictionary<string, (int C, int F, int S)> _practiceCounts = new Dictionary<string, (int, int, int)>();
        /// <summary>
        /// Practice summaries are written to the log at most every 15 seconds.
        /// </summary>
        DateTime _lastPracticeLog = DateTime.MinValue;
        /// <summary>
        /// _lastStepLine is the time of the last summary line. _lastSilenceWarn limits the warning
        /// to one every three minutes.
        /// </summary>
        DateTime _lastStepLine = DateTime.Now, _lastSilenceWarn = DateTime.MinValue;
        public IReadOnlyDictionary<int, int> StageReachedCounts => _stageCounts;
        public IReadOnlyDictionary<int, int> ArcadeStageReachedCounts => _arcadeStageCounts;
        public IReadOnlyDictionary<int, int> ArcadeStageClears => _arcadeStageClears;
        // ---- For the GUI (read side) ----
        // 실제 학습 중인 것과 같은 값이다.
        bool _displayArcade;
        /// <summary>
        /// The preset text last parsed. IsArcadeContinuous parses again only when the active preset
        /// string differs from it.
        /// </summary>
        string _displayPresetJson;
        /// <summary>
        /// True only when the active preset parses and its EpisodeMode is "arcade". Null, blank or
        /// malformed JSON gives false. The parse is cached per preset string.
        /// </summary>
        public bool IsArcadeContinuous
        {
            get
            {
                string json = _active?.PresetJson;
                if (json != _displayPresetJson)
                {
                    _displayPresetJson = json;
                    _displayArcade = false;
                    try
                    {
                        _displayArcade = !string.IsNullOrWhiteSpace(json)
                            && TrainingPreset.FromJson(json).EpisodeMode == "arcade";
                    }
                    catch (Exception) { }
                }
                return _displayArcade;
            }
        }
        /// <summary>
        /// Always lists stages 1 to 12 on two lines of six. Each rate is clears over entries: 3
        /// clears in 8 entries shows 3/8 and 37.50%. A stage never entered shows 0/0 and a dash.
        /// </summary>
        public string StageReachText()
        {
            var parts = new List<string>();
            for (int stage = 1; stage <= 12; stage++)
            {
                _arcadeStageCounts.TryGetValue(stage, out int attempts);
                _arcadeStageClears.TryGetValue(stage, out int clears);
                parts.Add(attempts > 0
                    ? $"[{stage}스테이지<{clears}/{attempts}>{(100.0 * clears / attempts):0.00}%]"
                    : $"[{stage}스테이지<0/0>-]");
            }
            return "통과율 " + string.Join("  ", parts.Take(6)) + "\n"
                + string.Join("  ", parts.Skip(6));
        }
        /// <summary>
        /// Once any stats round row has been read this returns the stats counts, even for opponents
        /// that only appear in match rows.
        /// </summary>
        public IReadOnlyDictionary<string, (int Rounds, int Wins)> OpponentWins =>
            _hasRoundStats ? _oppRounds : _oppRoundsFromMatches;
        public static string KoName(string character) => Ko(character);
        /// <summary>
        /// Lists opponents in OpponentOrder and skips those with no rounds. A second line is added
        /// only when more than six opponents have rounds.
        /// </summary>
        public string OpponentWinsText()
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var name in OpponentOrder)
            {
                if (!OpponentWins.TryGetValue(name, out var r) || r.Rounds == 0) continue;
                parts.Add($"[{Ko(name)}<{r.Wins}/{r.Rounds}>{(100.0 * r.Wins / r.Rounds):0.00}%]");
            }
            if (parts.Count == 0) return "라운드 승률: 아직 완료된 라운드 없음";
            return "라운드 승률 " + string.Join("  ", parts.Take(6)) + (parts.Count > 6 ? "\n" + string.Join("  ", parts.Skip(6)) : "");
        }
        public long CurrentStep => _step;
        public int BestStage => _bestStage;
        public TrainingState State { get; private set; }
        public ActiveRun Active => _active;
        // After a fast stop or completion the child is gone but these are still the
        // numbers from that run.
        public string DisplayRunId => _active?.RunId ?? _lastDisplayRunId;
        string _lastDisplayRunId;
        public IReadOnlyList<RewardPoint> Rewards => _rewards;
        public string LastError => _lastError;

        /// <summary>
        /// After a reconnect this counts from the run's saved start, not from when the app
        /// reconnected.
        /// </summary>
        public TimeSpan Elapsed =>
            State != TrainingState.Idle ? DateTime.UtcNow - _startedUtc : TimeSpan.Zero;

        /// <summary>
        /// Averages over up to the last six points. Points at step 100000 and 200 s and at step
        /// 160000 and 260 s give 1000 per second.
        /// </summary>
        public float StepsPerSecond
        {
            get
            {
                // Fewer than two points, or no time between them, gives 0, which Activity treats
                // as unknown.
                if (_rewards.Count < 2) return 0f;
                var a = _rewards[Math.Max(0, _rewards.Count - 6)];
                var b = _rewards[_rewards.Count - 1];
                return b.Seconds > a.Seconds ? (b.Step - a.Step) / (b.Seconds - a.Seconds) : 0f;
            }
        }

        public TrainingStatus Status
        {
            get
            {
                // Shows stage pass rates for arcade presets and opponent round rates otherwise.
                if (State != TrainingState.Idle && _active != null)
                    return new TrainingStatus(true, _active.RunId, _step,
                        _active.MaxSteps, _bestStage,
                        IsArcadeContinuous ? StageReachText() : OpponentWinsText());
                return TrainingStatus.Idle;
            }
        }

        /// <summary>
        /// Arguments are the run id, the character and the final ONNX path, or null when the run
        /// produced none.
        /// </summary>
        public event Action<string, string, string> RunFinished;
        /// <summary>
        /// Raised after a start, a stop request and a finish, so the GUI can refresh.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Uses the shared registry when root is the project root, compared as full paths ignoring
        /// trailing separators and case, and a separate registry otherwise.
        /// </summary>
        public TrainingService(string root)
        {
            _root = root;
            Registry = SamePath(root, ProjectPaths.Root)
                ? ModelRegistry.Instance : new ModelRegistry(root);
            // A run may already be going from before a rebuild: pick it up,
            // silently refreshing the log/stats tails without re-notifying.
            if (TryReconnect())
                Log.Add(TrainingLogLevel.Notice, "진행 중인 학습에 다시 연결: "
                    + _active.RunId + " (" + TrainingStatus.FormatSteps(_step) + " 스텝)");
            // 앱이 꺼진 사이에 학습·변환이 모두 끝났더라도 남은 작업은 이어서 한다.
            else if (!_finishedOnLaunch)
                ResumePendingPostRun();
        }

        // 학습이 끝난 뒤 남은 일을 이어서 한다 — 아직 변환되지 않은 버전을 변환하고
        // 평가한다. 이미 변환된 버전은 건너뛰므로 여러 번 불러도 해가 없다.
        // 학습 프로세스가 스스로 끝났고, TryReconnect가 Finish를 치른 직후라면
        // 이어서 할 변환 작업을 따로 시작하지 않는다. 한 번 더 치르면 평가가 두 개 돌고
        // 결과 파일도 동시에 쓰게 된다.
        bool _finishedOnLaunch;

        /// <summary>
        /// Needs both the pending file and a registry. StartPostRun deletes the file itself when
        /// the run has no versions, so a stale entry is cleared on the first try.
        /// </summary>
        void ResumePendingPostRun()
        {
            if (!File.Exists(PostRunFile) || Registry == null) return;
            try
            {
                // A file that deserializes to null is left in place and nothing starts.
                var p = JsonConvert.DeserializeObject<PendingPostRun>(File.ReadAllText(PostRunFile));
                if (p == null) return;
                Log.Add(TrainingLogLevel.Notice, "지난번에 끝나지 않은 버전 변환·평가를 이어서 합니다: " + p.RunId);
                StartPostRun(p.RunId, p.Character, p.EvalRuns);
            }
            catch (Exception e)
            {
                // Read or parse errors are logged and the file is kept for the next launch.
                Log.Add(TrainingLogLevel.Error, "남은 변환·평가 정보를 읽지 못했습니다: " + e.Message);
            }
        }

        // 학습 후 작업이 아직 진행 중인지. 진행 중인데 다른 작업을 시작하면 변환·평가가
        // 겹쳐 돌아 체크포인트 하나를 동시에 읽고 쓰게 된다.
        public bool PostRunBusy => PostRunStatus != null;

        /// <summary>
        /// Compares normalized full paths without trailing separators and ignoring case. "C:\x\"
        /// and "c:\X" count as the same.
        /// </summary>
        static bool SamePath(string a, string b) =>
            string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                          Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                          StringComparison.OrdinalIgnoreCase);

        // ---- Paths ----

        public string RunsDir => Path.Combine(_root, "Training", "runs");
        /// <summary>
        /// Trainer results, kept apart from RunsDir. RunExists and ResultOnnx look here, while
        /// preset and progress files live under RunsDir.
        /// </summary>
        public string ResultsDir => Path.Combine(_root, "Training", "results");
        string ActiveFile => Path.Combine(RunsDir, "active.json");
        public string RunDir(string runId) => Path.Combine(RunsDir, runId);
        public string LogFile(string runId) => Path.Combine(RunDir(runId), "learn.log");
        public string StopFile(string runId) => Path.Combine(RunDir(runId), "stop");
        public string StatsFile(string runId) =>
            Path.Combine(ResultsDir, runId, "sf2_stats.csv");

        // Exported ONNX may be SF2-<step>.onnx + SF2.onnx (recent ML-Agents)
        // or just SF2.onnx (0.31). Prefer the numbered one.
        public string ResultOnnx(string runId)
        {
            // Picks the numbered export with the latest write time. If there is none, it returns
            // the SF2.onnx path even when that file does not exist, so callers check File.Exists.
            var d = Path.Combine(ResultsDir, runId);
            if (Directory.Exists(d))
            {
                var numbered = Directory.GetFiles(d, "SF2-*.onnx")
                    .OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
                if (numbered != null) return numbered;
            }
            return Path.Combine(d, "SF2.onnx");
        }

        /// <summary>
        /// Windows venv layout under the project's tools folder. Start refuses to run when this
        /// file is missing.
        /// </summary>
        public string PythonExe => Path.Combine(_root, "tools", "venv", "Scripts", "python.exe");
        public string LearnScript => Path.Combine(_root, "Training", "scripts", "mlagents_learn.py");

        // The runtime learning environment is the same build the trained models
        // will eventually play in.
        public string EnvExe
        {
            get
            {
                // The environment is the executable of the running process. If MainModule throws,
                // the fixed build path under Builds is used.
                try { return Process.GetCurrentProcess().MainModule.FileName; }
                catch (Exception) { return Path.Combine(_root, "Builds", "SF2AI", "SF2AI.exe"); }
            }
        }

        /// <summary>
        /// Scans both results and runs folders for "&lt;character&gt;_&lt;number&gt;", so a run
        /// with only one of the two folders still reserves its number.
        /// </summary>
        public string NextRunId(string character)
        {
            int max = 0;
            foreach (var dir in new[] { ResultsDir, RunsDir })
            {
                if (!Directory.Exists(dir)) continue;
                // NumberStyles.None accepts digits only, so "ryu_03b" or "ryu_-1" are ignored.
                foreach (var sub in Directory.GetDirectories(dir, character + "_*"))
                    if (int.TryParse(Path.GetFileName(sub).Substring(character.Length + 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out int n))
                        max = Math.Max(max, n);
            }
            // With ryu_01 and ryu_07 present this returns ryu_08. With none it returns ryu_01.
            // Past 99 the number simply grows to three digits.
            return $"{character}_{max + 1:00}";
        }

        /// <summary>
        /// A run counts as existing only when its results folder does; a runs folder alone does
        /// not.
        /// </summary>
        public bool RunExists(string runId) => Directory.Exists(Path.Combine(ResultsDir, runId));

        // ---- Actions ----

        // character queue: extra characters to train after this one finishes (Character Select
        // training). Each later one gets its own run folder.
        public string Start(TrainingPreset preset)
        {
            // Checks run from cheapest to costliest: state, preset validation, Python, environment
            // executable. It returns null on success, otherwise the message to show.
            if (State != TrainingState.Idle) return "이미 학습이 진행 중입니다";
            var errs = preset.Validate();
            if (errs.Count > 0) return string.Join(", ", errs);
            if (!File.Exists(PythonExe)) return "Python 가상환경이 없습니다 (설정 > 환경에서 설치)";
            if (!File.Exists(EnvExe))
                return $"학습 환경 실행 파일이 없습니다: {EnvExe}";

            // The first character trains now. The others are carried in ActiveRun.Queue and
            // started one by one by Finish.
            var queue = preset.Characters.Skip(1).ToList();
            return StartOne(preset, preset.Characters[0], queue);
        }

        /// <summary>
        /// Does the actual launch for one character and returns null or an error message. Finish
        /// also calls it for queued characters.
        /// </summary>
        string StartOne(TrainingPreset preset, string character, List<string> queue)
        {
            // The preset's RunId applies only to the first character. Queued characters, or a
            // blank id, get a fresh NextRunId.
            string runId = string.IsNullOrWhiteSpace(preset.RunId) || (preset.Characters.Count > 1 && character != preset.Characters[0])
                ? NextRunId(character) : preset.RunId.Trim();
            // Resume is honoured only when results exist. Otherwise the run starts fresh even with
            // the flag set.
            bool resume = preset.Resume && RunExists(runId);
            string presetFile = Path.Combine(RunDir(runId), "preset.json");
            // Practice starting from another run requires that run to be a single-character
            // practice run of the same character. Its action, observation mask, network and
            // discount settings must match, or the checkpoint would not fit.
            if (preset.Practice && !string.IsNullOrEmpty(preset.InitModel))
            {
                string initPreset = Path.Combine(RunDir(preset.InitModel), "preset.json");
                if (!File.Exists(initPreset))
                    return "기본학습 시작 모델은 기존 학습 run 이름으로 지정하세요";
                var parent = TrainingPreset.FromJson(File.ReadAllText(initPreset));
                if (!parent.Practice || parent.ActionMode != preset.ActionMode
                    || parent.FormalCommandMask != preset.FormalCommandMask
                    || parent.FrameDiscount != preset.FrameDiscount
                    || parent.HiddenLayers != preset.HiddenLayers
                    || parent.HiddenUnits != preset.HiddenUnits
                    || parent.DiscountUnitFrames != preset.DiscountUnitFrames
                    || parent.Gamma != preset.Gamma || parent.Lambda != preset.Lambda
                    || parent.Characters.Count != 1 || parent.Characters[0] != character)
                    return "기본학습 체크포인트의 관찰·행동·네트워크·할인 형식이 다릅니다";
            }
            // A fresh start must not reuse an existing results folder.
            if (!resume && RunExists(runId))
                return $"run '{runId}'이(가) 이미 있습니다. 이어서 학습을 고르거나 다른 이름을 쓰세요";
            // A resumed run must keep its reward and timing rules. Gamma, Lambda and the unit
            // count are compared only when frame discount is on.
            if (resume && File.Exists(presetFile))
            {
                var old = TrainingPreset.FromJson(File.ReadAllText(presetFile));
                bool clockChanged = old.PracticeMode != preset.PracticeMode
                    || old.FormalCommandMask != preset.FormalCommandMask
                    || old.NonFormalCommandPenalty != preset.NonFormalCommandPenalty
                    || old.ElapsedTimerPenalty != preset.ElapsedTimerPenalty
                    || old.RefundTimerOnWin != preset.RefundTimerOnWin
                    || old.RoundRewardDecay != preset.RoundRewardDecay
                    || old.TimeoutNoWin != preset.TimeoutNoWin
                    || old.GuardDecayRatio != preset.GuardDecayRatio
                    || old.TatsumakiDecayRatio != preset.TatsumakiDecayRatio
                    || old.FixedOpponents != preset.FixedOpponents
                    || old.SizedContactBonuses != preset.SizedContactBonuses
                    || old.OwnGuardBonus != preset.OwnGuardBonus
                    || old.RoundEndVitals != preset.RoundEndVitals
                    || old.ArcadeWinHealthMax != preset.ArcadeWinHealthMax
                    || old.ArcadeWinTimeMax != preset.ArcadeWinTimeMax
                    || old.ArcadeRewards?.RoundWin != preset.ArcadeRewards?.RoundWin
                    || old.ArcadeRewards?.RoundLoss != preset.ArcadeRewards?.RoundLoss
                    || old.ArcadeRewards?.TimeOver != preset.ArcadeRewards?.TimeOver
                    || old.TatsumakiDamageMultiplier != preset.TatsumakiDamageMultiplier
                    || old.IgnoreTatsumakiChip != preset.IgnoreTatsumakiChip
                    || old.ApproachHitBonus != preset.ApproachHitBonus
                    || old.ApproachGuardBonus != preset.ApproachGuardBonus
                    || old.NonProjectileWhiffPenalty != preset.NonProjectileWhiffPenalty
                    || old.SpecialDamageGraceFrames != preset.SpecialDamageGraceFrames
                    || old.ArcadeMoveDamageMultiplier != preset.ArcadeMoveDamageMultiplier
                    || old.ArcadeSpecialTakenMultiplier != preset.ArcadeSpecialTakenMultiplier
                    || old.ArcadeMoveCreditFrames != preset.ArcadeMoveCreditFrames
                    || old.ArcadeMoveMinPixels != preset.ArcadeMoveMinPixels
                    || old.EpisodeMode != preset.EpisodeMode
                    || old.WaitForActionable != preset.WaitForActionable
                    || old.FrameDiscount != preset.FrameDiscount
                    || (preset.FrameDiscount && (old.DiscountUnitFrames != preset.DiscountUnitFrames
                        || old.Gamma != preset.Gamma || old.Lambda != preset.Lambda));
                if (clockChanged) return "학습 진행 모드·행동 결정 시점이 다른 실행은 이어서 학습할 수 없습니다. 새 실행으로 시작하세요";
            }
            // The round trip through JSON lets FromJson fill in the mode-dependent fields, so
            // preset.json and the arguments use the resolved values.
            preset = TrainingPreset.FromJson(preset.ToJson()); // resolve the mode-based fields now, so the file records the real contract

            // Measures this machine: slot counts by threads and memory, and whether CUDA is
            // present.
            var machine = MachineLayout.Current(true);
            var oldPreset = resume && File.Exists(presetFile)
                ? TrainingPreset.FromJson(File.ReadAllText(presetFile)) : null;
            // Envs of zero or less means automatic. A resumed run keeps its saved count, and a new
            // run takes the machine's slot count.
            if (preset.Envs <= 0)
                preset.Envs = oldPreset != null && oldPreset.Envs > 0 ? oldPreset.Envs : machine.Slots;
            // The device is always taken from the machine check, whatever the incoming preset
            // says.
            preset.UseGpu = machine.Cuda;
            // Ladder runs: a resumed run keeps its saved choice, and an older preset without the
            // fixed-starts flag counts as fixed. A new run defaults to not fixed. With fixed
            // starts the lesson envs are Envs minus 10, floored at 0, so 16 envs give 6. Otherwise
            // the machine layout decides.
            if (preset.EpisodeMode == "ladder")
            {
                if (oldPreset != null)
                {
                    preset.LadderFixedStarts = oldPreset.LadderFixedStarts ?? true;
                    preset.LadderLessonEnvs = oldPreset.LadderLessonEnvs
                        ?? (preset.LadderFixedStarts == true
                            ? Math.Max(0, preset.Envs - 10)
                            : machine.LadderLessonEnvs(preset.Envs));
                }
                else
                {
                    preset.LadderFixedStarts ??= false;
                    preset.LadderLessonEnvs ??= preset.LadderFixedStarts == true
                        ? Math.Max(0, preset.Envs - 10) : machine.LadderLessonEnvs(preset.Envs);
                }
            }
            Log.Add(TrainingLogLevel.Notice,
                $"학습 슬롯: 환경 {preset.Envs}개 (이 PC 계산 {machine.Slots}개: 스레드 기준 {machine.ByThreads}, 메모리 기준 {machine.ByMemory}), 학습 장치 {(machine.Cuda ? "CUDA" : "CPU")}"
                + (preset.EpisodeMode == "ladder"
                    ? $", 단계별 대전 {(preset.LadderFixedStarts == true ? "예전 배치" : "모두 순환")} · 과제 환경 {preset.LadderLessonEnvs}개"
                    : ""));

            // config.yaml and preset.json are rewritten on every start, including resumes, so they
            // describe the current launch.
            Directory.CreateDirectory(RunDir(runId));
            string configFile = Path.Combine(RunDir(runId), "config.yaml");
            File.WriteAllText(configFile, TrainingConfigWriter.Yaml(preset));
            File.WriteAllText(presetFile, preset.ToJson());
            string practiceConfig = Path.Combine(RunDir(runId), "basic_practice.json");
            // The practice config is copied only for fresh runs, or resumed runs that lack it, so
            // a resumed run keeps its own copy.
            if (preset.Practice && (!resume || !File.Exists(practiceConfig)))
                File.Copy(Path.Combine(ProjectPaths.Config, "fighting/basic_practice.json"), practiceConfig, overwrite: true);

            string logFile = LogFile(runId);
            // A leftover stop file is removed first. TryReconnect would otherwise adopt the new
            // run as Stopping.
            if (File.Exists(StopFile(runId))) File.Delete(StopFile(runId));

            // Each token is quoted through Quote and joined with spaces into a single command
            // line.
            var args = new System.Collections.Generic.List<string>
            {
                LearnScript,
                configFile,
                "--env", EnvExe,
                "--run-id", runId,
                "--results-dir", ResultsDir,
                "--no-graphics",
                "--stop-file", StopFile(runId),
                "--log-file", logFile,
                "--torch-device", machine.Cuda ? "cuda" : "cpu",
            };
            if (resume) args.Add("--resume");
            if (preset.FrameDiscount)
                args.AddRange(new[] { "--frame-discount-unit", preset.DiscountUnitFrames.ToString(CultureInfo.InvariantCulture) });
            // Initialization applies only to fresh runs. A resume continues from the run's own
            // checkpoint.
            if (!resume && !string.IsNullOrEmpty(preset.InitModel))
            {
                var prepared = PrepareInitialization(preset.InitModel);
                if (prepared == null) return $"시작 모델의 체크포인트를 찾을 수 없습니다: {preset.InitModel}";
                args.AddRange(new[] { "--initialize-from", prepared });
            }
            // ML-Agents passes everything after --env-args to the environment executable, so all
            // single-dash environment flags must follow it.
            args.Add("--env-args");
            args.AddRange(TrainingConfigWriter.EnvArgs(preset, character, StatsFile(runId)));
            if (preset.Practice)
            {
                // Practice mode gets its config, a progress file inside the run folder, and the
                // same stop file as the trainer.
                args.AddRange(new[] { "-practice-config", practiceConfig, "-practice-progress", Path.Combine(RunDir(runId), "basic_progress.json"), "-practice-stop-file", StopFile(runId), });
            }
            if (preset.EpisodeMode == "ladder")
            {
                var progress = Path.Combine(RunDir(runId), "ladder_progress.json");
                args.AddRange(new[]
                {
                    "-ladder-progress", progress,
                    "-ladder-fixed-starts", preset.LadderFixedStarts == true ? "true" : "false",
                    "-ladder-lesson-envs", preset.LadderLessonEnvs.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                });
                if (preset.LadderLessonEnvs.GetValueOrDefault() > 0)
                {
                    var lessonConfig = Path.Combine(RunDir(runId), "ladder_lessons.json");
                    // Copied only when missing, so an existing run keeps its own lesson config.
                    if (!File.Exists(lessonConfig))
                        File.Copy(Path.Combine(ProjectPaths.Config, "fighting/ladder_lessons.json"), lessonConfig, overwrite: true);
                    args.AddRange(new[]
                    {
                        "-ladder-practice-config", lessonConfig,
                        "-ladder-practice-progress", Path.Combine(RunDir(runId), "ladder_lessons_progress.json"),
                    });
                }
            }
            args.AddRange(new[] { "-root", _root });

            var psi = new ProcessStartInfo(PythonExe, string.Join(" ", args.Select(TrainingConfigWriter.Quote)))
            {
                WorkingDirectory = _root, UseShellExecute = false, CreateNoWindow = true,
            };
            // Unbuffered output and UTF-8 encoding for the Python child, so log lines reach the
            // file promptly and decode correctly.
            psi.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            try { _proc = Process.Start(psi); }
            catch (Exception e) { return "mlagents-learn 실행 실패: " + e.Message; }
            // Both a thrown start error and a null process return a message, and no state has
            // changed yet.
            if (_proc == null) return "mlagents-learn 실행 실패";

            // StartedUtc and StopAtUtc are stored as round-trip strings, which TryReconnect and
            // RegisterDemoVersions parse back.
            _active = new ActiveRun
            {
                RunId = runId, Character = character, Pid = _proc.Id,
                StartedUtc = DateTime.UtcNow.ToString("o"),
                MaxSteps = preset.MaxSteps, Queue = queue,
                PresetJson = preset.ToJson(), DemoMinutes = preset.DemoVersionMinutes,
            };
            // The pointer is written right after launch, so a rebuilt app can find and reconnect
            // to this child.
            SaveActive();
            // TrainHours sets a local stop time that Poll later enforces. SetStopAt saves
            // active.json again.
            if (preset.TrainHours > 0) SetStopAt(System.DateTime.Now.AddHours(preset.TrainHours));
            // Clears all counters and offsets and records this run as DisplayRunId's fallback.
            ResetProgress();
            // A resumed run already has log and stats content. It is read with the event log
            // muted, so the counters cover the whole run without replaying old entries.
            if (resume)
            {
                Log.Muted = true;
                try { ReadLog(); ReadStats(); ReadMatches(); }
                finally { Log.Muted = false; }
            }
            _startedUtc = DateTime.UtcNow;
            State = TrainingState.Running;
            _lastError = null;
            UnityEngine.Debug.Log($"[SF2AI] training started: {runId} ({character}), pid {_proc.Id}, queue [{string.Join(",", queue)}]");
            Log.Add(TrainingLogLevel.Notice, $"학습 시작: {runId} ({Ko(character)}), 환경 {preset.Envs}개, 최대 {TrainingStatus.FormatSteps(preset.MaxSteps)} 스텝"
                + (resume ? ", 이어서 학습" : "") + (preset.DemoVersionMinutes > 0 ? $", 시연용 버전 {preset.DemoVersionMinutes}분마다" : ""));
            Log.Add(TrainingLogLevel.Info, "학습 환경(MAME)을 띄우는 중입니다. 첫 스텝 기록까지 1분쯤 걸립니다.");
            Changed?.Invoke();
            return null;
        }

        // Returns a run id to initialize from, or null when the source checkpoint cannot be found.
        string PrepareInitialization(string model)
        {
            // An existing run with an SF2 checkpoint is passed through by id unchanged.
            if (RunExists(model) && File.Exists(Path.Combine(ResultsDir, model, "SF2", "checkpoint.pt")))
                return model;
            // Otherwise model is either an absolute folder or a folder name under
            // ProjectPaths.Models that holds checkpoint.pt.
            string checkpoint = Path.Combine(model, "checkpoint.pt");
            if (!Path.IsPathRooted(model))
                checkpoint = Path.Combine(ProjectPaths.Models, model, "checkpoint.pt");
            if (!File.Exists(checkpoint)) return null;
            // The checkpoint is copied into results under "_init_" plus the sanitized folder name,
            // inside SF2, so --initialize-from can refer to it like a run id. A previous copy with
            // that name is overwritten.
            string name = "_init_" + TrainingPreset.Sanitize(Path.GetFileName(Path.GetDirectoryName(checkpoint)));
            string destination = Path.Combine(ResultsDir, name, "SF2");
            Directory.CreateDirectory(destination);
            File.Copy(checkpoint, Path.Combine(destination, "checkpoint.pt"), overwrite: true);
            return name;
        }

        public void RequestStop()
        {
            // Only a running run can be stopped this way. A second request while Stopping does
            // nothing.
            if (State != TrainingState.Running || _active == null) return;
            // Clearing the queue means no further character starts after this one, and the cleared
            // queue is saved.
            _active.Queue.Clear();
            SaveActive();
            // The trainer is handed this file through --stop-file. The actual end is noticed later
            // by Poll when the process exits.
            File.WriteAllText(StopFile(_active.RunId), System.DateTime.Now.ToString("o"));
            State = TrainingState.Stopping;
            Log.Add(TrainingLogLevel.Notice, "학습 정지 요청: " + _active.RunId + ". 체크포인트와 ONNX를 저장하는 중입니다(1~2분).");
            Changed?.Invoke();
        }

        /// <summary>
        /// Also used when no child object exists, for example after a reconnect, because it works
        /// from the saved pid.
        /// </summary>
        public void Kill()
        {
            // Kill means kill: do not let the reconnect loop re-adopt the process,
            // and do not keep queued characters from being trained after it.
            if (_active == null) return;
            Log.Add(TrainingLogLevel.Warn, "학습 강제 종료: " + _active.RunId);
            KillTree(_active.Pid); // mlagents-learn plus its environment children
            // Passing false means Finish neither records a log error nor starts the queued next
            // character.
            Finish(exitedByItself: false);
        }

        /// <summary>
        /// taskkill with /T /F forcibly ends the process and its whole tree. It waits up to 10
        /// seconds, and failures are only logged.
        /// </summary>
        public static void KillTree(int pid)
        {
            try
            {
                var psi = new ProcessStartInfo("taskkill", $"/PID {pid} /T /F")
                    { UseShellExecute = false, CreateNoWindow = true };
                Process.Start(psi)?.WaitForExit(10000);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[SF2AI] taskkill failed: " + e.Message); }
        }

        /// <summary>
        /// Meant to be called periodically from the GUI. All file tailing and state changes of a
        /// run happen here.
        /// </summary>
        public void Poll()
        {
            MarkActivity(State == TrainingState.Running ? "train"
                : State == TrainingState.Stopping ? "stop" : PostRunStatus);
            // Not our child (app was rebuilt while it ran): keep checking for it.
            if (State == TrainingState.Idle && DateTime.UtcNow >= _nextReconnect)
            {
                // Reconnect attempts are spaced five seconds apart while idle.
                _nextReconnect = DateTime.UtcNow.AddSeconds(5);
                if (TryReconnect())
                    Log.Add(TrainingLogLevel.Notice, "진행 중인 학습에 다시 연결: " + _active.RunId);
            }
            if (State == TrainingState.Idle || _active == null) return;

            // Log first, then stats, then matches. All three read only lines added since the last
            // poll.
            ReadLog();
            ReadStats();
            ReadMatches();
            // Warns only while Running, after at least one step line, when three minutes passed
            // since the last step line and since the last warning.
            if (State == TrainingState.Running && _rewards.Count > 0
                && DateTime.Now - _lastStepLine > TimeSpan.FromMinutes(3)
                && DateTime.Now - _lastSilenceWarn > TimeSpan.FromMinutes(3))
            {
                _lastSilenceWarn = DateTime.Now;
                Log.Add(TrainingLogLevel.Warn, $"{(int)(DateTime.Now - _lastStepLine).TotalMinutes}분째 새 스텝 기록이 없습니다(평소 1분 안팎). 학습 프로세스는 살아 있습니다.");
            }
            // Demo versions are checked every ten seconds. RegisterDemoVersions itself decides
            // whether the interval has passed.
            if (DateTime.UtcNow >= _nextDemoScan)
            {
                _nextDemoScan = DateTime.UtcNow.AddSeconds(10);
                RegisterDemoVersions(false);
            }
            // Arrived at the stop time: behave exactly like Stop training, save first.
            if (State == TrainingState.Running && StopAt is { } t && DateTime.Now >= t)
            {
                UnityEngine.Debug.Log($"[SF2AI] stop time reached ({t:HH:mm}): stopping {_active.RunId}");
                Log.Add(TrainingLogLevel.Notice, $"정지 예정 시각({t:HH:mm})이 되었습니다.");
                // RequestStop also clears the queue, so a scheduled stop ends the whole character
                // queue.
                RequestStop();
            }

            // Checked last, so this poll's reads happen before Finish. Finish reads the log and
            // stats once more itself.
            if (!IsAlive(_active.Pid)) Finish(exitedByItself: true);
        }

        /// <summary>
        /// Set from the background post-run task and read by the GUI. Null means no post-run work
        /// is going on.
        /// </summary>
        public string PostRunStatus { get; private set; }

        public void StartPostRun(string runId, string character, int evalRuns)
        {
            // Takes only this run's versions, in step order, so conversion and evaluation run from
            // earliest to latest.
            var vs = Registry.List(character).Where(x => x.RunId == runId).OrderBy(x => x.Step).ToList();
            // No versions means nothing to resume, so the pending file is removed.
            if (vs.Count == 0) { TryDelete(PostRunFile); return; }   // 이 run의 버전이 없으면 이어 할 일도 없다
            // Saved before the work starts, so a restart in the middle resumes it.
            SavePostRun(runId, character, evalRuns);
            PostRunStatus = $"버전 변환·평가 준비 — {runId}";
            Log.Add(TrainingLogLevel.Notice, $"학습 후 작업 시작: 버전 {vs.Count}개 변환" + (evalRuns > 0 ? $" + 버전마다 평가 {evalRuns}판" : "") + ". 끝날 때까지 창을 닫지 마세요(닫으면 다음 실행 때 이어서 합니다).");
            // The previous task is captured before _postRun is replaced, and the new task waits on
            // it.
            var prev = _postRun;   // 이전 덩어리가 아직 돌고 있으면 그것을 먼저 기다린 뒤 시작한다.
            _postRun = Task.Run(() =>
            {
                prev?.Wait();
                for (int i = 0; i < vs.Count; i++)
                {
                    // Looked up again because an earlier task or iteration may have changed the
                    // entry since the list was taken.
                    var v = Registry.Find(character, vs[i].Id) ?? vs[i];
                    string vname = v.Name.Contains(TrainingStatus.FormatSteps(v.Step)) ? v.Name : $"{v.Name} ({TrainingStatus.FormatSteps(v.Step)})";
                    // Only versions not yet runtime-ready are converted, which makes repeating
                    // this loop harmless.
                    if (!v.RuntimeReady)
                    {
                        PostRunStatus = $"버전 변환 중 {i + 1}/{vs.Count} — {vname}";
                        Log.Add(TrainingLogLevel.Info, $"변환 시작 {i + 1}/{vs.Count}: {vname} (보통 1분 안팎)");
                        bool ok = Registry.Convert(v, false);
                        var after = Registry.Find(character, v.Id);
                        Log.Add(ok ? TrainingLogLevel.Notice : TrainingLogLevel.Error,
                            ok ? $"변환 완료 {i + 1}/{vs.Count}: {vname} → 시연 가능"
                               : $"변환 실패 {i + 1}/{vs.Count}: {vname} — {after?.ConvertError}");
                    }
                    // Looked up again after conversion. Only versions that are runtime-ready now
                    // can be evaluated.
                    v = Registry.Find(character, v.Id);
                    bool convertedNow = v != null && v.RuntimeReady;
                    if (evalRuns > 0 && convertedNow
                        && File.Exists(EnvExe))
                    {
                        // A version already evaluated with at least the requested number of runs
                        // is skipped. One with fewer runs is evaluated again.
                        if (v.Eval != null && v.Eval.Runs >= evalRuns)
                        {
                            Log.Add(TrainingLogLevel.Detail, $"평가 건너뜀 {i + 1}/{vs.Count}: {vname} (이미 평가됨)");
                        }
                        else
                        {
                            PostRunStatus = $"버전 평가 중 {i + 1}/{vs.Count} — {vname}";
                            Log.Add(TrainingLogLevel.Info, $"평가 시작 {i + 1}/{vs.Count}: {vname}, 스테이지 1부터 {evalRuns}판");
                            // The eval log in the version folder is deleted first, so tailing from
                            // offset 0 sees only this evaluation.
                            string log = Path.Combine(Registry.Dir(v), "eval.log");
                            try
                            {
                                TryDelete(log);
                                var psi = new ProcessStartInfo(EnvExe,
                                    $"-batchmode -nographics -evaluate {TrainingConfigWriter.Quote(character + "/" + v.Id)} -runs {evalRuns} -logFile {TrainingConfigWriter.Quote(log)} -root {TrainingConfigWriter.Quote(_root)}");
                                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                                using (var proc = Process.Start(psi))
                                {
                                    // Waits two seconds at a time and reports finished runs from
                                    // the log between waits. After six hours the evaluator is
                                    // killed.
                                    long offset = 0;
                                    var deadline = DateTime.Now.AddHours(6);
                                    while (proc != null && !proc.WaitForExit(2000))
                                    {
                                        FollowEvalLog(log, ref offset, i, vs.Count, vname, evalRuns);
                                        if (DateTime.Now > deadline)
                                        {
                                            try { proc.Kill(); } catch (Exception) { }
                                            Log.Add(TrainingLogLevel.Error, "평가 시간 초과(6시간): " + vname);
                                            break;
                                        }
                                    }
                                    // One more read after exit catches lines written just before
                                    // the process ended.
                                    FollowEvalLog(log, ref offset, i, vs.Count, vname, evalRuns);
                                }
                            }
                            catch (Exception e)
                            { UnityEngine.Debug.LogWarning("[SF2AI] version evaluation failed: " + e.Message); Log.Add(TrainingLogLevel.Error, $"평가 실패: {vname} — {e.Message}"); }
                            // Reloaded so the registry picks up evaluation results before Eval is
                            // read.
                            Registry.Reload();
                            var ev = Registry.Find(character, v.Id)?.Eval;
                            if (ev != null && ev.Runs > 0) Log.Add(TrainingLogLevel.Good,
                                $"평가 완료 {i + 1}/{vs.Count}: {vname} — 평균 스테이지 {ev.AvgStage:0.0}, 엔딩 {ev.EndingRate:P0}"
                                + (ev.MatchesPlayed > 0 ? $", 매치 {ev.MatchesWon}/{ev.MatchesPlayed}승" : ""));
                        }
                    }
                }
                // Cleared only after every version was handled. The pending file is deleted in the
                // same step.
                PostRunStatus = null;
                TryDelete(PostRunFile);   // 다 끝났으면 이어서 할 일이 없으니 지운다 (중간에 끊기면 그대로 남아 다음 실행 때 이어서 한다)
                UnityEngine.Debug.Log($"[SF2AI] post-run done: {runId} ({vs.Count} version(s), eval runs {evalRuns})");
                Log.Add(TrainingLogLevel.Notice, $"학습 후 작업 끝: {runId} 버전 {vs.Count}개. 이제 창을 닫아도 됩니다. 발표 자료: make_presentation.py {runId}");
            });
        }

        /// <summary>
        /// Makes a comparison log of one version with the evaluator (-evaluate, one run): its
        /// per-decision rows (the rules' choice beside the policy's) go to
        /// Recordings/compare_logs, and a summary line to Docs/reports/&lt;character&gt;_eval_log.csv.
        /// The character is the first part of stateName ("ryu_ladder_01"); the run is stopped after
        /// the given minutes. Queued behind the post-run work. Null when started, else the reason.
        /// </summary>
        public string StartCompareLog(string checkpointPath, string modelId, int minutes, string stateName)
        {
            // The character is the text before the first underscore: "ryu_ladder_01" gives "ryu".
            string character = stateName.Split('_')[0];
            var v = Registry.Find(character, modelId);
            if (v == null) return $"버전을 찾을 수 없습니다: {character}/{modelId}";
            if (!v.RuntimeReady) return "런타임 형식으로 변환된 뒤에 비교 로그를 만들 수 있습니다";
            if (!File.Exists(EnvExe)) return $"평가 실행 파일이 없습니다: {EnvExe}";
            // A timestamp keeps repeated logs for the same model and state from overwriting each
            // other.
            string name = $"{modelId}_{stateName}_{DateTime.Now:yyyyMMdd_HHmmss}";
            string dir = Path.Combine(_root, "Recordings", "compare_logs");
            string csv = Path.Combine(dir, name + ".csv"), json = Path.Combine(dir, name + ".json"), log = Path.Combine(dir, name + ".log");
            string summary = Path.Combine(_root, "Docs", "reports", character + "_eval_log.csv");
            // Chained behind _postRun like post-run work, so it waits for any conversion or
            // evaluation in progress.
            var prev = _postRun;
            _postRun = Task.Run(() =>
            {
                prev?.Wait();
                try
                {
                    Directory.CreateDirectory(dir);
                    var psi = new ProcessStartInfo(EnvExe,
                        $"-batchmode -nographics -evaluate {TrainingConfigWriter.Quote(character + "/" + modelId)} -runs 1 " +
                        $"-expert-out {TrainingConfigWriter.Quote(csv)} -eval-out {TrainingConfigWriter.Quote(json)} -logFile {TrainingConfigWriter.Quote(log)} -root {TrainingConfigWriter.Quote(_root)}");
                    psi.UseShellExecute = false; psi.CreateNoWindow = true;
                    // A run still going at the time limit is killed and treated as a normal end.
                    // One that exited in time with a nonzero code throws. Minutes below 1 count as
                    // 1.
                    using (var proc = Process.Start(psi))
                        if (proc != null && !proc.WaitForExit(Math.Max(1, minutes) * 60_000)) { try { proc.Kill(); } catch (Exception) { } }
                        else if (proc != null && proc.ExitCode != 0) throw new Exception($"exit {proc.ExitCode}, 로그 {log}");
                    // Stopped at the time limit is the usual end; a child that wrote no rows failed.
                    if (!File.Exists(csv) || new FileInfo(csv).Length == 0) throw new Exception("비교 행이 없습니다, 로그 " + log);
                    // Without the eval JSON the summary row still gets written, with empty rate,
                    // stage and health columns.
                    var ev = File.Exists(json) ? JsonConvert.DeserializeObject<ModelEval>(File.ReadAllText(json)) : null;
                    Directory.CreateDirectory(Path.GetDirectoryName(summary));
                    // The header is written only when the summary file is new. Later rows are
                    // appended below it.
                    if (!File.Exists(summary)) File.WriteAllText(summary, "time,model,checkpoint,state,ending_rate,avg_stage,avg_health,log\n");
                    File.AppendAllText(summary, string.Join(",", DateTime.Now.ToString("s"), modelId, checkpointPath, stateName,
                        ev?.EndingRate.ToString(CultureInfo.InvariantCulture) ?? "", ev?.AvgStage.ToString(CultureInfo.InvariantCulture) ?? "",
                        ev?.AvgHealthLeft.ToString(CultureInfo.InvariantCulture) ?? "", csv) + "\n");
                    Log.Add(TrainingLogLevel.Good, $"비교 로그 완료: {modelId} → {csv}");
                }
                catch (Exception e) { Log.Add(TrainingLogLevel.Error, $"비교 로그 실패: {modelId} — {e.Message}"); }
            });
            return null;
        }

        /// <summary>
        /// Errors are swallowed, so a file held open elsewhere simply stays.
        /// </summary>
        static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }

        // 평가 로그의 새 줄을 읽어 판이 끝날 때마다 진행 상태와 로그를 갱신한다.
        void FollowEvalLog(string log, ref long pos, int i, int count, string vname, int runs)
        {
            // pos is the caller's local offset, passed through, so successive calls continue where
            // the last one stopped.
            foreach (var line in ReadNewLines(log, ref pos))
            {
                var m = EvalRunRe.Match(line);
                if (!m.Success) continue;
                // Shows the finished run number against the requested count, while the log line
                // uses the evaluator's own total.
                PostRunStatus = $"버전 평가 중 {i + 1}/{count} — {vname}, {m.Groups[1].Value}/{runs}판 끝";
                Log.Add(TrainingLogLevel.Detail,
                    $"평가 {i + 1}/{count} {m.Groups[1].Value}/{m.Groups[2].Value}판: 스테이지 {m.Groups[4].Value}까지, 매치 {m.Groups[3].Value}승");
            }
        }

        /// <summary>
        /// Zero or negative minutes never fire. With a 30-minute interval and the last demo at
        /// 10:00, the first due time is exactly 10:30.
        /// </summary>
        public static bool DemoDue(DateTime nowUtc, DateTime lastUtc, int minutes) =>
            minutes > 0 && nowUtc - lastUtc >= TimeSpan.FromMinutes(minutes);

        // 정해진 간격마다 가장 최근 체크포인트를 시연용 버전으로 등록하고, 학습에 쓰지 않는 코어에서 변환한다.
        public int RegisterDemoVersions(bool force = false)
        {
            // Captured once, so a Finish on another call does not swap the run out halfway.
            var a = _active;
            if (a == null || a.DemoMinutes <= 0 || Registry == null) return 0;
            DateTime started = DateTime.TryParse(a.StartedUtc, null, DateTimeStyles.RoundtripKind, out var s)
                ? s.ToUniversalTime() : DateTime.UtcNow;
            // With no demo yet the start time counts as the last demo, so the first demo comes
            // DemoMinutes after the run starts.
            DateTime lastDemo = DateTime.TryParse(a.LastDemoUtc, null, DateTimeStyles.RoundtripKind, out var l)
                ? l.ToUniversalTime() : started;
            // force skips only the interval. A new, settled checkpoint is still required.
            if (!force && !DemoDue(DateTime.UtcNow, lastDemo, a.DemoMinutes)) return 0;
            // 아직 쓰는 중일 수 있는 체크포인트는 건너뛴다.
            var checkpoint = Registry.Checkpoints(a.RunId)
                .Where(c => c.Item1 > a.LastDemoStep && DateTime.Now - File.GetLastWriteTime(c.Item2) >= TimeSpan.FromSeconds(5))
                .OrderBy(c => c.Item1).LastOrDefault();
            // With no match, LastOrDefault gives the default tuple, whose path is null.
            if (checkpoint.Item2 == null) return 0;
            try
            {
                var entry = Registry.Register(a.RunId, a.Character, checkpoint.Item2, false);
                // The progress summary covers the span from the last demo to this checkpoint, and
                // is written into the version's folder.
                var progress = RunProgress.Build(Path.Combine(ResultsDir, a.RunId), a.RunId, a.Character,
                    entry.Id, checkpoint.Item1, started, lastDemo, entry.LastMeanReward);
                progress.Write(Registry.Dir(entry));
                // Last demo time and step are saved before conversion, so a failed conversion does
                // not register the same checkpoint again.
                a.LastDemoUtc = DateTime.UtcNow.ToString("o");
                a.LastDemoStep = checkpoint.Item1;
                SaveActive();
                UnityEngine.Debug.Log($"[SF2AI] demo version: {a.RunId} step {checkpoint.Item1} ({progress.TrainingMinutes:0} min)");
                Log.Add(TrainingLogLevel.Notice, $"시연용 버전 저장: {TrainingStatus.FormatSteps(checkpoint.Item1)} 스텝 (학습 {progress.TrainingMinutes / 60d:0.0}시간), "
                    + $"누적 매치 {progress.Total.Matches}판 {progress.Total.Wins}승. 학습에 안 쓰는 코어에서 바로 변환합니다");
                var conv = entry;
                // Conversion runs outside the _postRun chain. Its result only reaches the log.
                Task.Run(() =>
                {
                    bool ok = Registry.Convert(conv, true);
                    var after = Registry.Find(conv.Character, conv.Id);
                    Log.Add(ok ? TrainingLogLevel.Good : TrainingLogLevel.Error,
                        ok ? "시연용 버전 변환 완료: " + TrainingStatus.FormatSteps(conv.Step) + " 스텝 → AI 플레이에서 선택 가능"
                           : "시연용 버전 변환 실패: " + after?.ConvertError + " (학습이 끝나면 다시 시도)");
                });
                // Returns how many versions were registered: one here, zero on every other path.
                return 1;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SF2AI] demo version registration failed: " + e.Message);
                Log.Add(TrainingLogLevel.Warn, "시연용 버전 저장 실패: " + e.Message);
                return 0;
            }
        }

        // ---- Parsing ----

        void ReadLog()
        {
            // Reads only new lines. Summary lines become reward points, and other lines are
            // scanned for known messages.
            foreach (var line in ReadNewLines(LogFile(_active.RunId), ref _logPos))
            {
                var m = StepRe.Match(line);
                if (m.Success)
                {
                    var step = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    var pt = new RewardPoint(step,
                        float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                        float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
                    // Rate relative to the previous point, used only for this log line.
                    // StepsPerSecond averages over more points.
                    float sps = _rewards.Count > 0 && pt.Seconds > _rewards[_rewards.Count - 1].Seconds
                        ? (pt.Step - _rewards[_rewards.Count - 1].Step) / (pt.Seconds - _rewards[_rewards.Count - 1].Seconds) : 0f;
                    _rewards.Add(pt);
                    // Math.Max keeps a reread or out-of-order line from lowering the shown step.
                    _step = Math.Max(_step, pt.Step);
                    _lastStepLine = DateTime.Now;
                    Log.Add(TrainingLogLevel.Info, $"스텝 {TrainingStatus.FormatSteps(pt.Step)}" + (sps > 0 ? $" · 초당 {sps:0}" : "") + $" · 평균 보상 {pt.MeanReward:0.00}");
                    continue;
                }
                // Any line containing these words counts as an error and is cut to 160 characters.
                if (line.Contains("Traceback") || line.Contains("Error") || line.Contains("Exception"))
                    Log.Add(TrainingLogLevel.Error, "학습 로그 오류: " + (line.Length > 160 ? line.Substring(0, 160) + "…" : line));
                else if (line.Contains("Learning was interrupted")) Log.Add(TrainingLogLevel.Notice, "학습 중단 신호를 받아 모델을 저장하는 중입니다.");
                else if (line.Contains("Exported ") && line.Contains(".onnx"))
                    Log.Add(TrainingLogLevel.Info, "체크포인트 저장: " + Path.GetFileName(line.Substring(line.IndexOf("Exported ") + "Exported ".Length).Trim()));
                else if (line.Contains("Connected new brain")) Log.Add(TrainingLogLevel.Info, "학습 환경 연결됨. 학습을 시작합니다.");
                // Checked for every line that is not a summary line, including ones already logged
                // above.
                var rm = ResumeRe.Match(line);
                if (rm.Success)
                    _step = Math.Max(_step, long.Parse(rm.Groups[1].Value, CultureInfo.InvariantCulture));
            }
        }

        void ReadStats()
        {
            foreach (var line in ReadNewLines(StatsFile(_active.RunId), ref _statsPos))
            {
                // One SF2/StageReached line per episode start, so counting these gives
                // how many episodes have reached each stage. Never deduplicate: the same
                // stage number recurs every time an episode resets to stage 1, and
                // collapsing those repeats is exactly what used to hide stage-8 progress.
                var f = line.Split(',');
                // Rows need exactly four comma fields: the third is the stat name and the fourth a
                // float value.
                if (f.Length != 4) continue;
                if (!float.TryParse(f[3], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float val)) continue;
                // Practice names are "SF2/Practice/<profile>/<outcome>". An unknown outcome still
                // creates the profile entry but adds to nothing. Values are truncated to int.
                if (f[2].StartsWith("SF2/Practice/", StringComparison.Ordinal))
                {
                    var parts = f[2].Split('/');
                    if (parts.Length == 4)
                    {
                        _practiceCounts.TryGetValue(parts[2], out var old);
                        if (parts[3] == "attack_success" || parts[3] == "guard_success") old.C += (int)val;
                        if (parts[3] == "attack_failure" || parts[3] == "guard_failure" || parts[3] == "opportunity_failure") old.F += (int)val;
                        if (parts[3] == "invalid_opportunity" || parts[3] == "ambiguous_unscored") old.S += (int)val;
                        _practiceCounts[parts[2]] = old;
                    }
                    continue;
                }
                // Each row is one round. A value above 0.5 counts as a win.
                if (f[2].StartsWith("SF2/OpponentRoundWin/", StringComparison.Ordinal))
                {
                    string opp = f[2].Substring("SF2/OpponentRoundWin/".Length);
                    _hasRoundStats = true;
                    _oppRounds.TryGetValue(opp, out var old);
                    _oppRounds[opp] = (old.Rounds + 1, old.Wins + (val > 0.5f ? 1 : 0));
                    continue;
                }
                // Stage numbers outside 1 to 12 are dropped.
                if (f[2] == "SF2/ArcadeStageEntered")
                {
                    int stage = (int)val;
                    if (stage >= 1 && stage <= 12)
                    {
                        _arcadeStageCounts.TryGetValue(stage, out int old);
                        _arcadeStageCounts[stage] = old + 1;
                    }
                    continue;
                }
                // Stage rows raise the best stage and add one to that stage's count.
                if (f[2] != "SF2/StageReached") continue;
                int s = (int)val;
                _bestStage = Math.Max(_bestStage, s);
                _stageCounts.TryGetValue(s, out int prev);
                _stageCounts[s] = prev + 1;
            }

            // At most every 15 seconds, and only once practice rows exist. Per-environment
            // progress from basic_progress.json is preferred. Otherwise the summed counts are
            // logged.
            if (_practiceCounts.Count > 0 && (DateTime.Now - _lastPracticeLog).TotalSeconds >= 15)
            {
                _lastPracticeLog = DateTime.Now;
                var progress = PracticeProgress;
                if (progress != null)
                {
                    var stage = progress.QueueMode ? "과제" : progress.Stage == "attack" ? "공격" : "가드";
                    foreach (var row in progress.Environments)
                        Log.Add(row.Passed ? TrainingLogLevel.Good : TrainingLogLevel.Info,
                            $"[기본:{stage}:{row.Env + 1}] {BasicPracticeProgress.Label(row.Profile)}  "
                            + $"연속 {row.Score:0.000}/{progress.Target:0.0}  초기화 {row.Resets}  "
                            + (row.Passed ? "통과·대기" : "학습 중"));
                    return;
                }
                foreach (var kv in _practiceCounts.OrderBy(x => x.Key))
                {
                    // Unknown profile keys fall through to the last label.
                    string label = kv.Key == "stationary" ? "정지" : kv.Key == "walker" ? "이동"
                        : kv.Key == "walker_jumper" ? "이동·점프" : kv.Key == "standing" ? "서서 공격"
                        : kv.Key == "low" ? "낮은 공격" : kv.Key == "jump_attack" ? "점프 공격" : "장풍";
                    var c = kv.Value;
                    // Success over success plus failure, ignoring S: 3 successes and 1 failure
                    // give 75.00%. Math.Max avoids dividing by zero.
                    float rate = 100f * c.C / Math.Max(1, c.C + c.F);
                    Log.Add(TrainingLogLevel.Detail, $"[기본] {label}  성공 {c.C} / 실패 {c.F}  {rate:0.00}%  무효 {c.S}");
                }
            }
        }

        void ReadMatches()
        {
            foreach (var line in ReadNewLines(Path.Combine(ResultsDir, _active.RunId, "matches.csv"), ref _matchPos))
            {
                var f = line.Split(',');
                // Header rows, whose first field is "time", and rows under 11 fields are skipped.
                // Fields used: 1 env, 3 mode, 6 stage, 7 opponent, 8 outcome, 9 and 10 the round
                // score, 30 the score value, and 46 the padded rounds.
                if (f.Length < 11 || f[0] == "time") continue;
                string opp = Ko(f[7]);
                string how = f[8];
                string score = f[9] + ":" + f[10];
                string sc = "  점수 -";
                if (f.Length > 30 && float.TryParse(f[30], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float sv)) sc = $"  점수 {sv:+0.00;-0.00}";
                string mode = f[3] == "arcade" ? "아케이드" : "대전";
                // Environment numbers are shown from 1. A non-numeric field is shown as it is.
                string display = int.TryParse(f[1], out int env)
                    ? (env + 1).ToString(CultureInfo.InvariantCulture) : f[1];
                string end = how == "timeout_win" ? "시간초과" : how == "win" ? "승" : how == "loss" ? "패"
                    : how == "ending" ? "엔딩" : "중단";
                string text = "[" + mode + ":" + display + "] " + f[6] + "스테이지 " + opp + "  " + end + " " + score + sc;
                // Practice rows replace the whole text and keep only the score value.
                if (f[3].StartsWith("practice"))
                    text = "[기본:" + (f[3].Contains("guard") ? "가드" : "공격") + ":" + display + "] 연습 구간 종료 · 학습" + sc;
                // Only arcade and fixed rows count toward opponent statistics. Practice and other
                // modes are only logged.
                if (f[3] == "arcade" || f[3] == "fixed")
                {
                    _oppWins.TryGetValue(f[7], out var ow);
                    _oppWins[f[7]] = (ow.Matches + 1, ow.Wins + (how == "win" ? 1 : 0));
                    if (int.TryParse(f[9], out int own) && int.TryParse(f[10], out int oppRounds))
                    {
                        _oppRoundsFromMatches.TryGetValue(f[7], out var old);
                        // Rounds are own plus opponent rounds. Wins subtract the padded count from
                        // field 46 (timeout_wins), floored at 0. For example, a 2:1 score with 1 padded adds 3
                        // rounds and 1 win.
                        int padded = f.Length > 46 && int.TryParse(f[46], out int pad) ? pad : 0;
                        _oppRoundsFromMatches[f[7]] = (old.Rounds + own + oppRounds, old.Wins + Math.Max(0, own - padded));
                    }
                    // Stage clears are counted only under an arcade preset, only for wins, and
                    // only for stages 1 to 12.
                    if (IsArcadeContinuous && how == "win" && int.TryParse(f[6], out int finished)
                        && finished >= 1 && finished <= 12)
                    {
                        _arcadeStageClears.TryGetValue(finished, out int cleared);
                        _arcadeStageClears[finished] = cleared + 1;
                    }
                }
                Log.Add(how == "ending" ? TrainingLogLevel.Good : how == "win" ? TrainingLogLevel.Notice : TrainingLogLevel.Info, text);
            }
        }

        /// <summary>
        /// Reads from pos to the end of the file and keeps only the bytes up to the last newline. A
        /// partial last line stays for the next call. For example, "a\nb" from pos 0 returns "a"
        /// and sets pos to 2.
        /// </summary>
        static IEnumerable<string> ReadNewLines(string path, ref long pos)
        {
            var result = new List<string>();
            if (!File.Exists(path)) return result;
            try
            {
                // Sharing read, write and delete lets the writer keep appending, or replace the
                // file, while it is read here.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length < pos) pos = 0;          // file was truncated / restarted
                    fs.Seek(pos, SeekOrigin.Begin);
                    // The whole unread tail is loaded at once. pos counts bytes, not characters.
                    var bytes = new byte[fs.Length - pos];
                    int n = fs.Read(bytes, 0, bytes.Length);
                    int lastNl = Array.LastIndexOf(bytes, (byte)'\n', Math.Max(0, n - 1));
                    if (n == 0 || lastNl < 0) return result;     // no complete line yet
                    var text = Encoding.UTF8.GetString(bytes, 0, lastNl + 1);
                    pos += lastNl + 1;
                    // CR is stripped and empty lines are dropped, so CRLF and LF files give the
                    // same lines.
                    result.AddRange(text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
                }
            }
            catch (IOException) { /* locked by the writer; next poll retries */ }
            return result;
        }

        /// <summary>
        /// Rewrites the whole pointer file on every call. TryReconnect reads it back.
        /// </summary>
        void SaveActive()
        {
            Directory.CreateDirectory(RunsDir);
            File.WriteAllText(ActiveFile, JsonConvert.SerializeObject(_active, Formatting.Indented));
        }

        public bool TryReconnect()
        {
            // Only an idle service reconnects, and only when a pointer file exists.
            if (State != TrainingState.Idle || !File.Exists(ActiveFile)) return false;
            ActiveRun a;
            try { a = JsonConvert.DeserializeObject<ActiveRun>(File.ReadAllText(ActiveFile)); }
            catch (Exception) { return false; }            // mid-write / torn file: just retry later
            // A file that deserializes to null is removed, so it is not retried every five
            // seconds.
            if (a == null) { try { File.Delete(ActiveFile); } catch (Exception) { } return false; }
            // With the process gone, an existing ONNX means the run finished while the app was
            // off. It is adopted and finished without notice, and _finishedOnLaunch stops the
            // constructor from starting post-run a second time. Without an ONNX only the pointer
            // is deleted.
            if (!IsAlive(a.Pid))
            {
                if (File.Exists(ResultOnnx(a.RunId)))
                {
                    _active = a; ResetProgress();
                    _startedUtc = DateTime.TryParse(a.StartedUtc, null,
                        DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.UtcNow;
                    Log.Add(TrainingLogLevel.Notice, "앱이 꺼진 뒤 끝난 학습 " + a.RunId + ": 결과를 등록합니다");
                    Finish(exitedByItself: false);
                    _finishedOnLaunch = true;
                }
                else
                {
                    try { File.Delete(ActiveFile); } catch (Exception) { }
                }
                return false;
            }

            // The process is alive, so the run is adopted with fresh counters, and the files are
            // reread below.
            _active = a; ResetProgress();
            _startedUtc = DateTime.TryParse(a.StartedUtc, null,
                DateTimeStyles.RoundtripKind, out var started) ? started : DateTime.UtcNow;
            // An existing stop file means a stop was already requested before the rebuild.
            State = File.Exists(StopFile(a.RunId)) ? TrainingState.Stopping : TrainingState.Running;
            Log.Muted = true;   // these records were already shown before the rebuild
            try { ReadLog(); ReadStats(); ReadMatches(); }
            finally { Log.Muted = false; }
            UnityEngine.Debug.Log($"[SF2AI] reconnected to training {a.RunId} (pid {a.Pid})");
            return true;
        }

        void Finish(bool exitedByItself)
        {
            // Final read of the log and stats, so the last step and best stage are included.
            // matches.csv is not read again here.
            ReadLog(); ReadStats();
            var a = _active;
            string onnx = File.Exists(ResultOnnx(a.RunId)) ? ResultOnnx(a.RunId) : null;
            // A missing result is recorded as an error only when the process ended on its own.
            // Kill and launch-time finishes leave _lastError unchanged.
            if (onnx == null && exitedByItself) _lastError = LastLogError(a.RunId);
            UnityEngine.Debug.Log($"[SF2AI] training finished: {a.RunId} step {_step}, onnx {onnx ?? "none"}");
            // Runs before _active is cleared, because PracticeProgress reads through DisplayRunId.
            if (onnx != null)
                Log.Add(TrainingLogLevel.Notice, PracticeProgress != null
                    ? "기본학습 종료: " + a.RunId + " " + TrainingStatus.FormatSteps(_step) + " 스텝. 모델과 진행 기록 저장됨."
                    : $"학습 종료: {a.RunId} {TrainingStatus.FormatSteps(_step)} 스텝, 최고 스테이지 {_bestStage}. 결과 저장됨.");
            else
                Log.Add(TrainingLogLevel.Error, "학습이 결과 없이 끝났습니다: " + a.RunId + " — " + _lastError);
            _proc = null;
            // Back to Idle before registration and post-run. DisplayRunId now falls back to
            // _lastDisplayRunId, so the GUI keeps showing this run's numbers.
            State = TrainingState.Idle;
            _active = null;
            try { File.Delete(ActiveFile); } catch (Exception) { }

            // Registration errors are logged but do not stop post-run work or the queue.
            if (onnx != null && Registry != null)
            {
                try
                {
                    var entry = Registry.Register(a.RunId, a.Character, onnx, false);
                    DateTime started = DateTime.TryParse(a.StartedUtc, null, DateTimeStyles.RoundtripKind, out var s)
                        ? s.ToUniversalTime() : DateTime.UtcNow;
                    DateTime demo = DateTime.TryParse(a.LastDemoUtc, null, DateTimeStyles.RoundtripKind, out var l)
                        ? l.ToUniversalTime() : started;
                    RunProgress.Build(Path.Combine(ResultsDir, a.RunId),
                        a.RunId, a.Character, entry.Id, entry.Step, started, demo, entry.LastMeanReward)
                        .Write(Registry.Dir(entry));
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[SF2AI] model registration failed: " + e.Message);
                    Log.Add(TrainingLogLevel.Error, "최종 버전 등록 실패: " + e.Message);
                }
            }

            // Post-run starts even without a final ONNX, since demo versions of the run may still
            // need converting. With no versions, StartPostRun just deletes the pending file.
            if (Registry != null)
            {
                int runs = 0;
                // A preset that fails to parse gives zero evaluation runs, so only conversion
                // happens.
                try { runs = TrainingPreset.FromJson(a.PresetJson).AutoEvalRuns; } catch (Exception) { }
                StartPostRun(a.RunId, a.Character, runs);
            }
            RunFinished?.Invoke(a.RunId, a.Character, onnx);
            // The queue continues only after a natural end. The next preset is a copy with a blank
            // RunId and Resume off, so StartOne picks a fresh numbered run for that character.
            if (exitedByItself && a.Queue.Count > 0)
            {
                var next = TrainingPreset.FromJson(a.PresetJson);
                next.RunId = "";
                next.Resume = false;
                string character = a.Queue[0];
                next.Characters = new List<string> { character };
                string error = StartOne(next, character, a.Queue.Skip(1).ToList());
                // A failed start of the next character is kept in _lastError. The remaining queue
                // is not tried.
                if (error != null) _lastError = error;
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the last log line mentioning Error or Exception, a generic message with the log
        /// path when there is none, or a shorter one when the log cannot be read.
        /// </summary>
        string LastLogError(string runId)
        {
            try
            {
                return File.ReadAllLines(LogFile(runId)).LastOrDefault(l => l.Contains("Error") || l.Contains("Exception"))
                    ?? "학습 프로세스가 결과 없이 끝났습니다 (로그: " + LogFile(runId) + ")";
            }
            catch (Exception) { return "학습 프로세스가 끝났습니다"; }
        }

        /// <summary>
        /// Any exception, such as no process with that id, counts as not alive.
        /// </summary>
        static bool IsAlive(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Clears per-run counters and rewinds file offsets. State, _startedUtc and _active are
        /// left for the caller to set.
        /// </summary>
        void ResetProgress()
        {
            _practiceCounts.Clear(); _lastPracticeLog = DateTime.MinValue;
            // Captured while _active still points at the run, so the display fallback survives
            // Finish clearing _active.
            _lastDisplayRunId = _active?.RunId;
            _rewards.Clear(); _stageCounts.Clear();
            _arcadeStageCounts.Clear(); _arcadeStageClears.Clear();
            _oppWins.Clear(); _oppRounds.Clear(); _oppRoundsFromMatches.Clear(); _hasRoundStats = false;
            _logPos = _statsPos = _matchPos = 0;
            _lastStepLine = DateTime.Now; _step = 0; _bestStage = 0;
        }

        /// <summary>
        /// Serialized to active.json. Queue holds the characters still to train, and LastDemoUtc
        /// and LastDemoStep carry demo progress across reconnects.
        /// </summary>
        [Serializable]
        public sealed class ActiveRun
        {
            public string RunId;
            public string Character;
            public int Pid;
            public string StartedUtc;
            public long MaxSteps;
            public string PresetJson;
            public int DemoMinutes;
            public string LastDemoUtc;
            public long LastDemoStep;
            public string StopAtUtc;
            public List<string> Queue = new List<string>();
        }
    }
}
