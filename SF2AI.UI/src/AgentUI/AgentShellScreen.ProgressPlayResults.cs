/*
 * Renders the agent shell pages for basic-lesson status, request progress, catalog search tables,
 * anomaly play, behaviour-tree tests, results and approvals. Most pages add their fixed parts to
 * the shared `_page` container right away. They then request data from `_agent` through Run and
 * add rows when the response arrives. Late callbacks check that their panel is still attached
 * before changing it. Starting training or a tree test goes through a ConfirmDialog whose accept
 * action first calls Router.Back to close the dialog. Approvals go through SubmitApproval, which
 * uses `_submitting` to drop repeat submissions for the same key while one is pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        /// <summary>
        /// Replaces the metrics, trend and tech contents with task counts from m and takes heat out
        /// of the layout. A key missing from m shows as empty text. A missing not_passed list
        /// becomes an empty JArray and so an empty line.
        /// </summary>
        static void RenderBasicStatus(JObject m, VisualElement metrics, VisualElement trend, VisualElement tech, VisualElement heat)
        {
            metrics.Clear();
            trend.Clear();
            trend.Add(L("기본기 학습은 과제 진행과 매시 기록으로 확인합니다.", "ag-muted"));
            // Sets the minimum height to zero so the trend area fits its single message and
            // reserves no extra space.
            trend.style.minHeight = 0;
            tech.Clear();
            tech.Add(L("기본기 과제 진행", "ag-h3"));
            tech.Add(L($"통과한 과제 {m["passed"]}/{m["total"]} · 매시 기록 {m["hours"]}", null));
            tech.Add(L("기술 비중과 대전 히트맵은 단계별 대전의 평가 지표입니다.", "ag-muted"));
            // Hides heat with DisplayStyle.None rather than clearing it, so it takes no space at
            // all.
            heat.style.display = DisplayStyle.None;
            metrics.Add(Stat("통과한 과제", $"{m["passed"]}/{m["total"]}"));
            metrics.Add(Stat("매시 기록", $"{m["hours"]}"));
            var card = Card("ag-stat");
            card.Add(L("못 넘은 과제", "ag-muted"));
            // Joins the tokens of not_passed with commas. The ?? fallback covers a missing key,
            // but a not_passed value that is not an array would make the cast throw.
            card.Add(L(string.Join(", ", (JArray)m["not_passed"] ?? new JArray()), null));
            metrics.Add(card);
        }
        // 사람·AI 말은 코드 용어 대신 시간으로 표시
        static string Hours(double h) => h < 1 ? $"{h * 60:0}분" : $"{(int)h}시간" + (h % 1 > 0.01 ? " 30분" : "");

        void StartTraining()
        {
            // StartTrainingAsync takes a list of characters, so the one selected character is
            // wrapped in an array.
            var chars = new[] { _char };
            // Without `_endAt` the duration comes from Hours. For example 0.5 gives "30분", 2 gives
            // "2시간", and 2.5 or 1.25 gives "2시간 30분" or "1시간 30분", since any fraction above 0.01
            // adds " 30분". With `_endAt` set, its 'T' separator becomes a space and "종료" is
            // appended. HourChoices[_hoursIdx] is still sent at the call below in both cases.
            var dur = _endAt == null ? Hours(HourChoices[_hoursIdx]) : _endAt.Replace('T', ' ') + " 종료";
            var msg = string.Join(", ", chars.Select(LadderPanel.Kor)) + " · " + (_mode == "ladder" ? "단계별 대전" : "기본기 학습") + " · " + dur + " · 시작점 " + (_startVersion ?? "처음부터") + "로 학습을 시작할까요?";
            Router.Push(new ConfirmDialog(msg, ("시작", () =>
            {
                Router.Back();
                // Removes the question ending from the confirmation text, so the log keeps only
                // the character, mode, duration and start point.
                LogLocal("정보", "학습", "학습 시작 버튼: " + msg.Replace("로 학습을 시작할까요?", ""));
                // When the request completes, Run passes its result string to Notice.
                Run(_agent.StartTrainingAsync(chars, _mode, HourChoices[_hoursIdx],
                    _startVersion, null, _keepLessons, _endAt),
                    r => Notice("학습 시작 요청: " + r));
            }), ("취소", () => Router.Back())));
        }

        void PageProgress()
        {
            // With no thread selected, the last entry of `_asks` is shown. Otherwise the first
            // entry whose thread matches `_selectedThread` is used.
            var row = _selectedThread == null
                ? _asks.LastOrDefault()
                : _asks.FirstOrDefault(row => (string)row["thread"] == _selectedThread);
            // Stops with a placeholder when there are no requests or the selected thread is not
            // found.
            if (row == null) { _page.Add(L("아직 요청이 없습니다.", "ag-muted")); return; }
            string state = (string)row["state"];
            // 질문·상세한 단계·대기 상태·진행 기록
            _page.Add(L((string)row["request"], "ag-h3"));
            // The active card style and the step text are used only while the state is "진행 중". In
            // any other state the card heading is the state itself.
            var act = Card(state == "진행 중" ? "ag-card--active" : "ag-stat");
            act.Add(L(state == "진행 중" ? (string)row["step"] ?? "요청을 읽는 중입니다." : state, "ag-h3"));
            // IsRunningRequestRow decides whether an in-progress row is shown as running or as
            // waiting.
            if (state == "진행 중") act.Add(L(IsRunningRequestRow(row) ? "진행 중" : "대기 중", "ag-muted"));
            _page.Add(act);
            var tl = Card(null);
            tl.Add(L("단계별 진행 기록", "ag-h3"));
            foreach (var e in row["timeline"] as JArray ?? new JArray()) tl.Add(L($"{e["at"]} · {e["message"]}", null));
            // The trace id is "trace_" plus the thread. Rows flagged external get no button to
            // open it.
            var trace = "trace_" + (string)row["thread"];
            if ((bool?)row["external"] != true)
                tl.Add(Btn("상세 기록 보기 →", "ag-btn--link", () => OpenTrace(trace)));
            _page.Add(tl);
            // 검색 결과는 요약 말풍선이 아니라 표로 바로 보여 줍니다.
            if ((string)row["state"] == "확인 대기")
                ApproveRequests((string)row["thread"]);
            // Each catalog result becomes its own table. The tree button inside a table is offered
            // only once the row state is "끝".
            var catalogResults = row["catalog_results"] as JArray;
            if (catalogResults != null)
                foreach (var result in catalogResults) _page.Add(CatalogResultTable(result, state == "끝"));
            // The answer card appears when there is an answer and either no tables exist or the
            // features list is longer than the tables. For example, 2 features with 1 table shows
            // it, and 1 with 1 hides it. A missing features array makes the nullable comparison
            // false.
            if (!string.IsNullOrEmpty((string)row["answer"])
                && (catalogResults == null || catalogResults.Count == 0
                    || (row["features"] as JArray)?.Count > catalogResults.Count))
            {
                var ans = Card(null);
                ans.Add(L("답", "ag-h3"));
                ans.Add(L((string)row["answer"], null));
                _page.Add(ans);
                // Source choices are attached under the answer only while the row waits for more
                // input.
                if ((string)row["state"] == "추가 입력 대기") AddSourceChoices(ans, row);
            }
        }

        /// <summary>
        /// Builds one result card: a header row, one row per saved version, and an optional
        /// per-stage detail table under each version.
        /// </summary>
        VisualElement CatalogResultTable(JToken result, bool completed)
        {
            // Formats a rate with "P1", so 0.4567 becomes 45.7% in the current culture's percent
            // form. A null or missing token shows "기록 없음".
            static string Rate(JToken token) => ((double?)token)?.ToString("P1") ?? "기록 없음";
            var card = Card(null);
            var rows = result["rows"] as JArray ?? new JArray();
            var stage = (int?)result["stage"];
            // The column title uses an explicit scope first, then the stage number (3 gives
            // "3스테이지"), then empty. Empty blanks the fourth column's header and values, but the
            // column keeps its width of 20.
            var scope = (string)result["scope"] ?? (stage.HasValue ? $"{stage}스테이지" : "");
            var showStage = !string.IsNullOrEmpty(scope);
            card.Add(L($"검색 결과 {rows.Count}건", "ag-h3"));
            // Main table column widths are 48/16/16/20, which add up to 100. The detail table
            // below uses 40/30/30.
            card.Add(Tr(true, ("저장본", 48), ("최고 도달", 16), ("전체 승률", 16), (showStage ? scope + " 승률" : "", 20)));
            foreach (var item in rows)
            {
                card.Add(Tr(false,
                    ((string)item["version"], 48),
                    ((string)item["best_stage"] ?? "기록 없음", 16),
                    (Rate(item["win_rate"]), 16),
                    (showStage ? Rate(item["stage_rate"]) : "", 20)));
                // Detail rows are shown only when stage_rows is an array. An empty array shows a
                // "no records" note, and a missing key adds nothing.
                if (item["stage_rows"] is JArray detailRows)
                {
                    if (detailRows.Count == 0) card.Add(L("스테이지별 학습 경기 기록이 없습니다.", "ag-muted"));
                    else
                    {
                        card.Add(Tr(true, ("스테이지", 40), ("승률", 30), ("전적", 30)));
                        foreach (var detailRow in detailRows)
                            card.Add(Tr(false,
                                ($"{detailRow["stage"]}스테이지", 40),
                                (Rate(detailRow["rate"]), 30),
                                ($"{detailRow["matches"]}전 {detailRow["wins"]}승", 30)));
                    }
                }
            }
            // The tree button is offered only for finished requests; see AddCatalogTreeButton for
            // the further row checks.
            if (completed) AddCatalogTreeButton(card, result);
            return card;
        }

        /// <summary>
        /// Adds a button only when the result has exactly one row with a non-empty version. The
        /// generated request names a single saved version, so zero or several rows give no button.
        /// </summary>
        void AddCatalogTreeButton(VisualElement container, JToken result)
        {
            var rows = result["rows"] as JArray;
            if (rows == null || rows.Count != 1) return;
            var version = (string)rows[0]["version"];
            if (string.IsNullOrEmpty(version)) return;
            // 표 확인이 끝나야 버튼을 누를 수 있습니다. 에이전트 요약 문장은 필요 없습니다.
            var create = Btn("트리 생성", "ag-btn--primary",
                () => { if (_sending == null) SendRequest(version + " 저장본으로 행동 트리 만들어줘"); });
            // The click sends the request only when `_sending` is null, so clicking while another
            // request is in flight does nothing.
            create.tooltip = version + " 저장본으로 트리 생성";
            create.style.marginTop = 8;
            container.Add(create);
        }

        void OpenTreeLibrary() => Show(8);

        /// <summary>
        /// Runs the action through Root's UI Toolkit scheduler after delayMs milliseconds.
        /// </summary>
        void Schedule(long delayMs, Action action) => Root.schedule.Execute(action).StartingIn(delayMs);

        /// <summary>
        /// Opens at most one play screen for a request this screen started itself, and only while
        /// this screen is on top of the router.
        /// </summary>
        void OpenRequestedPlay(JArray requests)
        {
            if (Router.Top != this || _localRequests.Count == 0) return;
            foreach (var row in requests)
            {
                var thread = (string)row["thread"];
                var state = (string)row["state"];
                // Rows still running or awaiting confirmation are skipped before Remove runs, so
                // they stay tracked. Any other state removes the thread from `_localRequests`.
                // Only rows in state "끝" that were actually removed go on to the switch below.
                if (state == "진행 중" || state == "확인 대기" || !_localRequests.Remove(thread)
                    || state != "끝") continue;
                // The first known play_screen value opens its screen and returns. An unknown value
                // falls through and the loop moves to the next row.
                switch ((string)row["play_screen"])
                {
                    case "bt_play": OpenTreeLibrary(); return;
                    case "ai_play": Router.Push(new AiPlayMenuScreen()); return;
                    case "anomaly_play": Show(10); return;
                }
            }
        }

        /// <summary>
        /// Returns false without opening anything when the tree has no path or character, or when
        /// the path resolved under ProjectPaths.Root is not an existing file.
        /// </summary>
        bool StartTreeTest(JToken tree)
        {
            var path = (string)tree["path"];
            var character = (string)tree["character"];
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(character)) return false;
            var absolute = Path.Combine(ProjectPaths.Root, path);
            if (!File.Exists(absolute)) return false;
            var config = MatchConfig.AiMatch(character, Controller.BT, absolute);
            config.Mode = MatchMode.TreeTest;
            // The player-one label uses the tree's selection, or its name when selection is
            // absent.
            config.P1TreeLabel = (string)tree["selection"] ?? (string)tree["name"];
            Router.Push(new DemoScreen(config, "AiPlay"));
            return true;
        }

        /// <summary>
        /// Anomaly play always uses the "ryu" character. A tree label is set only for
        /// behaviour-tree controllers, and warnings raised by the match screen go to the local log
        /// as "경고".
        /// </summary>
        void StartAnomalyPlay(Controller kind, string source, string label)
        {
            var config = MatchConfig.AiMatch("ryu", kind, source);
            config.Mode = MatchMode.Anomaly;
            if (kind == Controller.BT) config.P1TreeLabel = label;
            Router.Push(new DemoScreen(config, "AnomalyPlay",
                message => LogLocal("경고", "이상 검사", message), label));
        }

        /// <summary>
        /// The picker starts with a placeholder at index 0 and the RL versions. Behaviour trees are
        /// appended only after the "trees" request returns, so picker index minus one always points
        /// into entries. For example, with 2 RL models and 1 tree, index 3 selects entries[2], the
        /// tree.
        /// </summary>
        void PageAnomalyPlay()
        {
            var panel = Card(null);
            _page.Add(panel);
            panel.Add(L("이상 검출 플레이 · 류 AI 선택", "ag-h2"));
            var entries = AiSide.Versions("ryu")
                .Select(model => (Label: "학습본 · " + model.Name + " · " + model.Id,
                    Kind: Controller.RL, Source: model.Id))
                .ToList();
            var choices = new List<string> { "류 AI를 선택하세요" };
            choices.AddRange(entries.Select(entry => entry.Label));
            var picker = new DropdownField("류 AI", choices, 0) { style = { maxWidth = 700 } };
            panel.Add(picker);
            var notice = L("행동 트리 목록을 불러오는 중입니다.", "ag-muted");
            panel.Add(notice);
            var start = Btn("대전 시작", "ag-btn--primary", () =>
            {
                // Ignores the placeholder and any index outside entries.
                if (picker.index <= 0 || picker.index > entries.Count) return;
                var entry = entries[picker.index - 1];
                // Checks the tree file again at click time, because it could be removed after the
                // list was built.
                if (entry.Kind == Controller.BT && !File.Exists(entry.Source))
                {
                    notice.text = "선택한 행동 트리 파일을 찾을 수 없습니다.";
                    return;
                }
                StartAnomalyPlay(entry.Kind, entry.Source, entry.Label);
            });
            // The button stays disabled until a non-placeholder choice is made.
            start.SetEnabled(false);
            picker.RegisterValueChangedCallback(_ => start.SetEnabled(picker.index > 0));
            panel.Add(start);
            Run(_agent.GetAsync("trees"), response =>
            {
                // 연결 확인 결과가 늦게 도착해도 이미 나간 화면을 되살리지 않습니다.
                if (panel.parent == null) return;
                // A response without an items array leaves only the RL entries and shows a failure
                // notice.
                var trees = SafeParse(response)["items"] as JArray;
                if (trees == null) { notice.text = "행동 트리 목록을 불러오지 못했습니다."; return; }
                // Keeps ryu trees that have a path, turns the path into an absolute one under
                // ProjectPaths.Root, and drops trees whose file does not exist.
                var bt = trees
                    .Where(tree => (string)tree["character"] == "ryu" && !string.IsNullOrEmpty((string)tree["path"]))
                    .Select(tree => (Label: "행동 트리 · " + ((string)tree["selection"] ?? (string)tree["name"]),
                        Kind: Controller.BT, Source: Path.Combine(ProjectPaths.Root, (string)tree["path"])))
                    .Where(entry => File.Exists(entry.Source))
                    .ToList();
                entries.AddRange(bt);
                // Copies the original choices and appends the tree labels, so the dropdown order
                // matches entries and the index mapping holds.
                var refreshed = new List<string>(choices);
                refreshed.AddRange(bt.Select(entry => entry.Label));
                picker.choices = refreshed;
                // Clears the notice when at least one entry exists, otherwise reports that none
                // can run.
                notice.text = entries.Count == 0 ? "실행 가능한 류 AI가 없습니다." : "";
            });
        }

        /// <summary>
        /// Lists stored trees as toggles and loads the campaign start stages. It then posts the
        /// checked tree paths and opens the match screen.
        /// </summary>
        void TreeLibrary()
        {
            var panel = Card(null);
            _page.Add(panel);
            panel.Add(L("행동 트리 테스트", "ag-h2"));
            var loading = L("트리 목록을 불러오는 중입니다.", "ag-muted");
            panel.Add(loading);
            Run(_agent.GetAsync("trees"), response =>
            {
                // The loading line is removed before either the failure or the success branch
                // runs.
                panel.Remove(loading);
                var trees = SafeParse(response)["items"] as JArray;
                if (trees == null) { panel.Add(L("트리 목록을 불러오지 못했습니다.", "ag-muted")); return; }
                // Trees without a path or character are dropped. The label shows "류" for ryu and
                // "켄" for any other character, then selection or name, then fitness as a P1 rate.
                var valid = trees
                    .Where(tree => !string.IsNullOrEmpty((string)tree["path"]) && !string.IsNullOrEmpty((string)tree["character"]))
                    .Select(tree => (Path: (string)tree["path"],
                        Label: ((string)tree["character"] == "ryu" ? "류" : "켄") + " · " +
                        ((string)tree["selection"] ?? (string)tree["name"]) + " · 승률 " +
                        (((double?)tree["fitness"])?.ToString("P1") ?? "기록 없음")))
                    .ToList();
                var selected = new List<string>();
                if (valid.Count == 0) panel.Add(L("테스트할 트리가 없습니다. 저장본에 트리를 생성하거나 행동 트리 만들기를 실행하세요.", "ag-muted"));
                else
                {
                    var checks = new List<Toggle>();
                    // Toggles are added in the same order as valid, so a toggle's index later
                    // finds its path and label.
                    foreach (var (path, label) in valid)
                    {
                        var check = new Toggle(label) { value = false };
                        panel.Add(check);
                        checks.Add(check);
                    }
                    var counter = L("0개 선택됨", "ag-muted");
                    var selectionActions = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, alignItems = Align.Center } };
                    // Each tuple gives a class suffix, the button text and the value to set: 1
                    // checks every toggle and 0 clears them.
                    foreach (var (selection, text, next) in new[] { ("all", "전체 선택", 1), ("none", "전체 지우기", 0) })
                        selectionActions.Add(Btn(text, "ag-btn--choice AgentTreeSelect-" + selection, () =>
                        {
                            foreach (var check in checks) check.value = next == 1;
                            counter.text = next + "개 선택됨";
                        }));
                    panel.Add(selectionActions);
                    foreach (var check in checks) check.RegisterValueChangedCallback(_ =>
                        counter.text = checks.Count(item => item.value) + "개 선택됨");
                    panel.Add(counter);
                    // The campaign dropdown starts empty and gets its options from FillCampaign.
                    var campaign = new DropdownField(
                        "맨 아래에서 위까지 승급 · 트리를 담당 스테이지에 배정합니다", new List<string>(), 0) { style = { maxWidth = 600 } };
                    panel.Add(campaign);
                    var campaignEnd = new TextElement { style = { color = new Color(1f, 0.82f, 0.72f, 1f), whiteSpace = WhiteSpace.Normal } };
                    panel.Add(campaignEnd);

                    // With a null state the items list is empty, so the label lambda never reads
                    // state. Without last_stage every option reads "처음부터 시작". When there are
                    // options, the last one is selected.
                    void FillCampaign(JToken state)
                    {
                        var items = state?["items"] as JArray ?? new JArray();
                        campaign.choices = items.Select(item => state["last_stage"] == null
                            ? "처음부터 시작" : (string)item["label"]).ToList();
                        if (items.Count > 0) campaign.index = items.Count - 1;
                    }

                    // Explains the campaign end only when the state reports a last stage;
                    // otherwise the text is cleared.
                    void ValidateCampaign(JToken state)
                    {
                        var last = state?["last_stage"];
                        campaignEnd.text = last == null ? "" :
                            "마지막 경기(" + (string)last["versus"]
                            + ")가 " + (string)last["score"] + "로 승급 기준 미만입니다. 정보 화면에 표시한 모델 로딩 시간 + 29초 후에는 100% 효율 AI가 ("
                            + (string)state["end_stage_label"] + ", " + (string)last["versus"]
                            + ") 경기하고 점수와 승급 여부를 행동 트리에 합산합니다.";
                    }

                    // Calls both helpers with null so the dropdown and message start empty while
                    // the request is pending.
                    FillCampaign(null);
                    ValidateCampaign(null);
                    Run(_agent.GetAsync("tree-campaign"), response =>
                    {
                        var state = SafeParse(response);
                        // A null panel means the dropdown is no longer attached to a live panel,
                        // so the response is ignored.
                        if (campaign.panel == null) return;
                        FillCampaign(state);
                        ValidateCampaign(state);
                    });
                    var start = Btn("선택한 트리 테스트", "ag-btn--primary", () =>
                    {
                        // Collects the indices of checked toggles, which map back into valid.
                        var indices = checks.Select((check, index) => (check, index))
                            .Where(item => item.check.value).Select(item => item.index).ToArray();
                        if (indices.Length == 0)
                        {
                            counter.text = "테스트할 트리를 선택하세요.";
                            return;
                        }
                        var displays = indices.Select(index => valid[index].Label).ToArray();
                        // Names at most two trees and counts the rest, so 5 trees show two labels
                        // plus " 외 3개". The stage is Max(1, campaign.index), so index 0 and index
                        // 1 both give stage 1, and index 3 gives stage 3.
                        var message = $"{string.Join(", ", displays.Take(2))}{(displays.Length > 2 ? $" 외 {displays.Length - 2}개" : "")} 트리로 "
                            + $"{Mathf.Max(1, campaign.index)}스테이지 대전을 시작할까요?";
                        Router.Push(new ConfirmDialog(message, ("시작", () =>
                        {
                            // Closes the dialog first. The POST is scheduled 200 ms later, while
                            // the "trees" marker, the match screen push and the log run right
                            // away.
                            Router.Back();
                            // 화면 이동보다 아주 조금 늦게 보내야 대전 화면이 새로 수신 마당을 엽니다.
                            Schedule(200, () => _agent.PostAsync("tree-test/start", JsonConvert.SerializeObject(new
                            {
                                tree_paths = indices.Select(index => valid[index].Path).ToArray(),
                                campaign_first_stage = Mathf.Max(1, campaign.index),
                            })));
                            // Marks "trees" in `_localRequests`.
                            _localRequests.Add("trees");
                            Router.Push(new DemoScreen(null, "BtPlay", null));
                            LogLocal("정보", "에이전트", displays.Length + "개를 우승 저장본과 대전하는 승급전을 요청했습니다.");
                        }), ("취소", () => Router.Back())));
                    });
                    // Starts disabled and is enabled whenever any toggle is checked.
                    start.SetEnabled(false);
                    foreach (var check in checks) check.RegisterValueChangedCallback(_ =>
                        start.SetEnabled(checks.Any(item => item.value)));
                    panel.Add(start);
                }
                // These links are added to `_page` inside the callback, so they appear only after
                // the tree list responds, whether it loaded or failed.
                _page.Add(Btn("만들기 화면으로 →", "ag-btn--secondary", () => Show(6)));
                _page.Add(Btn("플레이 메뉴 →", "ag-btn--secondary", () => Router.Push(new AiPlayMenuScreen())));
            });
        }

        // ── 결과·승인
        void PageResults()
        {
            // A results header with a link to model management.
            _page.Add(Row(L("결과", "ag-h2"), Grow(),
                Btn("모델 관리 (버전 목록·이름·메모·삭제·평가 비교) →", "ag-btn--link",
                    () => Router.Push(new ModelManagementScreen()))));
            // Finished requests are shown in reverse `_asks` order, so the last entry, which
            // PageProgress also picks by default, comes first.
            foreach (var item in _asks.Where(x => (string)x["state"] == "끝").Reverse())
            {
                var panel = Card(null);
                panel.Add(Row(L((string)item["request"], "ag-h3"), Grow(), L((string)item["started"], "ag-muted")));
                panel.Add(L((string)item["answer"], null));
                _page.Add(panel);
            }
            // 등록 목록을 결과 탭으로(승인과 등록은 결과다)
            var reg = Card(null);
            reg.Add(L("등록 목록 (승인된 추천 저장본 · BT 파일)", "ag-h3"));
            _page.Add(reg);
            // Registered items are listed newest first. Label falls back to name and version falls
            // back to path, and "없음" is shown when the list is empty.
            Run(_agent.GetAsync("dashboard"), d =>
            {
                var m = SafeParse(d);
                var all = (JArray)m["registered"] ?? new JArray();
                foreach (var r in all.Reverse())
                    reg.Add(L($"{r["approved_at"]} · {r["kind"]} · {r["label"] ?? r["name"]} · {r["version"] ?? r["path"]}", null));
                if (all.Count == 0) reg.Add(L("없음", "ag-muted"));
            });
        }

        // 승인은 에이전트 요청과 학습 추천만. 등록 목록은 결과 탭으로(승인과 등록은 결과)
        void PageApprove()
        {
            // Picking a sub-tab stores its index in `_approveSub` and rebuilds the page through
            // Show(4).
            _page.Add(SubTabs(new[] { "에이전트 요청", "학습 추천" }, _approveSub, k =>
            {
                _approveSub = k;
                Show(4);
            }));
            TabPanel();
            // Index 0 shows agent requests; any other index shows training recommendations.
            if (_approveSub == 0) ApproveRequests();
            else ApproveTraining();
        }

        void ApproveRequests(string thread = null)
        {
            // Adds one button that opens the approvals view through OpenApprovals.
            _page.Add(Btn("작업 진행에서 승인 항목 보기 →", "ag-btn--warn", OpenApprovals));
        }

        /// <summary>
        /// picks and pend share indices, so checked toggles give the approved list; toggles [true,
        /// false, true] give [0, 2]. startItem is the first pending "train_start" item whose toggle
        /// is checked.
        /// </summary>
        void Resume(string tid, List<Toggle> picks, JArray pend = null, bool startNow = false)
        {
            var refs = picks.Select((tg, i) => (tg, i)).Where(z => z.tg.value).Select(z => z.i).ToArray();
            var approved = new JArray(refs);
            // 시작 승인은 기록된 명령이 아니라 여기서 고칠 수 있는 변수 값을 돌려줍니다.
            var startItem = (pend != null
                ? pend.Select((p, i) => (p, i)).FirstOrDefault(z =>
                    (string)z.p["kind"] == "train_start"
                    && picks.Count > z.i && picks[z.i].value).p
                : null) as JObject;
            // With nothing checked nothing is sent, even though startItem has already been
            // computed.
            if (approved.Count == 0) return;
            var resume = new JObject { ["thread"] = tid, ["approved"] = approved, ["approved_msg"] = true };
            // 시스템이 승인과 동시에 시작합니다. 결과 기록이 에이전트에게
            // 폼을 다시 쓰게 하지 않으므로, 폼 대신 실제 기기 문장을 보냅니다.
            if (startNow)
            {
                // For an immediate start, the current machine layout's slots and the lesson
                // environments derived from them go into the resume body.
                var layout = MachineLayout.Current(true);
                resume["start_now"] = true;
                resume["slots"] = layout.Slots;
                resume["lesson_envs"] = layout.LadderLessonEnvs(layout.Slots);
            }
            // The thread id is the submission key, so a second approval for the same thread is
            // dropped while the first is pending.
            SubmitApproval(tid, "ask/resume", resume, r =>
            {
                Notice((string)SafeParse(r)["answer"] ?? "승인을 전달했습니다."); // 경과 없는 응답이어도 승인 화면이 사라진 이유를 표시합니다.
                // Without an immediate start, a checked train_start item that carries a start
                // object is passed to FillStart.
                if (!startNow && startItem?["start"] is JObject starting) FillStart(starting);
            });
        }

        /// <summary>
        /// Posts body to path once per key. The continuation may run off the UI thread, so its work
        /// is queued on `_main` instead of touching UI elements directly.
        /// </summary>
        void SubmitApproval(string key, string path, JObject body, Action<string> success = null)
        {
            if (!_submitting.Add(key)) return;
            _agent.PostAsync(path, body.ToString()).ContinueWith(task => _main.Enqueue(() =>
            {
                // The key is released on both success and failure, so the same approval can be
                // submitted again afterwards.
                _submitting.Remove(key);
                _nextPoll = 0;   // 결과가 화면에 전달되면 곧바로 다시 읽습니다.
                // A failed post shows the innermost exception message; success passes the raw
                // response string to the callback.
                if (task.IsFaulted) Notice("승인 처리 실패: " + task.Exception?.GetBaseException().Message);
                else success?.Invoke(task.Result);
            }));
        }
    }
}
