/*
 * Turns the agent server's ask list into chat bubbles and keeps the agent screen in step with the
 * server. Background continuations push actions onto _main, and Tick runs them. Tick also animates
 * the "working" labels and calls Poll every three seconds. Poll checks the connection and then
 * fetches logs, status, asks, evaluation jobs, brains and events. When the ask list changes, it
 * badges tabs with MarkNew and rebuilds the chat with RenderChat. FillBrains builds the brain
 * dropdown's display strings, and BrainName strips the model part back off when a choice is read.
 */
using System.Collections.Concurrent;
using System.Linq;
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SF2AI.Agents;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;
using SF2AI.Emulation.Libretro;
using SF2AI.Emulation.MameBridge;
using SF2AI.UI.AgentUI;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        /// <summary>
        /// Rebuilds the whole chat from _asks on each call. _chat and _working are cleared first,
        /// so Tick only animates the labels from the latest render.
        /// </summary>
        private void RenderChat()
        {
            // With the agent-test-dialogue argument and no asks, one fake ask in the "추가 입력 대기"
            // (waiting for more input) state is put into _asks itself. It stays there until a poll
            // replaces the list.
            if (_asks.Count == 0 && AppArgs.Current.Get("agent-test-dialogue") != null)
                _asks = new JArray(new JObject
                {
                    ["request"] = "춘리 학습",
                    ["state"] = "추가 입력 대기",
                    ["answer"] = "춘리 학습을 준비하겠습니다. 기본기 학습과 단계별 대전 중 어느 방식으로 할까요?"
                });
            _chat.Clear();
            _working.Clear();
            // Because of operator precedence, this is !(external) ?? true: a missing or null
            // "external" keeps the row, and only true hides it.
            var rows = _asks.Where(a => !(bool?)a["external"] ?? true).ToList();
            // Once the server's list holds a request whose text equals _sending, the local
            // placeholder is dropped, so the sent text is not shown twice.
            if (_sending != null && rows.Any(a => (string)a["request"] == _sending))
                _sending = null;
            // The empty-state bubble appears only when there is neither a visible row nor a
            // request being sent.
            if (rows.Count == 0 && _sending == null)
            {
                var empty = Bubble(false);
                empty.Add(L("표시할 대화가 없습니다. 작업을 요청하면 진행 과정이 여기에 쌓입니다."));
                _chat.Add(empty);
                return;
            }
            foreach (JToken a in rows)
            {
                var user = Bubble(true);
                user.Add(L((string)a["request"]));
                _chat.Add(user);
                var bot = Bubble(false);
                string state = (string)a["state"];
                // Each timeline entry becomes a muted "at · message" line. A missing or non-array
                // timeline adds none.
                foreach (JToken step in a["timeline"] as JArray ?? new JArray())
                    bot.Add(L(string.Format("{0} · {1}", step["at"], step["message"]), "ag-muted"));
                if (state == "진행 중")
                {
                    string step = (string)a["step"];
                    // When waiting_for_step is true, there is no animation and the status line is
                    // a warning. Otherwise the "처리 중" label joins _working so Tick adds dots to
                    // it.
                    bool waiting = (bool?)a["waiting_for_step"] == true;
                    if (!waiting)
                    {
                        bot.Add(new CmdKeys(true).Animate(StepDone(step)));
                        var w = L("처리 중", "ag-working");
                        _working.Add(w);
                        bot.Add(w);
                    }
                    // Three cases: waiting gives "대기 중 · step"; no step gives a pointer to the
                    // work detail; otherwise the line shows the step, step_at and steps, e.g. step
                    // "평가", step_at 2, steps 5.
                    string line = waiting
                        ? "대기 중 · " + step
                        : string.IsNullOrEmpty(step)
                            ? "작업 상세에서 단계를 볼 수 있습니다."
                            : string.Format("지금: {0} ({1}, {2}단계째) · 작업 상세에서 자세히", step, a["step_at"], a["steps"]);
                    bot.Add(L(line, waiting ? "ag-warn" : "ag-muted"));
                    bot.AddToClassList("ag-bubble--working");
                }
                else if (state == "할 수 없음" || state == "실패")
                {
                    // Failed (실패) and cannot-do (할 수 없음) rows share one layout. Only the bubble
                    // class, icon colour and heading differ: bad for failure, warn for cannot.
                    bot.AddToClassList(state == "실패" ? "ag-bubble--fail" : "ag-bubble--cannot");
                    var head = Row();
                    var iw = new Icon("warn");
                    iw.AddToClassList(state == "실패" ? "ag-bad" : "ag-warn");
                    iw.style.marginRight = 8;
                    head.Add(iw);
                    head.Add(L(state == "실패" ? "실패" : "할 수 없는 일",
                        (state == "실패" ? "ag-bad" : "ag-warn") + " ag-strong"));
                    head.style.marginBottom = 6;
                    bot.Add(head);
                    // The reason falls back from answer to cannot, and then to the state text
                    // itself.
                    var reason = L((string)a["answer"] ?? (string)a["cannot"] ?? state);
                    reason.style.whiteSpace = WhiteSpace.Normal;
                    bot.Add(reason);
                }
                else if (state == "추가 입력 대기")
                {
                    // Only the last visible row, while nothing is being sent, gets the "needs an
                    // answer" styling. Earlier question rows show as plain follow-up questions.
                    bool pending = a == rows[rows.Count - 1] && _sending == null;
                    if (pending) bot.AddToClassList("ag-bubble--question");
                    bot.Add(L(pending ? "●  답변 필요" : "추가 질문", pending ? "ag-question-title ag-strong" : "ag-strong"));
                    bot.Add(L((string)a["answer"] ?? "아래 입력칸에 답해 주세요."));
                    AddSourceChoices(bot, a);
                }
                else bot.Add(L(
                    state == "확인 대기"
                        ? string.Format("승인을 기다리고 있습니다({0}개). 작업 진행의 승인 대기에서 확인해 주세요.", a["pending"])
                        : (string)a["answer"] ?? state,
                    state == "확인 대기" ? "ag-warn" : null));
                // The catalog tree button needs a finished row with exactly one catalog result.
                // Zero or several results add no button.
                if (state == "끝"
                    && a["catalog_results"] is JArray catalogRows
                    && catalogRows.Count == 1)
                    AddCatalogTreeButton(bot, catalogRows[0]);
                // A finished row carrying a "start" object offers to fill the training tab's run
                // controls with it.
                if (a["start"] is JObject start && state == "끝")
                    bot.Add(Btn("학습 탭 > 실행 제어에 채우고 열기", "ag-btn--primary", () => FillStart(start)));
                if (state == "확인 대기")
                {
                    var b = Btn("승인 항목 보기 →", "ag-btn--warn", OpenApprovals);
                    b.style.marginBottom = 8;
                    bot.Add(b);
                }
                // Every row, whatever its state, links to its work detail by its thread value.
                bot.Add(Btn("작업 상세 →", "ag-btn--link", () => OpenWork((string)a["thread"])));
                _chat.Add(bot);
            }
            // The placeholder bubble for a request still being sent, always drawn after the
            // server's rows.
            if (_sending != null)
            {
                var user = Bubble(true);
                user.Add(L(_sending));
                _chat.Add(user);
                var bot = Bubble(false);
                bot.AddToClassList("ag-bubble--working");
                bot.Add(new CmdKeys(true).Animate(0));
                var w = L("보내는 중", "ag-working");
                _working.Add(w);
                bot.Add(w);
                _chat.Add(bot);
            }
            // Deferred through the scroll view's scheduler instead of run now, so the scroll acts
            // on the rebuilt content.
            _chatScroll.schedule.Execute(ScrollChatToLatest);
        }

        /// <summary>
        /// Adds one button per source_choices entry. The buttons disappear once a choice for that
        /// thread has been submitted. The reply sent is source_request, or request when that is
        /// missing.
        /// </summary>
        void AddSourceChoices(VisualElement container, JToken request)
        {
            if (!(request["source_choices"] is JArray choices)) return;
            string thread = (string)request["thread"];
            if (thread != null && _submittedSourceChoices.Contains(thread)) return;
            string continuation = (string)request["source_request"] ?? (string)request["request"];
            var group = Div("ag-col");
            var panel = new ChatPanelViewState { thread = thread, _source = this, group = group, continuation = continuation };
            foreach (JToken entry in choices)
            {
                string version = (string)entry["version"];
                // Entries with no version are skipped, and they add no button.
                if (string.IsNullOrEmpty(version)) continue;
                double? stage = (double?)entry["stage_rate"];
                double? rate = (double?)entry["win_rate"];
                string scope = (string)entry["scope"];
                // A stage rate, with its scope, wins over the overall win rate. P1 prints one
                // decimal, so 0.625 shows as about 62.5 percent. With neither rate, the label is
                // the version alone.
                string suffix = stage.HasValue ? $" · {scope} 승률 {stage.Value:P1}"
                    : rate.HasValue ? $" · 전체 승률 {rate.Value:P1}"
                    : "";
                // Match and win counts are appended only next to a stage rate, and only when both
                // are integers, e.g. " (8전 5승)".
                if (stage.HasValue && (int?)entry["stage_matches"] is int matches
                    && (int?)entry["stage_wins"] is int wins)
                    suffix += $" ({matches}전 {wins}승)";
                // A click first records the thread in _submittedSourceChoices and re-renders,
                // which removes these buttons. It then shows tab 0 and sends the reply with the
                // chosen version appended on a new line.
                var button = Btn(version + suffix, "ag-btn--outline", () =>
                {
                    _tab = 0;
                    MarkNew(0, false);
                    if (thread != null) _submittedSourceChoices.Add(thread);
                    RenderChat();
                    Show(0);
                    continuation += "\n이 응답은 내가 선택한 모델입니다: " + version;
                    // ??= makes every button of one panel share a single OnSent delegate.
                    SendRequest(continuation, true, panel._callback ??= panel.OnSent);
                });
                button.style.whiteSpace = WhiteSpace.Normal;
                group.Add(button);
            }
            // An entry list in which no item has a version adds nothing to the bubble.
            if (group.childCount > 0) container.Add(group);
        }

        void ScrollChatToLatest()
        {
            var scroller = _chatScroll.verticalScroller;
            scroller.value = scroller.highValue;
        }

        /// <summary>
        /// ContinueWith runs whether EnsureAsync succeeded or not. The body is queued on _main, so
        /// it runs inside Tick. It polls with first set and then starts the smoke-test hooks
        /// selected by command-line arguments.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            _agent.EnsureAsync().ContinueWith(t =>
            {
                _main.Enqueue(() =>
                {
                    Poll(true);
                    // 스모크: 화면에서 콤보 토스트 형태를 검증한다.
                    if (AppArgs.Current.Get("agent-test-combo") != null)
                        _combo.schedule.Execute(() => _combo.Show(5, "연속 성공!")).StartingIn(9000);
                    // 스모크: 페이지 스크롤 검증.
                    if (float.TryParse(AppArgs.Current.Get("agent-scroll") ?? "", out var sy))
                        _pageScroll.schedule.Execute(() => _pageScroll.scrollOffset = new Vector2(0, sy)).StartingIn(7000);
                    // 스모크: 요청 실행 중 표시를 검증하기 위해 계속 진행 중인 요청으로 붙잡는다.
                    if (AppArgs.Current.Get("agent-test-working") != null)
                    {
                        _sending = "화면 확인: 처리 중 표시";
                        RenderChat();
                        UpdateFrame();
                    }
                    // 스모크: 작업 목록 화면을 여는 흐름.
                    if (AppArgs.Current.Get("agent-test-tasks") != null)
                        OpenActive();
                    // _testStarted is shared with FillBrains's test ask, so at most one test
                    // action starts in a session.
                    if (!_testStarted)
                    {
                        // 스모크: 학습 시작 시험.
                        string startArg = AppArgs.Current.Get("agent-test-start");
                        // agent-test-start takes "character:number". The number is parsed with the
                        // invariant culture, and a value that does not parse throws inside the
                        // queued action.
                        if (startArg != null && startArg.Contains(":"))
                        {
                            _testStarted = true;
                            var p = startArg.Split(':');
                            Run(_agent.StartTrainingAsync(new[] { p[0] }, "ladder",
                                    double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture)),
                                r =>
                                {
                                    Notice("시험 학습 시작: " + r);
                                    UnityEngine.Debug.Log("[SF2AI] agent test start: " + r);
                                });
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Queued actions run before anything else, so callbacks from background work touch the UI
        /// here.
        /// </summary>
        public override void Tick()
        {
            while (_main.TryDequeue(out var a)) a();
            if (_working.Count > 0)
            {
                // Cycles 1 to 3 dots three times a second. For example, unscaledTime 2.5 gives 7 %
                // 3 = 1, which gives 2 dots.
                int dots = 1 + (int)(Time.unscaledTime * 3) % 3;
                foreach (var w in _working)
                {
                    // Trailing dots and spaces are trimmed first, so the dots never pile up across
                    // ticks.
                    string baseText = w.text.TrimEnd('.', ' ');
                    w.text = baseText + " " + new string('.', dots);
                }
            }
            if (_tlog != null && _tlog.panel != null) _tlog.Tick();
            // Polls at most every three seconds of unscaled time, so a paused time scale does not
            // stop polling.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 3f;
            Poll(false);
        }

        private void Poll(bool first)
        {
            // While disconnected, the status shows the drop and EnsureAsync is asked again on
            // every poll. The drop is logged once, and only after a first connection. No data is
            // fetched.
            if (!_agent.Alive || !_agent.Connected)
            {
                if (_wasConnected && _everConnected)
                {
                    _wasConnected = false;
                    LogLocal("오류", "통신", "에이전트 서버 연결 끊김 — 다시 띄우는 중");
                }
                _statusText.text = "연결 끊김 — 다시 띄우는 중";
                _line4.text = "연결 끊김";
                _statusDot.style.backgroundColor = new Color(1f, 0.56f, 0.56f);
                _agent.EnsureAsync();
                return;
            }
            // The first connection sets both flags, so the reconnect branch below cannot fire on
            // it.
            if (!_everConnected)
            {
                _everConnected = true;
                _wasConnected = true;
                LogLocal("정보", "통신", "에이전트 서버에 연결됨");
            }
            // After a reconnect, the log and event cursors go back to 0 and the local log rows are
            // cleared, so the next fetches start from the beginning of the server's lists. The
            // drop is also reported to the server's client log.
            if (!_wasConnected)
            {
                _wasConnected = true;
                _logSeq = 0;
                _logRows.Clear();
                _eventSeq = 0;
                LogLocal("정보", "통신", "에이전트 서버에 다시 연결됨");
                _agent.PostAsync("log/client", new JObject
                {
                    ["level"] = "경고", ["category"] = "통신",
                    ["message"] = "연결이 끊겼다가 다시 연결됨",
                }.ToString());
            }
            Run(_agent.GetAsync($"logs?after={_logSeq}"), x =>
                AddLogRows(SafeParse(x)["logs"] as JArray, true));
            Run(_agent.StatusAsync(), s =>
            {
                _status = SafeParse(s);
                UpdateFrame();
            });
            Run(_agent.GetAsync("asks"), a =>
            {
                // The streak counts finished (끝) asks from the end of the list. In-progress and
                // awaiting-confirmation asks are passed over, and any other state ends it. For
                // example, 실패, 끝, 진행 중, 끝, 끝 gives 3.
                var next = SafeArray(a);
                bool changed = next.ToString() != _asks.ToString();
                var prev = _asks;
                _asks = next;
                int success = 0;
                foreach (JToken ask in next.Reverse())
                {
                    string state = (string)ask["state"];
                    if (state == "끝") success++;
                    else if (state != "진행 중" && state != "확인 대기") break;
                }
                // The combo toast fires only when the streak grows and reaches at least 3. A
                // negative _streak suppresses it for this pass.
                if (_streak >= 0 && success > _streak && success >= 3)
                    _combo.Show(success, "연속 성공!");
                _streak = success;
                if (changed)
                {
                    bool progress = false;
                    bool finished = false;
                    bool failed = false;
                    bool any = false;
                    foreach (JToken ask in next)
                    {
                        // Asks are matched to the previous list by thread. A thread with no
                        // earlier match counts as progress.
                        var old = prev.FirstOrDefault(x => (string)x["thread"] == (string)ask["thread"]);
                        string state = (string)ask["state"];
                        string prior = (string)old?["state"];
                        if (old == null || (string)old["step"] != (string)ask["step"]
                            || state != prior) progress = true;
                        if (state != prior) any = true;
                        if (state == "끝" && prior != "끝") finished = true;
                        // This flag, named failed, is set when an ask awaiting confirmation has
                        // more pending approvals than before. It badges tab 4.
                        if (state == "확인 대기" && ((int?)ask["pending"] ?? 0)
                            > ((int?)old?["pending"] ?? 0)) failed = true;
                        // The cannot and failure notices fire only on entering that state, not on
                        // every poll while the state holds.
                        if (state == "할 수 없음" && prior != "할 수 없음")
                            Notice("할 수 없는 일: " + ((string)ask["cannot"]
                                ?? (string)ask["answer"]));
                        if (state == "실패" && prior != "실패")
                            Notice((string)ask["answer"] ?? "요청을 처리하지 못했습니다.");
                    }
                    // Badges are skipped for the tab already open.
                    if (progress && _tab != 2) MarkNew(2);
                    if (finished && _tab != 3) MarkNew(3);
                    if (failed && _tab != 4) MarkNew(4);
                    if (any && _tab != 0) MarkNew(0);
                }
                if (changed)
                {
                    RenderChat();
                    // Only these tabs and sub-pages are redrawn when the asks change. Other open
                    // pages keep their content.
                    if (_tab == 0 || _tab == 2 || _tab == 3
                        || (_tab == 4 && _approveSub == 0)
                        || (_tab == 5 && _recSub <= 1)) Show(_tab);
                }
                UpdateFrame();
                // Called on every successful asks poll, whether or not the list changed.
                OpenRequestedPlay(next);
            });
            Run(_agent.GetAsync("evaljobs"), j =>
            {
                _evalJobs = SafeParse(j);
                UpdateFrame();
            });
            Run(_agent.GetAsync("brains"), b =>
            {
                // The Settings page is redrawn when brain data arrives for the first time while it
                // is open.
                bool wasEmpty = _brains == null || _brains["brains"] == null;
                _brains = SafeParse(b);
                // The dropdown is rebuilt only on the first poll or while it has no choices. Later
                // polls only refresh the usage line.
                if (first || _brainSel.choices.Count == 0) FillBrains();
                UpdateBrainInfo();
                if (wasEmpty && _tab == Page.Settings) Show(Page.Settings);
            });
            Run(_agent.EventsAsync(_eventSeq), e =>
            {
                foreach (JToken ev in SafeArray(e))
                {
                    // _eventSeq keeps the highest seq seen. An event without seq leaves it
                    // unchanged.
                    _eventSeq = Math.Max(_eventSeq, (int?)ev["seq"] ?? _eventSeq);
                    // 학습 이벤트는 토스트로 알려 준다.
                    string kind = (string)ev["kind"];
                    if (kind == "train_finished")
                        Notice($"학습 끝: {ev["character"]} {ev["run"]} ({ev["reason"]})");
                    else if (kind == "train_failed")
                        Notice($"학습 실패: {ev["character"]} — {ev["error"]}");
                    else if (kind == "brain_stopped")
                        Notice($"LLM 멈춤: {ev["brain"]} {ev["why"]} ({ev["at"]})");
                    else if (kind == "train_started")
                        Notice($"학습 시작: {ev["character"]} {ev["run"]}");
                }
            });
            if (first) RenderChat();
        }

        /// <summary>
        /// Each brain is shown as "name · model", with "기본" when the model is empty and " (준비 안 됨)"
        /// when it is not ready.
        /// </summary>
        private void FillBrains()
        {
            var brains = (JArray)_brains?["brains"] ?? new JArray();
            var choices = brains.Select(b =>
                $"{b["name"]} · {(string.IsNullOrEmpty((string)b["model"]) ? "기본" : (string)b["model"])}"
                + ((bool?)b["ready"] == true ? "" : " (준비 안 됨)")).ToList();
            _brainSel.choices = choices;
            var def = brains.FirstOrDefault(b => (bool?)b["default"] == true);
            string ask = AppArgs.Current.Get("agent-test-ask");
            string forced = ask == null ? null : AppArgs.Current.Get("agent-test-brain");
            // Selection order: the current _brain, then the forced test brain (only when
            // agent-test-ask is given), then the brain flagged default. When no display string
            // matches, the first choice is used.
            string want = _brain ?? forced ?? (string)def?["name"];
            _brainSel.SetValueWithoutNotify(
                    choices.FirstOrDefault(x => BrainName(x) == want) ?? choices.FirstOrDefault());
            _brain = BrainName(_brainSel.value);
            // The test ask is sent once, only when the chosen brain is ready and matches any
            // forced brain.
            if (!_testStarted && ask != null && _brain != null
                && (forced == null || forced == _brain)
                && brains.Any(b => (string)b["name"] == _brain && (bool?)b["ready"] == true))
            {
                _testStarted = true;
                SendRequest(ask);
            }
        }

        // 뇌 표시줄은 "name · model(ready)" 로 만들어지므로, 마지막 model을 떼어 ask에 넘길 순수 이름
        // ("name" 또는 "name · CLI")만 되찾는다.
        static string BrainName(string shown)
        {
            // An empty or null display string gives null, which leaves no brain selected.
            if (string.IsNullOrEmpty(shown)) return null;
            var parts = shown.Split(new[] { " · " }, StringSplitOptions.None);
            // Only the last " · " part is dropped. "a · CLI · gpt (준비 안 됨)" gives "a · CLI", and a
            // string without a separator is returned as it is.
            return parts.Length >= 2 ? string.Join(" · ", parts, 0, parts.Length - 1) : shown;
        }

        /// <summary>
        /// Usage comes from by_brain under the selected name. The line is blanked when either that
        /// entry or the brain itself is missing.
        /// </summary>
        private void UpdateBrainInfo()
        {
            var acc = _brains?["by_brain"]?[_brain ?? ""];
            var brain = ((JArray)_brains?["brains"] ?? new JArray()).FirstOrDefault(x => (string)x["name"] == _brain);
            if (acc == null || brain == null)
            {
                _brainInfo.text = "";
                return;
            }
            bool api = (string)brain["kind"] == "api";
            // The cache and cost parts appear only when their values are above zero.
            string use = $"입력 {Num(acc["input"])} · 출력 {Num(acc["output"])}"
                + (((long?)acc["cached"] ?? 0) > 0 ? $" · 캐시 {Num(acc["cached"])}" : "");
            string cost = ((double?)acc["cost"] ?? 0) > 0 ? " · " + Usd(acc["cost"]) : "";
            string status = (string)acc["status"];
            _brainInfo.text =
                $"{acc["calls"]}회 · 토큰 {use}{cost} · 남은 양: {acc["remaining"]}"
                + (status != null && status != "정상" ? " · " + status : "");
            // Any status other than "정상" is appended and turns the line red through ag-bad.
            _brainInfo.EnableInClassList("ag-bad", status != null && status != "정상");
            _brainInfo.tooltip = api
                ? "API: 잔액을 알려 주는 공식 API가 없어 비용 상한까지 남은 금액을 보여 줍니다."
                : "CLI: 남은 한도는 각 앱에서 확인합니다.";
        }

        // 큰 숫자를 읽기 쉽게 줄인다.
        private static string Num(JToken v)
        {
            // Null counts as 0. For example, 1,234,567 gives "1.2M" and 1,500 gives "1.5K".
            // Rounding can give "1000.0K" for 999,999.
            long n = v == null || v.Type == JTokenType.Null ? 0 : (long)v;
            if (n >= 1000000) return $"{n / 1e6:0.0}M";
            if (n >= 1000) return $"{n / 1e3:0.0}K";
            return n.ToString();
        }

        private bool HasRunningEvaluationRow(JToken request)
        {
            // True only when eval_job names a job that appears in the live list with the state "실행
            // 중".
            if (!string.IsNullOrEmpty((string)request["eval_job"]))
            {
                string job = (string)request["eval_job"];
                var live = _evalJobs?["live"] as JArray;
                return live != null
                    && live.Any(x => (string)x["id"] == job && (string)x["state"] == "실행 중");
            }
            return false;
        }

        private bool IsRunningRequestRow(JToken request)
        {
            // A row counts as running when it is in progress, not waiting for a step, and not tied
            // to a running evaluation job.
            return (string)request["state"] == "진행 중"
                && (bool?)request["waiting_for_step"] != true
                && !HasRunningEvaluationRow(request);
        }
    }
}
