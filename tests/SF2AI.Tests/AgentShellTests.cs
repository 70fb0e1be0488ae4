using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;
using SF2AI.Core.Training;
using SF2AI.UI;
using SF2AI.UI.AgentUI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>The agent shell on the stand-in UI Toolkit, polling the agent server stand-in through AgentClient.Instance.</summary>
    [Collection("project root")]
    public class AgentShellTests
    {
        /// <summary>
        /// Pushes a shell on a router with the project root at root (or, with launcher, starts LauncherApp
        /// as ./sf2ai does and takes its shell), hands it to use with a pump that ticks it (runs frames)
        /// until a condition holds (or 30 s pass), then stops the agent server and restores the root.
        /// </summary>
        internal static void WithShell(string root, Action<AgentShellScreen, Action<Func<bool>>> use, bool launcher = false)
        {
            string before = ProjectPaths.Root;
            ProjectPaths.OverrideRoot(root);
            GameObject go = null;
            try
            {
                AgentShellScreen shell;
                if (launcher)
                {
                    var app = LauncherApp.Create(RunMode.Launcher);
                    go = app.gameObject;
                    shell = Assert.IsType<AgentShellScreen>(app.Router.Top);
                }
                else
                {
                    var doc = (go = new GameObject("AgentShellTests")).AddComponent<UIDocument>();
                    doc.panelSettings = Resources.Load<PanelSettings>("SF2AI/PanelSettings");
                    shell = new AgentShellScreen(() => { });
                    new ScreenRouter(doc.rootVisualElement).Push(shell);
                }
                use(shell, until =>
                {
                    var clock = Stopwatch.StartNew();
                    while (!until() && clock.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        if (launcher) PlayerLoop.RunFrame(); else shell.Tick();
                        Thread.Sleep(20);
                    }
                });
            }
            finally
            {
                var agent = AgentClient.Instance;
                if (agent.Alive) agent.ShutdownAndWait(30);
                for (int i = 0; i < 50 && agent.Alive; i++) Thread.Sleep(100);
                agent.Dispose();
                if (go != null) UnityEngine.Object.Destroy(go);
                ProjectPaths.OverrideRoot(before);
            }
        }

        /// <summary>A new project root with the agent server stand-in laid out (stubs/layout_agent.sh).</summary>
        internal static string AgentRoot()
        {
            string root = Directory.CreateTempSubdirectory("sf2shell_").FullName;
            Process.Start("sh", new[] { Path.Combine(SF2AIProgram.Repo, "stubs", "layout_agent.sh"), root }).WaitForExit();
            return root;
        }

        internal static string[] Texts(VisualElement e) => e.Query<Label>().ToList().Select(l => l.text).ToArray();

        internal static string[] TextsUnder(VisualElement e, string className) =>
            e.Query<VisualElement>(className: className).ToList().SelectMany(x => Texts(x)).ToArray();

        [Fact]
        public void WithoutAgentServerTheFooterSaysDisconnected()
        {
            string root = Directory.CreateTempSubdirectory("sf2shell_").FullName;
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("연결 끊김"));
                    Assert.Contains("연결 끊김", Texts(shell.Root));
                    Assert.Contains("연결 끊김 — 다시 띄우는 중", Texts(shell.Root));
                    Assert.DoesNotContain("에이전트 연결됨", Texts(shell.Root));
                    Assert.False(AgentClient.Instance.Alive);
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void PolledStatusAndAsksBecomeTaskRowsAndChatBubbles()
        {
            string root = AgentRoot();
            try
            {
                // The server resumes the requests it had in progress from its checkpoint.
                var asks = new JArray(
                    new JObject { ["thread"] = "t1", ["request"] = "류 저장본 찾아 줘", ["state"] = "진행 중", ["step"] = "도구 · 저장본 목록", ["steps"] = 2, ["step_at"] = "12:00:01" },
                    new JObject { ["thread"] = "t2", ["request"] = "켄 이상 검사", ["state"] = "진행 중", ["waiting_for_step"] = true, ["step"] = "평가 자리 대기" });
                string checkpoints = Path.Combine(root, "Training", "runs", "agent_log", "checkpoints");
                Directory.CreateDirectory(checkpoints);
                File.WriteAllText(Path.Combine(checkpoints, "asks.json"), asks.ToString());

                WithShell(root, (shell, pump) =>
                {
                    pump(() => TextsUnder(shell.Root, "ag-task").Length > 0 && Texts(shell.Root).Contains("에이전트 연결됨"));
                    var tasks = TextsUnder(shell.Root, "ag-task");
                    Assert.Contains("도구 · 저장본 목록", tasks);      // running: its step, then the request
                    Assert.Contains("류 저장본 찾아 줘", tasks);
                    Assert.Contains("진행 중", tasks);
                    Assert.Contains("대기 중", tasks);                 // waiting for a step: queued
                    Assert.Contains("켄 이상 검사", tasks);
                    Assert.Contains("류 저장본 찾아 줘", TextsUnder(shell.Root, "ag-bubble--me"));
                    Assert.Contains("에이전트 연결됨", Texts(shell.Root));
                    Assert.Contains("작업 1개", Texts(shell.Root));   // the status pill counts the running request only
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void TrainingStatusShowsTheRunSummaryAndItsHeatmap()
        {
            string root = AgentRoot();
            try
            {
                // A run with one evaluated checkpoint in the registry and three recorded matches.
                const string run = "ryu_20261214_01";
                Directory.CreateDirectory(Path.Combine(root, "Training", "runs", run));
                string results = Path.Combine(root, "Training", "results", run);
                Directory.CreateDirectory(results);
                File.WriteAllText(Path.Combine(results, "matches.csv"), "stage,opponent,result\n1,ken,win\n1,ken,lose\n2,chunli,win\n");
                File.WriteAllBytes(Path.Combine(results, "SF2-20000.onnx"), new byte[16]);
                var registry = new ModelRegistry(root);
                var entry = registry.Register(run, "ryu", Path.Combine(results, "SF2-20000.onnx"), convert: false);
                registry.SetEval(entry, new ModelEval { MatchesPlayed = 4, MatchesWon = 3, AvgStage = 2f, EvaluatedAt = "2026-12-14 01:00" });

                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(shell.Root.Query<Button>(className: "ag-tab").ToList().First(b => Texts(b).Contains("학습")));
                    pump(() => Texts(shell.Root).Contains("매시 평가 1회"));
                    Assert.Contains($"{0.75:P0}", Texts(shell.Root));    // the last evaluation's win rate
                    Assert.Contains("매시 평가 1회", Texts(shell.Root));

                    UIToolkitLoop.Click(shell.Root.Query<Button>().ToList().First(b => b.text == "기술 · 히트맵"));
                    pump(() => !Texts(shell.Root).Contains("불러오는 중…"));
                    Assert.Contains("켄", Texts(shell.Root));            // a row per opponent: the matches were read
                    Assert.DoesNotContain("데이터 없음", Texts(shell.Root));
                    Assert.DoesNotContain("불러오는 중…", Texts(shell.Root));
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void TypedKeysTabToATabButtonAndTheChatEnterOpensThePageAndSends()
        {
            string root = AgentRoot();
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    var focus = shell.Root.panel.focusController;
                    void Type(ConsoleKey key, char ch, bool shift = false)
                    {
                        InputSystem.Type(new ConsoleKeyInfo(ch, key, shift, false, false));
                        PlayerLoop.RunFrame();      // the key goes in
                        PlayerLoop.RunFrame();      // and is let go
                    }
                    void TabTo(VisualElement e)
                    {
                        for (int i = 0; i < 300 && focus.focusedElement != e; i++) Type(ConsoleKey.Tab, '\t');
                        Assert.Same(e, focus.focusedElement);
                    }

                    TabTo(shell.Root.Query<Button>(className: "ag-tab").ToList().First(b => Texts(b).Contains("학습")));
                    Type(ConsoleKey.Enter, '\r');
                    Assert.Contains("학습 방식", Texts(shell.Root));         // the training page is open

                    var input = shell.Root.Q<VisualElement>(className: "ag-chat-input").Q<TextField>();
                    TabTo(input);
                    foreach (char c in "류 학습") Type(c == ' ' ? ConsoleKey.Spacebar : default, c);
                    Type(ConsoleKey.Enter, '\r', shift: true);           // Shift+Enter breaks the line
                    foreach (char c in "시작") Type(default, c);
                    Assert.Equal("류 학습\n시작", input.value);
                    Type(ConsoleKey.Enter, '\r');
                    Assert.Equal("", input.value);
                    pump(() => TextsUnder(shell.Root, "ag-bubble--cannot").Contains("할 수 없는 일"));
                    Assert.Contains("류 학습\n시작", TextsUnder(shell.Root, "ag-bubble--me"));
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
