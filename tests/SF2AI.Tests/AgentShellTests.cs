using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;
using SF2AI.UI;
using SF2AI.UI.AgentUI;
using UnityEngine.UIElements;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>The agent shell on the stand-in UI Toolkit, polling the agent server stand-in through AgentClient.Instance.</summary>
    [Collection("project root")]
    public class AgentShellTests
    {
        /// <summary>Pushes a shell on a router under root and ticks it until until holds (or 30 s pass).</summary>
        static AgentShellScreen RunShell(string root, Func<AgentShellScreen, bool> until)
        {
            string before = ProjectPaths.Root;
            ProjectPaths.OverrideRoot(root);
            try
            {
                var shell = new AgentShellScreen(() => { });
                new ScreenRouter(new VisualElement()).Push(shell);
                var clock = Stopwatch.StartNew();
                while (!until(shell) && clock.Elapsed < TimeSpan.FromSeconds(30)) { shell.Tick(); Thread.Sleep(20); }
                return shell;
            }
            finally
            {
                var agent = AgentClient.Instance;
                if (agent.Alive) agent.ShutdownAndWait(30);
                for (int i = 0; i < 50 && agent.Alive; i++) Thread.Sleep(100);
                agent.Dispose();
                ProjectPaths.OverrideRoot(before);
            }
        }

        static string[] Texts(VisualElement e, string className = null) =>
            e.Query<Label>(className: className).ToList().Select(l => l.text).ToArray();

        static string[] TextsUnder(VisualElement e, string className) =>
            e.Query<VisualElement>(className: className).ToList().SelectMany(x => Texts(x)).ToArray();

        [Fact]
        public void WithoutAgentServerTheFooterSaysDisconnected()
        {
            string root = Directory.CreateTempSubdirectory("sf2shell_").FullName;
            try
            {
                var shell = RunShell(root, s => Texts(s.Root).Contains("연결 끊김"));
                Assert.Contains("연결 끊김", Texts(shell.Root));
                Assert.Contains("연결 끊김 — 다시 띄우는 중", Texts(shell.Root));
                Assert.DoesNotContain("에이전트 연결됨", Texts(shell.Root));
                Assert.False(AgentClient.Instance.Alive);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void PolledStatusAndAsksBecomeTaskRowsAndChatBubbles()
        {
            string repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "stubs", "layout_agent.sh"))) repo = Path.GetDirectoryName(repo);
            string root = Directory.CreateTempSubdirectory("sf2shell_").FullName;
            try
            {
                Process.Start("sh", new[] { Path.Combine(repo, "stubs", "layout_agent.sh"), root }).WaitForExit();
                // The server resumes the requests it had in progress from its checkpoint.
                var asks = new JArray(
                    new JObject { ["thread"] = "t1", ["request"] = "류 저장본 찾아 줘", ["state"] = "진행 중", ["step"] = "도구 · 저장본 목록", ["steps"] = 2, ["step_at"] = "12:00:01" },
                    new JObject { ["thread"] = "t2", ["request"] = "켄 이상 검사", ["state"] = "진행 중", ["waiting_for_step"] = true, ["step"] = "평가 자리 대기" });
                string checkpoints = Path.Combine(root, "Training", "runs", "agent_log", "checkpoints");
                Directory.CreateDirectory(checkpoints);
                File.WriteAllText(Path.Combine(checkpoints, "asks.json"), asks.ToString());

                var shell = RunShell(root, s => TextsUnder(s.Root, "ag-task").Length > 0 && Texts(s.Root).Contains("에이전트 연결됨"));

                var tasks = TextsUnder(shell.Root, "ag-task");
                Assert.Contains("도구 · 저장본 목록", tasks);      // running: its step, then the request
                Assert.Contains("류 저장본 찾아 줘", tasks);
                Assert.Contains("진행 중", tasks);
                Assert.Contains("대기 중", tasks);                 // waiting for a step: queued
                Assert.Contains("켄 이상 검사", tasks);
                Assert.Contains("류 저장본 찾아 줘", TextsUnder(shell.Root, "ag-bubble--me"));
                Assert.Contains("에이전트 연결됨", Texts(shell.Root));
                Assert.Contains("작업 1개", Texts(shell.Root));   // the status pill counts the running request only
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
