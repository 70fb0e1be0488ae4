/*
 * Builds the work, overview and training pages of the agent screen from request rows held in
 * `_asks` and from `_status`, `_evalJobs`, `_manualRewards` and `_notices`, adding each page's
 * elements to `_page`. Handlers on filters, tabs and buttons write a screen field (`_states`,
 * `_kind`, `_trainSub`, `_char`, `_run`) and then call `Show` with a page index, so the page is
 * rebuilt from those fields rather than patched. The overview also fetches the agent's dashboard
 * asynchronously and fills one card when the reply arrives. The training helpers list run folders
 * under `Training/runs` and cache which runs have hourly evaluation summaries.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using SF2AI.BehaviorTree;
using SF2AI.UI;
using SF2AI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        /// <summary>
        /// Lays out the header buttons, the state and kind filters, the shared approval and task
        /// panels, then one card per remaining request row, newest last in `_asks` shown first.
        /// </summary>
        void PageWork()
        {
            var bar = Row(L("작업 진행", "ag-h3"), Grow());
            // `_approveSub` is set before switching to page 4, so that page is built with the
            // value 1.
            bar.Add(Btn("학습 방향 추천", null, () => { _approveSub = 1; Show(4); }));
            bar.Add(Btn("결과 · 등록본", null, () => Show(3)));
            bar.Add(Btn("운영 현황", null, () => Show(9)));
            _page.Add(bar);
            var filters = Row();
            // Each toggle mirrors membership in `_states`; the initial value is set without notify
            // so building the page does not trigger a callback and a second rebuild.
            foreach (var state in new[] { "진행 중", "대기", "종료" })
            {
                var check = new Toggle(state);
                check.SetValueWithoutNotify(_states.Contains(state));
                check.RegisterValueChangedCallback(e =>
                {
                    if (e.newValue) _states.Add(state); else _states.Remove(state);
                    Show(0);
                });
                filters.Add(check);
            }
            var kinds = new List<string> { "전체", "학습", "평가", "에이전트 요청" };
            // Kind choices start with the fixed entries and add every distinct non-empty feature
            // name found in any request row, in first-seen order.
            foreach (var feature in _asks.SelectMany(a => a["features"] as JArray ?? new JArray()).Values<string>())
                if (!string.IsNullOrEmpty(feature) && !kinds.Contains(feature)) kinds.Add(feature);
            // Keeps the current `_kind` in the list even when no row carries it any more, so
            // `IndexOf` never returns -1 for the dropdown's initial index.
            if (!kinds.Contains(_kind)) kinds.Add(_kind);
            var kindBox = new DropdownField("작업 종류", kinds, kinds.IndexOf(_kind));
            kindBox.RegisterValueChangedCallback(e => { _kind = e.newValue; Show(0); });
            filters.Add(kindBox);
            _page.Add(filters);
            _page.Add(_approvals);
            _page.Add(_tasks);
            RenderTasks();
            foreach (var a in _asks.Reverse())
            {
                var state = (string)a["state"] ?? "";
                // Rows in progress or awaiting confirmation are skipped here. Any other state
                // containing "대기" falls under the "대기" toggle, and everything else, including "끝"
                // and an empty state, falls under "종료". For example, a "끝" row shows only while
                // "종료" is checked and the kind matches.
                if (state == "진행 중" || state == "확인 대기"
                    || !_states.Contains(state.Contains("대기") ? "대기" : "종료") || !MatchKind(a))
                    continue;
                _page.Add(LinkCard(Tr(false, (state, 18f),
                    ((string)a["request"], 58f), (WorkTime(a["started"]), 24f)), "작업 상세",
                    () => OpenWork((string)a["thread"])));
                // Each catalog result gets its own collapsed foldout titled with its row count; a
                // missing or non-array `rows` counts as 0.
                foreach (var result in a["catalog_results"] as JArray ?? new JArray())
                {
                    var rows = (result["rows"] as JArray)?.Count ?? 0;
                    var breakdown = new Foldout
                    {
                        text = $"검색 결과 {rows}건", value = false
                    };
                    // The table is told whether the request is finished, since only the state "끝"
                    // passes true.
                    breakdown.Add(CatalogResultTable(result, state == "끝"));
                    _page.Add(breakdown);
                }
            }
        }
        /// <summary>
        /// Numeric timestamps are Unix seconds converted to local "MM-dd HH:mm", truncating any
        /// fraction (12.9 becomes 12); any other token is shown through `Short` as a string.
        /// </summary>
        static string WorkTime(JToken started) =>
            started is { Type: JTokenType.Integer } or { Type: JTokenType.Float }
                ? DateTimeOffset.FromUnixTimeSeconds((long)(double)started).LocalDateTime.ToString("MM-dd HH:mm")
                : Short((string)started);
        /// <summary>
        /// "전체" and "에이전트 요청" match every row; any other kind needs that exact name among the row's
        /// features, so a row without a features array never matches.
        /// </summary>
        bool MatchKind(JToken a) => _kind == "전체" || _kind == "에이전트 요청" ||
            (a["features"] as JArray ?? new JArray()).Values<string>().Contains(_kind);

        /// <summary>Triage first: counts, review, waits.</summary>
        void PageOverview()
        {
            // Running total = running request rows + running evaluation jobs + 1 when a training
            // loop exists and its state is not "끝남". For example, 2 rows, 1 eval job and an active
            // loop give 4.
            var loop = _status?["loop"] as JObject;
            var asking = _asks.Count(IsRunningRequestRow);
            bool training = loop != null && (string)loop["state"] != "끝남";
            int running = asking + ((int?)_evalJobs?["running"] ?? 0) + (training ? 1 : 0);
            // Waiting sums three sources: rows awaiting confirmation, the number of properties in
            // `preset_approvals`, and `_manualRewards` entries.
            var waiting = _asks.Count(a => (string)a["state"] == "확인 대기")
                + ((_status?["preset_approvals"] as JObject)?.Count ?? 0)
                + _manualRewards.Count;
            int done = _asks.Count(a => (string)a["state"] == "끝");
            var row = Div("ag-cards");
            row.Add(LinkCard(Stat("돌고 있는 작업", $"{running}"), "진행 중인 작업 목록",
                () => OpenActive()));
            row.Add(LinkCard(Stat("승인 대기", $"{waiting}", waiting > 0 ? "ag-card--warn" : null), "에이전트 요청 승인", OpenApprovals));
            // Shows running/slots for evaluations, defaulting to 0/1 when `_evalJobs` or a key is
            // missing.
            row.Add(LinkCard(Stat("평가 자리", $"{(int?)_evalJobs?["running"] ?? 0}/{(int?)_evalJobs?["slots"] ?? 1}",
                waiting: $"대기 {(int?)_evalJobs?["waiting"] ?? 0}"), "평가 작업 목록",
                () => OpenActive()));
            row.Add(LinkCard(Stat("끝난 작업", $"{done}"), "결과", () => Show(3)));
            // The remaining-time, next-eval and queue cards appear only when the loop has a
            // parseable `end_at`.
            if (loop != null && DateTime.TryParse((string)loop["end_at"], out var end))
            {
                var remainingTime = end - DateTime.Now;
                float? progress = null;
                // Progress is the fraction of time still left, not elapsed, clamped at 0. A 4-hour
                // loop with 1 hour left gives 0.25, and it is omitted when `started` is missing or
                // not before `end_at`.
                if (DateTime.TryParse((string)loop["started"], out var begin) && end > begin)
                    progress = (float)Math.Max(0, remainingTime.TotalSeconds
                        / (end - begin).TotalSeconds);
                // 90 minutes left reads "1시간 30분"; once the end time has passed the card says "곧
                // 끝남".
                row.Add(Stat("남은 학습 시간", remainingTime.TotalMinutes > 0
                    ? $"{(int)remainingTime.TotalHours}시간 {remainingTime.Minutes}분" : "곧 끝남",
                    progress: progress, bar: Kit.Warn, waiting: (string)loop["state"]));
                if (loop["next_eval"] is { Type: JTokenType.String })
                    row.Add(Stat("다음 매시 평가", (string)loop["next_eval"],
                        waiting: "학습 스크립트 기록(cycle.log)"));
                var queue = loop["queue"] as JArray;
                // Shows the first queued character and how many follow. A queue of 3 reads "뒤로 2명
                // 더", and a single entry shows no second line.
                row.Add(Stat("대기열 다음", queue is { Count: > 0 } ? LadderPanel.Kor((string)queue[0]) : "없음",
                    waiting: queue is { Count: > 1 } ? $"뒤로 {queue.Count - 1}명 더" : null));
            }
            var waitSlot = Div("ag-stat-slot");
            row.Add(waitSlot);
            waitSlot.Add(Stat("방향 대기", "-", waiting: "불러오는 중"));
            // A placeholder card holds the slot until the dashboard reply arrives; the callback
            // then clears the slot and inserts the real card in the same position.
            Run(_agent.GetAsync("dashboard"), d =>
            {
                waitSlot.Clear();
                var items = SafeParse(d)["safety"]?["waiting_direction"] as JArray ?? new JArray();
                var card = Stat("방향 대기", items.Count.ToString(),
                    items.Count > 0 ? "ag-card--warn" : null,
                    items.Count > 0 ? string.Join(", ", items.Select(x => LadderPanel.Kor((string)x))) : "없음");
                waitSlot.Add(LinkCard(card, "학습 추천", () =>
                {
                    // With one waiting direction or none, the click opens the first entry
                    // directly. With several, a dropdown anchored on the card lets the user choose
                    // which character to open.
                    if (items.Count <= 1)
                    {
                        OpenDirection((string)items.First);
                        return;
                    }
                    var pick = new UnityEngine.UIElements.GenericDropdownMenu();
                    foreach (var item in items)
                    {
                        var character = (string)item;
                        pick.AddItem(LadderPanel.Kor(character), false,
                            () => OpenDirection(character));
                    }
                    pick.DropDown(card.worldBound, card);
                }));
            });
            _page.Add(row);
            _page.Add(L("돌고 있는 작업", "ag-section"));
            var doing = Div("ag-table");
            doing.Add(Tr(true, ("작업", 35f), ("담당 진행", 35f), ("지금", 18f), ("", 0f)));
            // The same two states skipped on the work page are listed here, so this table and that
            // page split the request rows between them.
            var active = _asks.Where(a => (string)a["state"] == "진행 중" || (string)a["state"] == "확인 대기").ToList();
            if (loop != null)
            {
                // The training loop, when present, always takes the first row, ahead of the
                // request rows.
                var trainingRow = Tr(false, ($"{LadderPanel.Kor((string)loop["character"])} 학습", 35f), ("학습", 35f), ((string)loop["state"], 18f));
                trainingRow.Add(Btn("열기 →", "ag-btn--link", () => { _trainSub = 0; Show(1); }));
                doing.Add(trainingRow);
            }
            foreach (var a in active)
            {
                // Rows awaiting confirmation are highlighted, get waiting chips and an approval
                // button; the others open their work thread.
                var needsReview = (string)a["state"] == "확인 대기";
                var hl = Div("ag-tr" + (needsReview ? " ag-tr--hl" : ""));
                var col = Div("ag-col");
                col.style.width = Length.Percent(35);
                col.Add(L((string)a["request"]));
                col.Add(L($"요청 · {a["started"]}", "ag-muted"));
                hl.Add(col);
                var agents = Row();
                agents.style.width = Length.Percent(35);
                foreach (var f in (JArray)a["features"] ?? new JArray())
                    if (!string.IsNullOrEmpty((string)f))
                        agents.Add(Chip((string)f, needsReview ? "ag-chip--wait" : "ag-chip--done"));
                // A row with no non-empty features gets a single planning chip so the column is
                // never blank.
                if (agents.childCount == 0)
                    agents.Add(Chip("계획 중", "ag-chip--run"));
                hl.Add(agents);
                var stateLabel = L(needsReview ? "사람 확인 기다림" : IsRunningRequestRow(a) ? "진행 중" : "대기 중",
                    needsReview ? "ag-warn" : null);
                stateLabel.style.width = Length.Percent(18);
                hl.Add(stateLabel);
                hl.Add(needsReview
                    ? Btn("승인", "ag-btn--warn", OpenApprovals)
                    : Btn("열기 →", "ag-btn--link", () => OpenWork((string)a["thread"])));
                doing.Add(hl);
            }
            // The empty message appears only when there is neither an active row nor a training
            // loop.
            if (active.Count == 0 && loop == null)
                doing.Add(Tr(false, ("돌고 있는 작업 없음", 0f)));
            _page.Add(doing);
            _page.Add(L("담당별", "ag-section"));
            var duties = Div("ag-cards");
            // Role counts match substrings of the request text, so one request can count toward
            // several cards or none.
            duties.Add(RoleCard("이상 탐지", _asks.Count(a => ((string)a["request"] ?? "").Contains("검사")),
                "의심 목록 보기", () => Show(3)));
            duties.Add(RoleCard("수준 추천", _asks.Count(a => ((string)a["request"] ?? "").Contains("찾아")),
                "결과 보기", () => Show(3)));
            duties.Add(RoleCard("BT 생성", _asks.Count(a => ((string)a["request"] ?? "").Contains("BT")),
                "BT 파일 목록", () => Show(3)));
            var trainCard = Card("ag-stat");
            trainCard.Add(L("학습", "ag-blue"));
            trainCard.Add(L(loop == null ? "돌고 있는 학습 없음"
                : $"{LadderPanel.Kor((string)loop["character"])} {loop["state"]} · 끝 {Short((string)loop["end_at"])}"));
            trainCard.Add(L("최근 알림: " + (_notices.FirstOrDefault() ?? "없음"), "ag-muted"));
            trainCard.Add(Btn("학습 탭 →", "ag-btn--link", () => Show(1)));
            duties.Add(trainCard);
            _page.Add(duties);
            var two = Div("ag-cards");
            var scheduled = Card("ag-stat");
            scheduled.Add(L("예약된 정기 작업", "ag-h3"));
            scheduled.Add(L(""));
            scheduled.Add(L(""));
            two.Add(scheduled);
            var recent = Card("ag-stat");
            recent.Add(L("최근 끝난 작업", "ag-h3"));
            // Takes the last four finished rows in `_asks` order and shows them in reverse; `done`
            // from the top counts decides the empty label.
            foreach (var a in _asks.Where(x => (string)x["state"] == "끝").Reverse().Take(4))
                recent.Add(L("✓ " + a["request"], "ag-good"));
            if (done == 0) recent.Add(L("없음", "ag-muted"));
            recent.Add(Btn("기록 탭에서 전체 보기 →", "ag-btn--link", () => Show(5)));
            two.Add(recent);
            _page.Add(two);
            var pipeline = Card();
            // Training takes precedence over pending approvals when picking the current step shown
            // in the cycle line.
            pipeline.Add(L("순환: 관찰 → 평가 → 진단 → 개선 → 실험 → 배포" +
                (training ? " (지금: 관찰 · 학습 중)" : waiting > 0 ? " (지금: 배포 확인)" : "")));
            _page.Add(pipeline);
        }
        VisualElement RoleCard(string name, int count, string link, Action go)
        {
            var c = Card("ag-stat");
            c.Add(L(name, "ag-section"));
            c.Add(L($"요청 {count}건"));
            c.Add(Btn(link + " →", "ag-btn--link", go));
            return c;
        }

        /// <summary>
        /// Builds the training page: sub-tabs, a single-character row and a mode row, then one of
        /// three bodies chosen by `_trainSub`.
        /// </summary>
        void PageTraining()
        {
            _page.Add(SubTabs(new[] { "현황", "보상 조절", "실행 제어" }, _trainSub, k => { _trainSub = k; Show(1); }));
            TabPanel();
            _page.Add(CharRow(true));
            TabPanel();
            _page.Add(ModeRow());
            // Index 0 shows status, 1 shows rewards, and any other value falls through to the run
            // controls.
            if (_trainSub == 0) TrainingStatus();
            else if (_trainSub == 1) TrainingRewards();
            else TrainingControl();
        }
        /// <summary>Character tabs; when several may be picked, a header row with the mode field comes first.</summary>
        VisualElement CharRow(bool single)
        {
            var c = Div("ag-col");
            c.style.marginBottom = single ? 0 : 12;
            var row = Row();
            row.style.marginBottom = 10;
            c.Add(row);
            if (!single) row.Add(L("캐릭터(여러 명이면 차례로) ", "ag-muted"));
            var tabs = Div(single ? "ag-chartabs" : "ag-row");
            c.Add(tabs);
            foreach (var ch in Characters)
            {
                var on = single ? ch == _char : _chars.Contains(ch);
                var b = single ? Chip(LadderPanel.Kor(ch),
                    on ? "ag-chartab ag-chartab--on" : "ag-chartab")
                  : Chip((on ? "✓ " : "") + LadderPanel.Kor(ch),
                    on ? "ag-chip--click ag-chip--done" : "ag-chip--click");
                // A click clears `_run` and `_startVersion`, because both belong to the previously
                // chosen character, then marks a character as chosen and rebuilds the current tab.
                b.clicked += () =>
                {
                    _run = null;
                    if (single)
                    {
                        // Single mode keeps `_chars` equal to exactly the clicked character.
                        _char = ch; _chars.Clear(); _chars.Add(ch);
                    }
                    else
                    {
                        // Multi mode toggles membership, and `_char` follows the first remaining
                        // entry. For example, {A, B} minus A leaves `_char` = B; removing the last
                        // one leaves the set empty but `_char` = that character.
                        if (!_chars.Remove(ch)) _chars.Add(ch);
                        _char = _chars.FirstOrDefault() ?? ch;
                    }
                    _hasSelectedCharacter = true;
                    _startVersion = null; UpdateFrame(); Show(_tab);
                };
                tabs.Add(b);
            }
            // In single mode the empty header row is dropped, so only the tabs remain.
            if (!single)
            {
                row.Add(ModeField());
                c.Remove(tabs);
                c.Add(tabs);
            }
            else
                c.Remove(row);
            return c;
        }
        /// <summary>
        /// Applies the same filter as `Runs` (no eval folders; "basic" required outside ladder mode
        /// and excluded in it) and returns the name of the most recently written folder, or null.
        /// It expects the runs folder to exist, since it does not check first.
        /// </summary>
        string LastRun(string ch)
        {
            var dirs = Directory.GetDirectories(Path.Combine(ProjectPaths.Root, "Training", "runs"),
                    ch + "_*")
                .Where(d => !d.Contains("_eval_")
                    && (_mode == "ladder" ? !d.Contains("basic") : d.Contains("basic")))
                .OrderBy(Directory.GetLastWriteTimeUtc).ToList();
            return dirs.Count > 0 ? Path.GetFileName(dirs.Last()) : null;
        }
        /// <summary>Runs of the character in the current mode, newest first (evals excluded).</summary>
        List<string> Runs(string ch) => !Directory.Exists(Path.Combine(ProjectPaths.Root, "Training", "runs")) ? new List<string>() : Directory
            .GetDirectories(Path.Combine(ProjectPaths.Root, "Training", "runs"), ch + "_*")
            .Where(d => !d.Contains("_eval_")
                && (_mode == "ladder" ? !d.Contains("basic") : d.Contains("basic")))
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .Select(Path.GetFileName).ToList();
        /// <summary>Runs that already have at least one hourly checkpoint evaluation.</summary>
        HashSet<string> RunsWithHourlyEval()
        {
            // Collects `source_run` from every summary.json under the evals folder whose label
            // starts with "hourly_". Files that fail to read or parse are skipped.
            var dir = Path.Combine(ProjectPaths.Root, "Docs", "reports", "evals");
            if (!Directory.Exists(dir)) return new HashSet<string>();
            var stamp = Directory.GetLastWriteTimeUtc(dir);
            int count = Directory.GetDirectories(dir).Length;
            // The cached set is reused while the evals folder's own write time and its count of
            // direct subfolders are both unchanged. The key does not look inside existing
            // subfolders.
            if (_withEval != null && stamp == _withEvalStamp && count == _withEvalCount)
                return _withEval;
            var done = new HashSet<string>();
            foreach (var f in Directory.GetFiles(dir, "summary.json", SearchOption.AllDirectories))
            {
                try
                {
                    var s = JObject.Parse(File.ReadAllText(f));
                    if (((string)s["label"] ?? "").StartsWith("hourly_"))
                        done.Add((string)s["source_run"]);
                }
                catch (Exception) { }
            }
            _withEval = done;
            _withEvalStamp = stamp;
            _withEvalCount = count;
            return done;
        }
        VisualElement RunPicker(string run)
        {
            var runs = Runs(_char);
            var picker = new DropdownField("run", runs.Count > 0 ? runs : new List<string> { "-" },
                Math.Max(0, runs.IndexOf(run ?? "")));
            picker.AddToClassList("ag-field");
            picker.style.width = 552;
            picker.RegisterValueChangedCallback(e => { _run = e.newValue; Show(_tab); });
            return picker;
        }
    }
}
