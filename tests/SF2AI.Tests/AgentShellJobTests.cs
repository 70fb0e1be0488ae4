using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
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
        static Button ButtonNamed(VisualElement root, string text) =>
            root.Query<Button>().ToList().First(b => b.text == text || Texts(b).Contains(text));

        static string Notices(VisualElement root) => Texts(root).FirstOrDefault(t => t.StartsWith("알림 ")) ?? "";

        /// <summary>Writes the agent server's records for a new root: its requests and its last training loop.</summary>
        static void Seed(string root, JArray asks, JObject loop)
        {
            string log = Path.Combine(root, "Training", "runs", "agent_log");
            Directory.CreateDirectory(Path.Combine(log, "checkpoints"));
            File.WriteAllText(Path.Combine(log, "checkpoints", "asks.json"), asks.ToString());
            if (loop != null) File.WriteAllText(Path.Combine(log, "loop.json"), loop.ToString());
        }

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
            string root = AgentRoot();
            try
            {
                Seed(root, new JArray(
                    new JObject { ["thread"] = "t1", ["request"] = "류 학습 기록 정리", ["state"] = "진행 중", ["step"] = "도구 · 학습 기록", ["features"] = new JArray("학습") },
                    new JObject { ["thread"] = "t2", ["request"] = "켄 이상 검사", ["state"] = "진행 중", ["waiting_for_step"] = true, ["step"] = "평가 자리 대기" },
                    new JObject { ["thread"] = "t3", ["request"] = "춘리 저장본 찾기", ["state"] = "끝", ["answer"] = "없음", ["started"] = 1797206400 }), EndedLoop);
                WithShell(root, (shell, pump) =>
                {
                    pump(() => TextsUnder(shell.Root, "ag-task").Contains("켄 이상 검사"));
                    Assert.Contains("류 학습 기록 정리", TextsUnder(shell.Root, "ag-task"));
                    Assert.DoesNotContain("류 단계별 대전", TextsUnder(shell.Root, "ag-task"));   // the ended loop is no task
                    Assert.Contains("춘리 저장본 찾기", TextsUnder(shell.Root, "ag-click-row"));   // the finished request's row

                    Toggle Filter(string state) => shell.Root.Query<Toggle>().ToList().First(t => t.label == state);
                    Filter("대기").value = false;
                    Assert.DoesNotContain("켄 이상 검사", TextsUnder(shell.Root, "ag-task"));
                    Assert.Contains("류 학습 기록 정리", TextsUnder(shell.Root, "ag-task"));
                    Filter("종료").value = false;
                    Assert.DoesNotContain("춘리 저장본 찾기", TextsUnder(shell.Root, "ag-click-row"));
                    Filter("대기").value = true;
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
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨") && Texts(shell.Root).Any(t => t.Contains("끝남")));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "운영 현황"));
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
                Directory.CreateDirectory(Path.Combine(root, "Config", "agent"));
                foreach (var f in Directory.GetFiles(Path.Combine(SF2AIProgram.Repo, "Config", "agent")))
                    File.Copy(f, Path.Combine(root, "Config", "agent", Path.GetFileName(f)));
                WithShell(root, (shell, pump) =>
                {
                    var r = shell.Root;
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(shell.Root.Query<Button>(className: "ag-tab").ToList().First(b => Texts(b).Contains("학습")));
                    UIToolkitLoop.Click(ButtonNamed(r, "보상 조절"));
                    pump(() => Texts(shell.Root).Contains("Rewards.DamageDealt · +"));
                    VisualElement row = shell.Root.Query<Label>().ToList().First(l => l.text == "Rewards.DamageDealt · +");
                    while (row.Q<TextField>() == null) row = row.parent;
                    var value = row.Q<TextField>();

                    value.value = "9";
                    UIToolkitLoop.Click(ButtonNamed(r, "작업 진행에서 변경값 검토"));
                    Assert.Contains("저장 막힘: Rewards.DamageDealt 범위 밖(0~5)", Notices(shell.Root));
                    Assert.DoesNotContain("저장 승인", shell.Root.Query<Button>().ToList().Select(b => b.text));

                    value.value = "2";
                    UIToolkitLoop.Click(ButtonNamed(r, "작업 진행에서 변경값 검토"));
                    Assert.Contains("Rewards.DamageDealt → 2", Texts(shell.Root));
                    UIToolkitLoop.Click(ButtonNamed(r, "저장 승인"));
                    pump(() => Notices(shell.Root).Contains("보상 조절 저장"));
                    Assert.Contains("보상 조절 저장: agent_ryu_ladder", Notices(shell.Root));
                    Assert.DoesNotContain("Rewards.DamageDealt → 2", Texts(shell.Root));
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
                    var input = shell.Root.Q<VisualElement>(className: "ag-chat-input").Q<TextField>();
                    input.value = "켄 이상 검사";
                    input.SendEvent(KeyDownEvent.GetPooled('\n', KeyCode.Return, EventModifiers.None));
                    pump(() => Texts(shell.Root).Any(t => t.StartsWith("경고 1")));   // the request it cannot do is a warning
                    UIToolkitLoop.Click(shell.Root.Query<Button>(className: "ag-tab").ToList().First(b => Texts(b).Contains("로그")));

                    string[] Levels() => shell.Root.Query<VisualElement>(className: "ag-logtable-row").ToList()
                        .Select(row => row.Q<Label>(className: "ag-logcol-level").text).ToArray();
                    string[] Kinds() => shell.Root.Query<VisualElement>(className: "ag-logtable-row").ToList()
                        .Select(row => row.Q<Label>(className: "ag-logcol-category").text).ToArray();
                    Assert.Contains("정보", Levels());
                    Assert.Contains("경고", Levels());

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
                    types.value = 2;                                           // 경고
                    Assert.Equal(new[] { "경고" }, Levels().Distinct());
                    types.value = 0;
                    shell.Root.Query<DropdownField>().ToList().First(d => d.label == "종류").value = "서버";
                    Assert.Equal(new[] { "서버" }, Kinds().Distinct());
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "오류만"));
                    Assert.Empty(Levels());
                    Assert.Contains("조건에 맞는 로그가 없습니다.", Texts(shell.Root));
                });
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
