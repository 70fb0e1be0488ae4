/*
 * Tests that drive the agent shell screen end to end, mostly against a project root laid out by
 * the layout_agent.sh script, and assert on visible label texts, the router's top screen and files
 * the app writes. WithShell builds the shell either directly on a ScreenRouter or through
 * LauncherApp. It hands each test a pump that advances frames until a condition holds, and
 * afterwards shuts the agent client down and restores ProjectPaths. The static helpers find
 * labels, tab buttons and named buttons by text, and type keys through the player loop, moving
 * focus with repeated Tab presses. Every test shares process-wide state (ProjectPaths.Root and
 * AgentClient.Instance), so the class sits in the "project root" xUnit collection, whose tests do
 * not run in parallel with each other.
 */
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
            // ProjectPaths is static, so the previous root is kept here and put back in the
            // finally block for the next test in the collection.
            string before = ProjectPaths.Root;
            ProjectPaths.OverrideRoot(root);
            // Stays null until a GameObject exists, so the finally block only destroys something
            // this call made.
            GameObject go = null;
            try
            {
                AgentShellScreen shell;
                if (launcher)
                {
                    // Built the way the real start builds it; Assert.IsType below fails the test
                    // unless the router's top screen is the agent shell.
                    var app = LauncherApp.Create(RunMode.Launcher);
                    go = app.gameObject;
                    shell = Assert.IsType<AgentShellScreen>(app.Router.Top);
                }
                else
                {
                    // Assigning go inside the expression means the finally block can destroy the
                    // object even if loading the panel settings or pushing the screen throws.
                    var doc = (go = new GameObject("AgentShellTests")).AddComponent<UIDocument>();
                    doc.panelSettings = Resources.Load<PanelSettings>("SF2AI/PanelSettings");
                    shell = new AgentShellScreen(() => { });
                    new ScreenRouter(doc.rootVisualElement).Push(shell);
                }
                // The pump checks until before each frame, so a condition that already holds costs
                // no frames; after 30 s it returns without failing, and the asserts that follow
                // report the problem.
                use(shell, until =>
                {
                    var clock = Stopwatch.StartNew();
                    while (!until() && clock.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        // In launcher mode the whole player loop runs, so typed input and app
                        // updates are processed; otherwise only the shell's own Tick is called.
                        if (launcher) PlayerLoop.RunFrame(); else shell.Tick();
                        // With a 20 ms sleep per pass, the 30 s limit allows at most about 1500
                        // passes, and fewer when frames take time.
                        Thread.Sleep(20);
                    }
                });
            }
            finally
            {
                // Runs even when the test body threw, so a failed test does not leave the agent
                // client alive for the next one.
                var agent = AgentClient.Instance;
                if (agent.Alive) agent.ShutdownAndWait(30);
                // After ShutdownAndWait(30), this polls Alive up to 50 times at 100 ms, about 5 s
                // more, before disposing.
                for (int i = 0; i < 50 && agent.Alive; i++) Thread.Sleep(100);
                agent.Dispose();
                if (go != null) UnityEngine.Object.Destroy(go);
                // Restored last, after the agent is down and the UI is destroyed.
                ProjectPaths.OverrideRoot(before);
            }
        }

        /// <summary>A new project root with the agent server stand-in laid out (stubs/layout_agent.sh).</summary>
        internal static string AgentRoot()
        {
            // A unique temporary folder with the "sf2shell_" prefix; each caller deletes it in its
            // own finally block.
            string root = Directory.CreateTempSubdirectory("sf2shell_").FullName;
            // Blocks until the script exits, so the layout is on disk before the shell starts the
            // agent.
            Process.Start("sh", new[] { Path.Combine(SF2AIProgram.Repo, "stubs", "layout_agent.sh"), root }).WaitForExit();
            return root;
        }

        /// <summary>
        /// A Button's own text is not a Label, so this list misses plain button captions;
        /// ButtonNamed checks b.text separately for that reason.
        /// </summary>
        internal static string[] Texts(VisualElement e) => e.Query<Label>().ToList().Select(l => l.text).ToArray();

        /// <summary>
        /// Flattens the label texts of every element carrying the class, keeping duplicates;
        /// asserts only use Contains on the result.
        /// </summary>
        internal static string[] TextsUnder(VisualElement e, string className) =>
            e.Query<VisualElement>(className: className).ToList().SelectMany(x => Texts(x)).ToArray();

        /// <summary>
        /// First throws if no tab carries that name, which fails the test at the lookup rather than
        /// at a later assert.
        /// </summary>
        internal static Button TabButton(VisualElement root, string name) =>
            root.Query<Button>(className: "ag-tab").ToList().First(b => Texts(b).Contains(name));

        /// <summary>
        /// Matches a button by its own text or by a child label; the first match in tree order
        /// wins.
        /// </summary>
        internal static Button ButtonNamed(VisualElement root, string text) =>
            root.Query<Button>().ToList().First(b => b.text == text || Texts(b).Contains(text));

        /// <summary>A key typed at the keyboard, through the frames of the launcher's loop.</summary>
        internal static void Type(ConsoleKey key, char ch = '\0', bool shift = false)
        {
            // Only Shift is set as a modifier; Alt and Control are always false here.
            InputSystem.Type(new ConsoleKeyInfo(ch, key, shift, false, false));
            PlayerLoop.RunFrame();      // the key goes in
            PlayerLoop.RunFrame();      // and is let go
        }

        internal static void TabTo(VisualElement e)
        {
            // Each Tab press costs two frames, and up to 300 presses are tried; if focus never
            // lands on e, Assert.Same fails with the element that does hold focus.
            for (int i = 0; i < 300 && e.panel.focusController.focusedElement != e; i++) Type(ConsoleKey.Tab, '\t');
            Assert.Same(e, e.panel.focusController.focusedElement);
        }

        [Fact]
        public void WithoutAgentServerTheFooterSaysDisconnected()
        {
            // A bare folder without the agent layout, so the shell has no server to reach.
            string root = Directory.CreateTempSubdirectory("sf2shell_").FullName;
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    // Waits for the short disconnected label; the asserts then check that the
                    // longer relaunch notice is also shown and the connected label is not.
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
                // Written before WithShell, so the file is already in place when the shell starts
                // the agent.
                File.WriteAllText(Path.Combine(checkpoints, "asks.json"), asks.ToString());

                WithShell(root, (shell, pump) =>
                {
                    // Waits for both the task rows and the connected label, so neither group of
                    // asserts depends on which one shows up first.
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
                // Three recorded matches, two against ken and one against chunli, so the heatmap
                // has rows to draw.
                File.WriteAllText(Path.Combine(results, "matches.csv"), "stage,opponent,result\n1,ken,win\n1,ken,lose\n2,chunli,win\n");
                File.WriteAllBytes(Path.Combine(results, "SF2-20000.onnx"), new byte[16]);
                var registry = new ModelRegistry(root);
                var entry = registry.Register(run, "ryu", Path.Combine(results, "SF2-20000.onnx"), convert: false);
                // Three wins out of four played gives the 0.75 win rate asserted below; the rate
                // comes from this evaluation, not from the three CSV rows.
                registry.SetEval(entry, new ModelEval { MatchesPlayed = 4, MatchesWon = 3, AvgStage = 2f, EvaluatedAt = "2026-12-14 01:00" });

                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(TabButton(shell.Root, "학습"));
                    pump(() => Texts(shell.Root).Contains("매시 평가 1회"));
                    // Formatted with the current culture, e.g. "75%" or "75 %", so the expected
                    // text follows the same culture the shell formats with.
                    Assert.Contains($"{0.75:P0}", Texts(shell.Root));    // the last evaluation's win rate
                    Assert.Contains("매시 평가 1회", Texts(shell.Root));

                    UIToolkitLoop.Click(shell.Root.Query<Button>().ToList().First(b => b.text == "기술 · 히트맵"));
                    // The heatmap loads after the click; waiting until the loading label is gone
                    // lets the asserts see the finished table.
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
                    // Focus is moved by Tab presses and the tab is opened with Enter, which
                    // exercises the keyboard path instead of a Click.
                    TabTo(TabButton(shell.Root, "학습"));
                    Type(ConsoleKey.Enter, '\r');
                    Assert.Contains("학습 방식", Texts(shell.Root));         // the training page is open

                    var input = shell.Root.Q<VisualElement>(className: "ag-chat-input").Q<TextField>();
                    TabTo(input);
                    // A space is typed as the Spacebar key; every other character goes in with the
                    // default key code and only its char.
                    foreach (char c in "류 학습") Type(c == ' ' ? ConsoleKey.Spacebar : default, c);
                    Type(ConsoleKey.Enter, '\r', shift: true);           // Shift+Enter breaks the line
                    foreach (char c in "시작") Type(default, c);
                    // The Shift+Enter above put a line break between the two typed parts.
                    Assert.Equal("류 학습\n시작", input.value);
                    Type(ConsoleKey.Enter, '\r');
                    // A plain Enter sends the message and empties the field in the same frames.
                    Assert.Equal("", input.value);
                    // The reply comes from the agent, so this waits for a bubble with the
                    // ag-bubble--cannot class holding that text.
                    pump(() => TextsUnder(shell.Root, "ag-bubble--cannot").Contains("할 수 없는 일"));
                    Assert.Contains("류 학습\n시작", TextsUnder(shell.Root, "ag-bubble--me"));
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ChatVenvInstallWithoutAnInterpreterSaysItFailed()
        {
            string root = Directory.CreateTempSubdirectory("sf2shell_").FullName;   // no venv, no installer interpreter
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "운영 현황"));     // its page shows the latest notice
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "에이전트 venv 설치"));
                    // EndsWith is used because the notice carries a prefix before the failure
                    // text, as the assert below spells out.
                    pump(() => Texts(shell.Root).Any(t => t.EndsWith("에이전트 venv 설치 실패")));
                    Assert.Contains(Texts(shell.Root), t => t.StartsWith("최근 알림: ") && t.EndsWith("에이전트 venv 설치 실패"));
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void GameConnectionInstallsTheAgentVenvAndSavesTheClassicChoice()
        {
            string root = AgentRoot();
            // A python.exe link to the system python3 under tools/venv/Scripts, so the installer
            // finds an interpreter at that path.
            Directory.CreateDirectory(Path.Combine(root, "tools", "venv", "Scripts"));
            File.CreateSymbolicLink(Path.Combine(root, "tools", "venv", "Scripts", "python.exe"), "/usr/bin/python3");
            // Kept so the finally block can put the variable back, even if it was unset.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));   // the user's own choice stays as it is
            // The file the launcher writes the picked UI into; the assert below reads it back.
            string choice = Path.Combine(Application.persistentDataPath, "launcher_ui.txt");
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(TabButton(shell.Root, "설정"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "게임 연결"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "에이전트 venv 설치"));
                    // The install finishes asynchronously, and its result dialog is pushed onto
                    // the router when it does.
                    pump(() => shell.Router.Top is ConfirmDialog);
                    var done = Assert.IsType<ConfirmDialog>(shell.Router.Top);
                    Assert.Contains("에이전트 venv 설치를 마쳤습니다.\n이제 에이전트 학습과 자동대전을 실행할 수 있습니다.", Texts(done.Root));
                    // The installer's log under LauncherLog records the import check of the agent
                    // server module.
                    Assert.Contains("import sf2agent.server from Agent/: ok", File.ReadAllText(Path.Combine(root, "LauncherLog", "last_create_agent_venv.txt")));
                    UIToolkitLoop.Click(ButtonNamed(done.Root, "확인"));

                    // Saves the classic choice to the file at choice and updates UiChoice at once,
                    // as the next three asserts check.
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "기존 화면으로 다시 시작"));
                    Assert.Equal("classic", File.ReadAllText(choice));
                    Assert.False(UiChoice.UseAgent);                         // the next start is the classic menu
                    Assert.Contains(Texts(shell.Root), t => t.EndsWith("다음 실행부터 기존 화면으로 시작합니다"));
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TypedSearchShowsTheScoredParagraphsOfTheDocs()
        {
            string root = AgentRoot();
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "Docs"));
                // Three paragraphs: the heading contains the search term once, the second
                // paragraph twice and the third not at all; the asserts expect three fragments
                // searched, scores 2 and 1, and the third paragraph left out.
                File.WriteAllText(Path.Combine(root, "Docs", "design.md"),
                    "# 승급전\n\n트리는 맨 아래 스테이지에서 승급합니다. 승급 기준은 승률입니다.\n\n보상 조절은 학습 탭에서 합니다.\n");
                WithShell(root, (shell, pump) =>
                {
                    // On the settings tab before the first poll: its first LLM list rebuilds the page.
                    UIToolkitLoop.Click(TabButton(shell.Root, "설정"));
                    var first = ButtonNamed(shell.Root, "자료실 (RAG)");
                    // The button found earlier is detached (its panel turns null) once the page is
                    // rebuilt, so the next line looks the button up again on the new page.
                    pump(() => first.panel == null && Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "자료실 (RAG)"));

                    // The search field is found by its label, and focus reaches it by Tab.
                    TabTo(shell.Root.Query<TextField>().ToList().First(f => f.label == "찾을 말"));
                    foreach (char c in "승급") Type(default, c);
                    TabTo(ButtonNamed(shell.Root, "찾기"));
                    Type(ConsoleKey.Enter, '\r');
                    pump(() => Texts(shell.Root).Contains("조각 3개에서 찾음"));
                    // The expected order is highest score first, and only result headers start
                    // with "Docs/".
                    Assert.Equal(new[] { "Docs/design.md · 점수 2", "Docs/design.md · 점수 1" },
                        Texts(shell.Root).Where(t => t.StartsWith("Docs/")));
                    Assert.Contains("트리는 맨 아래 스테이지에서 승급합니다. 승급 기준은 승률입니다.", Texts(shell.Root));
                    Assert.DoesNotContain("보상 조절은 학습 탭에서 합니다.", Texts(shell.Root));
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void RetentionDropdownShowsTheServersWeeksAndSavesThePickedOnes()
        {
            string root = AgentRoot();
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(TabButton(shell.Root, "설정"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "승인 · 기록"));
                    // Taken afresh: the page is rebuilt when the first LLM list comes in.
                    DropdownField Weeks() => shell.Root.Query<DropdownField>().ToList().First(d => d.label == "보관");
                    pump(() => Weeks().value == "4주");                        // the server's retention so far
                    // Setting value raises the change event, which saves the setting through the
                    // agent.
                    Weeks().value = "2주";
                    pump(() => Texts(shell.Root).Any(t => t.EndsWith("로그 보관 2주로 저장")));
                    Assert.Contains(Texts(shell.Root), t => t.EndsWith("로그 보관 2주로 저장"));
                    // The saved retention is read back from the agent's settings.json and must be
                    // the number 2.
                    var settings = JObject.Parse(File.ReadAllText(Path.Combine(root, "Training", "runs", "agent_log", "settings.json")));
                    Assert.Equal(2, (int)settings["retention_weeks"]);
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void TreeTestNeedsAChoiceThenConfirmsOpensBtPlayAndSendsBothTrees()
        {
            string root = AgentRoot();
            try
            {
                // Two trees for the same character, one per folder under Models/ryu, each with an
                // empty tree object.
                foreach (string name in new[] { "공격", "수비" })
                {
                    Directory.CreateDirectory(Path.Combine(root, "Models", "ryu", name));
                    File.WriteAllText(Path.Combine(root, "Models", "ryu", name, "tree.json"),
                        new JObject { ["character"] = "ryu", ["selection"] = name, ["tree"] = new JObject() }.ToString());
                }
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "트리 테스트"));
                    // The tree list fills in after the page opens, so this waits for the toggle of
                    // the second tree.
                    pump(() => shell.Root.Query<Toggle>().ToList().Any(t => t.label == "류 · 수비 · 승률 기록 없음"));
                    var start = ButtonNamed(shell.Root, "선택한 트리 테스트");
                    UIToolkitLoop.Click(start);                               // none chosen: nothing starts
                    Assert.Same(shell, shell.Router.Top);
                    Assert.Contains("0개 선택됨", Texts(shell.Root));

                    // Clicks every tree toggle for that character, here both, which moves the
                    // count to two.
                    foreach (var tree in shell.Root.Query<Toggle>().ToList().Where(t => t.label.StartsWith("류 · "))) UIToolkitLoop.Click(tree);
                    Assert.Contains("2개 선택됨", Texts(shell.Root));
                    UIToolkitLoop.Click(start);
                    var confirm = Assert.IsType<ConfirmDialog>(shell.Router.Top);
                    // The confirm text names both picked trees, in the order of the toggles.
                    Assert.Contains(Texts(confirm.Root), t => t.StartsWith("류 · 공격 · 승률 기록 없음, 류 · 수비 · 승률 기록 없음 트리로 "));
                    UIToolkitLoop.Click(ButtonNamed(confirm.Root, "시작"));
                    // Confirming replaces the top of the router with the demo screen named BtPlay.
                    Assert.Equal("BtPlay", Assert.IsType<DemoScreen>(shell.Router.Top).Name);

                    // Polls the agent's asks list and blocks on .Result; it returns null until an
                    // ask on the "trees" thread exists.
                    JToken Sent() => JArray.Parse(AgentClient.Instance.GetAsync("asks").Result).FirstOrDefault(a => (string)a["thread"] == "trees");
                    pump(() => Sent() != null);
                    // The request names both tree files by their paths relative to the project
                    // root.
                    Assert.Equal("트리 테스트: Models/ryu/공격/tree.json, Models/ryu/수비/tree.json", (string)Sent()["request"]);
                    // Goes back from the demo screen before WithShell tears the shell down.
                    shell.Router.Back();
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void AnomalyPlayWithATreeOpensTheAnomalyMatchOfThatTree()
        {
            string root = AgentRoot();
            try
            {
                // Full path to the tree file; the assert below expects this exact string as the P1
                // model.
                string tree = Path.Combine(root, "Models", "ryu", "공격", "tree.json");
                Directory.CreateDirectory(Path.GetDirectoryName(tree));
                File.WriteAllText(tree, new JObject { ["character"] = "ryu", ["selection"] = "공격", ["tree"] = new JObject() }.ToString());
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "이상 검출 플레이"));
                    var picker = shell.Root.Query<DropdownField>().ToList().First(d => d.label == "류 AI");
                    // The picker's choices fill in after the page opens, so this waits until the
                    // tree entry is offered.
                    pump(() => picker.choices.Contains("행동 트리 · 공격"));
                    picker.value = "행동 트리 · 공격";
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "대전 시작"));

                    var demo = Assert.IsType<DemoScreen>(shell.Router.Top);
                    Assert.Equal("AnomalyPlay", demo.Name);
                    // Comparing a tuple checks the mode, the P1 controller and the P1 model path
                    // in one assert.
                    Assert.Equal((MatchMode.Anomaly, Controller.BT, tree), (demo.Config.Mode, demo.Config.P1, demo.Config.P1Model));
                    // The header label joins the mode's display name and the picked entry with " ·
                    // ".
                    Assert.Contains(MatchConfig.ModeName(MatchMode.Anomaly) + " · 행동 트리 · 공격", Texts(demo.Root));
                    shell.Router.Back();
                });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void StopAllWorkWithNothingRunningShowsTheServersAnswer()
        {
            string root = AgentRoot();
            try
            {
                WithShell(root, (shell, pump) =>
                {
                    pump(() => Texts(shell.Root).Contains("에이전트 연결됨"));
                    UIToolkitLoop.Click(ButtonNamed(shell.Root, "모든 작업 중지"));
                    var confirm = Assert.IsType<ConfirmDialog>(shell.Router.Top);
                    Assert.Contains("돌고 있는 에이전트 학습을 중지할까요? 체크포인트를 저장하고 끝냅니다.", Texts(confirm.Root));
                    // With no training running, the agent answers 409 and the shell shows that
                    // answer as an error notice, as the assert below spells out.
                    UIToolkitLoop.Click(ButtonNamed(confirm.Root, "중지"));
                    Assert.Same(shell, shell.Router.Top);
                    pump(() => Texts(shell.Root).Any(t => t.Contains("돌고 있는 학습이 없습니다")));
                    Assert.Contains(Texts(shell.Root), t => t.EndsWith("에이전트 오류: 에이전트 요청 실패 (409): 돌고 있는 학습이 없습니다"));
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void EscWhileTheAgentTrainsAsksToStopWithASaveThenQuits()
        {
            string root = AgentRoot();
            const string run = "ryu_ladder_01";
            Directory.CreateDirectory(Path.Combine(root, "Training", "runs", run));
            // Stands in for the run's SF2AI launcher: the agent knows it by its id and the run on its command line.
            var launcher = Process.Start("python3", new[] { "-c", "import time; time.sleep(60)", run });
            try
            {
                string loop = Path.Combine(root, "Training", "runs", "agent_log", "loop.json");
                Directory.CreateDirectory(Path.GetDirectoryName(loop));
                // Marks the loop as starting, with an end time an hour ahead, before the shell
                // connects and reads it.
                File.WriteAllText(loop, new JObject
                {
                    ["character"] = "ryu", ["characters"] = new JArray("ryu"), ["mode"] = "ladder", ["run"] = run, ["state"] = "시작 중",
                    ["started"] = DateTime.Now.ToString("s"), ["end_at"] = DateTime.Now.AddHours(1).ToString("s"),
                    ["launcher_pid"] = launcher.Id, ["seen_trainer"] = false, ["stop_requested"] = false, ["queue"] = new JArray(),
                }.ToString());
                WithShell(root, (shell, pump) =>
                {
                    // Waits until the shell shows the training as starting for this character.
                    pump(() => Texts(shell.Root).Any(t => t.StartsWith("학습: 류 · 시작 중")));
                    Type(ConsoleKey.Escape, '\u001b');
                    var confirm = Assert.IsType<ConfirmDialog>(shell.Router.Top);
                    Assert.Contains("에이전트 학습이 돌고 있습니다. 앱을 닫으면 학습을 중지합니다(체크포인트 저장 후 종료).", Texts(confirm.Root));
                    UIToolkitLoop.Click(ButtonNamed(confirm.Root, "학습 중지(저장 후 종료)"));
                    // The shell stays on screen with a waiting label until the agent reports that
                    // the checkpoint is saved.
                    Assert.Contains("체크포인트 저장을 기다리는 중…", Texts(shell.Root));
                    pump(() => Application.QuitCode != null);
                    Assert.Equal(0, Application.QuitCode);                   // the launcher quits once the agent has saved
                    // Quitting went through the agent, which also ended the process started above.
                    Assert.True(launcher.HasExited);
                    var ended = JObject.Parse(File.ReadAllText(loop));
                    // The agent records the end in loop.json, with its state and reason.
                    Assert.Equal(("끝남", "에이전트 종료"), ((string)ended["state"], (string)ended["end_reason"]));
                }, launcher: true);
            }
            finally
            {
                // Kills the sleeping process if the test failed before it ended, so it does not
                // outlive the test.
                if (!launcher.HasExited) launcher.Kill();
                Directory.Delete(root, true);
            }
        }
    }
}
