/*
 * Builds the agent screen's log dock, log retention settings, agent venv installer and quit flow,
 * plus small display helpers. Log rows, both server rows and rows made by LogLocal, go through
 * AddLogRows into the shared _logRows list. RenderLogs then rebuilds the visible table from that
 * list using the current level, category and sort fields and the expanded-row fields.
 * ToggleLogDetail and BuildLogDetail share _expandedLogRow, _expandedLogStep and
 * _expandedLogError. Background work (HTTP calls, the installer process, shutdown waits) hands its
 * result back through _main.Enqueue before touching UI elements or that state.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        /// <summary>
        /// Adds the records card with fixed storage paths, then a retention dropdown of 1 to 8
        /// weeks whose position is the week count minus one.
        /// </summary>
        void SettingsRecords(VisualElement body)
        {
            body.Add(L("승인 · 기록", "ag-h2"));
            VisualElement ml = Card(); body.Add(ml);
            ml.Add(L(""));
            ml.Add(L("에이전트 기록: Training/runs/agent_log/ (호출 calls_*.jsonl, 승인 approvals.jsonl, 요청 상태 checkpoints/)", "ag-muted"));
            ml.Add(L("LLM 사용량: Training/runs/agent_log/usage.json · 키: tools/agent_venv/.env · LLM 목록: Config/agent/brains.json", "ag-muted"));
            ml.Add(L("조정값 범위: Config/agent/tuning_ranges.json · 이상 탐지 규칙·용어 사전·트리 기준: Config/agent/ (임시 값)", "ag-muted"));
            VisualElement retentionCard = Card(); body.Add(retentionCard);
            retentionCard.Add(L("로그 보관 기간", "ag-h3"));
            retentionCard.Add(L("Training/runs/agent_log/ 의 로그·호출·trace 파일을 이 기간이 지나면 지웁니다(서버를 켤 때와 하루 한 번). 승인 이력은 지우지 않습니다.", "ag-muted"));
            List<string> weekChoices = Enumerable.Range(1, 8).Select(w => $"{w}주").ToList();
            DropdownField weeks = new("보관", weekChoices, 0); weeks.AddToClassList("ag-mode"); retentionCard.Add(weeks);
            Run(_agent.GetAsync("logging"), x =>
            {
                // SetValueWithoutNotify keeps the loaded value from firing the change callback and
                // posting it back. A missing retention_weeks shows "1주", and a stored 12 is
                // clamped to "8주".
                weeks.SetValueWithoutNotify($"{Mathf.Clamp((int?)SafeParse(x)["retention_weeks"] ?? 1, 1, 8)}주");
            });
            weeks.RegisterValueChangedCallback(e =>
            {
                // The dropdown index is zero-based, so index 0 posts weeks = 1 and index 7 posts
                // weeks = 8.
                Task<string> task = _agent.PostAsync("logging", new JObject { ["weeks"] = weeks.index + 1 }.ToString());
                Run(task, x =>
                {
                    JObject done = SafeParse(x);
                    // When the reply has no "deleted" array, the null-conditional Count is not
                    // greater than 0, so only the saved message is shown.
                    Notice($"로그 보관 {weeks.index + 1}주로 저장" + (((JArray)done["deleted"])?.Count > 0
                        ? $" · 지난 파일 {((JArray)done["deleted"]).Count}개 삭제"
                        : ""));
                });
            });
        }

        /// <summary>
        /// Tabs and TabIcons both have eight entries at matching positions, and index 7 is "로그",
        /// the value BuildLogDock passes to Show for the test argument.
        /// </summary>
        static readonly string[] Tabs = { "작업 진행", "학습", "진행", "결과", "승인", "기록", "설정", "로그" };
        /// <summary>
        /// Holds 336 half-hour steps, from 0.5 up to 168 hours.
        /// </summary>
        static readonly double[] HourChoices = Enumerable.Range(1, 336).Select(i => i * 0.5).ToArray();
        static readonly string[] Characters = { "ryu", "ken", "honda", "chunli", "blanka", "zangief", "guile", "dhalsim", "balrog", "vega", "sagat", "bison" };
        static readonly string[] DirectionButtons = { "편향 줄이기", "승률 낮은 스테이지", "되돌리기", "그대로" };
        static readonly string[] TabIcons = { "grid", "chart", "clock", "check", "shield", "document", "gear", "list" };
        static readonly string[] StatusTabs = { "요약 · 추이", "기술 · 히트맵", "싸움 내용", "이전 run 비교", "등록 버전" };
        static readonly (string label, string key)[] Views = {
            ("승률", "win_rate"), ("도달 스테이지", "best_stage"), ("기술 쏠림", "bias"), ("장풍 피함", "dodge") };
        static readonly string[] RecTabs = { "운영", "Trace", "비용 · 성능", "도구 · 자료실", "안전 · 실험 · 피드백" };
        static readonly string[] LogCats = { "전체", "통신", "서버", "LLM", "도구", "자료실", "학습", "학습·평가", "이상 검사", "승인", "안전", "계획" };

        /// <summary>
        /// Builds the dock: a summary bar with counts, the last line and filters, a header row of
        /// sort buttons, and a flexible scroll list that RenderLogs fills.
        /// </summary>
        VisualElement BuildLogDock()
        {
            VisualElement d = Div("ag-logdock");
            VisualElement bar = Div("ag-logbar");
            _logCounts = L("", "ag-logcount"); bar.Add(_logCounts);
            _logLast = L("로그 없음", "ag-logline"); bar.Add(_logLast);
            List<string> logTypes = new List<string> { "전체", "정보", "경고", "오류" };
            RadioButtonGroup lv = new RadioButtonGroup("타입", logTypes);
            lv.AddToClassList("ag-logtypes");
            lv.Q(className: RadioButtonGroup.containerUssClassName)?.AddToClassList("ag-logtypes-options");
            lv.SetValueWithoutNotify(0);
            lv.RegisterValueChangedCallback(e =>
            {
                // Guards the lookup into logTypes against an out-of-range index such as -1.
                if (e.newValue < 0 || e.newValue >= logTypes.Count) return;
                _logLevel = logTypes[e.newValue];
                RenderLogs();
            });
            DropdownField lc = new DropdownField("종류", LogCats.ToList(), 0);
            lc.AddToClassList("ag-mode");
            lc.RegisterValueChangedCallback(e => { _logCat = e.newValue; RenderLogs(); });
            bar.Add(lv); bar.Add(lc);
            // Setting lv.value to 3 fires the radio callback above, so _logLevel becomes "오류" and
            // the list re-renders.
            bar.Add(Btn("오류만", null, () => lv.value = 3));
            d.Add(bar);
            _logHead = Div("ag-logtable-head");
            var columnTitles = new[] {
                ("time", "시간"), ("level", "타입"), ("category", "종류"), ("message", "내용") };
            foreach ((string key, string title) in columnTitles)
            {
                Button sort = new Button(() =>
                {
                    // Clicking a column runs ascending, then descending, then unsorted. Clicking a
                    // different column always restarts at ascending for that column.
                    if (_logSort != key) { _logSort = key; _logSortDescending = false; }
                    else if (!_logSortDescending) _logSortDescending = true;
                    else { _logSort = null; _logSortDescending = false; }
                    RenderLogs();
                }) { text = title, tooltip = title + " 정렬" };
                sort.AddToClassList("ag-log-sort"); sort.AddToClassList($"ag-logcol-{key}");
                _logSortButtons[key] = sort;
                _logHead.Add(sort);
            }
            _logHead.Add(Div("ag-logcol-details"));
            d.Add(_logHead);
            _logScroll = new ScrollView(ScrollViewMode.Vertical); _logScroll.AddToClassList("ag-loglist");
            // Ties the content width to the viewport width so long messages stay inside the
            // visible area instead of widening the list.
            _logScroll.contentViewport.RegisterCallback<GeometryChangedEvent>(e =>
                _logScroll.contentContainer.style.maxWidth = e.newRect.width);
            d.Add(_logScroll);
            // A zero flex basis and zero minimum height let the list take only the dock's leftover
            // height and scroll, rather than growing with its rows.
            _logScroll.style.flexGrow = 1f;
            _logScroll.style.flexBasis = 0f;
            _logScroll.style.minHeight = 0f;
            // A known level name passed as this argument is selected one second after build, once
            // the dock is in place.
            string testType = AppArgs.Current.Get("agent-test-log-type");
            if (testType != null && logTypes.Contains(testType))
                lv.schedule.Execute(() => { lv.value = logTypes.IndexOf(testType); Show(7); }).StartingIn(1000);
            return d;
        }
        /// <summary>
        /// Local rows carry no seq, so they skip the duplicate check. Their time format matches the
        /// fixed offsets that LogText and RenderLogs cut from.
        /// </summary>
        void LogLocal(string level, string cat, string msg)
        {
            AddLogRows(new JArray(new JObject
            {
                ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["level"] = level,
                ["category"] = cat, ["message"] = "[런처] " + msg
            }), false);
        }
        /// <summary>
        /// Server rows are accepted only if their seq is above the highest one seen, so rows are
        /// expected in rising seq order. A repeated, lower or missing seq (read as 0) is dropped.
        /// </summary>
        void AddLogRows(JArray rows, bool fromServer = true)
        {
            if (rows == null || rows.Count == 0) return;
            foreach (JObject r in rows)
            {
                if (fromServer)
                {
                    long seq = (long?)r["seq"] ?? 0;
                    if (seq <= _logSeq) continue;
                    _logSeq = seq;
                }
                _logRows.Add(r);
            }
            // Only the newest 3000 rows are kept. With 3100 rows, the first 100 are removed.
            if (_logRows.Count > 3000) _logRows.RemoveRange(0, _logRows.Count - 3000);
            // Warning and error totals cover every retained row, not just the rows the current
            // filter shows.
            int warn = _logRows.Count(r => (string)r["level"] == "경고"), err = _logRows.Count(r => (string)r["level"] == "오류");
            _logCounts.text = $"경고 {warn} · 오류 {err}";
            _logCounts.EnableInClassList("ag-warn", err == 0 && warn > 0);
            _logCounts.EnableInClassList("ag-bad", err > 0);
            JObject last = _logRows[_logRows.Count - 1];
            _logLast.text = LogText(last);
            _logLast.EnableInClassList("ag-bad", (string)last["level"] == "오류");
            _logLast.EnableInClassList("ag-warn", (string)last["level"] == "경고");
            // With the dock closed, only the summary bar is updated, and the table is rebuilt
            // later.
            if (_logOpen) RenderLogs();
        }
        static string LogText(JToken r)
        {
            // Substring(11) drops "yyyy-MM-dd " and leaves the clock time. A null time gives an
            // empty prefix.
            return $"{((string)r["time"])?.Substring(11)}  [{r["level"]}] [{r["category"]}] {r["message"]}";
        }
        void RenderLogs(bool keepPosition = false)
        {
            if (_logScroll == null) return;
            // The offset is read before Clear, because rebuilding the rows loses the current
            // scroll position.
            float position = _logScroll.scrollOffset.y;
            _logScroll.Clear();
            LogListViewState view = new LogListViewState { _source = this };
            List<JObject> shown = _logRows.Where(view.Matches).ToList();
            // Only the last 400 matching rows are drawn, and sorting reorders just those. With
            // 1000 matches, rows 600 to 999 are shown.
            IEnumerable<JObject> recent = shown.Skip(Math.Max(0, shown.Count - 400));
            // Ordinal string comparison is used, so times sort correctly only because every stamp
            // has the same fixed-width format.
            IEnumerable<JObject> ordered = _logSort != null
                ? (_logSortDescending ? recent.OrderByDescending(view.SortKey, StringComparer.Ordinal)
                    : recent.OrderBy(view.SortKey, StringComparer.Ordinal))
                : recent;
            foreach (KeyValuePair<string, Button> sort in _logSortButtons)
            {
                string title = sort.Key == "time" ? "시간" : sort.Key == "level" ? "타입" :
                    sort.Key == "category" ? "종류" : "내용";
                // Each header shows ↑ or ↓ on the active column and – on the others.
                sort.Value.text = title + (_logSort == sort.Key ? (_logSortDescending ? " ↓" : " ↑") : " –");
                sort.Value.tooltip = title + " · " + (_logSort == sort.Key
                    ? (_logSortDescending ? "내림차순" : "오름차순") : "정렬 없음");
                sort.Value.EnableInClassList("ag-log-sort--active", _logSort == sort.Key);
            }
            foreach (JObject r in ordered)
            {
                string level = (string)r["level"];
                VisualElement row = Div("ag-logrow ag-logtable-row");
                row.tooltip = (string)r["message"];
                string stamp = (string)r["time"] ?? "";
                // Stamps of 19 or more characters show only HH:mm:ss, taken from offset 11.
                // Shorter stamps are shown whole.
                row.Add(L(stamp.Length >= 19 ? stamp.Substring(11, 8) : stamp, "ag-logcell ag-logcol-time"));
                row.Add(L(level ?? "", "ag-logcell ag-logcol-level"));
                row.Add(L((string)r["category"] ?? "", "ag-logcell ag-logcol-category"));
                Label message = L((string)r["message"], "ag-logcell ag-logcol-message");
                row.Add(message);
                if (level == "오류") row.AddToClassList("ag-bad");
                else if (level == "경고") row.AddToClassList("ag-warn");
                string tr = (string)r["trace"];
                LogRowViewState rowView = new LogRowViewState { row = r, _source = view };
                // Only rows that carry a trace id get a clickable message.
                if (tr != null)
                {
                    message.AddToClassList("ag-click-row");
                    message.RegisterCallback<ClickEvent>(new LogTraceLinkViewState { trace = tr, _source = rowView }.OnTraceClick);
                }
                // The expanded row is matched by reference, so an equal but different JObject
                // stays collapsed. Its detail box is inserted directly under it.
                bool expanded = ReferenceEquals(_expandedLogRow, r);
                Button detail = new Button(rowView.ToggleDetail) { text = expanded ? "▴" : "▾",
                    tooltip = expanded ? "로그 상세 접기" : "로그 상세 펼치기" };
                detail.AddToClassList("ag-logcol-details");
                row.Add(detail);
                _logScroll.Add(row);
                if (expanded) _logScroll.Add(BuildLogDetail(r));
            }
            // The empty notice checks the filtered list, which is empty exactly when nothing was
            // drawn.
            if (!shown.Any()) _logScroll.Add(L("조건에 맞는 로그가 없습니다.", "ag-muted"));
            // The position is kept when asked for or while a detail is open. Otherwise any sort
            // except ascending time goes to the top, and ascending time or no sort goes to the
            // bottom, where the newest row is.
            view.offset = keepPosition || _expandedLogRow != null
                ? position
                : _logSort != null && (_logSort != "time" || _logSortDescending) ? 0f : float.MaxValue;
            // The chosen offset is applied 30 ms later, after the rebuilt rows exist.
            _logScroll.schedule.Execute(view.RestoreScroll).StartingIn(30);
        }
        /// <summary>
        /// Opening a row clears any earlier step or error and redraws at the same scroll position.
        /// It fetches the step only when the row has both a trace id and a span_id.
        /// </summary>
        void ToggleLogDetail(JObject row)
        {
            bool wasOpen = ReferenceEquals(_expandedLogRow, row);
            _expandedLogRow = wasOpen ? null : row;
            _expandedLogStep = null;
            _expandedLogError = null;
            RenderLogs(true);
            string trace = (string)row["trace"];
            string span = (string)row["data"]?["span_id"];
            if (wasOpen || string.IsNullOrEmpty(trace) || string.IsNullOrEmpty(span)) return;
            _agent.GetAsync("trace/" + Uri.EscapeDataString(trace) + "/step/" + Uri.EscapeDataString(span))
                .ContinueWith(task => _main.Enqueue(() =>
                {
                    // The reply is dropped if the user has since collapsed this row or opened
                    // another one.
                    if (!ReferenceEquals(_expandedLogRow, row)) return;
                    if (task.Status == TaskStatus.RanToCompletion)
                        _expandedLogStep = SafeParse(task.Result);
                    // A failed request, or a reply without span_id, leaves no usable step, so the
                    // error text replaces the loading text.
                    if (_expandedLogStep?["span_id"] == null)
                        _expandedLogError = "이 로그의 단계별 입출력 기록을 열 수 없습니다.";
                    if (_logOpen) RenderLogs();
                }));
        }
        VisualElement BuildLogDetail(JObject row)
        {
            VisualElement box = Div("ag-log-detail");
            string trace = (string)row["trace"];
            string span = (string)row["data"]?["span_id"];
            // Text is chosen in this order: the loaded step, the fetch error, a loading message
            // while a span is pending, then the row's own data.detail, then a fixed note.
            string text = _expandedLogStep?["span_id"] != null
                ? DescribeLogSpan(_expandedLogStep)
                : _expandedLogError ?? (!string.IsNullOrEmpty(span)
                    ? "로그 상세를 불러오는 중입니다."
                    : (string)row["data"]?["detail"] ?? "이 줄에 따로 저장된 입출력 기록은 없습니다.");
            Label detail = L(text);
            detail.style.whiteSpace = WhiteSpace.Normal;
            box.Add(detail);
            if (!string.IsNullOrEmpty(trace)) box.Add(Btn("요청 흐름 보기", "ag-btn--link", () => OpenTrace(trace)));
            return box;
        }

        /// <summary>
        /// Runs the setup script with the tools venv interpreter on a worker thread and reports the
        /// result in a dialog.
        /// </summary>
        void InstallAgentVenv()
        {
            string py = Path.Combine(ProjectPaths.Root, "tools", "venv", "Scripts", "python.exe");
            string script = Path.Combine(ProjectPaths.Root, "Agent", "setup_agent_venv.py");
            Notice("에이전트 venv 설치 시작");
            Task.Run(() =>
            {
                System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = py, Arguments = "\"" + script + "\"", WorkingDirectory = ProjectPaths.Root,
                    UseShellExecute = false, CreateNoWindow = true
                };
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(start);
                // Waits up to 1,800,000 ms (30 minutes). A timeout kills the process and returns
                // -1.
                if (process.WaitForExit(1800000))
                    return process.ExitCode;
                // Kill throws InvalidOperationException when the process has already exited
                // between the timeout and the call, and that case is ignored.
                try { process.Kill(); } catch (InvalidOperationException) { }
                return -1;
            }).ContinueWith(task => _main.Enqueue(() =>
                Router.Push(new ConfirmDialog(
                    task.Status == TaskStatus.RanToCompletion && task.Result == 0
                        ? "에이전트 venv 설치를 마쳤습니다.\n이제 에이전트 학습과 자동대전을 실행할 수 있습니다."
                        : "에이전트 venv 설치가 실패했거나 30분 안에 끝나지 않았습니다.\nLauncherLog/last_create_agent_venv.txt 를 확인하세요.",
                    ("확인", Router.Back)))));
        }
        /// <summary>
        /// Quits at once unless a status loop exists with a state other than "끝남". In that case the
        /// user must confirm a stop that waits for a checkpoint.
        /// </summary>
        public void RequestQuit()
        {
            if (_status?["loop"] is JObject loop && (string)loop["state"] != "끝남")
            {
                Router.Push(new ConfirmDialog(
                    "에이전트 학습이 돌고 있습니다. 앱을 닫으면 학습을 중지합니다(체크포인트 저장 후 종료).",
                    ("학습 중지(저장 후 종료)", () =>
                    {
                        Router.Back();
                        _statusText.text = "체크포인트 저장을 기다리는 중…";
                        // ShutdownAndWait blocks, so it runs off the main thread. The app closes
                        // only when it finishes and reports true, and otherwise stays open with a
                        // notice.
                        Task.Run(() => _agent.ShutdownAndWait(600)).ContinueWith(t => _main.Enqueue(() =>
                        {
                            if (t.Status == TaskStatus.RanToCompletion && t.Result) _quit();
                            else Notice("저장 완료를 확인하지 못해 종료하지 않았습니다. 학습 상태를 확인하세요.");
                        }));
                    }),
                    ("취소", Router.Back)));
                return;
            }
            _quit();
        }

        public override void OnCommand(MenuCommand cmd)
        {
            // 편집·선택 중에는 키가 그쪽으로: 텍스트칸에서 Back(=Backspace)은 글자 지우기.
            VisualElement focused = Root.panel?.focusController?.focusedElement as VisualElement;
            if (focused is TextField || focused?.GetFirstAncestorOfType<TextField>() != null) return;
            // Cancel is also ignored while Backspace is held, so Backspace outside a text field
            // does not open the close dialog.
            if (cmd == MenuCommand.Cancel && (UnityEngine.InputSystem.Keyboard.current?.backspaceKey.isPressed ?? false))
                return;
            base.OnCommand(cmd);
        }
        protected override void OnCancel()
        {
            // While training runs, Cancel goes straight to the quit dialog in RequestQuit instead
            // of asking twice.
            if (_status?["loop"] is JObject loop && (string)loop["state"] != "끝남") { RequestQuit(); return; }
            Router.Push(new ConfirmDialog("런처를 닫을까요?", ("닫기", () => { Router.Back(); RequestQuit(); }), ("취소", Router.Back)));
        }

        /// <summary>
        /// Besides the notice, _nextPoll is set back to 0.
        /// </summary>
        void OnRejectSent(string reply) { Notice("거절을 전달했습니다."); _nextPoll = 0; }

        /// <summary>
        /// The blend weight is ((1 + cos(angle - offset)) / 2)^3, which is 1 at angle == offset and
        /// 0 half a turn away. A quarter turn gives 0.5^3 = 0.125, so cubing narrows the bright
        /// band.
        /// </summary>
        static Color GlowColor(float offset, float angle)
        {
            return Color.Lerp(new Color(0.38f, 0.27f, 0.12f),
                new Color(1.0f, 0.75f, 0.29f), Mathf.Pow((1.0f + Mathf.Cos(angle - offset)) * 0.5f, 3.0f));
        }

        /// <summary>
        /// A missing or zero match count gives the no-record text instead of dividing. With 7 wins
        /// in 20 matches, P1 formats 0.35 as a one-decimal percentage.
        /// </summary>
        static string GameSummary(JToken game)
        {
            string rate = (int?)game["matches"] > 0
                ? $"{(double)game["wins"] / (int)game["matches"]:P1} ({game["matches"]}전 {game["wins"]}승)" : "경기 수 기록 없음";
            return $"승률 {rate} · 평균 {game["avg_stage"]}단계 · 엔딩 {Pct(game["ending_rate"])}";
        }
    }
}
