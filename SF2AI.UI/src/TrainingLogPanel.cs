/*
 * Builds a training monitor with two tabs: a status page that hosts the practice and ladder
 * panels, and a log page listing recent training events above a colour legend. Each Tick refreshes
 * both child panels, animates a busy indicator while the service reports an activity, and rebuilds
 * the log list only when the event log's Version has changed since the last rebuild. Log lines
 * that fit the match-result pattern become rows of coloured cells, with the raw text as a tooltip.
 * TrainingOverviewSnapshot.Load reads one run's preset and its matches.csv, which is opened for
 * shared reading. It sums results per opponent and keeps running-average score samples spaced by
 * at least ten seconds of match time.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SF2AI.Core;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>자동 학습의 '진행 상황'.
    /// <para>실행 중에는 제자리에서 바쁘게 움직여 대기와 구별되고, 아래 표에는 최신 사건만 남는다. 경기 기록은 한 줄 요약으로, 원본 로그를 툴팁으로 붙여 누락 없이 확인할 수 있게 한다.</para></summary>
    public sealed class TrainingLogPanel : VisualElement
    {
        /// <summary>보여 줄 상한. 수십 KB 까지 구성 요소로 만들면 읽히지도 않으면서 프레임이 느려진다.</summary>
        const int MaxLines = 80;

        readonly TrainingService _svc;
        /// <summary>
        /// _track and _block form a progress bar with no fixed end; Tick slides _block inside
        /// _track and hides the track when idle.
        /// </summary>
        readonly VisualElement _dot, _track, _block;
        readonly Label _state, _detail, _sub;
        readonly ScrollView _lines;
        /// <summary>
        /// Chooses the visible tab; false shows the status tab. It is changed only by the tab
        /// buttons and then applied by ApplyTab.
        /// </summary>
        bool _showLog;

        /// <summary>대결 페이지에서 상대를 눌렀을 때 알린다.</summary>
        public event System.Action<string> LadderOpponentClicked
        {
            // _ladder comes from its field initializer, which runs before any constructor code, so
            // handlers can be attached as soon as the panel exists.
            add => _ladder.OpponentClicked += value;
            remove => _ladder.OpponentClicked -= value;
        }

        /// <summary>
        /// Builds the header (dot, state, detail, bar, sub line), then the tab buttons, then both
        /// tab bodies. The tab buttons and child panels used here already exist through field
        /// initializers.
        /// </summary>
        public TrainingLogPanel(TrainingService svc)
        {
            _svc = svc;
            AddToClassList("tlog");
            var head = new VisualElement();
            head.AddToClassList("tlog-head");
            Add(head);
            var indicator = new VisualElement();
            indicator.AddToClassList("tlog-row");
            head.Add(indicator);
            _dot = new VisualElement();
            _dot.AddToClassList("tlog-dot");
            indicator.Add(_dot);

            _state = new Label();
            _state.AddToClassList("tlog-state");
            indicator.Add(_state);
            _detail = new Label();
            _detail.AddToClassList("tlog-detail");
            head.Add(_detail);

            _track = new VisualElement();
            _track.AddToClassList("tlog-track");
            _block = new VisualElement();
            _block.AddToClassList("tlog-block");
            _track.Add(_block);
            head.Add(_track);

            _sub = new Label();
            _sub.AddToClassList("tlog-sub");
            head.Add(_sub);

            // 한 번에 보면 진행 현황과 실제 사건 기록이 Canvas 높이를 나눠 가진다. 판단할 때는 현황만,
            // 원인을 확인할 때는 전체 기록만 보게 한다.
            var tabs = new VisualElement();
            tabs.style.flexDirection = FlexDirection.Row;
            tabs.style.marginTop = 6;
            tabs.style.flexShrink = 0;
            // Each click handler captures its own log flag, so the first button selects the status
            // tab and the second selects the log tab.
            foreach (var (button, label, log) in new[]
            {
                (_tabStatus, "진행 현황", false),
                (_tabLog, "작업 기록", true),
            })
            {
                button.text = label;
                button.style.fontSize = 16;
                button.style.height = 32;
                button.style.flexGrow = 1;
                // The chained assignment gives both side margins the same value; the corner lines
                // below round only the top corners, so each button looks like a tab.
                button.style.marginLeft = button.style.marginRight = 2;
                button.style.borderTopLeftRadius = button.style.borderTopRightRadius = 6;
                button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = 0;
                button.clicked += () =>
                {
                    _showLog = log;
                    ApplyTab();
                };
                tabs.Add(button);
            }
            Add(tabs);
            // The status tab is a vertical ScrollView, so the practice and ladder panels can be
            // taller than the space they get.
            _statusTab.style.flexGrow = 1;
            _statusTab.style.flexShrink = 1;
            _statusTab.Add(_practice);
            _statusTab.Add(_ladder);
            Add(_statusTab);
            _logTab.style.flexGrow = 1;
            _logTab.style.flexShrink = 1;
            Add(_logTab);

            var title = new Label("작업 기록 (최신이 아래, 자동으로 따라감)");
            title.AddToClassList("tlog-title");
            _logTab.Add(title);
            // The log list scrolls in both directions, so long lines can be read by scrolling
            // sideways.
            _lines = new ScrollView(ScrollViewMode.VerticalAndHorizontal);
            _lines.AddToClassList("tlog-lines");
            _logTab.Add(_lines);

            var legend = new VisualElement();
            legend.AddToClassList("tlog-legend");
            // Each legend label gets the same level class as the log rows, so both take their
            // colour from the same stylesheet rules.
            foreach (var (lv, text) in new[]
            {
                (TrainingLogLevel.Notice, "주요 단계"),
                (TrainingLogLevel.Good, "성과"),
                (TrainingLogLevel.Info, "진행"),
                (TrainingLogLevel.Detail, "일반"),
                (TrainingLogLevel.Warn, "주의"),
                (TrainingLogLevel.Error, "오류"),
            })
            {
                var label = new Label("■ " + text);
                label.AddToClassList("tlog-line");
                label.AddToClassList(LevelClass(lv));
                legend.Add(label);
            }
            _logTab.Add(legend);
            // The first tab state is applied before the first Tick, so the status tab and a filled
            // log are visible before any external update.
            ApplyTab();
            Tick();
        }

        readonly BasicPracticePanel _practice = new BasicPracticePanel();
        /// <summary>대결 페이지.</summary>
        readonly LadderPanel _ladder = new LadderPanel();

        /// <summary>
        /// Starts at -1 so the first Tick rebuilds the list, unless the log's Version is itself -1.
        /// </summary>
        int _shownVersion = -1;
        readonly ScrollView _statusTab = new ScrollView(ScrollViewMode.Vertical);
        readonly VisualElement _logTab = new VisualElement();
        readonly Button _tabStatus = new Button(), _tabLog = new Button();

        /// <summary>
        /// Shows exactly one tab body and colours its button as selected. The text colour is set on
        /// both buttons every time.
        /// </summary>
        void ApplyTab()
        {
            _statusTab.style.display = _showLog ? DisplayStyle.None : DisplayStyle.Flex;
            _logTab.style.display = _showLog ? DisplayStyle.Flex : DisplayStyle.None;
            var selected = new Color(0.20f, 0.42f, 0.70f);
            var idle = new Color(0.12f, 0.15f, 0.21f);
            _tabStatus.style.backgroundColor = _showLog ? idle : selected;
            _tabLog.style.backgroundColor = _showLog ? selected : idle;
            _tabStatus.style.color = _tabLog.style.color = new Color(0.95f, 0.96f, 1.00f);
        }

        /// <summary>
        /// Maps a level to a CSS class, for example Warn to "tlog-warn". Detail gets
        /// "tlog-detail-level" instead, because "tlog-detail" is already the header's detail label
        /// class.
        /// </summary>
        public static string LevelClass(TrainingLogLevel lv) =>
            lv == TrainingLogLevel.Detail ? "tlog-detail-level" : "tlog-" + lv.ToString().ToLowerInvariant();

        /// <summary>
        /// Runs the indicator and text on every call. The log list is rebuilt only when the event
        /// log reports a new Version.
        /// </summary>
        public void Tick()
        {
            _practice.Refresh(_svc);
            _ladder.Refresh(_svc);
            var activity = _svc.Activity;
            var busy = activity != null;
            var now = Time.unscaledTime;

            EnableInClassList("tlog-busy", busy);
            _track.style.display = busy ? DisplayStyle.Flex : DisplayStyle.None;
            if (busy)
            {
                // 실제 진행률을 모르는 명령(체크포인트 합치기/평가 저장 등)도 있어 확정 막대 대신 제자리 움직임.
                var phase = 0.5f + 0.5f * Mathf.Sin(now * 2.4f);
                _block.style.left = Length.Percent(phase * 78f);
                // Opacity pulses between 0.35 and 1.0, faster than the block moves.
                _dot.style.opacity = 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(now * 6f));
                var elapsed = System.DateTime.Now - _svc.ActivitySince;
                // The modulo is taken before adding one, so this gives one to three dots that
                // change every half second; at now = 1.7 the count is 1 + 3 % 3 = 1.
                var dots = new string('.', 1 + (int)(now * 2f) % 3);
                _state.text = "작업 중" + dots;
                _detail.text = $"{activity} · {Elapsed(elapsed)}째";
                // LastTime equal to DateTime.MinValue means nothing has been logged yet. The
                // resulting empty string is dropped by the filter below.
                var lastWork = TrainingEventLog.Instance.LastTime == System.DateTime.MinValue ? ""
                    : "마지막 기록 " + Elapsed(System.DateTime.Now - TrainingEventLog.Instance.LastTime) + " 전";
                // Null and empty parts are filtered out, so the separator appears only between
                // parts that are present.
                _sub.text = string.Join("  ·  ",
                    new[] { _svc.StopAtText, lastWork, _svc.PostRunBusy ? "창을 닫지 마세요" : null }
                        .Where(s => !string.IsNullOrEmpty(s)));
            }
            else
            {
                _dot.style.opacity = 1f;
                _state.text = "대기 중";
                _detail.text = "지금 하는 작업이 없습니다. 창을 닫아도 됩니다.";
                _sub.text = TrainingEventLog.Instance.LastTime == System.DateTime.MinValue ? ""
                    : $"마지막 기록 {TrainingEventLog.Instance.LastTime:HH:mm:ss}";
            }

            var log = TrainingEventLog.Instance;
            // When nothing new was logged, the indicator is already updated, and the list is left
            // alone so its scroll position is kept.
            if (log.Version == _shownVersion)
            {
                return;
            }
            _shownVersion = log.Version;

            // 새 기록이 들어왔을 때 바닥에 붙어 있던 경우에만 따라간다. 위를 읽고 있으면 그대로 둔다.
            bool follow = _lines.childCount == 0
                || _lines.verticalScroller.highValue <= 0f
                || _lines.scrollOffset.y >= _lines.verticalScroller.highValue - 30f;

            // The whole list is rebuilt from the newest MaxLines entries, so older rows drop off
            // the top.
            _lines.Clear();
            var tail = log.Tail(MaxLines);
            // With no entries, a single placeholder row is shown and the method returns before any
            // auto-scroll.
            if (tail.Count == 0)
            {
                var empty = new Label(
                    "아직 기록이 없습니다. 학습을 시작하면 진행 상황이 여기에 쌓입니다.");
                empty.AddToClassList("tlog-line");
                empty.AddToClassList(LevelClass(TrainingLogLevel.Detail));
                _lines.Add(empty);
                return;
            }

            for (int i = 0; i < tail.Count; i++)
            {
                var entry = tail[i];
                // Match results become cell rows; every other entry becomes one label with the
                // time prefixed.
                var match = MatchLine.Match(entry.Text);
                if (match.Success)
                {
                    _lines.Add(MatchRow(entry, match));
                    continue;
                }
                var row = new Label($"{entry.Time:HH:mm:ss}  {entry.Text}");
                row.AddToClassList("tlog-line");
                row.AddToClassList(LevelClass(entry.Level));
                _lines.Add(row);
            }

            if (follow)
            {
                // 새 요소를 배치한 직후의 highValue로는 바닥을 알 수 없다. 한 프레임 뒤 끝으로 옮긴다.
                _lines.schedule.Execute(() =>
                {
                    _lines.scrollOffset = new Vector2(0f, float.MaxValue);
                }).StartingIn(30);
            }
        }

        /// <summary>
        /// Captures the context (1), its number (2), the stage (3), the opponent (4), the result
        /// word (5), a m:ss time (6) and the score text (7). For "[대전:12] 4스테이지 A B 패 0:58 점수 -35",
        /// the opponent is "A B" because the lazy group stops at the first result word that is
        /// followed by a time.
        /// </summary>
        static readonly Regex MatchLine = new Regex(
            @"^\[(아케이드|대전):(\d+)\]\s+(\d+스테이지)\s+(.+?)\s+(승|패|엔딩|중단)\s+(\d+:\d+)\s+점수\s+(.+)$",
            RegexOptions.Compiled);

        /// <summary>경기 내용은 한 줄에 모아 쓰고, 원본 기록은 도움말로 내린다.</summary>
        static VisualElement MatchRow(TrainingLogEntry entry, Match match)
        {
            // The tooltip keeps the full raw line, since the cells show only the captured parts.
            var row = new VisualElement();
            row.AddToClassList("tlog-match");
            row.tooltip = entry.Text;

            var result = match.Groups[5].Value;
            // 승 and 엔딩 count as positive, 패 as negative, and 중단 as neutral.
            var resultClass = result == "승" || result == "엔딩" ? "positive"
                : result == "패" ? "negative" : "neutral";
            var score = match.Groups[7].Value;
            // The score colour comes from its leading sign only; "0" or unsigned text stays
            // neutral.
            var scoreClass = score.StartsWith("-") ? "negative"
                : score.StartsWith("+") ? "positive" : "neutral";

            void Cell(string text, string column, string colour)
            {
                // Rich text is turned off so that any tag-like characters in log text are shown as
                // they are.
                var label = new Label(text) { enableRichText = false };
                label.AddToClassList("tlog-match-cell");
                label.AddToClassList("tlog-match-" + column);
                label.AddToClassList("tlog-match-" + colour);
                row.Add(label);
            }

            // Cells are added in a fixed order: time, context, stage, opponent, result with time,
            // and score.
            Cell(entry.Time.ToString("HH:mm:ss"), "time", "muted");
            Cell($"[{match.Groups[1].Value}:{match.Groups[2].Value}]", "context", "blue");
            Cell(match.Groups[3].Value, "stage", "neutral");
            Cell(match.Groups[4].Value, "opponent", "white");
            Cell(result + " " + match.Groups[6].Value, "result", resultClass);
            Cell("점수 " + score, "points", scoreClass);
            return row;
        }

        /// <summary>
        /// Formats a duration with only its two largest units: 3725 s gives "1시간 2분", 75 s gives
        /// "1분 15초" and 9 s gives "9초". A negative span is shown as 0초.
        /// </summary>
        static string Elapsed(System.TimeSpan s)
        {
            if (s < System.TimeSpan.Zero)
            {
                s = System.TimeSpan.Zero;
            }
            if (s.TotalHours >= 1) return $"{(int)s.TotalHours}시간 {s.Minutes}분";
            if (s.TotalMinutes >= 1) return $"{(int)s.TotalMinutes}분 {s.Seconds}초";
            return $"{s.Seconds}초";
        }
    }

    /// <summary>학습 실행 한 번의 경기 기록을 전체와 상대별로 모은 측정값.</summary>
    internal sealed class TrainingOverviewSnapshot
    {
        /// <summary>
        /// Stays null when no run is found or the given id is rejected.
        /// </summary>
        public string RunId;
        public string Character = "-";
        /// <summary>
        /// Running average score over all opponents, sampled at most once per SampleSeconds of
        /// match timestamps.
        /// </summary>
        public readonly System.Collections.Generic.List<RewardPoint> Rewards = new System.Collections.Generic.List<RewardPoint>();
        public readonly System.Collections.Generic.Dictionary<string, OpponentRecord> Opponents =
            new System.Collections.Generic.Dictionary<string, OpponentRecord>();

        /// <summary>
        /// Rounds counts rounds played by both sides. RoundWins leaves out own rounds won on
        /// timeout. Matches counts only win, loss and timeout_win rows whose score and time parse.
        /// </summary>
        internal sealed class OpponentRecord
        {
            public int Rounds, RoundWins, Matches, MatchWins;
            public double Score, Dealt, Taken;
            public double LastScore;
            public string LastResult;
            public readonly System.Collections.Generic.List<RewardPoint> Rewards = new System.Collections.Generic.List<RewardPoint>();
            /// <summary>
            /// Per-opponent sampling clock; MinValue means no sample has been taken yet.
            /// </summary>
            public System.DateTime LastSample = System.DateTime.MinValue;
        }

        /// <summary>
        /// Measured between match timestamps in the CSV, not in wall-clock time.
        /// </summary>
        public const double SampleSeconds = 10.0;

        /// <summary>
        /// Never throws. On any failure it logs a warning and returns whatever was gathered so far,
        /// which may be an empty snapshot or a partly filled one.
        /// </summary>
        public static TrainingOverviewSnapshot Load(string runId)
        {
            var snapshot = new TrainingOverviewSnapshot();
            try
            {
                var runs = System.IO.Path.Combine(SF2AI.Core.ProjectPaths.Training, "runs");
                // With no id given, picks the run folder whose learn.log was written most
                // recently, counting only folders that have both learn.log and preset.json.
                if (string.IsNullOrEmpty(runId) && System.IO.Directory.Exists(runs))
                {
                    // 학습 시작 직전에 만든 빈 예약 폴더에 로그가 생기기 전까지는 이전 실행이 보여야 한다.
                    runId = System.IO.Directory.GetDirectories(runs)
                        .Where(d => System.IO.File.Exists(System.IO.Path.Combine(d, "learn.log"))
                                    && System.IO.File.Exists(System.IO.Path.Combine(d, "preset.json")))
                        .OrderByDescending(d => System.IO.File.GetLastWriteTimeUtc(System.IO.Path.Combine(d, "learn.log")))
                        .Select(System.IO.Path.GetFileName).FirstOrDefault();
                }
                // Rejects an id that has a directory part, such as "a/b", so that only a single
                // folder name is joined to the paths below.
                if (string.IsNullOrEmpty(runId) || System.IO.Path.GetFileName(runId) != runId)
                {
                    return snapshot;
                }
                snapshot.RunId = runId;
                // The preset is read from the runs folder, while the match results come from a
                // separate results folder under the same id.
                var presetPath = System.IO.Path.Combine(runs, runId, "preset.json");
                if (System.IO.File.Exists(presetPath))
                {
                    // Uses the first listed character, or "-" when the list is null or empty.
                    snapshot.Character = TrainingPreset.FromJson(System.IO.File.ReadAllText(presetPath)).Characters?.FirstOrDefault() ?? "-";
                }

                double completedScore = 0;
                int completedCount = 0;
                System.DateTime firstMatchTime = System.DateTime.MinValue, lastOverviewSample = System.DateTime.MinValue;
                // Columns used: 0 time, 2 total frames, 7 opponent, 8 result, 9/10 own/enemy
                // rounds, 12/13 dealt/taken, 30 score, and 46 timeout rounds if present. The split
                // ignores quoting, so a comma inside a field shifts every later column.
                foreach (var raw in ReadShared(System.IO.Path.Combine(SF2AI.Core.ProjectPaths.Training, "results", runId, "matches.csv")))
                {
                    // Skips the header row, rows shorter than 31 fields, and rows whose round
                    // counts do not parse.
                    var f = raw.Split(',');
                    if (f.Length < 31 || f[0] == "time"
                        || !int.TryParse(f[9], out var own) || !int.TryParse(f[10], out var enemy))
                    {
                        continue;
                    }
                    // An opponent record is created on its first valid row, so an opponent can
                    // have rounds without any counted matches.
                    if (!snapshot.Opponents.TryGetValue(f[7], out var r))
                    {
                        snapshot.Opponents[f[7]] = r = new TrainingOverviewSnapshot.OpponentRecord();
                    }
                    r.Rounds += own + enemy;
                    var timeoutRounds = f.Length > 46
                        && int.TryParse(f[46], out var tr) ? tr : 0;
                    // Example: own 2 with 1 timeout round adds 1 win. A row without column 46
                    // counts 0 timeout rounds.
                    r.RoundWins += System.Math.Max(0, own - timeoutRounds);
                    // Rows with any other result still add rounds and round wins above, but they
                    // are not counted as matches.
                    if (f[8] != "win" && f[8] != "loss" && f[8] != "timeout_win")
                    {
                        continue;
                    }
                    if (!double.TryParse(f[30], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var score)
                        || !System.DateTime.TryParse(f[0], System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                    {
                        continue;
                    }
                    r.Matches++;
                    if (f[8] == "win") r.MatchWins++;
                    // If dealt or taken fails to parse, it adds 0.
                    double.TryParse(f[12], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dealt);
                    double.TryParse(f[13], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var taken);
                    r.Score += score;
                    r.Dealt += dealt;
                    r.Taken += taken;
                    // Rows without a parsable frame count still add to the totals, but they add no
                    // samples and do not enter the overall running average.
                    if (long.TryParse(f[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var totalFrames))
                    {
                        if (firstMatchTime == System.DateTime.MinValue)
                        {
                            firstMatchTime = t;
                        }
                        // Elapsed time is measured from the first match that had a frame count.
                        var elapsed = (float)(t - firstMatchTime).TotalSeconds;
                        completedScore += score;
                        completedCount++;
                        // Matches at 0, 4, 11, 15 and 22 seconds produce samples at 0, 11 and 22.
                        // Every such match still adds to the running average, even when no sample
                        // is taken.
                        if (lastOverviewSample == System.DateTime.MinValue || (t - lastOverviewSample).TotalSeconds >= SampleSeconds)
                        {
                            snapshot.Rewards.Add(new RewardPoint(totalFrames, elapsed, (float)(completedScore / completedCount)));
                            lastOverviewSample = t;
                        }
                        if (r.LastSample == System.DateTime.MinValue || (t - r.LastSample).TotalSeconds >= SampleSeconds)
                        {
                            // r.Matches is at least 1 here, because it was incremented above.
                            r.Rewards.Add(new RewardPoint(totalFrames, elapsed, (float)(r.Score / r.Matches)));
                            r.LastSample = t;
                        }
                    }
                    r.LastScore = score;
                    // Keeps only the result of the last counted match for each opponent.
                    r.LastResult = f[8] == "timeout_win" ? $"시간초과 {own}:{enemy}" : f[8] == "win" ? $"승 {own}:{enemy}" : $"패 {own}:{enemy}";
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning($"[SF2AI] 성적 기록 읽기 실패: {e.Message}");
            }
            return snapshot;
        }

        // 학습 쪽이 아직 쓰고 있는 파일도 공유 모드로 열어 읽는다.
        static System.Collections.Generic.IEnumerable<string> ReadShared(string path)
        {
            // A missing file yields no lines, so the snapshot keeps only its run id and character.
            if (!System.IO.File.Exists(path))
            {
                yield break;
            }
            // FileShare.ReadWrite allows opening a file that another process still holds open for
            // writing. The stream is opened when enumeration starts and closed when the caller's
            // foreach ends or exits early.
            using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using var reader = new System.IO.StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null) yield return line;
        }
    }
}
