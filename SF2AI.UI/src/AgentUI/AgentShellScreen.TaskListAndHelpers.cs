/*
 * Builds the list of running and queued work for the main tab and supplies the small UI Toolkit
 * builders and JSON-reading helpers used across the screen. The task list is rebuilt from the
 * shared `_status`, `_asks` and `_evalJobs` JSON and the pending `_sending` text, filtered by the
 * `_states` and `_kind` selections, and each row is added through one `TaskCenterViewState`.
 * Cancel and stop actions go through a `ConfirmDialog` pushed on `Router`, which pops itself
 * before the action runs. `Show` switches tabs by rebuilding `_pageRoot`, and the `Open*` methods
 * set selection state first and then call `Show`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core.Fighting;

namespace SF2AI.UI.AgentUI
{
    /// <summary>
    /// 에이전트 조종실.
    /// </summary>
    public sealed partial class AgentShellScreen : Screen
    {
        private void RenderTasks()
        {
            // The list is cleared on every tab, so leaving tab 0 leaves it empty until the next
            // render on tab 0.
            _tasks.Clear();
            if (_tab != 0) return;
            RenderApprovals();
            var work = new TaskCenterViewState { _source = this };
            // `loop` is null when status is missing or has no "loop" object; the training row is
            // then skipped.
            var loop = _status?["loop"] as JObject;
            // 학습도 평가처럼 '요청한 일 하나'로 묶는다. 현재 구간·체크포인트는 근거로
            // 보여 주지만, 한 가지 일을 여러 줄로 나눠 보이게 하지 않는다.
            if (_states.Contains("진행 중") && (_kind == "전체" || _kind == "학습") &&
                loop != null && (string)loop["state"] != "끝남")
                work.AddTask("학습", "ag-chip--run",
                    LadderPanel.Kor((string)loop["character"]) + " " + ((string)loop["mode"] == "ladder" ? "단계별 대전" : "기본기 학습"),
                    string.Format("진행 중 · {0} · 스텝 {1}", loop["state"],
                        loop["step"]?.Type == JTokenType.Null ? "첫 기록 전" : loop["step"]),
                    ConfirmStop, () => Notice("내부 학습 상세 로그는 열람할 수 없습니다."),
                    TrainingProgress(loop), cancelTooltip: "체크포인트를 저장하고 학습을 중지합니다.");
            // A missing "live" array becomes an empty one, so the evaluation loop below simply
            // adds nothing.
            var evlEntries = _evalJobs?["live"] as JArray ?? new JArray();
            // 대화는 대시보드의 작업이 아니므로 '작업 중'에서는 뺀다.
            foreach (var a in _asks.Where(a => (string)a["state"] == "진행 중" || (string)a["state"] == "확인 대기"))
            {
                var tid = (string)a["thread"]; var r = (string)a["request"];
                bool isApproval = (string)a["state"] == "확인 대기";
                bool hasEvaluation = HasRunningEvaluationRow(a);
                // A request that is not a running row is shown as queued and is matched against
                // the "대기" filter instead of "진행 중".
                bool queued = !IsRunningRequestRow(a);
                // Requests waiting for confirmation are never added here, even when the state
                // filters match.
                if (!isApproval && _states.Contains(queued ? "대기" : "진행 중") && MatchKind(a))
                {
                    // A pending evaluation overrides the step text, and an absent step falls back
                    // to a preparing label. External requests pass null instead of a cancel
                    // action.
                    work.AddTask(queued ? "대기 중" : "진행 중", queued ? "ag-chip--wait" : "ag-chip--run",
                        hasEvaluation ? "수집·평가 결과 대기" : (string)a["step"] ?? "요청 처리 준비",
                        r, ((bool?)a["external"]).GetValueOrDefault() ? null : (Action)(() => ConfirmCancel(r, () => _agent.CancelRequestAsync(tid))),
                        () => OpenWork(tid),
                        cancelTooltip: "요청을 취소하고 남은 단계와 평가를 중지합니다.");
                }
            }
            foreach (var e in evlEntries)
            {
                var id = (string)e["id"]; var ver = (string)e["version"];
                // Because && binds tighter than ||, a job is skipped when the kind filter excludes
                // evaluations or when its mapped state is not selected; any state other than "실행
                // 중" is treated as "대기".
                if (_kind != "전체" && _kind != "평가" || !_states.Contains((string)e["state"] == "실행 중" ? "진행 중" : "대기")) continue;
                bool action = ((bool?)e["collect_actions"]).GetValueOrDefault();
                bool running = (string)e["state"] == "실행 중";
                string label = action ? "원본 행동 수집" : "평가";
                var start = (double?)e["play_started"];
                double expected = ((double?)e["play_seconds"]).GetValueOrDefault();
                // The fraction is elapsed play time over expected seconds, clamped to 0..1:
                // started at 100 s, expected 60, now 130 gives 0.5. It stays null when the job is
                // not running, has no start time, or expects no positive duration.
                float? frac = running && start != null && expected > 0
                    ? Mathf.Clamp01((float)((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 - start.Value) / expected)) : null;
                // A running job with no fraction is still preparing, and a fraction of 1 means
                // play time is used up, so the record is being saved.
                string role = !running ? "대기 중" : frac == null ? "대전 준비 중" : frac >= 1f ? "기록 저장 중" : "진행 중 · " + label;
                work.AddTask(label, running ? "ag-chip--run" : null, ver, role,
                    () => ConfirmCancel(label + " " + ver, () => _agent.CancelEvaluationJobAsync(id)),
                    null, frac,
                    running ? label + " 대전을 중지합니다." : "대기 중인 " + label + " 작업을 취소합니다.", action);
            }
            // Text that has been sent but not yet accepted by the server gets a row with no cancel
            // or open action.
            if (_sending != null) work.AddTask("보내는 중", "ag-chip--run", _sending, "서버가 받으면 요청으로 바뀝니다", null, null, cancelTooltip: "요청을 취소하고 남은 단계와 평가를 중지합니다.");
            // The empty message appears only when no task rows and no approval cards exist and the
            // "진행 중" filter is on.
            if (work.taskCount == 0 && _approvals.childCount == 0 && _states.Contains("진행 중"))
                _tasks.Add(L("진행 중인 작업이 없습니다.", "ag-muted"));
        }

        /// <summary>
        /// The dialog is popped before `go` runs, so the cancel request starts after the dialog has
        /// closed.
        /// </summary>
        private void ConfirmCancel(string what, Action go) => Router.Push(new ConfirmDialog(what + "을(를) 취소할까요?",
            ("취소하기", () => { Router.Back(); go(); }), ("닫기", () => Router.Back())));

        /// <summary>
        /// Stopping also pops the dialog first and then reports the server's reply through
        /// `Notice`.
        /// </summary>
        private void ConfirmStop() => Router.Push(new ConfirmDialog(
            "돌고 있는 에이전트 학습을 중지할까요? 체크포인트를 저장하고 끝냅니다.",
            ("중지", () => { Router.Back(); Run(_agent.StopTrainingAsync(), r => Notice("중지 요청: " + r)); }),
            ("취소", () => Router.Back())));

        /// <summary>
        /// On parse failure the raw text is kept under "error" instead of throwing; `SafeArray`
        /// returns an empty array instead.
        /// </summary>
        private static JObject SafeParse(string s) { try { return JObject.Parse(s); } catch (Exception) { return new JObject { ["error"] = s }; } }
        private static JArray SafeArray(string s) { try { return JArray.Parse(s); } catch (Exception) { return new JArray(); } }

        // ---------------- DOM 빌더 ----------------
        private static VisualElement Div(string cls = null)
        {
            var e = new VisualElement();
            // The class string is split on spaces, so "a b" adds two classes.
            if (cls != null) foreach (var c in cls.Split(' ')) e.AddToClassList(c);
            return e;
        }
        private static VisualElement Grow() => Div("ag-grow");
        private static Label L(string text, string cls = null)
        {
            // A null text becomes an empty label.
            var l = new Label(text ?? "");
            if (cls != null) foreach (var c in cls.Split(' ')) l.AddToClassList(c);
            return l;
        }
        private static Button Btn(string text, string cls, Action a)
        {
            var b = new Button(a) { text = text };
            // Unlike `Chip`, the extra class is added as one name without splitting on spaces.
            b.AddToClassList("ag-btn"); if (cls != null) b.AddToClassList(cls);
            return b;
        }
        private static Button Chip(string text, string cls)
        {
            // Chips are created without a click action.
            var b = new Button { text = text };
            b.AddToClassList("ag-chip"); if (cls != null) foreach (var c in cls.Split(' ')) b.AddToClassList(c);
            return b;
        }
        private static VisualElement Card(string cls = null) => Div("ag-card" + (cls != null ? " " + cls : ""));
        private static VisualElement Bubble(bool me) => Div("ag-bubble " + (me ? "ag-bubble--me" : "ag-bubble--agent"));
        private static VisualElement Row(params VisualElement[] items) { var r = Div("ag-row"); foreach (var i in items) r.Add(i); return r; }

        private static VisualElement Tr(bool head, params (string t, float w)[] cells)
        {
            var r = Div("ag-tr");
            foreach (var (t, w) in cells)
            {
                var c = L(t, head ? "ag-th" : null);
                // A positive width is a percentage of the row; zero or less makes the cell grow to
                // fill the remaining space.
                if (w > 0) c.style.width = Length.Percent(w); else c.style.flexGrow = 1;
                r.Add(c);
            }
            return r;
        }

        private static VisualElement Stat(string label, string value, string cls = null, string waiting = null,
            float? progress = null, Color? bar = null, float? hpPrev = null, IList<float> spark = null)
        {
            var s = Card("ag-stat" + (cls != null ? " " + cls : ""));
            s.Add(L(label, "ag-muted"));
            var head = Div("ag-stat-head"); head.Add(Kit.Value(value, "ag-pix-big"));
            // A sparkline needs at least two points, so a single value shows no sparkline.
            if (spark != null && spark.Count > 1) head.Add(new Spark(spark, Kit.Blue, 108f, 36f));
            s.Add(head);
            // The bar defaults to `Kit.Warn` when no colour is given.
            if (progress.HasValue) s.Add(new HealthBar(progress.Value, bar ?? Kit.Warn, false, 18f, 10, hpPrev));
            if (waiting != null) s.Add(L(waiting, "ag-stat-sub"));
            return s;
        }

        // 조작 토큰 → 사람이 읽는 기술 이름.
        private static string TechniqueLabel(string character, string key)
        {
            string[] token = key.Split('_');
            // Keys of the form normal_button_strength_stance: "normal_2_4_0" becomes "서서 강킥";
            // unknown codes show their number.
            if (token.Length == 4 && token[0] == "normal")
            {
                string button = token[1] == "0" ? "펀치" : token[1] == "2" ? "킥" : "공격(종류 " + token[1] + ")";
                string strength = token[2] == "0" ? "약" : token[2] == "2" ? "중" : token[2] == "4" ? "강" : "강도 " + token[2] + " ";
                string stance = token[3] == "0" ? "서서" : token[3] == "2" ? "앉아" : "자세 " + token[3];
                return stance + " " + strength + button;
            }
            if (key == "air_normal") return "공중 기본 공격";
            // Keys air_phase_direction: "air_rising_fwd" becomes "앞 점프 상승 중 공격"; any phase other
            // than "rising" reads as falling and any direction other than fwd/back as vertical.
            if (token.Length == 3 && token[0] == "air")
                return (token[2] == "fwd" ? "앞" : token[2] == "back" ? "뒤" : "수직") + " 점프 " +
                    (token[1] == "rising" ? "상승" : "하강") + " 중 공격";
            // 이 캐릭터의 기술 카탈로그에서 같은 조작 토큰을 찾는다.
            var moves = SkillCatalog.For(character);
            // Only "special_" followed by an integer reaches this branch.
            if (token.Length == 2 && token[0] == "special" && int.TryParse(token[1], out int specialId))
            {
                // 기록의 숫자는 special_id이므로 같은 숫자를 카탈로그의 SpecialId에서 찾는다.
                // 카탈로그에 없는 값이면 그 기록 번호를 그대로 보여 준다.
                var recordedMove = SkillCatalog.UsesRamId(character) && specialId >= 0
                    ? moves.FirstOrDefault(m => m.SpecialId == specialId) : null;
                return recordedMove?.Name ?? "필살기 (기록 번호 " + specialId + ")";
            }
            // Catalogue lookup by exact move id is tried before the direction/button form.
            var move = moves.FirstOrDefault(m => m.Id == key);
            if (move != null) return move.Name;
            // 조작 입력 기록은 move id 자체가 "Punch/p" 또는 "Down/k"처럼 '방향/버튼'이다.
            // FightTasks.Label로 바꿔 한글로 보여 준다.
            var pair = key.Split('/');
            // Both enum names are parsed case-insensitively, and every capital P and K in the
            // resulting label is replaced with the Korean word.
            if (pair.Length == 2 && Enum.TryParse(pair[0], true, out FightTask task) &&
                Enum.TryParse(pair[1], true, out TaskButton taskButton))
                return FightTasks.Label(task, taskButton).Replace("P", "펀치").Replace("K", "킥");
            // 코드 이름 그대로 보이지 않게 한글로 돌려주고, 한글이 없는 알 수 없는 값은
            // '기술 미확인'으로 보여 준다.
            if (key == "ambiguous_body_projectile") return "직접 공격·장풍 구분 불가";
            // Keys with no Hangul syllable are hidden as unknown; keys already containing Hangul
            // are shown unchanged.
            if (!Regex.IsMatch(key, "[가-힣]")) return "기술 미확인";
            return key;
        }

        private static float? F(JToken v) => v != null && v.Type != JTokenType.Null ? (float)(double)v : (float?)null;
        private static bool TryD(JToken v, out double d)
        {
            d = 0;
            // The token is parsed from its text with the invariant culture, so numeric strings
            // count as numbers as well as JSON numbers.
            return v != null && v.Type != JTokenType.Null && double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
        private static string Fmt(JToken v)
        {
            // Non-numbers show "-" for a missing token or their raw text; whole numbers drop
            // decimals, so 3.0 gives "3" and 1.23456 gives "1.235".
            if (!TryD(v, out double d)) return (v == null ? "-" : v.ToString()); if (Math.Abs(d % 1) < 1e-9) return d.ToString("0", CultureInfo.InvariantCulture);
            return d.ToString("0.###", CultureInfo.InvariantCulture);
        }
        private static VisualElement KV(string k, string v) { var r = Div("ag-kv"); r.Add(L(k, "ag-kv-k")); r.Add(L(v, "ag-kv-v")); return r; }

        private static VisualElement Crumb() { var c = new Icon("chev", 18); c.AddToClassList("ag-crumb"); return c; }
        // 아이콘(20px)과 글씨를 나란히 담은 버튼.
        private static Button IconBtn(string icon, string text, string cls, Action a)
        {
            var b = Btn("", cls, a);
            b.Add(new Icon(icon, 20)); b.Add(L(text, "ag-btn-label"));
            return b;
        }

        // 진행 조각은 있지만 잠깐 조각이 빠진 경우에도 현재 단계까지는 보여 준다.
        private static int StepDone(string step)
        {
            // Later checks depend on this order: a step containing "담당 끝" scores 3 even if it also
            // mentions a tool. Any other non-empty step counts as 1.
            if (string.IsNullOrEmpty(step)) return 0;
            if (step.Contains("담당 끝")) return 3;
            if (step.Contains("담당 시작") || step.Contains("도구") || step.Contains("체인")) return 2;
            return 1;
        }

        // 지표 비교 한 묶음.
        private void VsCompare(VisualElement into, JObject c, string run)
        {
            // The header shows the previous run from the comparison object, then the current run.
            into.Add(L($"{c["prev"]} → {run}", "ag-muted"));
            if (c["note"]?.Type == JTokenType.String) into.Add(L((string)c["note"], "ag-warn"));
            foreach (var m in ((JObject)c["compare"] ?? new JObject()).Properties())
            {
                // A metric without a "better" value is shown as worse.
                bool ok = ((bool?)m.Value["better"]).GetValueOrDefault();
                into.Add(Row(L(MetricKor(m.Name), null), Grow(), L($"{Fmt(m.Value["before"])} → {Fmt(m.Value["after"])}", null),
                    L(ok ? "  좋아짐" : "  나빠짐", ok ? "ag-good" : "ag-bad")));
            }
            var ch = (JArray)c["changes"] ?? new JArray();
            // Each change reads "id from→to", with "기본" when the change has no "from" value.
            into.Add(L(ch.Count == 0 ? "이 run에 적용한 조정값 변경: 없음"
                : "이 run에 적용한 변경: " + string.Join(" · ", ch.Select(x => $"{x["id"]} {x["from"] ?? "기본"}→{x["to"]}")), "ag-muted"));
        }

        /// <summary>서브 탭 줄.</summary>
        private VisualElement SubTabs(string[] names, int current, Action<int> pick)
        {
            var bar = Div("ag-subtabs");
            for (int i = 0; i < names.Length; i++)
            {
                // The index is copied because the loop variable is shared by every lambda; without
                // the copy, every tab would pass `names.Length`.
                int k = i;
                var t = new Button(() => pick(k)) { text = names[i] };
                t.AddToClassList("ag-subtab");
                if (i == current) t.AddToClassList("ag-subtab--on");
                bar.Add(t);
            }
            return bar;
        }

        private static VisualElement LineChart(IList<float> values, float height = 150f, int mark = -1)
        {
            var box = new VisualElement { style = { height = height, marginTop = 6, marginBottom = 6 } };
            // Drawing is deferred to paint time, so the resolved width and height of the box are
            // used.
            box.generateVisualContent += mgc =>
            {
                if (values == null || values.Count == 0) return;
                // A flat series gets a tiny range so the division below is never by zero, and the
                // line is drawn mid-height.
                float lo = values.Min(), hi = values.Max(); if (hi <= lo) { hi = lo + 0.0001f; lo -= 0.0001f; }
                var p = mgc.painter2D; p.lineWidth = 1.5f; p.strokeColor = new Color(0.35f, 0.55f, 1f);
                float w = box.resolvedStyle.width, hgt = box.resolvedStyle.height;
                for (int i = 0; i < values.Count; i++)
                {
                    // Values map between 4 px from the bottom and 4 px from the top: with height
                    // 150 the minimum lands at y 146 and the maximum at 4. A single point is
                    // centred.
                    float x = values.Count == 1 ? w / 2 : i * w / (values.Count - 1), y = hgt - (values[i] - lo) / (hi - lo) * (hgt - 8) - 4;
                    if (i == 0) p.MoveTo(new Vector2(x, y)); else p.LineTo(new Vector2(x, y));
                }
                p.Stroke();
                // The optional mark draws an orange vertical line at that index and is ignored
                // when out of range.
                if (mark >= 0 && mark < values.Count)
                {
                    float x = values.Count == 1 ? w / 2 : mark * w / (values.Count - 1);
                    p.BeginPath(); p.strokeColor = new Color(1f, .6f, .2f); p.MoveTo(new Vector2(x, 0)); p.LineTo(new Vector2(x, hgt)); p.Stroke(); p.BeginPath();
                }
            };
            return box;
        }
        private static VisualElement Bar(string name, float share, string text, bool hot)
        {
            var r = Row(); r.style.flexWrap = Wrap.NoWrap;
            // A fixed, non-shrinking name column keeps the bars lined up.
            var l = L(name); l.style.width = 210; l.style.flexShrink = 0;
            r.Add(l);
            var b = Div("ag-bar");
            // The share is clamped to 0..1 and scaled to at most 60% of the row, so 0.5 draws at
            // 30%.
            b.style.width = Length.Percent(Mathf.Clamp(share, 0f, 1f) * 60f);
            if (hot) b.style.backgroundColor = new Color(.95f, .63f, .42f);
            r.Add(b);
            r.Add(L($" {text}", hot ? "ag-warn" : null));
            r.style.marginBottom = 4; return r;
        }

        // ---------------- 화면 ----------------

        private void Show(int tab)
        {
            _tab = tab;
            // Tabs without their own button highlight tab 0 and get a back link to it below.
            int main = _tabButtons.ContainsKey(tab) ? tab : 0;
            foreach (var kv in _tabButtons) kv.Value.EnableInClassList("ag-tab--on", kv.Key == main);
            // 요청 로그는 진단 도구다. 평소에는 숨겨 두고 켜면 조종실 본문을 대신해 보인다.
            // 열릴 때마다 지금 선택한 요청의 기록을 다시 그린다.
            _pageScroll.style.display = tab == 7 ? DisplayStyle.None : DisplayStyle.Flex;
            _logPage.style.display = tab == 7 ? DisplayStyle.Flex : DisplayStyle.None;
            _logOpen = tab == 7;
            if (_logOpen) RenderLogs(false);
            MarkNew(tab, false);
            // Page builders add to `_page`, so it is reset to the cleared root before they run.
            _pageRoot.Clear(); _page = _pageRoot;
            if (main != tab)
                _page.Add(Btn("← 작업 진행", "ag-btn--link", () => Show(0)));
            switch (tab)
            {
                case 0: PageWork(); break;
                case 8: TreeLibrary(); break;
                case 9: PageOverview(); break;
                case 10: PageAnomalyPlay(); break;
                case 1: PageTraining(); break;
                case 2: PageProgress(); break;
                case 3: PageResults(); break;
                case 4: PageApprove(); break;
                case 5: PageRecords(); break;
                case 7: break; // 로그 화면은 RenderLogs()가 채운다.
                default: PageSettings(); break; // 6 = 설정
            }
        }

        /// <summary>카드를 눌러 다른 화면을 열게 한다.</summary>
        private static VisualElement LinkCard(VisualElement card, string destination,
            System.Action open)
        {
            // The whole card becomes clickable, and its tooltip names the screen it opens.
            card.AddToClassList("ag-click-row");
            card.tooltip = destination + " 열기";
            card.AddManipulator(new Clickable(open));
            return card;
        }

        private void OpenDirection(string character)
        {
            // 방향의 탭 본문은 캐릭터 하나를 겨냥한다. 전체 목록에서 열었으면 누른 캐릭터로
            // 범위를 좁히고 아래 칸들을 따라가게 한다. 이미 범위를 잡았으면 그대로 둔다.
            if (!string.IsNullOrEmpty(character))
            {
                // Picking a character narrows the selection to that one and clears the run, start
                // version and last record chosen for the previous scope.
                _char = character; _hasSelectedCharacter = true;
                _chars.Clear(); _chars.Add(character);
                _run = null; _startVersion = null; _lastRec = null;
            }
            _approveSub = 1; // '방향' 탭
            // The frame is updated before the approvals tab is drawn, so the page builds from the
            // new selection.
            UpdateFrame();
            Show(4);
        }

        /// <summary>
        /// The thread is selected first so the progress tab opens on that request.
        /// </summary>
        private void OpenWork(string thread) { _selectedThread = thread; Show(2); }

        private void OpenActive()
        {
            var running = _asks.Where(a => (string)a["state"] == "진행 중").ToList();
            // Pending approvals take priority: manual rewards, requests awaiting confirmation, or
            // preset approvals all open the approvals view.
            if (_manualRewards.Count > 0 || _asks.Any(a => (string)a["state"] == "확인 대기") ||
                (_status?["preset_approvals"] as JObject)?.Count > 0) OpenApprovals();
            else if (running.Count == 1) OpenWork((string)running[0]["thread"]);
            else
            {
                // With several or no running requests, the filters reset to show all running and
                // queued work on tab 0.
                _states.Clear(); _states.Add("진행 중"); _states.Add("대기");
                _kind = "전체"; Show(0);
            }
        }

    }
}
