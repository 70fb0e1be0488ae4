/*
 * xUnit tests that drive the agent shell against the agent server from a fresh project root. Each
 * test gets a root from AgentRoot and seeds the files the server reads there: asks.json,
 * loop.json, approvals.jsonl, settings.json or machine_layout.json. It then runs the shell inside
 * WithShell and works it through clicks, control values and typed keys. The assertions check the
 * shown texts, the notices and the files the server writes back. Every test deletes its root in a
 * finally block, so a failed assertion still removes the folder. The "project root" collection
 * keeps these tests from running in parallel with the others in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SF2AI.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static SF2AI.Tests.AgentShellTests;

namespace SF2AI.Tests
{
    /// <summary>The agent shell's jobs against the agent server stand-in: the rules their screens rest on.</summary>
    [Collection("project root")]
    public class AgentShellJobTests
    {
        /// <summary>
        /// Returns the first shown text that starts with "알림 ", or an empty string when there is
        /// none, so a Contains check on it fails as an assertion rather than throwing on null.
        /// </summary>
        static string Notices(VisualElement root) => Texts(root).FirstOrDefault(t => t.StartsWith("알림 ")) ?? "";

        /// <summary>Writes the agent server's records for a new root: its requests and its last training loop.</summary>
        static void Seed(string root, JArray asks, JObject loop)
        {
            // asks.json lives in agent_log/checkpoints and loop.json in agent_log itself; creating
            // the checkpoints folder also creates agent_log, so both writes have their folder.
            string log = Path.Combine(root, "Training", "runs", "agent_log");
            Directory.CreateDirectory(Path.Combine(log, "checkpoints"));
            File.WriteAllText(Path.Combine(log, "checkpoints", "asks.json"), asks.ToString());
            // With a null loop no loop.json is written, so the server starts with no last training
            // loop at all.
            if (loop != null) File.WriteAllText(Path.Combine(log, "loop.json"), loop.ToString());
        }

        /// <summary>
        /// The times are taken relative to now once, when the class is first used: started 5
        /// minutes ago, ended 4 minutes ago, and planned to end 25 minutes ahead. So the loop ended
        /// by request before its end_at, with state 끝남 and an empty queue.
        /// </summary>
        static readonly JObject EndedLoop = new JObject
        {
            ["character"] = "ryu", ["characters"] = new JArray("ryu"), ["mode"] = "ladder", ["run"] = "ryu_ladder_01",
            ["state"] = "끝남", ["started"] = DateTime.Now.AddMinutes(-5).ToString("s"),
            ["end_at"] = DateTime.Now.AddMinutes(25).ToString("s"), ["ended_at"] = DateTime.Now.AddMinutes(-4).ToString("s"),
            ["end_reason"] = "사람 요청", ["queue"] = new JArray(),
        };

        [Fact]
        public void TaskRowsFollowTheStateAndKindFiltersAndAnEndedTrainingHasNoRow()
        {
            // Three requests: t1 is in progress with the feature 학습, t2 is in progress but
            // waiting_for_step, and t3 is finished with an answer.
            string root = AgentRoot();
            try
            {
                Seed(root, new JArray(
                    new JObject { ["thread"] = "t1", ["request"] = "류 학습 기록 정리", ["state"] = "진행 중", ["step"] = "도구 · 학습 기록", ["features"] = new JArray("학습") },
                    new JObject { ["thread"] = "t2", ["request"] = "켄 이상 검사", ["state"] = "진행 중", ["waiting_for_step"] = true, ["step"] = "평가 자리 대기" },
                    new JObject { ["thread"] = "t3", ["request"] = "춘리 저장본 찾기", ["state"] = "끝", ["answer"] = "없음", ["started"] = 1797206400 }), EndedLoop);
                WithShell(root, (shell, pump) =>
                {
                    // t2's row is awaited before anything is checked, because the assertions that
                    // follow read rows the shell draws from the seeded asks.
                    pump(() => TextsUnder(shell.Root, "ag-task").Contains("켄 이상 검사"));
                    Assert.Contains("류 학습 기록 정리", TextsUnder(shell.Root, "ag-task"));
                    Assert.DoesNotContain("류 단계별 대전", TextsUnder(shell.Root, "ag-task"));   // the ended loop is no task
                    // A finished request shows as a clickable row and not as a task card, so it is
                    // looked for under ag-click-row.
                    Assert.Contains("춘리 저장본 찾기", TextsUnder(shell.Root, "ag-click-row"));   // the finished request's row

                    // Finds a state filter by its label; First throws when no toggle has that
                    // label, which fails the test.
                    Toggle Filter(string state) => shell.Root.Query<Toggle>().ToList().First(t => t.label == state);
                    // Clearing 대기 hides t2, the one waiting for a step, while t1 stays because it
                    // is still running.
                    Filter("대기").value = false;
                    Assert.DoesNotContain("켄 이상 검사", TextsUnder(shell.Root, "ag-task"));
                    Assert.Contains("류 학습 기록 정리", TextsUnder(shell.Root, "ag-task"));
                    // Clearing 종료 hides the finished t3 from the click rows.
                    Filter("종료").value = false;
                    Assert.DoesNotContain("춘리 저장본 찾기", TextsUnder(shell.Root, "ag-click-row"));
                    Filter("대기").value = true;
                    // 대기 is turned back on first, so t2 could show again; picking the kind 학습
                    // still leaves only t1, whose features list holds 학습. The Where narrows the
                    // compared texts to the two request texts, so other texts in a card do not
                    // affect the equality.
                    shell.Root.Query<DropdownField>().ToList().First(d => d.label == "작업 종류").value = "학습";
                    Assert.Equal(new[] { "류 학습 기록 정리" }, TextsUnder(shell.Root, "ag-task").Where(t => t.Contains("검사") || t.Contains("정리")));
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void OverviewDoesNotCountAnEndedTrainingAsRunning()
        {
            string root = AgentRoot();
            try
            {
                Seed(root, new JArray(), EndedLoop);
                WithShell(root, (shell, pump) =>
                {
                    // Both the connection text and the ended state text must be shown before the
                    // overview is opened, so the page reads the seeded loop and not an empty
                    // state.
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨") && Texts(shell.Root).Any(t => t.Contains("끝남")));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "운영 현황"));
                    // Finds the stat card by its caption; since the only loop has ended, its big
                    // number has to be 0.
                    var running = shell.Root.Query<VisualElement>(className: "ag-stat").ToList()
                        .First(c => Texts(c).Contains("돌고 있는 작업"));
                    Assert.Equal("0", running.Q<Label>(className: "ag-pix-big").text);
                    Assert.DoesNotContain(Texts(shell.Root), t => t.Contains("지금: 관찰 · 학습 중"));
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void RewardChangeIsRangeCheckedThenSavedWhenItsApprovalIsSubmitted()
        {
            string root = AgentRoot();
            try
            {
                // Copies the repo's Config/agent files into the temporary root, so the shell and
                // server find the agent config there while the reward page is used.
                Directory.CreateDirectory(Path.Combine(root, "Config", "agent"));
                foreach (var f in Directory.GetFiles(Path.Combine(SF2AIProgram.Repo, "Config", "agent")))
                    File.Copy(f, Path.Combine(root, "Config", "agent", Path.GetFileName(f)));
                // Two requests await confirmation: a1 has only an export_bt item, while a2 has
                // export_bt plus a train_start item. No loop is seeded.
                Seed(root, new JArray(
                    new JObject { ["thread"] = "a1", ["request"] = "류 트리 등록", ["state"] = "확인 대기",
                        ["approval_items"] = new JArray(new JObject { ["kind"] = "export_bt", ["label"] = "ryu_bt" }) },
                    new JObject { ["thread"] = "a2", ["request"] = "켄 학습", ["state"] = "확인 대기",
                        ["approval_items"] = new JArray(new JObject { ["kind"] = "export_bt", ["label"] = "ken_bt" },
                            new JObject { ["kind"] = "train_start", ["label"] = "ken" }) }), null);
                WithShell(root, (shell, pump) =>
                {
                    var r = shell.Root;
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨") && Texts(shell.Root).Contains("켄 학습"));
                    // Climbs from the request's heading label through its parents until it reaches
                    // an element holding a Toggle, taken as the request's card. If no ancestor has
                    // one, this dereferences null.
                    VisualElement Card(string request)
                    {
                        VisualElement card = r.Query<Label>(className: "ag-h3").ToList().First(l => l.text == request);
                        while (card.Q<Toggle>() == null) card = card.parent;
                        return card;
                    }
                    // 이대로 시작 only for a card whose training item is checked; nothing checked on a training card reads 취소.
                    Assert.False(ButtonNamed(Card("류 트리 등록"), "이대로 시작").enabledSelf);
                    // a2 has a checked training item, so its start button is enabled; a1 has none,
                    // which is why its start button was disabled.
                    var ken = Card("켄 학습");
                    Assert.True(ButtonNamed(ken, "이대로 시작").enabledSelf);
                    // Unchecking every item leaves no training item checked, so start is disabled
                    // and the card's first button reads 취소.
                    foreach (var pick in ken.Query<Toggle>().ToList()) pick.value = false;
                    Assert.False(ButtonNamed(ken, "이대로 시작").enabledSelf);
                    Assert.Equal("취소", ken.Query<Button>().First().text);
                    // Opens the 학습 tab and then its 보상 조절 page, and waits until the DamageDealt
                    // reward row is drawn.
                    UIToolkitLoop.Click(shell.Root.Query<Button>(className: "ag-tab").ToList().First(b => Texts(b).Contains("학습")));
                    UIToolkitLoop.Click(ButtonNamed(r, "보상 조절"));
                    pump(() => Texts(shell.Root).Contains("Rewards.DamageDealt · +"));
                    VisualElement row = shell.Root.Query<Label>().ToList().First(l => l.text == "Rewards.DamageDealt · +");
                    while (row.Q<TextField>() == null) row = row.parent;
                    var value = row.Q<TextField>();

                    // 9 is outside the allowed 0~5, so the review only posts a blocking notice and
                    // offers no 저장 승인 button.
                    value.value = "9";
                    UIToolkitLoop.Click(ButtonNamed(r, "작업 진행에서 변경값 검토"));
                    Assert.Contains("저장 막힘: Rewards.DamageDealt 범위 밖(0~5)", Notices(shell.Root));
                    Assert.DoesNotContain("저장 승인", shell.Root.Query<Button>().ToList().Select(b => b.text));

                    // 2 is inside 0~5: the review lists the change, approving it saves preset
                    // agent_ryu_ladder, and the change line is then cleared.
                    value.value = "2";
                    UIToolkitLoop.Click(ButtonNamed(r, "작업 진행에서 변경값 검토"));
                    Assert.Contains("Rewards.DamageDealt → 2", Texts(shell.Root));
                    UIToolkitLoop.Click(ButtonNamed(r, "저장 승인"));
                    pump(() => Notices(shell.Root).Contains("보상 조절 저장"));
                    Assert.Contains("보상 조절 저장: agent_ryu_ladder", Notices(shell.Root));
                    Assert.DoesNotContain("Rewards.DamageDealt → 2", Texts(shell.Root));
                    // The saved value is read back from Training/presets/agent_ryu_ladder.json as
                    // the number 2.0.
                    var preset = JObject.Parse(File.ReadAllText(Path.Combine(root, "Training", "presets", "agent_ryu_ladder.json")));
                    Assert.Equal(2.0, (double)preset["Rewards"]["DamageDealt"]);
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void LogDockSortsByTypeSeverityAndFiltersByTypeAndKind()
        {
            string root = AgentRoot();
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    // Return is sent as a key event on the chat input's TextField; the server
                    // cannot do this request, so it is logged as a warning.
                    var input = shell.Root.Q<VisualElement>(className: "ag-chat-input").Q<TextField>();
                    input.value = "켄 이상 검사";
                    input.SendEvent(KeyDownEvent.GetPooled('\n', KeyCode.Return, EventModifiers.None));
                    pump(() => Texts(shell.Root).Any(t => t.StartsWith("경고 1")));   // the request it cannot do is a warning
                    UIToolkitLoop.Click(shell.Root.Query<Button>(className: "ag-tab").ToList().First(b => Texts(b).Contains("로그")));

                    // Levels and Kinds read each log row's level and category labels, in the order
                    // the rows are currently drawn.
                    string[] Levels() => shell.Root.Query<VisualElement>(className: "ag-logtable-row").ToList()
                        .Select(row => row.Q<Label>(className: "ag-logcol-level").text).ToArray();
                    string[] Kinds() => shell.Root.Query<VisualElement>(className: "ag-logtable-row").ToList()
                        .Select(row => row.Q<Label>(className: "ag-logcol-category").text).ToArray();
                    Assert.Contains("정보", Levels());
                    Assert.Contains("경고", Levels());

                    // The sort button is the one that also carries the level column's class.
                    // Clicks cycle through ascending, descending and off; ascending puts 정보 first
                    // and 경고 last, which follows severity and not the text.
                    var sort = shell.Root.Query<Button>(className: "ag-log-sort").ToList().First(b => b.ClassListContains("ag-logcol-level"));
                    UIToolkitLoop.Click(sort);                                 // ascending: by severity, not by the words
                    Assert.Equal("타입 ↑", sort.text);
                    Assert.Equal("경고", Levels().Last());
                    Assert.Equal("정보", Levels().First());
                    UIToolkitLoop.Click(sort);                                 // descending
                    Assert.Equal("경고", Levels().First());
                    UIToolkitLoop.Click(sort);                                 // off again
                    Assert.Equal("타입 –", sort.text);

                    var types = shell.Root.Q<RadioButtonGroup>(className: "ag-logtypes");
                    // Choice index 2 in the type group is 경고, so only warning rows remain.
                    types.value = 2;                                           // 경고
                    Assert.Equal(new[] { "경고" }, Levels().Distinct());
                    // Sets the type choice back to index 0 before filtering by the kind 서버.
                    types.value = 0;
                    shell.Root.Query<DropdownField>().ToList().First(d => d.label == "종류").value = "서버";
                    Assert.Equal(new[] { "서버" }, Kinds().Distinct());
                    // 오류만 leaves no rows here, since nothing in this run is an error, so the table
                    // shows its empty message.
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "오류만"));
                    Assert.Empty(Levels());
                    Assert.Contains("조건에 맞는 로그가 없습니다.", Texts(shell.Root));
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void RequestDetailAndResultsShowTheServersRecords()
        {
            string root = AgentRoot();
            try
            {
                // One finished request carrying a timeline entry and a catalog result with one
                // row, the data the detail page draws from.
                Seed(root, new JArray(new JObject
                {
                    ["thread"] = "t1", ["request"] = "류 저장본 찾기", ["state"] = "끝", ["answer"] = "류 저장본 1개를 찾았습니다",
                    ["started"] = "2026-12-14 01:00:00",
                    ["timeline"] = new JArray(new JObject { ["at"] = "01:00:01", ["message"] = "도구 · 저장본 목록" }),
                    ["catalog_results"] = new JArray(new JObject { ["rows"] = new JArray(new JObject { ["version"] = "ryu_v3", ["best_stage"] = "5", ["win_rate"] = 0.5 }) }),
                }), null);
                // Formatting.None keeps the approval object on one line, as one record of a .jsonl
                // file needs.
                File.WriteAllText(Path.Combine(root, "Training", "runs", "agent_log", "approvals.jsonl"),
                    new JObject { ["kind"] = "preset", ["preset"] = "agent_ryu_ladder", ["time"] = "2026-12-14 02:00:00" }.ToString(Formatting.None) + "\n");
                WithShell(root, (shell, pump) =>
                {
                    pump(() => TextsUnder(shell.Root, "ag-click-row").Contains("류 저장본 찾기"));
                    // Clicking the finished request's row opens its detail page.
                    UIToolkitLoop.Click(shell.Root.Query<VisualElement>(className: "ag-click-row").ToList().First(r => Texts(r).Contains("류 저장본 찾기")));
                    Assert.Contains("01:00:01 · 도구 · 저장본 목록", Texts(shell.Root));    // the detail: its timeline
                    Assert.Contains("검색 결과 1건", Texts(shell.Root));                    // and its catalog table
                    Assert.Contains("ryu_v3", Texts(shell.Root));
                    // win_rate 0.5 is formatted with the same P1 format the check uses, so the
                    // expected text follows the current culture, for example "50.0 %".
                    Assert.Contains($"{0.5:P1}", Texts(shell.Root));
                    Assert.Contains("트리 생성", shell.Root.Query<Button>().ToList().Select(b => b.text));
                    Assert.Contains("상세 기록 보기 →", shell.Root.Query<Button>().ToList().Select(b => b.text));

                    // Returns to the task page, then opens results; the approval line joins time,
                    // kind, preset name and the preset's path with " · ".
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "← 작업 진행"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "결과 · 등록본"));
                    pump(() => Texts(shell.Root).Any(t => t.Contains("agent_ryu_ladder")));
                    Assert.Contains("류 저장본 1개를 찾았습니다", Texts(shell.Root));       // the finished request's answer
                    Assert.Contains("2026-12-14 02:00:00 · preset · agent_ryu_ladder · Training/presets/agent_ryu_ladder.json", Texts(shell.Root));
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void HumanStartMakesTheServerStartTheRunAndTheConfirmedStopStopsItWithItsStopFile()
        {
            string root = AgentRoot();
            try
            {
                // The server starts runs with the build folder's SF2AI: here one that waits, so the run stays live until stopped.
                string exe = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Builds", "SF2AI")).FullName, "SF2AI");
                // A shell script that execs sleep for 60 seconds stands as the build's SF2AI.
                // chmod is waited on so the file is executable before the server tries to start
                // it.
                File.WriteAllText(exe, "#!/bin/sh\nexec sleep 60\n");
                System.Diagnostics.Process.Start("chmod", new[] { "+x", exe }).WaitForExit();
                string loopFile = Path.Combine(root, "Training", "runs", "agent_log", "loop.json");
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(TabButton(shell.Root, "학습"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "실행 제어"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "학습 시작 (사람만)"));
                    // Router.Top is the confirmation screen pushed over the shell; its 시작 button
                    // is what actually starts the run.
                    UIToolkitLoop.Click(ButtonNamed(shell.Router.Top.Root, "시작"));
                    // loop.json appears once the server has started the run; it records run
                    // ryu_ladder_01 with 1.0 hours.
                    pump(() => File.Exists(loopFile));
                    var loop = JObject.Parse(File.ReadAllText(loopFile));
                    Assert.Equal("ryu_ladder_01", (string)loop["run"]);
                    Assert.Equal(1.0, (double)loop["hours"]);

                    // Stopping also goes through a confirmation screen. After 중지, the footer shows
                    // the loop as ended, a stop file sits in the run's folder, and loop.json
                    // records the end_reason.
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "학습 중지 (확인창)"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Router.Top.Root, "중지"));
                    pump(() => Texts(shell.Root).Any(t => t.StartsWith("학습: 류 · 끝남")));    // the server's loop, as the footer shows it
                    Assert.True(File.Exists(Path.Combine(root, "Training", "runs", "ryu_ladder_01", "stop")));
                    Assert.Equal("사람 요청", (string)JObject.Parse(File.ReadAllText(loopFile))["end_reason"]);
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void RecommendationWantsADirectionThenShowsTheServersAnswer()
        {
            string root = AgentRoot();
            try
            {
                // An empty run folder gives the recommendation page a run with no earlier run to
                // compare against.
                Directory.CreateDirectory(Path.Combine(root, "Training", "runs", "ryu_ladder_01"));
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "학습 방향 추천"));
                    pump(() => Texts(shell.Root).Contains("비교할 앞 run이 없습니다"));   // the run's cards are in
                    // Asking with no direction written only posts a notice and does not send the
                    // request.
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "추천 받기"));
                    Assert.Contains("방향을 먼저 적으세요", Notices(shell.Root));

                    // After the 편향 줄이기 direction is picked, the request does reach the server,
                    // which answers that a language model is needed.
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "편향 줄이기"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "추천 받기"));
                    pump(() => Notices(shell.Root).Contains("언어 모델"));
                    Assert.Contains("학습 방향 추천은 언어 모델이 필요합니다", Notices(shell.Root));
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ASentRequestAppearsUnderRecordsTraceWithItsFailureReason()
        {
            string root = AgentRoot();
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    TabTo(shell.Root.Q<VisualElement>(className: "ag-chat-input").Q<TextField>());
                    // Each character is typed as a key with no ConsoleKey, and Enter with '\r'
                    // sends the request; the server marks it as something it cannot do.
                    foreach (char c in "켄 기록 정리") Type(default, c);
                    Type(ConsoleKey.Enter, '\r');
                    pump(() => TextsUnder(shell.Root, "ag-bubble--cannot").Contains("할 수 없는 일"));

                    UIToolkitLoop.Click(TabButton(shell.Root, "기록"));
                    pump(() => Texts(shell.Root).Contains("최근 run"));     // 운영: the recent run's row shows its start
                    // The recent run's start is shown as yyyy-MM-dd HH:mm:ss, which the regex
                    // matches exactly.
                    Assert.Contains(Texts(shell.Root), t => Regex.IsMatch(t, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "Trace"));
                    pump(() => Texts(shell.Root).Any(t => t.StartsWith("실패 원인: ")));
                    // In Trace, the request's line ends with its state and text, and its failure
                    // reason names the missing language model.
                    Assert.Contains(Texts(shell.Root), t => t.EndsWith(" · 할 수 없음 · 켄 기록 정리"));
                    Assert.Contains("요청: 켄 기록 정리", Texts(shell.Root));
                    Assert.Contains(Texts(shell.Root), t => t.StartsWith("실패 원인: 언어 모델이 없어 처리하지 못함 · 이 에이전트에는 언어 모델이"));
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void LlmSettingsSaveTheKeyToTheEnvFileAndTheTypedRetriesAndCostCap()
        {
            string root = AgentRoot();
            try
            {
                string settingsFile = Path.Combine(root, "Training", "runs", "agent_log", "settings.json");
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
                // Seeded settings: retries 2 and a cost cap of 10.0. The IntegerField showing 2
                // means the page was drawn from them.
                File.WriteAllText(settingsFile, "{\"retries\": 2, \"cost_cap_usd\": 10.0}");
                WithShell(root, (shell, pump) =>
                {
                    UIToolkitLoop.Click(TabButton(shell.Root, "설정"));
                    pump(() => shell.Root.Q<IntegerField>().value == 2);       // the page as drawn with the server's settings
                    TabTo(shell.Root.Query<TextField>().ToList().First(f => f.label == "키"));
                    foreach (char c in "sk-test") Type(default, c);
                    TabTo(ButtonNamed(shell.Root, "저장 (.env, 없으면 만듦)"));
                    Type(ConsoleKey.Enter, '\r');
                    pump(() => Notices(shell.Root).Contains("키 저장(.env): openai"));
                    Assert.Contains("OPENAI_API_KEY=sk-test", File.ReadAllLines(Path.Combine(root, "tools", "agent_venv", ".env")));

                    // One backspace removes the 2 and typing 5 gives 5. On the cost field, two
                    // backspaces clear "10" and 7 gives 7, which the saved settings.json then
                    // holds.
                    TabTo(shell.Root.Q<IntegerField>());                       // 자동 재시도 (회): 2 → 5
                    Type(ConsoleKey.Backspace, '\b');
                    Type(ConsoleKey.D5, '5');
                    TabTo(shell.Root.Query<FloatField>().ToList().First(f => f.label.StartsWith("비용 상한")));   // 10 → 7
                    Type(ConsoleKey.Backspace, '\b');
                    Type(ConsoleKey.Backspace, '\b');
                    Type(ConsoleKey.D7, '7');
                    TabTo(shell.Root.Query<Button>().ToList().First(b => b.text == "저장"));
                    Type(ConsoleKey.Enter, '\r');
                    pump(() => Texts(shell.Root).Contains("저장됨: 재시도 5회 · 상한 $7"));
                    var settings = JObject.Parse(File.ReadAllText(settingsFile));
                    Assert.Equal(5, (int)settings["retries"]);
                    Assert.Equal(7.0, (double)settings["cost_cap_usd"]);
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void SettingsEnvironmentShowsTheSlotPlanFromTheMachineLayoutFile()
        {
            string root = AgentRoot();
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "Config", "training"));
                // The layout keeps no threads or memory in reserve and gives each environment 4096
                // MB.
                File.WriteAllText(Path.Combine(root, "Config", "training", "machine_layout.json"),
                    "{\"ReserveThreads\": 0, \"PerEnvMemoryMB\": 4096, \"ReserveMemoryMB\": 0, \"CpuTrainerMemoryMB\": 0}");
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(TabButton(shell.Root, "설정"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "게임 연결"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "컨트롤러 · 에뮬레이터 · 환경 · 화면 (기존 설정) →"));
                    var settings = Assert.IsType<SettingsScreen>(shell.Router.Top);
                    // Presses RightArrow until the settings screen is on tab 3, at most as many
                    // times as there are tabs, so a wrong tab order ends the loop instead of
                    // spinning.
                    for (int i = 0; i < SettingsScreen.Tabs.Length && settings.TabIndex != 3; i++) Type(ConsoleKey.RightArrow);
                    Assert.Equal("환경", SettingsScreen.Tabs[settings.TabIndex]);
                    // Threads as this machine has them, memory as the stand-in host reports it (8 GB): 8192 / 4096 = 2.
                    int threads = Math.Min(64, Environment.ProcessorCount);
                    Assert.Contains($"학습 슬롯 {Math.Min(threads, 2)}개 = 스레드 기준 {threads}(스레드 0개 남김), 메모리 기준 2(환경당 4096MB, 0MB 남김) 중 작은 쪽",
                        settings.Root.Q<Label>(className: "page-body").text);
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
