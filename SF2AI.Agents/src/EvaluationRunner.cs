/*
 * Plays a number of evaluation runs of one model in the emulator and gathers match and combat
 * statistics into a ModelEval. Each run starts from a saved state or an arcade start. On each
 * frame, Frame picks the input: from a FighterBrain when the policy works in task mode or a rules
 * source is given, or else straight from the policy. Track compares the previous and new state to
 * count damage, rounds, matches and stage. Callers call Step, or RunAll, until it returns false,
 * then read Result; the logging lambdas read the shared _s at decision time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Core.Training;
using SF2AI.Emulation.MameBridge;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SF2AI.Agents
{
    /// <summary>
    /// 모델 하나를 자래 대전으로 돌리며 대전 지표를 모읍니다.
    /// 회차별 승패와 도달 스테이지, 타격, 가드, 데미지를 따로 모읍니다.
    /// </summary>
    public sealed class EvaluationRunner : IDisposable
    {
        /// <summary>
        /// Outside arcade, a run ends once this many matches are won in it, and that run counts as
        /// an ending.
        /// </summary>
        public const int MatchesToEnding = 12;
        /// <summary>
        /// Frame cap per run; with the 3600 frames per minute that PerMin uses, this is 40 minutes.
        /// </summary>
        public const int MaxFramesPerRun = 144_000;
        /// <summary>
        /// Used only without a brain: the policy is asked every 4 frames and its buttons are held
        /// in between.
        /// </summary>
        const int AiSide_DecisionFrames = 4;

        readonly string _character;
        readonly ModelEntry _entry;
        readonly MameBridgeEmulator _emu;
        readonly SentisPolicy _policy;
        readonly FighterBrain _brain;
        readonly string _startState;
        readonly int _runs;
        readonly bool _arcade;
        readonly int _arcadeDelayMax;
        /// <summary>
        /// Ladder start states, used in turn across runs; when empty, every run loads the single
        /// stage01 state.
        /// </summary>
        string[] _comparisonStarts = Array.Empty<string>();
        long _frames;
        int _wins;
        int _bestStage;
        bool _runOver;
        GameState _s;
        PadButtons _held;
        long _nextDecision;
        /// <summary>
        /// Frames at the start of a run during which no input is sent, even in a fight.
        /// </summary>
        int _delay;
        CombatCounts _combat;
        int _dealt, _taken;
        int _matchesPlayed, _matchesWon, _endings;
        /// <summary>
        /// -1 means no run has started yet; Step uses this to start the first run.
        /// </summary>
        int _run = -1;
        /// <summary>
        /// -1 means the opponent is unknown; MatchResult then files the match under "?".
        /// </summary>
        int _currentOpp = -1;
        readonly List<int> _healthAtRoundWin = new();
        readonly Dictionary<int, (int Played, int Won)> _stageClears = new();
        readonly Dictionary<string, (int Played, int Won)> _perOpp = new();
        readonly List<int> _stages = new();
        /// <summary>
        /// Set only by the rules constructor; it keeps the result out of ModelRegistry.
        /// </summary>
        bool _rulesMode;

        /// <summary>
        /// Builds everything through the main constructor without an expert log. It then replaces
        /// _brain with one driven by the rules source, so the rules play while the policy only
        /// gives a second opinion when logged. Ladder starts are loaded only when a teacher log is
        /// given.
        /// </summary>
        public EvaluationRunner(string character, ModelEntry entry, int runs, RulesTaskSource rules, TextWriter teacherLog = null)
            : this(character, entry, runs, expertLog: null)
        {
            if (rules == null) return;
            _rulesMode = true;
            if (teacherLog != null) LoadComparisonStarts(entry);
            // The policy can only answer as a task source in task mode; otherwise there is no
            // teacher and no comparison is logged.
            var teacher = _policy != null && _policy.Mode == ActionMode.Tasks
                ? new PolicyTaskSource(_policy, entry.Name)
                : null;
            var brain = new FighterBrain(0, InputTiming.LoadDefault(), rules);
            if (teacher != null && teacherLog != null)
            {
                teacherLog.WriteLine(string.Join(",", RulesTaskSource.DecisionFields) +
                    ",task,button,tree_task,tree_button,observation,allowed,policy_index");
                // For each rules decision, this asks the policy what it would pick from the same
                // brain and state. It writes one row with the rule features, the policy's task and
                // button, the rules' task and button, and the policy inputs.
                rules.OnDecide = (f, c) =>
                {
                    var policyChoice = teacher.Decide(brain, in _s, _s.Frame);
                    var values = RulesTaskSource.DecisionFields.Select(key => f[key].ToString(CultureInfo.InvariantCulture));
                    teacherLog.WriteLine(string.Join(",", values) +
                        $",{(int)policyChoice.Task},{(int)policyChoice.Button},{(int)c.Task},{(int)c.Button}," +
                        PolicyInputs(policyChoice));
                };
            }
            brain.FormalCommandMask = _policy.JointTaskActions;
            brain.Resolver.LearnBonus = _arcade;
            // Copies these settings from the brain the main constructor built; with no such brain,
            // they fall back to false and 0.
            brain.WaitForActionable = _brain?.WaitForActionable ?? false;
            brain.Timing.AirIdleFrames = _brain?.Timing.AirIdleFrames ?? 0;
            _brain = brain;
        }

        /// <summary>
        /// Builds the last three CSV columns. The first is the last observation, space-separated in
        /// round-trip "R" format. The second is the action mask as a string of 0 and 1. The third
        /// is a flat index, task position × ButtonCount + button; for example, with a ButtonCount
        /// of 6, task index 2 and button 1 give 13.
        /// </summary>
        string PolicyInputs(TaskChoice choice)
        {
            var observation = string.Join(" ", _policy.LastObservation.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
            var allowed = string.Concat(_policy.LastActionMask.Select(value => value > 0f ? "1" : "0"));
            return observation + "," + allowed + "," + (_policy.Actions.IndexOf(choice.Task) * FightTasks.ButtonCount + (int)choice.Button).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the preset from the entry's JSON, or uses defaults when it is blank, to pick
        /// arcade mode and brain timing. It creates the emulator and loads the policy. A
        /// FighterBrain is made only in task mode; otherwise _brain stays null and Frame calls the
        /// policy directly. Runs are clamped to at least 1.
        /// </summary>
        public EvaluationRunner(string character, ModelEntry entry, int runs, TextWriter expertLog = null)
        {
            _character = character;
            _entry = entry;
            _runs = Math.Max(1, runs);
            var map = RamMap.LoadDefault();
            var preset = string.IsNullOrWhiteSpace(entry.PresetJson)
                ? new TrainingPreset()
                : TrainingPreset.FromJson(entry.PresetJson);
            _arcade = preset.EpisodeMode == "arcade";
            _arcadeDelayMax = preset.ArcadeStartDelayMax;
            _startState = Path.Combine(
                ProjectPaths.States, character,
                "stage01.state");
            // Thrown before the emulator or policy is created, so nothing is left to dispose.
            if (!_arcade && !File.Exists(_startState))
                throw new InvalidOperationException($"no stage-1 state for {character}");
            if (expertLog != null) LoadComparisonStarts(entry);

            _emu = new MameBridgeEmulator(map);
            if (_arcade) _emu.PrepareArcade();
            _policy = new SentisPolicy(ModelRegistry.Instance.SentisPath(entry), character: entry.Character);
            if (_policy.Mode == ActionMode.Tasks)
            {
                Action<TaskChoice> teacher = null;
                if (expertLog != null)
                {
                    expertLog.WriteLine(string.Join(",", RulesTaskSource.DecisionFields) + ",task,button,observation,allowed,policy_index");
                    // Runs on each policy choice. It rebuilds the rules' decision fields from
                    // _brain and the current _s, so its rows pair rule features with what the
                    // policy chose.
                    teacher = choice =>
                    {
                        var snapshot = RulesTaskSource.DecisionContext(_brain, ref _s);
                        var values = RulesTaskSource.DecisionFields.Select(key => snapshot[key].ToString(CultureInfo.InvariantCulture));
                        expertLog.WriteLine(string.Join(",", values) + $",{(int)choice.Task},{(int)choice.Button}," + PolicyInputs(choice));
                    };
                }
                _brain = new FighterBrain(0, InputTiming.LoadDefault(), new PolicyTaskSource(_policy, entry.Name, teacher));
            }
            if (_brain != null) _brain.Resolver.LearnBonus = _arcade;

            if (_brain != null) _brain.WaitForActionable = preset.WaitForActionable;
            if (_brain != null) _brain.Timing.AirIdleFrames = preset.AirDecisionFrames;

            // 대전 상대별 승패를 게임의 캐릭터 식별번호로 집계합니다.
            CharNames = map.CharIds.ToDictionary(kv => kv.Value, kv => kv.Key);
        }

        /// <summary>
        /// Maps a character id to its name. If two names shared one id, ToDictionary would throw
        /// while the constructor builds this map.
        /// </summary>
        Dictionary<int, string> CharNames { get; }

        /// <summary>완료한 회차 수</summary>
        public int RunsDone => Math.Max(0, _run) + (_runOver ? 1 : 0);
        public int Runs => _runs;
        public bool Finished { get; private set; }
        /// <summary>결과 화면의 진행 표시</summary>
        public string Progress =>
            $"{Math.Min(_run + 1, _runs)}/{_runs} 회차, 스테이지 {_bestStage}, 프레임 {_frames}";
        /// <summary>
        /// Stays null until Finish runs.
        /// </summary>
        public ModelEval Result { get; private set; }

        /// <summary>
        /// Used only for non-arcade presets whose EpisodeMode is "ladder". The files are sorted
        /// ordinally so that each run index always maps to the same start state; a missing folder
        /// leaves the list empty.
        /// </summary>
        void LoadComparisonStarts(ModelEntry entry)
        {
            if (_arcade || string.IsNullOrWhiteSpace(entry.PresetJson)
                || TrainingPreset.FromJson(entry.PresetJson).EpisodeMode != "ladder")
                return;
            var dir = Path.Combine(ProjectPaths.States, _character, "ladder");
            if (Directory.Exists(dir))
                _comparisonStarts = Directory.GetFiles(dir, "stage01_*.state")
                    .OrderBy(path => path, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Moves to the next run and resets per-run state. Totals such as damage, matches, endings
        /// and round-win health keep adding up across runs.
        /// </summary>
        void StartRun()
        {
            _run++;
            if (_arcade)
            {
                _s = _emu.BeginArcade(_character, _arcadeDelayMax);
            }
            else
            {
                // Cycles through the ladder starts; with 8 starts, run 9 loads starts[1].
                var state = _comparisonStarts.Length == 0
                    ? _startState
                    : _comparisonStarts[_run % _comparisonStarts.Length];
                _emu.LoadState(state);
                _s = _emu.Read();
                Debug.Log($"[SF2AI] eval start {_run + 1}/{_runs}: {Path.GetFileName(state)}");
            }
            _frames = 0;
            _wins = 0;
            _bestStage = 1;
            _runOver = false;
            _held = 0;
            _nextDecision = 0;
            // Run 0 acts at once, while run 3 waits 21 frames, so repeated runs from one state
            // start pressing at different frames.
            _delay = _run * 7;
            _currentOpp = -1;
            // The brain is cleared and then shown the run's first state before any decision.
            _brain?.Reset(); _brain?.Observe(ref _s);
        }

        /// <summary>최대 frames 프레임을 진행합니다. 더 할 일이 없으면 false.</summary>
        public bool Step(int frames = 2000)
        {
            if (Finished) return false;
            // A new run starts lazily, either on the first call or after the previous run ended.
            // Once all runs are used, Finish builds the result and false is returned.
            if (_run < 0 || _runOver)
            {
                if (_run + 1 >= _runs) { Finish(); return false; }
                StartRun();
            }
            // The loop stops as soon as a run ends; the next Step call starts the next run. True
            // is still returned for the call that ended a run.
            for (var i = 0; i < frames && !_runOver; i++) Frame();
            return true;
        }

        /// <summary>전부 진행하여 결과를 돌려줍니다.</summary>
        public ModelEval RunAll()
        {
            // Advances in slices of 5000 frames until Step reports that it has finished.
            while (Step(5000)) { }
            return Result;
        }

        /// <summary>
        /// s keeps the state before this frame so Track can compare it with the new one. In arcade
        /// mode, the Other phase also counts as fighting.
        /// </summary>
        void Frame()
        {
            var s = _s;
            var input = PadButtons.None;
            var fighting = _s.Phase == GamePhase.Fight
                || _arcade && _s.Phase == GamePhase.Other;
            // During the start delay, input stays None even in a fight, because neither branch
            // below runs.
            if (fighting && _frames >= _delay)
            {
                if (_brain != null)
                {
                    (input, _) = _brain.Step(ref _s, _s.Frame);
                }
                else
                {
                    if (_frames >= _nextDecision)
                    {
                        _nextDecision = _frames + AiSide_DecisionFrames;
                        _held = _policy.Act(in _s);
                    }
                    input = _held;
                }
            }
            else if (!fighting)
            {
                // Outside a fight, Start is tapped on every fifth frame (0, 5, 10, …), so it is a
                // series of presses and not held down; the brain still observes these states.
                input = _frames % 5 == 0 ? PadButtons.Start : PadButtons.None;
                _brain?.Observe(ref _s);
            }

            _s = _emu.Step(input);
            _frames++;
            Track(in s, in _s);

            // A run ends on the Ending or Continue phase, at the frame cap, or outside arcade
            // after 12 match wins.
            if (_s.Phase == GamePhase.Ending || _s.Phase == GamePhase.Continue
                || _frames >= MaxFramesPerRun
                || (!_arcade && _wins >= MatchesToEnding))
                EndRun();
        }

        /// <summary>
        /// Damage counts only when either state is in the Fight phase and the previous health was
        /// above 0. The drop is clamped at 0, so P2 going from 30 to -5 adds 30.
        /// </summary>
        void Track(in GameState prev, in GameState cur)
        {
            _combat.Step(in prev, in cur, 0);

            if (prev.Phase == GamePhase.Fight || cur.Phase == GamePhase.Fight)
            {
                if (prev.P2.Health > 0 && cur.P2.Health < prev.P2.Health)
                    _dealt += prev.P2.Health - Math.Max(0, cur.P2.Health);
                if (prev.P1.Health > 0 && cur.P1.Health < prev.P1.Health)
                    _taken += prev.P1.Health - Math.Max(0, cur.P1.Health);
            }

            // The opponent is taken at match start (no round wins yet), and only when the state
            // carries the P2CharId field.
            if (cur.Phase == GamePhase.Fight && cur.P1.RoundWins == 0 && cur.P2.RoundWins == 0
                && cur.Has(GameStateFields.P2CharId))
                _currentOpp = cur.P2.CharId;

            // A round win is seen only on the frame the count rises. Reaching 2 round wins records
            // a match win.
            if (cur.P1.RoundWins > prev.P1.RoundWins)
            {
                _healthAtRoundWin.Add(Math.Max(0, cur.P1.Health));
                // 경기 승은 두 판을 딴 때입니다.
                if (cur.P1.RoundWins >= 2) MatchResult(won: true);
            }
            // The opponent reaching 2 round wins records a match loss.
            if (cur.P2.RoundWins > prev.P2.RoundWins && cur.P2.RoundWins >= 2)
                MatchResult(won: false);

            // Stage is shown 1-based. The best stage is updated only when the Stage field is
            // present.
            if (cur.Has(GameStateFields.Stage))
                _bestStage = Math.Max(_bestStage, cur.Stage + 1);
        }

        void MatchResult(bool won)
        {
            // The opponent falls back to "?" when it is unknown or its id is not in CharNames.
            var opp = _currentOpp >= 0 && CharNames.TryGetValue(_currentOpp, out var name) ? name : "?";
            // On a miss, t is the default (0, 0), so a first match starts from zero.
            _perOpp.TryGetValue(opp, out var t);
            _perOpp[opp] = (t.Played + 1, t.Won + (won ? 1 : 0));
            _matchesPlayed++;
            if (won) _matchesWon++;
            // 도달한 스테이지별 경기 승률
            var st = _s.Has(GameStateFields.Stage) ? _s.Stage + 1 : 0;
            // Without a Stage field, st is 0 and the match is left out of the per-stage rates.
            if (st > 0)
            {
                _stageClears.TryGetValue(st, out var sc);
                _stageClears[st] = (sc.Played + 1, sc.Won + (won ? 1 : 0));
            }
            // _wins is per run and drives the 12-win ending, while _matchesWon is the total over
            // all runs.
            if (won) _wins++;
        }

        /// <summary>
        /// An ending counts for the Ending phase or, outside arcade, for 12 wins. A run stopped
        /// only by the frame cap does not count.
        /// </summary>
        void EndRun()
        {
            _runOver = true;
            if (_s.Phase == GamePhase.Ending
                || (!_arcade && _wins >= MatchesToEnding))
                _endings++;
            // Each ended run adds one entry here; Runs, EndingRate and AvgStage are all taken from
            // this list.
            _stages.Add(_bestStage);
            Debug.Log($"[SF2AI] eval {_character}/{_entry.Id} run {_run + 1}/{_runs}: matches won {_wins}, stage {_bestStage}, frames {_frames}");
        }

        void Finish()
        {
            Finished = true;
            // GuardRate is blocks ÷ (blocks + hits taken), and HitRate is hits landed ÷ (hits
            // landed + own attacks blocked). DamageRatio falls back to the raw damage dealt when
            // nothing was taken. Rates with no data are 0.
            Result = new ModelEval
            {
                Runs = _stages.Count,
                EndingRate = _stages.Count == 0 ? 0 : (float)_endings / _stages.Count,
                AvgStage = _stages.Count == 0 ? 0 : (float)_stages.Average(),
                AvgHealthLeft = _healthAtRoundWin.Count == 0 ? 0 : (float)_healthAtRoundWin.Average(),
                OpponentWinRate = _perOpp.ToDictionary(kv => kv.Key, kv => kv.Value.Played == 0 ? 0
                    : (float)kv.Value.Won / kv.Value.Played),
                MatchesPlayed = _matchesPlayed,
                MatchesWon = _matchesWon,
                DamageDealtPerMin = PerMin(_dealt),
                DamageTakenPerMin = PerMin(_taken),
                GuardRate = Ratio(_combat.Blocks, _combat.Blocks + _combat.HitsTaken),
                HitRate = Ratio(_combat.HitsLanded, _combat.HitsLanded + _combat.MyAttacksBlocked),
                DamageRatio = _taken == 0 ? _dealt : (float)_dealt / _taken,
                PerfectRounds = _combat.PerfectRounds,
                StageClearRate = _stageClears.ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture),
                    kv => Ratio(kv.Value.Won, kv.Value.Played)),
                EvaluatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            };
            // Rules-mode evaluations are not stored in the registry.
            if (!_rulesMode) ModelRegistry.Instance.SetEval(_entry, Result);
        }

        /// <summary>
        /// Scales damage by fight time only: for example, 500 damage over 7200 fight frames gives
        /// 250 per minute; it gives 0 with no fight frames.
        /// </summary>
        float PerMin(int n) => _combat.FightFrames > 0 ? n / (_combat.FightFrames / 3600f) : 0;
        static float Ratio(int a, int b) => b > 0 ? (float)a / b : 0;

        public void Dispose()
        {
            _policy?.Dispose();
            _emu?.Dispose();
        }
    }
}
