/*
 * Keeps the agent shell's status frame, notices and approval cards in step with the latest polled
 * state in _status, _asks, _manualRewards and _evalJobs. UpdateFrame turns those into counts and
 * writes them to the pill, dot, badge, footer and side lines. RenderApprovals rebuilds the
 * approval cards only when the visible work has changed. Agent replies arrive off the main thread,
 * so Run and SendRequest queue their UI work on _main, and failures become entries in the capped
 * _notices list. FillStart copies an agent's start proposal into the training form, and the
 * progress helpers turn start and end times into a ring.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        void UpdateFrame()
        {
            var loop = _status?["loop"] as JObject;
            // The badge count adds asks in "확인 대기", preset approvals and manual reward drafts, so
            // 2 waiting asks, 1 preset and 0 drafts give 3.
            int trainingAlerts = _asks.Count(a => (string)a["state"] == "확인 대기") +
                ((_status?["preset_approvals"] as JObject)?.Count ?? 0) + _manualRewards.Count;
            string selectedCharacter = (string)loop?["character"];
            // The loop's own character is shown only while the loop is unfinished and names one.
            // Otherwise the user's last pick is shown, or nothing if no pick was made.
            string shownCharacter = loop != null && (string)loop["state"] != "끝남" &&
                                    !string.IsNullOrEmpty(selectedCharacter)
                ? selectedCharacter
                : (_hasSelectedCharacter ? _char : null);
            _charLabel.text = shownCharacter == null ? "" : $"›  {LadderPanel.Kor(shownCharacter)}";
            int runningJobs = _evalJobs?["running"]?.Value<int>() ?? 0;
            // Counts running request rows, one more for a request still being sent, and the
            // running evaluation jobs.
            int inProgress = _asks.Count(IsRunningRequestRow) + (_sending != null ? 1 : 0) + runningJobs;
            // The watcher counts as stopped only when watch_alive is explicitly false, no
            // end_reason is set and the loop is unfinished, so a missing watch_alive flag never
            // marks it stopped.
            bool watchStopped = loop != null && (bool?)loop["watch_alive"] == false &&
                                loop["end_reason"]?.Type is null or JTokenType.Null &&
                                (string)loop["state"] != "끝남";
            if (loop != null && (string)loop["state"] != "끝남")
            {
                _statusText.text =
                    $"{(watchStopped ? "학습 감시 멈춤 · " : "학습 · ")}{LadderPanel.Kor((string)loop["character"])} {Elapsed(loop)}" +
                    (inProgress > 0 ? $" · 외 {inProgress}" : "") +
                    (trainingAlerts > 0 ? $" · 승인 {trainingAlerts}" : "");
            }
            else
            {
                // Approvals take priority over running work, and "대기" shows only when both counts
                // are zero.
                _statusText.text = trainingAlerts > 0 ? $"승인 기다리는 중 {trainingAlerts}" :
                    inProgress > 0 ? $"작업 {inProgress}개" : "대기";
            }
            // An unfinished training loop adds one unit of attention even when nothing else runs.
            int attention = inProgress + (loop != null && (string)loop["state"] != "끝남" ? 1 : 0);
            _statusPill.EnableInClassList("ag-pill--bad", watchStopped);
            if (_tab == 0) RenderTasks();
            _statusDot.style.backgroundColor = trainingAlerts > 0 ? Kit.Warn : attention > 0 ? Kit.Warn : Kit.Good;
            // The animated keys replace the dot only when work is running and nothing waits for
            // approval. _statusAnim makes Animate and Lit run once per change instead of on every
            // frame.
            bool running = attention > 0 && trainingAlerts == 0;
            _statusKeys.style.display = running ? DisplayStyle.Flex : DisplayStyle.None;
            _statusDot.style.display = running ? DisplayStyle.None : DisplayStyle.Flex;
            if (running && !_statusAnim) { _statusKeys.Animate(0); _statusAnim = true; }
            else if (!running && _statusAnim) { _statusKeys.Lit(0); _statusAnim = false; }
            // Exactly one of run, wait and ok is set: waiting approvals give wait, otherwise any
            // attention gives run, and neither gives ok; the bad class is set independently.
            _statusPill.EnableInClassList("ag-pill--run", running);
            _statusPill.EnableInClassList("ag-pill--wait", trainingAlerts > 0);
            _statusPill.EnableInClassList("ag-pill--ok", attention == 0 && trainingAlerts == 0);
            _approveBadge.text = trainingAlerts.ToString();
            _approveBadge.style.display = trainingAlerts > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            int usedSlots = _evalJobs?["running"]?.Value<int>() ?? 0;
            int waiting = _evalJobs?["waiting"]?.Value<int>() ?? 0;
            // A missing slot count displays as 1.
            _foot1.text = $"평가 자리: {usedSlots}/{_evalJobs?["slots"]?.Value<int>() ?? 1} 사용 중 · 대기 {waiting}";
            _foot2.text = $"승인 대기: {trainingAlerts}";
            _foot3.text = "중간 저장: 기능이 끝나거나 멈출 때";
            // busy is used only when it is a JSON string, and it replaces "학습 없음" only when no
            // loop exists.
            string busy = _status?["busy"]?.Type == JTokenType.String ? (string)_status["busy"] : null;
            string note = loop != null
                ? $"{LadderPanel.Kor((string)loop["character"])} · {loop["state"]} · 스텝 {loop["step"]} · 끝 {Short((string)loop["end_at"])}"
                : busy ?? "학습 없음";
            _line1.text = $"학습: {note}";
            // Shows the newest notice, because Notice inserts at index 0.
            _line2.text = $"알림 {_notices.Count}" + (_notices.Count > 0 ? " · " + _notices[0] : "");
            _line3.text = $"승인 대기 {trainingAlerts}";
            _line4.text = _agent.Connected ? "에이전트 연결됨" : "연결 끊김";
        }

        /// <summary>
        /// Text that does not parse as a date is returned unchanged, so a null end time stays null.
        /// </summary>
        static string Short(string iso) =>
            DateTime.TryParse(iso, out var d) ? d.ToString("MM-dd HH:mm") : iso;

        /// <summary>
        /// On a faulted task done is skipped and the base exception message becomes a notice
        /// instead.
        /// </summary>
        void Run<T>(Task<T> task, Action<T> done) =>
            task.ContinueWith(t => _main.Enqueue(() =>
            {
                if (t.IsFaulted) Notice("에이전트 오류: " + t.Exception?.GetBaseException().Message);
                else done(t.Result);
            }));

        void Notice(string text)
        {
            _notices.Insert(0, $"{DateTime.Now:HH:mm} {text}");
            // Keeps at most 50 notices by dropping the oldest from the end.
            if (_notices.Count > 50) _notices.RemoveAt(_notices.Count - 1);
        }

        void MarkNew(int tab, bool on = true)
        {
            // Tabs 2, 3 and 4 share tab 0's marker, and tabs without a button are ignored.
            if (tab is 2 or 3 or 4) tab = 0;
            if (!_tabButtons.ContainsKey(tab)) return;
            _tabButtons[tab].EnableInClassList("ag-tab--new", on);
        }

        void FillStart(JObject start)
        {
            // The form is left untouched unless the proposal names exactly one known character.
            if (!SingleCharacterStart(start))
            {
                Notice("실행 제어는 한 캐릭터씩 준비합니다. 캐릭터 한 명을 골라 다시 요청해 주세요.");
                return;
            }
            var arr = start["characters"] as JArray;
            var list = (arr ?? new JArray()).Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x)).ToList();
            _chars.Clear();
            // Indexing list[0] relies on SingleCharacterStart having accepted exactly one string
            // entry.
            _chars.Add(list[0]);
            _char = list[0];
            _hasSelectedCharacter = true;
            // Any mode other than "basic" becomes "ladder".
            _mode = (string)start["mode"] == "basic" ? "basic" : "ladder";
            double? requestedHours = (double?)start["hours"];
            _endAt = (string)start["end_at"];
            string normalized = "";
            if (requestedHours != null)
            {
                // Picks the hour choice closest to the request, and the strict comparison keeps
                // the earlier index on ties: with choices 1.0 and 1.5, a request of 1.25 keeps
                // 1.0.
                int nearest = 0;
                for (int i = 0; i < HourChoices.Length; i++)
                    if (System.Math.Abs(HourChoices[i] - requestedHours.Value) < System.Math.Abs(HourChoices[nearest] - requestedHours.Value))
                        nearest = i;
                _hoursIdx = nearest;
            }
            // The rounding note is added only when no end time is given. A request of 1.2 hours
            // rounded to a 1.0 choice reports 72 minutes adjusted to "1시간".
            if (_endAt == null && requestedHours != null && System.Math.Abs(HourChoices[_hoursIdx] - requestedHours.Value) > 0.000001)
                normalized = $" 요청한 {requestedHours.Value * 60:g}분을 30분 단위인 {Hours(HourChoices[_hoursIdx])}으로 조정했습니다.";
            _startVersion = (string)start["start_version"];
            // Opens page 1 at sub-view 2 so the user can review the form; nothing is sent from
            // here.
            _trainSub = 2;
            Show(1);
            Notice("학습 시작 준비를 채웠습니다. 확인하고 시작 버튼을 누르세요(시작은 사람만)." + normalized);
        }

        /// <summary>
        /// Accepts a single string character only if LadderPanel.Kor maps it to a different name,
        /// so a name Kor leaves unchanged is rejected. A null start also returns false.
        /// </summary>
        static bool SingleCharacterStart(JObject start)
        {
            var characters = start?["characters"] as JArray;
            return characters != null && characters.Count == 1 &&
                   characters[0].Type == JTokenType.String &&
                   LadderPanel.Kor((string)characters[0]) != (string)characters[0];
        }

        void SendRequest(string text, bool clearInput = true, Action<bool> onSubmitted = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (clearInput) _chatInput.value = "";
            // While _sending is set, the chat shows the pending text and UpdateFrame counts one
            // more job.
            _sending = text;
            RenderChat();
            _agent.PostAsync("ask", new JObject { ["request"] = text, ["brain"] = _brain }.ToString())
                .ContinueWith(t => _main.Enqueue(() =>
                {
                    if (t.IsFaulted)
                    {
                        _sending = null;
                        RenderChat();
                        // On failure the text is put back only if the box is still empty, so
                        // anything typed meanwhile is kept.
                        if (clearInput && string.IsNullOrEmpty(_chatInput.value)) _chatInput.value = text;
                        Notice("요청을 보내지 못했습니다: " + t.Exception?.GetBaseException().Message);
                        LogLocal("오류", "통신", "요청을 전달하지 못했습니다. 서버 연결을 확인해 주세요.");
                        onSubmitted?.Invoke(false);
                        return;
                    }
                    var send = SafeParse(t.Result);
                    var thread = (string)send["thread"];
                    // Recording the returned thread lets OpenRequestedPlay open a play screen when
                    // that request finishes.
                    if (!string.IsNullOrEmpty(thread)) _localRequests.Add(thread);
                    Notice("요청: " + text);
                    // A zero _nextPoll makes the next poll happen at once.
                    _nextPoll = 0;
                    onSubmitted?.Invoke(true);
                }));
        }

        static string Elapsed(JObject loop)
        {
            if (!DateTime.TryParse((string)loop["started"], out var start)) return "";
            // The total comes from loop.hours, else from end_at minus started, else 0.
            double hours = (double?)loop["hours"] ?? (DateTime.TryParse((string)loop["end_at"], out var end)
                ? (end - start).TotalHours : 0);
            var span = DateTime.Now - start;
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            // A start in the future shows 0:00 elapsed. Started 90 minutes ago with 2.5 hours
            // gives "1:30 / 2:30".
            return $"{(int)span.TotalHours}:{span.Minutes:00} / {(int)hours}:{(int)Math.Round(hours % 1 * 60):00}";
        }

        void OpenApprovals()
        {
            // The "대기" state filter makes the approvals block visible, and the scroll is scheduled
            // so it runs after Show has rebuilt the page.
            _states.Add("대기");
            _kind = "전체";
            Show(0);
            _pageScroll.schedule.Execute(() => _pageScroll.ScrollTo(_approvals));
        }

        void RenderApprovals()
        {
            // Waiting asks that match the kind filter are reshaped to their thread, request text
            // and approval items.
            var alerts = new JArray(_asks.Where(a => (string)a["state"] == "확인 대기" && MatchKind(a)).Select(a => new JObject
            {
                ["thread"] = a["thread"],
                ["request"] = a["request"],
                ["items"] = a["approval_items"]
            }));
            var presets = _kind == "전체" || _kind == "학습"
                ? _status?["preset_approvals"] as JObject : null;
            bool includeTrainingRewards = _kind == "학습" || _kind == "전체";
            // The snapshot holds a deep copy of the reward drafts, so later changes to
            // _manualRewards count as a difference.
            var visibleWork = new JArray(alerts, presets ?? new JObject(),
                includeTrainingRewards ? _manualRewards.DeepClone() : new JObject());
            // Visibility is set before the early return, so a filter change still shows or hides
            // the block.
            _approvals.style.display = _states.Contains("대기") ? DisplayStyle.Flex : DisplayStyle.None;
            // An unchanged snapshot skips the rebuild, which keeps the user's toggle choices
            // across polls.
            if (JToken.DeepEquals(visibleWork, _shownApprovals)) return;
            _shownApprovals = visibleWork;
            _approvals.Clear();
            foreach (JObject a in alerts)
            {
                string tid = (string)a["thread"];
                var card = Card("ag-card--warn");
                _approvals.Add(card);
                card.Add(Row(L("승인 대기", "ag-warn"), L((string)a["request"], "ag-h3")));
                var pending = a["items"] as JArray ?? new JArray();
                var picks = new List<Toggle>();
                foreach (JObject item in pending)
                {
                    string kind = (string)item["kind"];
                    // Any kind other than register or export_bt is labelled as a training setting.
                    string label = kind == "register"
                        ? $"추천 목록에 저장본 등록 · {item["version"]}"
                        : kind == "export_bt"
                            ? $"행동 트리 저장·등록 · {item["label"] ?? item["name"]} · {((bool?)item["passed"] == true ? "기준 통과" : "기준 미달")}"
                        : $"학습 설정 · {item["label"]}";
                    // Toggles start checked, and picks stays index-aligned with pending, which the
                    // buttons below rely on.
                    var pick = new Toggle { text = label, value = true };
                    picks.Add(pick);
                    card.Add(pick);
                    if (!string.IsNullOrEmpty((string)item["reason"]))
                        card.Add(L((string)item["reason"], "ag-muted"));
                    // Only register items with a string version get a tree button, which exports
                    // with passed set to false under the version name plus "_custom".
                    if (kind == "register" && item["version"] is JValue sv && sv.Type == JTokenType.String)
                    {
                        string source = (string)sv;
                        // Declaring createTree first lets the reply handler disable the button
                        // after one use.
                        Button createTree = null;
                        createTree = Btn("트리 생성", "ag-btn--primary", () => Run(
                            _agent.PostAsync("tree/export",
                                new JObject { ["version"] = source, ["name"] = source + "_custom", ["passed"] = false }.ToString()),
                            r =>
                            {
                                var rr = SafeParse(r);
                                // A successful export reports its label. Otherwise a passed
                                // quality check means the version is already a tree, and anything
                                // else means it fell short.
                                Notice((bool?)rr["ok"] == true ? rr["label"] + "으로 저장했습니다." :
                                    ((bool?)rr["quality"]?["passed"] == true ? "이 버전이 이미 트리입니다." :
                                    "아직 기준 미달이라 트리로 저장하지 않았습니다."));
                                createTree.SetEnabled(false);
                            }));
                        card.Add(createTree);
                    }
                }
                // A waiting ask without items gets a warning and no buttons.
                if (pending.Count == 0)
                    card.Add(L("승인 항목을 불러올 수 없습니다.", "ag-warn"));
                else
                {
                    bool hasTrainStart = pending.Any(p => (string)p["kind"] == "train_start");
                    if (hasTrainStart) card.Add(L("", null));
                    var approve = Btn("선택 승인", "ag-btn--primary", () =>
                        { string selected = string.Join(",", picks.Select((x, i) => x.value ? (string)pending[i]["kind"] : null).Where(x => x != null));
                          SubmitApproval(tid,"approve", new JObject { ["thread"] = tid, ["response"] = selected }, r => Notice((bool?)SafeParse(r)["ok"] == true ? "승인했습니다." : (string)SafeParse(r)["error"])); });
                    // The button is enabled only while a train_start toggle is checked, so
                    // start_now is true whenever it can be pressed.
                    var startNow = Btn("이대로 시작", "ag-btn--primary", () =>
                            SubmitApproval(tid, "approve", new JObject { ["thread"] = tid, ["response"] = "train_start", ["start_now"] = hasTrainStart }));
                    // Refills the form from the current loop, and FillStart only posts a notice if
                    // the loop is missing or has several characters.
                    var edit = Btn("학습 탭에서 수정", null, () => FillStart((JObject)_status?["loop"]));
                    void SyncPicks()
                    {
                        // Relabels the approve button when nothing is checked and enables the
                        // start button only for a checked train_start item.
                        bool hasTrain = picks.Where((x, i) => (string)pending[i]["kind"] == "train_start").Any(x => x.value);
                        approve.text = picks.Any(x => x.value) ? "선택 승인" : (hasTrainStart ? "취소" : "거절");
                        startNow.SetEnabled(hasTrain);
                    }
                    foreach (var pick in picks) pick.RegisterValueChangedCallback(_ => SyncPicks());
                    // Runs once so the initial all-checked state is reflected before any toggle
                    // changes.
                    SyncPicks();
                    card.Add(Row(approve, startNow, edit,
                        Btn(hasTrainStart ? "취소" : "거절", null, () => SubmitApproval(tid, "reject",
                            new JObject { ["thread"] = tid, ["response"] = "" })),
                        Btn("상세 보기", "ag-btn--link", () => _chatInput.value = a["request"] + " 상세 보기")));
                }
            }
            if (includeTrainingRewards)
                foreach (var preset in _manualRewards.Properties().ToList())
                {
                    var draft = (JObject)preset.Value;
                    var card = Card("ag-card--warn");
                    _approvals.Add(card);
                    card.Add(L(LadderPanel.Kor((string)draft["character"]) + " · 보상 변경 승인", "ag-h3"));
                    card.Add(L("선택한 보상값을 새 프리셋에 저장합니다.", "ag-muted"));
                    foreach (var value in ((JObject)draft["values"]).Properties())
                        card.Add(L(value.Name + " → " + value.Value, null));
                    string key = preset.Name;
                    // The "보상:" key prefix keeps reward submissions apart from thread ids in
                    // SubmitApproval's in-flight check.
                    card.Add(Row(Btn("저장 승인", "ag-btn--primary", () => SubmitApproval("보상:" + key, "preset/save", draft, r =>
                        {
                            _manualRewards.Remove(key);
                            Notice("보상 조절 저장: " + SafeParse(r)["preset"]);
                            UpdateFrame();
                        })),
                        Btn("거절", null, () => { _manualRewards.Remove(key); UpdateFrame(); })));
                }
            if (presets != null)
                foreach (var prop in presets.Properties())
                {
                    // Preset entries that are not objects are skipped.
                    if (prop.Value is not JObject p) continue;
                    var box = Div();
                    _approvals.Add(box);
                    ShowRec(p, box, (string)p["metrics"]?["run"], prop.Name);
                }
        }

        static float? TrainingProgress(JObject loop)
        {
            if (!DateTime.TryParse((string)loop["started"], out var start) ||
                !DateTime.TryParse((string)loop["end_at"], out var end) || end <= start)
                return null;
            // Returns null for unparseable times or an empty window. One hour into a four-hour
            // window gives 0.25, clamped to 0..1.
            return Mathf.Clamp01((float)((DateTime.Now - start).TotalSeconds / (end - start).TotalSeconds));
        }

        static VisualElement ProgressRing(float fraction)
        {
            var ring = new VisualElement();
            // A 48-pixel box fits the radius-21 arc plus half its 3-pixel stroke, reaching 22.5
            // from the center.
            ring.style.width = ring.style.height = 48;
            ring.style.flexShrink = 0;
            ring.style.justifyContent = Justify.Center;
            ring.style.marginRight = 8;
            // The percentage is floored, so 0.257 shows "25%".
            var percent = new Label($"{Mathf.FloorToInt(fraction * 100)}%");
            percent.style.position = Position.Absolute;
            percent.style.left = percent.style.right = percent.style.top = percent.style.bottom = 0;
            percent.style.marginLeft = percent.style.marginRight = percent.style.marginTop = percent.style.marginBottom = 0;
            percent.style.paddingLeft = percent.style.paddingRight = percent.style.paddingTop = percent.style.paddingBottom = 0;
            percent.style.unityTextAlign = TextAnchor.MiddleCenter;
            percent.style.fontSize = 12;
            ring.Add(percent);
            // fraction is captured when the ring is built, so a new value needs a new ring. The
            // grey track is a full circle starting at the top, and the colored arc runs clockwise
            // from the top, so 0.25 ends at the right side. A fraction of 0 or less draws only the
            // track.
            ring.generateVisualContent += context =>
            {
                var painter = context.painter2D;
                var center = ring.contentRect.center;
                painter.lineWidth = 3;
                painter.strokeColor = new Color(0.26f, 0.28f, 0.34f);
                painter.BeginPath();
                painter.Arc(center, 21, Angle.Degrees(-90), Angle.Degrees(270));
                painter.Stroke();
                if (fraction <= 0) return;
                painter.strokeColor = new Color(0.67f, 0.58f, 1);
                painter.BeginPath();
                painter.Arc(center, 21, Angle.Degrees(-90), Angle.Degrees(-90 + 360 * fraction));
                painter.Stroke();
            };
            return ring;
        }
    }
}
