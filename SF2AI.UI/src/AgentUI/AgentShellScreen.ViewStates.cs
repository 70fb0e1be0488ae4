/*
 * Nested view-state classes for the agent shell screen, each holding the UI elements and parent
 * links that one view or row needs plus the handlers its events and callbacks call. Metrics,
 * reports and log rows arrive as JSON strings or objects and are turned into labels, stat cards,
 * bar columns and table rows. Parent links run through `_source` fields, up to three levels deep
 * (log trace link → log row → log list → screen). Delegates such as `_callback`, `_predicate` and
 * `_action` are built on first use with `??=` and reused afterwards. Most actions end by calling
 * `Show`, `SendRequest` or `SubmitApproval` on the screen, or by setting `_nextPoll` to 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        private sealed partial class TraceViewState
        {
            /// <summary>
            /// Target of ShowReport; its whole text is replaced on each call.
            /// </summary>
            public Label report;
            /// <summary>Each metric as "이름 값" (the names MetricKor knows in Korean).</summary>
            static string FormatMetrics(JToken m) => m is JObject o
                ? string.Join(" · ", o.Properties().Select(p => MetricKor(p.Name) + " " + Fmt(p.Value))) : "-";
            /// <summary>
            /// With no "tree" key, a payload that has some properties is reported as a load
            /// failure, and an empty one as having no linked evaluation. Otherwise a three-line
            /// summary is built from round, passed, both metric sets, agreement and decisions.
            /// </summary>
            internal void ShowReport(string data)
            {
                var r = SafeParse(data);
                if (r["tree"] == null)
                {
                    report.text = r.HasValues ? "평가 결과를 불러오지 못했습니다." : "연결된 평가 기록이 없습니다.";
                    return;
                }
                // The cast of "passed" to bool needs that key present as a boolean whenever "tree"
                // exists.
                report.text = $"{r["round"]}차 평가 · {((bool)r["passed"] ? "기준 통과" : "기준 미달")}"
                            + "\n원본 · " + FormatMetrics(r["original"]) + "\n트리 · " + FormatMetrics(r["tree"])
                            + $"\n행동 재현율 {Pct(r["agreement"])} · 비교한 결정 {r["decisions"]}개";
            }
        }
        /// <summary>
        /// Dashboard sections (KPI cards, anomalies, hourly trend, failure causes, recent runs),
        /// all filled from one metrics payload by ShowMetrics.
        /// </summary>
        private sealed class OperationsViewState
        {
            public VisualElement kpi, anom;
            public AgentShellScreen _source;
            public VisualElement trend, causes, recent;
            /// <summary>
            /// Only kpi is cleared here; anom, trend, causes and recent are appended to, so each
            /// call adds its headers and rows after whatever they already hold.
            /// </summary>
            internal void ShowMetrics(string s)
            {
                var m = SafeParse(s);
                kpi.Clear();
                // Counts the unpriced entries, with 0 when the key is missing; any nonzero count
                // switches the cost card to the warning class and subtitle.
                var unpriced = ((JArray)m["unpriced"])?.Count ?? 0;
                // Hourly run counts, with a missing "runs" read as 0, become the sparkline series
                // for the first card.
                var series = (m["by_hour"] as JArray ?? new JArray()).Select(h => F(h["runs"]) ?? 0f).ToList();
                kpi.Add(Stat("실행 수", $"{m["runs"]}", null, "요청 건수 · 선 = 시간별", null, null, null, series));
                kpi.Add(Stat("작업 성공률", Pct(m["task_success"]), null, $"확인 대기 {m["pending"]} · 실패 {m["failed"]}",
                            F(m["task_success"]), Kit.Good));
                kpi.Add(Stat("P95 응답", Sec(m["p95_ms"]), null, "P50 " + Sec(m["p50_ms"])));
                kpi.Add(Stat("누적 비용", Usd(m["tokens_total"]?["cost"]), unpriced > 0 ? "ag-card--warn" : null,
                            unpriced > 0 ? "API 가격 미입력" : "LLM 전체"));
                kpi.Add(Stat("도구 성공률", Pct(m["tool_success"]), null, $"호출 {m["tool_calls"]}회",
                            F(m["tool_success"]), Kit.Good));
                kpi.Add(Stat("평가 점수", "-", null, "채점 기준 미정"));
                // Takes the left border off only the first card; the others keep the left border
                // from their style.
                if (kpi.childCount > 0) kpi[0].style.borderLeftWidth = 0;

                anom.Add(L("이상 징후 (실패 · 재시도 · 비용 급증)", "ag-h3"));
                var anomalies = m["anomalies"] as JArray ?? new JArray();
                if (anomalies.Count == 0) anom.Add(L("없음", "ag-muted"));
                // Anomalies are listed in reverse array order. "실패" (failure) gets the bad style
                // and any other kind the warning style, and each row's button opens that anomaly's
                // trace_id.
                foreach (var a in anomalies.Reverse())
                {
                    var row = Row(
                        L((string)a["kind"], (string)a["kind"] == "실패" ? "ag-bad" : "ag-warn"),
                        L("  " + a["detail"]?.ToString()),
                        Grow(),
                        Btn("Trace 보기 →", "ag-btn--link", () => _source.OpenTrace((string)a["trace_id"])));
                    anom.Add(row);
                }

                trend.Add(L("실행량 · 성공 (시간별, 최근 24칸)", "ag-h3"));
                var hours = m["by_hour"] as JArray ?? new JArray();
                if (hours.Count == 0) trend.Add(L("기록 없음", "ag-muted"));
                else
                {
                    // Clamped to at least 1, so an all-zero day divides by 1 and draws empty
                    // columns instead of dividing by zero.
                    var max = Math.Max(1, hours.Max(h => (int)h["runs"]));
                    var chart = Row(); chart.style.alignItems = Align.FlexEnd; chart.style.height = ColCur; chart.style.flexWrap = Wrap.NoWrap;
                    foreach (var h in hours)
                    {
                        int runs = (int)h["runs"], ok = (int)h["success"];
                        var col = Div("ag-col");
                        col.style.width = 22; col.style.marginRight = 4; col.style.justifyContent = Justify.FlexEnd; col.style.height = 160;
                        var failPart = Div(null);
                        // Segment heights scale against the busiest hour. With max 20 and an hour
                        // of runs 10 and success 7, failPart is 3·ColSkill/20 and okPart
                        // 7·ColSkill/20, so the busiest hour's two parts add up to ColSkill.
                        failPart.style.height = (runs - ok) * ColSkill / max;
                        failPart.style.backgroundColor = new Color(0.85f, 0.38f, 0.36f);
                        var okPart = Div(null);
                        okPart.style.height = ok * ColSkill / max;
                        okPart.style.backgroundColor = new Color(0.48f, 0.7f, 0.96f);
                        // failPart is added before okPart, so the failure share sits first in the
                        // column's stacking order.
                        col.Add(failPart); col.Add(okPart);
                        chart.Add(col);
                    }
                    trend.Add(chart);
                    // Axis label from the first and last "hour" values with their first five
                    // characters dropped, so each hour string must be at least five characters
                    // long.
                    trend.Add(L($"{((string)hours.First()["hour"]).Substring(5)}시 ~ {((string)hours.Last()["hour"]).Substring(5)}시 · 파랑 = 성공·확인 대기, 빨강 = 실패", "ag-muted"));
                }

                causes.Add(L("실패 원인 분포", "ag-h3"));
                var fc = m["failure_causes"] as JObject ?? new JObject();
                // This is the total of all causes, not the largest one, so each bar shows a share.
                // With {a:3, b:1} the total is 4 and the bars read 75% and 25%, largest first.
                int fcMax = fc.Properties().Sum(p => (int)p.Value);
                if (fcMax == 0) causes.Add(L("실패 없음", "ag-muted"));
                foreach (var c in fc.Properties().OrderByDescending(p => (int)p.Value))
                    causes.Add(Bar(c.Name, (int)c.Value / (float)fcMax, $"{(int)c.Value}건 · {(int)c.Value / (float)fcMax:P0}", true));

                recent.Add(L("최근 실행 (누르면 Trace)", "ag-h3"));
                // Header row with fixed widths per column; the request column is given width 0.
                recent.Add(Tr(true, ("trace", 18), ("담당", 20), ("결과", 12), ("시간", 10), ("비용", 12), ("요청", 0)));
                foreach (var r in m["recent"] as JArray ?? new JArray())
                {
                    var row = Tr(false, ((string)r["trace_id"], 18), ((string)r["agent"], 20), ((string)r["task_outcome"], 12),
                                 (Sec(r["duration_ms"]), 10), (Usd(r["cost"]), 12), ((string)r["request"], 0));
                    // The id is copied per iteration so each row's click opens its own trace.
                    var id = (string)r["trace_id"];
                    row.RegisterCallback<ClickEvent>(e => _source.OpenTrace(id));
                    row.AddToClassList("ag-click-row");
                    recent.Add(row);
                }
            }
        }
        /// <summary>
        /// Filter, sort and scroll helpers that read the screen's current log settings.
        /// </summary>
        private sealed class LogListViewState
        {
            public float offset;
            public AgentShellScreen _source;
            /// <summary>
            /// "전체" (all) turns a filter off; otherwise level and category must both match exactly.
            /// </summary>
            internal bool Matches(JObject r)
            {
                return (_source._logLevel == "전체" || (string)r["level"] == _source._logLevel)
                       && (_source._logCat == "전체" || (string)r["category"] == _source._logCat);
            }
            /// <summary>
            /// Sorting by level maps 오류 (error) to "2", 경고 (warning) to "1" and anything else to
            /// "0", so string order ranks by severity. Other sort fields use the raw value, or ""
            /// when it is missing.
            /// </summary>
            internal string SortKey(JObject row) => _source._logSort == "level"
                                               ? ((string)row["level"] == "오류" ? "2" : (string)row["level"] == "경고" ? "1" : "0")
                                               : (string)row[_source._logSort] ?? "";
            /// <summary>
            /// Reapplies the saved vertical offset and resets the horizontal offset to 0.
            /// </summary>
            internal void RestoreScroll() => _source._logScroll.scrollOffset = new Vector2(0, offset);
        }
        private sealed class LogRowViewState
        {
            public JObject row;
            public LogListViewState _source;
            internal void ToggleDetail() => _source._source.ToggleLogDetail(row);
        }
        private sealed class LogTraceLinkViewState
        {
            public string trace;
            public LogRowViewState _source;
            public Func<JToken, bool> _predicate;
            /// <summary>
            /// The predicate is built once and reads the current trace field, matching asks whose
            /// thread, prefixed with "trace_", equals it. A matching ask opens its work view;
            /// otherwise the trace view opens.
            /// </summary>
            internal void OnTraceClick(ClickEvent e)
            {
                var ask = _predicate ??= a =>
                    ("trace_" + (string)a["thread"]) == trace;
                var q = _source._source._source._asks.FirstOrDefault(ask);
                if (q != null) _source._source._source.OpenWork((string)q["thread"]);
                else _source._source._source.OpenTrace(trace);
            }
        }
        private sealed class ChatSetupViewState
        {
            public int tab;
            public AgentShellScreen _source;
            internal void ShowTab()
            {
                _source.Show(tab);
            }
        }
        private sealed class VenvInstallViewState
        {
            public string python, script;
            public AgentShellScreen _source;
            /// <summary>
            /// Starts python with the quoted script path as its only argument, with no shell and no
            /// window, and blocks the calling thread until the process exits. Returns the exit
            /// code, or -1 when no process object came back.
            /// </summary>
            internal int RunInstall()
            {
                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(python,
                        "\"" + script + "\"")
                    { UseShellExecute = false, CreateNoWindow = true });
                p?.WaitForExit();
                return p?.ExitCode ?? -1;
            }
            /// <summary>
            /// Success needs a task that ran to completion and returned 0. The status test
            /// short-circuits, so Result is never read on a faulted or cancelled task.
            /// </summary>
            internal void OnInstallFinished(System.Threading.Tasks.Task<int> t)
            {
                _source._main.Enqueue(() => { // 화면 구성을 바꾸는 일은 주 루프로
                    _source.Notice(t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result == 0 ? "에이전트 venv 설치 완료" : "에이전트 venv 설치 실패");
                    // Rebuilds whichever tab is current so it reflects the new install state.
                    _source.Show(_source._tab);
                });
            }
        }
        private sealed class ChatViewState
        {
            public ScrollView scroll; public AgentShellScreen _source; public Label hint; public VisualElement inRow; public Action _action;
            internal void OnGeometryChanged(GeometryChangedEvent e) => scroll.schedule.Execute(_source.ScrollChatToLatest); // 레이아웃 뒤에 맨 아래로
            /// <summary>
            /// The hint shows only while the input is empty and not focused.
            /// </summary>
            internal void UpdateHint() => hint.style.display = !string.IsNullOrEmpty(_source._chatInput.value) || _source._chatInput.focusController?.focusedElement == _source._chatInput ? DisplayStyle.None : DisplayStyle.Flex;
            internal void OnFocusIn(FocusInEvent e) => hint.style.display = DisplayStyle.None;
            /// <summary>
            /// Waits for a later scheduler tick before checking, instead of checking inside the
            /// focus-out event.
            /// </summary>
            internal void OnFocusOut(FocusOutEvent e) => _source._chatInput.schedule.Execute(UpdateHint);
            internal void OnValueChanged(ChangeEvent<string> e) => UpdateHint();
            internal void OnKeyDown(KeyDownEvent e)
            {
                // Enter는 보내고, Shift+Enter는 줄바꿈
                if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && !e.shiftKey)
                {
                    e.StopPropagation(); // 다른 처리기로 넘어가지 않게
                    var t = _source._chatInput.value;
                    // Whitespace-only text is not sent, but the focus restore below is still
                    // scheduled.
                    if (!string.IsNullOrWhiteSpace(t)) _source.SendRequest(t, true, null);
                    _source._chatInput.schedule.Execute(_action ??= () => _source._chatInput.Focus()); // 보내고 난 뒤의 프레임에 복귀
                }
            }
            internal void OnRowFocusIn(FocusInEvent e) => inRow.AddToClassList("ag-chat-input--focus");
            internal void OnRowFocusOut(FocusOutEvent e) => inRow.RemoveFromClassList("ag-chat-input--focus");
            internal void Send() => _source.SendRequest(_source._chatInput.value, true, null);
        }
        private sealed class ChatPanelViewState
        {
            public string thread;
            public AgentShellScreen _source;
            public VisualElement group;
            public string continuation;
            public Action<bool> _callback;
            /// <summary>
            /// A refused request frees the thread in _submittedSourceChoices so a version can be
            /// picked again. The chat is always re-rendered, and tab 2 is rebuilt only when it is
            /// the current tab.
            /// </summary>
            internal void OnSent(bool accepted)
            {
                if (!accepted && thread != null) _source._submittedSourceChoices.Remove(thread);
                _source.RenderChat();
                if (_source._tab == 2) _source.Show(2);
            }
        }
        private sealed class VersionChoiceViewState
        {
            public string version;
            public ChatPanelViewState _source;
            /// <summary>
            /// When a thread is set, Add returning false means a choice was already submitted for
            /// it, so the click is ignored. Without a thread there is no such guard. Otherwise the
            /// button group is disabled and the continuation plus the chosen version is sent.
            /// </summary>
            internal void ChooseVersion()
            {
                if (_source.thread != null
                    && !_source._source._submittedSourceChoices.Add(_source.thread))
                    return;
                _source.group.SetEnabled(false);
                _source._source.SendRequest(
                    _source.continuation + "\n사용할 저장본: " + version,
                    false,
                    _source._callback ??= _source.OnSent);
            }
        }
        private sealed class WorkViewState
        {
            public string tid;
            public VisualElement card;
            public List<Toggle> picks;
            public JArray pending;
            public Button startNow, edit, approve;
            public AgentShellScreen _source;
            public Action<string> _callback;
            public EventCallback<ChangeEvent<bool>> _callback1;
            internal void OnSubmitted(string result)
            {
                card.RemoveFromHierarchy(); // 바로 사라지게 — 갱신을 기다리면 다시 눌릴 수 있다
                // Setting _nextPoll to 0 brings the next poll forward.
                _source._nextPoll = 0;
            }
            /// <summary>
            /// StartNow and Approve make the same Resume call; only Edit passes true.
            /// </summary>
            internal void StartNow() => _source.Resume(tid, picks, pending, false);
            internal void Edit() => _source.Resume(tid, picks, pending, true);
            internal void Approve() => _source.Resume(tid, picks, pending, false);
            internal void UpdateButtons()
            {
                // picks and pending are matched by index, so picks needs an entry for every
                // pending item.
                var trainPicks = pending.Where((p, i) => picks[i].value && (string)p["kind"] == "train_start").ToList();
                int chosenTrains = trainPicks.Count;
                bool txt = chosenTrains > 0;
                // 학습 시작이 골라졌으면 승인 대신 바로 시작·편집을 보인다
                startNow.style.display = edit.style.display = txt ? DisplayStyle.Flex : DisplayStyle.None;
                // Start needs exactly one train pick with a numeric start.hours; Edit needs
                // exactly one train pick. Two train picks keep both buttons visible but disabled.
                startNow.SetEnabled(chosenTrains == 1 && ((double?)trainPicks[0]["start"]?["hours"]).HasValue);
                edit.SetEnabled(chosenTrains == 1);
                approve.style.display = txt ? DisplayStyle.None : DisplayStyle.Flex;
                // When train picks exist, Approve is hidden; otherwise it is enabled as soon as
                // any pick is checked.
                approve.SetEnabled(picks.Any(x => x.value));
            }
            internal void OnPickChanged(ChangeEvent<bool> e) => UpdateButtons();
            internal void Reject()
            {
                // 빈 승인 배열을 보내 거절한다
                _source.SubmitApproval(tid, "ask/resume",
                    new JObject { ["thread"] = tid, ["approved"] = new JArray(), ["approved_msg"] = true },
                    _ =>
                    {
                        _source.Notice("거절을 전달했습니다.");
                        _source._nextPoll = 0; // 다음 화면 갱신을 기다리지 않는다
                    });
            }
            internal void Open() => _source.OpenWork(tid);
        }
        private sealed class SourceChoiceViewState
        {
            public Button createTree;
            public string source;
            public WorkViewState _source;
            public Action<bool> _callback;
            /// <summary>
            /// Disables its button until SendRequest reports back and re-enables it on refusal. On
            /// acceptance it sends an empty approval for the work thread, then removes the card and
            /// resets _nextPoll.
            /// </summary>
            internal void CreateTree()
            {
                createTree.SetEnabled(false);
                _source._source.SendRequest(
                    source + " 저장본으로 행동 트리 만들어줘",
                    false,
                    _callback ??= accepted =>
                    {
                        if (!accepted)
                        {
                            createTree.SetEnabled(true);
                            return;
                        }
                        // 요청이 받아들여지면 남은 질문에 빈 승인으로 답하고 카드를 치운다
                        _source._source.SubmitApproval(_source.tid, "ask/resume",
                            new JObject
                            {
                                ["thread"] = _source.tid,
                                ["approved"] = new JArray(),
                                ["approved_msg"] = true
                            },
                            _source._callback ??= _ =>
                            {
                                _source.card.RemoveFromHierarchy();
                                _source._source._nextPoll = 0;
                            });
                    });
            }
        }
        private sealed class TaskCenterViewState
        {
            public int taskCount;
            public AgentShellScreen _source;
            /// <summary>
            /// Builds one task row (kind chip, text and optional sub line, then an optional
            /// progress ring, open button and cancel icon), appends it to _tasks and increments
            /// taskCount.
            /// </summary>
            internal void AddTask(string kind, string kindCls, string text, string sub, Action cancel, Action open = null, float? progress = null,
                             string cancelTooltip = "요청을 취소하고 남은 단계와 평가를 중지합니다.", bool animateWithProgress = false)
            {
                var row = Div("ag-task");
                taskCount++;
                var chip = L(kind, "ag-chip " + kindCls); chip.style.marginBottom = 0; row.Add(chip);
                var mid = Div("ag-col"); mid.style.flexGrow = 1; mid.style.flexShrink = 1; mid.style.minWidth = 0;
                mid.Add(L(text));
                if (!string.IsNullOrEmpty(sub)) mid.Add(L(sub, "ag-faint"));
                row.Add(mid);
                if (progress is float pv) row.Add(ProgressRing(pv)); // 원형 진행 지시기
                // The glow runs for a run-kind chip when there is no progress value, or when
                // animateWithProgress asks for it alongside the ring.
                if (kindCls == "ag-chip--run" && (progress == null || animateWithProgress))
                {
                    // 회전하는 테두리로 진행 중임을 보인다
                    chip.style.borderLeftWidth = chip.style.borderTopWidth =
                    chip.style.borderRightWidth = chip.style.borderBottomWidth = 2;
                    chip.schedule.Execute(() =>
                    {
                        // The angle advances 7 radians per second of unscaled time, so it keeps
                        // moving when the time scale is 0. The sides sample it a quarter turn
                        // apart and refresh every 40 ms, which makes the colour seem to circle the
                        // chip.
                        float a = Time.unscaledTime * 7f;
                        chip.style.borderTopColor = GlowColor(0f, a);
                        chip.style.borderRightColor = GlowColor(Mathf.PI / 2, a);
                        chip.style.borderBottomColor = GlowColor(Mathf.PI, a);
                        chip.style.borderLeftColor = GlowColor(3 * Mathf.PI / 2, a);
                    }).Every(40);
                }
                if (open != null) row.Add(Btn("열기 →", "ag-btn--link", open));
                if (cancel != null)
                {
                    var x = Btn("", "ag-btn--icon ag-btn--x", cancel); // X 글자 대신 아이콘
                    x.Add(new Icon("close", 18f, 0f)); x.tooltip = cancelTooltip;
                    row.Add(x);
                }
                _source._tasks.Add(row);
            }
            /// <summary>
            /// Tab 1 is the one ShowTasks opens.
            /// </summary>
            internal void ShowTasks() => _source.Show(1);
        }
        private sealed partial class TaskStreamViewState
        {
            public string req, tid;
            /// <summary>
            /// The link to the task center whose screen owns the task list.
            /// </summary>
            public TaskCenterViewState _source;
            public Action<string> _handler;
            public Action _poll;
        }
    }
}
