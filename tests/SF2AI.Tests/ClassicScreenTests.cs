/*
 * Drives the classic launcher's screens the way a player would. Most tests push a screen onto a
 * ScreenRouter, send MenuCommand values through Dispatch, then read menu rows, screen properties
 * or files under ProjectPaths. ClassicMatchTests run matches on the libretro core inside a
 * UIDocument set up by WithRouter, with Key pressing one keyboard control per router Update; that
 * collection does not run in parallel. ClassicOverviewTests point ProjectPaths at a temp root and
 * restore it afterwards. ClassicLauncherTests start the launcher as its own process under
 * script(1) through TerminalLauncher, type terminal key sequences into it and read back what it
 * shows from a panel file.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SF2AI.Agents;
using SF2AI.Core;
using SF2AI.Core.Training;
using SF2AI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>The classic launcher's jobs through its screens, driven the way ScreenRouter drives them.</summary>
    [Collection("frame loop")]
    public class ClassicScreenTests
    {
        [Fact]
        public void SettingsTabsMoveWithLeftAndRight()
        {
            var router = new ScreenRouter(new VisualElement());
            var settings = new SettingsScreen();
            router.Push(settings);
            // Row 0 is the tab row, where Left and Right change the tab.
            settings.Menu.Select(0);
            router.Dispatch(MenuCommand.Right);
            Assert.Equal(1, settings.TabIndex);
            router.Dispatch(MenuCommand.Left);
            // From tab 1, the first Left goes to tab 0 and the second wraps to the last tab.
            router.Dispatch(MenuCommand.Left);      // the tab row wraps
            Assert.Equal(SettingsScreen.Tabs.Length - 1, settings.TabIndex);
            // The chosen tab also lands in AppSettings.Current.LastSettingsTab at once.
            Assert.Equal(SettingsScreen.Tabs.Length - 1, AppSettings.Current.LastSettingsTab);
        }

        [Fact]
        public void TrainingQueueFollowsTheTickingOrderAndMustNotBeEmpty()
        {
            var router = new ScreenRouter(new VisualElement());
            var screen = new TrainingCharacterScreen();
            router.Push(screen);
            int count = PlaySetupScreen.Characters.Length;
            // Unticks every queued character, any row not starting with "[ ]", so the queue is
            // empty whatever the settings held.
            for (int i = 0; i < count; i++)
                if (!screen.Menu.Items[i].text.StartsWith("[ ]")) { screen.Menu.Select(i); router.Dispatch(MenuCommand.Submit); }

            // The row right after the character rows is the next button.
            screen.Menu.Select(count);                  // ▶ 다음 with nobody queued
            router.Dispatch(MenuCommand.Submit);
            // An empty queue opens a ConfirmDialog instead of moving on; Submit on it returns to
            // this screen.
            Assert.IsType<ConfirmDialog>(router.Top);
            router.Dispatch(MenuCommand.Submit);
            Assert.Same(screen, router.Top);

            // Queue numbers follow the ticking order: row 4 ticked first shows [1], row 0 second
            // shows [2].
            screen.Menu.Select(4); router.Dispatch(MenuCommand.Submit);
            screen.Menu.Select(0); router.Dispatch(MenuCommand.Submit);
            Assert.StartsWith("[1]", screen.Menu.Items[4].text);
            Assert.StartsWith("[2]", screen.Menu.Items[0].text);
        }

        [Fact]
        public void PresetsLoadKeepingTheQueueAndSaveItOnce()
        {
            string file = Path.Combine(ProjectPaths.Training, "presets", "agent_classic_test.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file names ken, MaxSteps 30000 and a damage reward of 1.5.
            File.WriteAllText(file, "{ \"Characters\": [\"ken\"], \"MaxSteps\": 30000, \"AirDecisionFrames\": 0, \"Rewards\": { \"DamageDealt\": 1.5 } }");
            try
            {
                // The live preset queues guile and resumes a run; loading must keep the queue,
                // take the file's other settings and clear RunId and Resume.
                var preset = new TrainingPreset { Characters = new List<string> { "guile" }, RunId = "guile_01", Resume = true };
                var router = new ScreenRouter(new VisualElement());
                var screen = new TrainingScreen(TrainingService.Instance, preset);
                router.Push(screen);
                screen.Menu.Select(screen.Menu.Items.ToList().FindIndex(b => b.text.StartsWith("프리셋 불러오기")));
                var row = screen.Menu.Items[screen.Menu.Index];
                // Right cycles the load row through the preset names, at most 100 times, until it
                // shows agent_classic_test.
                for (int i = 0; i < 100 && !row.text.EndsWith("agent_classic_test"); i++) router.Dispatch(MenuCommand.Right);
                router.Dispatch(MenuCommand.Submit);

                Assert.Equal(30000, preset.MaxSteps);
                // The file's ken is ignored: the queue stays guile.
                Assert.Equal(new[] { "guile" }, preset.Characters);
                Assert.False(preset.Resume);
                Assert.Equal("", preset.RunId);
                // The reward rows show the loaded values and adjust the live preset.
                screen.Menu.Select(screen.Menu.Items.ToList().FindIndex(b => b.text.StartsWith("보상: 준 데미지 계수")));
                Assert.Equal("보상: 준 데미지 계수 1.5", screen.Menu.Items[screen.Menu.Index].text);
                // One Right adds 0.25 to the reward: 1.5 becomes 1.75.
                router.Dispatch(MenuCommand.Right);
                Assert.Equal(1.75f, preset.Rewards.DamageDealt);

                // Saved over the chosen file, the queue goes in once, as -train reads it back.
                screen.Menu.Select(screen.Menu.Items.ToList().FindIndex(b => b.text.StartsWith("프리셋으로 저장")));
                router.Dispatch(MenuCommand.Submit);
                // Reading the saved file back gives guile once; a second copy of the queue would
                // show as a second entry.
                Assert.Equal(new[] { "guile" }, TrainingPreset.Load("agent_classic_test").Characters);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void AiPlayVersusTakesKenOrRyuForKen()
        {
            var router = new ScreenRouter(new VisualElement());
            var menu = new AiPlayMenuScreen();
            router.Push(menu);
            // Row 2 is the mode; versus gives P2 ken by default.
            menu.Menu.Select(2);                    // mode: arcade → versus
            router.Dispatch(MenuCommand.Right);
            Assert.Equal("ken", menu.BuildConfig().P2Char);

            menu.Menu.Select(0);
            // Cycles P1 to ken; P2 then becomes ryu and stays a CPU.
            for (int i = 0; i < 20 && !menu.Menu.Items[0].text.Contains("켄"); i++) router.Dispatch(MenuCommand.Right);
            var cfg = menu.BuildConfig();
            Assert.Equal(("ken", "ryu", Controller.Cpu), (cfg.P1Char, cfg.P2Char, cfg.P2));
        }

        [Fact]
        public void AiPlayEvaluationRefusesTheBtAndStoresTheEvalOfARegisteredVersion()
        {
            // A converted ryu version in the registry the menu lists (an exported policy of the run "classic_eval"), and ryu's stage-1 start.
            string results = Path.Combine(ProjectPaths.Training, "results");
            string onnx = AgentsTests.ExportedCheckpoint(results, "classic_eval");
            var registry = ModelRegistry.Instance;
            // Registered in the shared registry, so the finally block deletes the entry and the
            // exported run folder.
            var entry = registry.Register("classic_eval", "ryu", onnx, convert: false);
            try
            {
                Assert.True(registry.Convert(entry), entry.ConvertError);
                // Makes ryu's stage01 start with the script only when it is missing, and leaves it
                // there afterwards.
                if (!File.Exists(Path.Combine(ProjectPaths.States, "ryu", "stage01.state")))
                    Process.Start("/usr/bin/python3", Path.Combine(ProjectPaths.Root, "scripts", "make_states.py") + " ryu").WaitForExit();

                var router = new ScreenRouter(new VisualElement());
                var menu = new AiPlayMenuScreen();
                router.Push(menu);
                var status = menu.Root.Q<Label>(className: "hint");
                menu.Menu.Select(0);
                // Row 0 cycles the character until ryu is shown between the arrows.
                for (int i = 0; i < 20 && !menu.Menu.Items[0].text.Contains("◀ 류 ▶"); i++) router.Dispatch(MenuCommand.Right);
                menu.Menu.Select(5);                    // 평가 모드 실행 with the BT
                router.Dispatch(MenuCommand.Submit);
                // With the BT as player, evaluation is refused with a hint and nothing runs.
                Assert.Equal("평가는 등록된 학습 버전만 할 수 있습니다.", status.text);

                menu.Menu.Select(1);
                // Row 1 cycles the player until the registered version's name is shown.
                for (int i = 0; i < 20 && !menu.Menu.Items[1].text.Contains(entry.Name); i++) router.Dispatch(MenuCommand.Right);
                menu.Menu.Select(4);                    // 평가 횟수 10 → 5 → 3
                router.Dispatch(MenuCommand.Left); router.Dispatch(MenuCommand.Left);
                menu.Menu.Select(5);
                router.Dispatch(MenuCommand.Submit);
                // The evaluation advances through menu Tick calls, up to 500, until the status
                // reports completion.
                for (int i = 0; i < 500 && !status.text.StartsWith("평가 완료"); i++) menu.Tick();
                Assert.StartsWith("평가 완료: 엔딩 도달률 ", status.text);
                Assert.EndsWith("(3회)", status.text);
                // The status shows the run count, and eval.json in the version's folder stores
                // Runs 3.
                Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(Path.Combine(registry.Dir(entry), "eval.json")))["Runs"]);
            }
            finally
            {
                registry.Delete(entry);
                Directory.Delete(Path.Combine(results, "classic_eval"), true);
            }
        }
    }

    // The core and the keyboard are one per process: tests on them run alone.
    [CollectionDefinition("libretro core", DisableParallelization = true)]
    public class LibretroCoreCollection { }

    /// <summary>Matches on the stand-in libretro core (stubs/build.sh).</summary>
    [Collection("libretro core")]
    public class ClassicMatchTests
    {
        /// <summary>
        /// Builds a real UIDocument with the project's PanelSettings so screens get a panel;
        /// afterwards it pops every screen above the first, calls OnExit on the one left and
        /// destroys the GameObject.
        /// </summary>
        static void WithRouter(System.Action<ScreenRouter> use)
        {
            var doc = new GameObject("ClassicMatchTests").AddComponent<UIDocument>();
            doc.panelSettings = Resources.Load<PanelSettings>("SF2AI/PanelSettings");
            var router = new ScreenRouter(doc.rootVisualElement);
            try { use(router); }
            finally
            {
                while (router.Depth > 1) router.Back();
                router.Top?.OnExit();
                Object.Destroy(doc.gameObject);
            }
        }

        /// <summary>
        /// Starts a new frame before pressing, so the router's Update sees the key as pressed in
        /// this frame; the release readies the next Key as a fresh press.
        /// </summary>
        static void Key(ScreenRouter router, ButtonControl key)
        {
            Time.BeginFrame();
            key.Press();
            router.Update(Time.unscaledTime);
            key.Release();
        }

        [Fact]
        public void PlaySetupStartsAHumanMatchAndSideChangesWaitForTheRoundReset()
        {
            WithRouter(router =>
            {
                var setup = new PlaySetupScreen(new MatchConfig { P1 = Controller.Human, P2 = Controller.Cpu, Start = StartMode.QuickMatch });
                router.Push(setup);
                setup.Menu.Select(setup.Menu.Items.ToList().FindIndex(b => b.text == "▶ 시작"));
                router.Dispatch(MenuCommand.Submit);

                // Start pushes a DemoScreen named Play that runs on its own copy of the config,
                // with Audio on.
                var demo = Assert.IsType<DemoScreen>(router.Top);
                Assert.Equal("Play", demo.Name);
                Assert.NotSame(setup.Config, demo.Config);
                Assert.True(demo.Config.Audio);
                Assert.NotNull(demo.Audio);             // the core's sound goes to an audio stream
                Assert.NotNull(demo.Emulator);
                Assert.Equal((Controller.Human, Controller.Cpu), (demo.Side(0).Kind, demo.Side(1).Kind));

                // CycleSide(0, 1) moves P1's controller one step; HasPendingChanges holds it until
                // ResetRound applies it.
                demo.CycleSide(0, 1);                   // 사람 → BT, taken at the next round reset
                Assert.True(demo.HasPendingChanges);
                Assert.Equal(Controller.Human, demo.Side(0).Kind);
                demo.ResetRound();
                Assert.False(demo.HasPendingChanges);
                Assert.Equal(Controller.BT, demo.Side(0).Kind);
            });
        }

        [Fact]
        public void SpaceAndPeriodStepOneFrameAndThePauseMenuKeepsThePause()
        {
            WithRouter(router =>
            {
                var demo = new DemoScreen(new MatchConfig { P1 = Controller.BT, P2 = Controller.Cpu, Start = StartMode.QuickMatch }, "Play");
                router.Push(demo);
                // Space pauses; period then advances exactly one frame while paused.
                Key(router, Keyboard.current.spaceKey);
                Assert.True(demo.Paused);
                long frame = demo.FrameNumber;
                Key(router, Keyboard.current.periodKey);
                Assert.Equal(frame + 1, demo.FrameNumber);

                // Escape opens the PauseMenu over the match.
                Key(router, Keyboard.current.escapeKey);
                Assert.IsType<PauseMenu>(router.Top);
                router.Dispatch(MenuCommand.Submit);    // 계속
                Assert.Same(demo, router.Top);
                Assert.True(demo.Paused);               // paused before the menu covered it
                Key(router, Keyboard.current.spaceKey);
                Assert.False(demo.Paused);
            });
        }

        [Fact]
        public void TheStageMenuJumpsToALaterStageAndKeepsItsStart()
        {
            WithRouter(router =>
            {
                // The AI-play defaults with the BT as P1, started as a quick match.
                var cfg = MatchConfig.AiPlayDefault();
                cfg.P1 = Controller.BT;
                cfg.Start = StartMode.QuickMatch;
                var demo = new DemoScreen(cfg, "AiPlay");
                router.Push(demo);
                var selector = demo.Root.Q<Button>("StageSelector");
                // Opens the stage dropdown and picks its third item, stage 3.
                UIToolkitLoop.Click(selector);
                var items = demo.Root.panel.visualTree.Query<VisualElement>(className: GenericDropdownMenu.itemUssClassName).ToList();
                string text = items[2].Q<Label>().text;
                UIToolkitLoop.Click(items[2]);
                // The first Tick starts the jump and disables the selector; up to 20000 more ticks
                // until it is enabled again.
                demo.Tick();                            // the jump starts: the selector waits
                for (int i = 0; i < 20000 && !selector.enabledSelf; i++) demo.Tick();

                Assert.Equal(text + " ▼", selector.text);
                var state = demo.Emulator.Emulator.Read();
                // Stage is zero-based, so stage 3 reads as 2.
                Assert.Equal(3, state.Stage + 1);
                // The jump saves its start as States/ryu/demo/03_*; exactly one such file must
                // exist, and it is deleted afterwards.
                string saved = Directory.GetFiles(Path.Combine(ProjectPaths.States, "ryu", "demo"), "03_*").Single();
                File.Delete(saved);
            });
        }

        [Fact]
        public void TheTestSignalIsReportedToTheAnomalyLog()
        {
            WithRouter(router =>
            {
                var logged = new List<string>();
                // Anomaly mode; each anomaly report goes to the logged list through the callback.
                var cfg = new MatchConfig { P1 = Controller.BT, P2 = Controller.Cpu, Start = StartMode.QuickMatch, Mode = MatchMode.Anomaly };
                var demo = new DemoScreen(cfg, "Play", logged.Add, "ryu");
                router.Push(demo);
                var button = demo.Root.Q<Button>("InjectAnomaly");
                demo.Paused = true;
                // Stepped by hand while paused, up to 600 frames, until the inject button turns
                // on.
                for (int i = 0; i < 600 && !button.enabledSelf; i++) demo.StepOneFrame();
                Assert.True(button.enabledSelf);        // the fight is on: the checks are watching

                UIToolkitLoop.Click(button);
                // One click gives exactly one log entry.
                Assert.Single(logged);
            });
        }

        [Fact]
        public void F6SavesTheQuickStateF7LoadsItAndF5GoesBackToTheStageStart()
        {
            WithRouter(router =>
            {
                // Starts with no quick state, so the first F7 has nothing to load.
                File.Delete(StateTool.QuickStatePath);
                // A person against the CPU starts from ryu's stage-1 start (made when missing).
                var demo = new DemoScreen(new MatchConfig { P1 = Controller.Human, P2 = Controller.Cpu, Start = StartMode.QuickMatch }, "Play");
                router.Push(demo);
                demo.Paused = true;
                // Frame is zeroed before comparing, so a restored fight compares equal even though
                // the frame counter differs.
                string Shown() => (demo.Emulator.Emulator.Read() with { Frame = 0 }).ToString();
                void Play() { for (int i = 0; i < 300; i++) demo.StepOneFrame(); }
                string start = Shown();
                Play();
                string saved = Shown();
                // F7 without a saved file must leave the match unchanged.
                Key(router, Keyboard.current.f7Key);    // nothing saved yet: the match stays as it is
                Assert.Equal(saved, Shown());

                Key(router, Keyboard.current.f6Key);
                Assert.True(File.Exists(StateTool.QuickStatePath));
                Play();
                // 300 more frames change the state, so the equality after F7 shows the load took
                // effect.
                Assert.NotEqual(saved, Shown());
                Key(router, Keyboard.current.f7Key);
                Assert.Equal(saved, Shown());
                // F5 returns to the stage start captured before any play.
                Key(router, Keyboard.current.f5Key);
                Assert.Equal(start, Shown());
                File.Delete(StateTool.QuickStatePath);
            });
        }
    }

    [Collection("project root")]
    public class ClassicOverviewTests
    {
        [Fact]
        public void MainMenuOverviewTakesTimeoutRoundsFromTheColumnTheTrainerWrites()
        {
            // A fresh folder name per run, so nothing from earlier runs is read.
            string root = Path.Combine(Path.GetTempPath(), "sf2ai-overview-" + System.Guid.NewGuid().ToString("N"));
            string before = ProjectPaths.Root;
            UIDocument doc = null;
            try
            {
                // Points every ProjectPaths path at the temp root; the finally block restores the
                // old root even on failure.
                ProjectPaths.OverrideRoot(root);
                Directory.CreateDirectory(Path.Combine(root, "Training", "runs", "ryu_01"));
                // An empty learn.log and a preset naming ryu make ryu_01 a run the overview lists.
                File.WriteAllText(Path.Combine(root, "Training", "runs", "ryu_01", "learn.log"), "");
                File.WriteAllText(Path.Combine(root, "Training", "runs", "ryu_01", "preset.json"), "{ \"Characters\": [\"ryu\"] }");
                Directory.CreateDirectory(Path.Combine(root, "Training", "results", "ryu_01"));
                // A 2:0 win whose second round was won on time, as the training environment writes it.
                var row = new MatchRecord { Mode = "arcade", Stage = 1, Opponent = 3, Result = "win", MyRounds = 2, TimeoutWins = 1, Frames = 600 };
                row.Execution.FallingAirAttacks = 2;
                File.WriteAllLines(Path.Combine(root, "Training", "results", "ryu_01", "matches.csv"),
                    new[] { MatchRecord.Header, row.ToCsv(0, 1, new Dictionary<int, string> { [3] = "ken" }) });

                doc = new GameObject("ClassicOverviewTests").AddComponent<UIDocument>();
                doc.panelSettings = Resources.Load<PanelSettings>("SF2AI/PanelSettings");
                var router = new ScreenRouter(doc.rootVisualElement);
                var main = new MainMenuScreen(TrainingService.Instance, () => { });
                router.Push(main);
                // One router Update lets the main menu fill its labels.
                router.Update(Time.unscaledTime);
                var details = main.Root.Q<Label>("MainRewardDetails");
                Assert.StartsWith("전체  |  실행 ryu_01  |  학습 캐릭터 류", details.text);
                Assert.Contains("라운드 1승/1패 (50.00%)  |  완료 매치 1승/1판", details.text);

                // Clicking the ken row narrows the details to that opponent; clicking the details
                // returns to the overall figures.
                UIToolkitLoop.Click(main.Root.Query<Label>().ToList().First(l => l.text.StartsWith("[<color=#E8E8E8>켄</color>")));
                Assert.StartsWith("켄 상대", details.text);
                UIToolkitLoop.Click(details);           // back to the overall average
                Assert.StartsWith("전체", details.text);
            }
            finally
            {
                ProjectPaths.OverrideRoot(before);
                if (doc != null) Object.Destroy(doc.gameObject);
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        [Fact]
        public void EmulatorSettingsMakeTheLadderStatesAndRefuseASecondStartMeanwhile()
        {
            using var root = new TempRoot();
            Directory.CreateDirectory(root["Training"]);
            // Training/scripts is linked, with the other shared folders, so the ladder script is
            // found under this root.
            Directory.CreateSymbolicLink(root["Training/scripts"], Path.Combine(SF2AIProgram.Repo, "Training", "scripts"));
            string before = ProjectPaths.Root;
            // Every ProjectPaths path now points at the test root until the finally block restores
            // it.
            ProjectPaths.OverrideRoot(root.Dir);
            try
            {
                var router = new ScreenRouter(new VisualElement());
                var settings = new SettingsScreen();
                router.Push(settings);
                var body = settings.Root.Q<Label>(className: "page-body");
                settings.Menu.Select(2);                // 에뮬레이터
                // Submit on the emulator tab starts making ladder states for every character in
                // LadderStateMaker.Characters.
                router.Dispatch(MenuCommand.Submit);
                Assert.EndsWith("\n\n만드는 중: " + string.Join(", ", LadderStateMaker.Characters) + " (코어 하나에 캐릭터 하나, 캐릭터당 약 12분)", body.text);
                // A second Submit while the maker runs is refused with a message naming the same
                // characters.
                router.Dispatch(MenuCommand.Submit);    // while make_ladder_states.py runs
                Assert.EndsWith("\n\n이미 만드는 중: " + string.Join(", ", LadderStateMaker.Characters), body.text);

                // Waits up to 60 s, 600 × 100 ms, for the maker to finish.
                for (int i = 0; i < 600 && LadderStateMaker.Running; i++) Thread.Sleep(100);
                router.Dispatch(MenuCommand.Submit);
                // Each character then shows 64 of 64, 8 opponents × 8 stages.
                Assert.StartsWith("단계별 대전 시작 스테이트 (상대 8명 × 1~8스테이지)\n" + string.Join("  ", LadderStateMaker.Characters.Select(c => c + " 64/64")), body.text);
                Assert.EndsWith("\n\n모든 캐릭터의 단계별 대전 스테이트가 있습니다", body.text);
                Assert.Equal(64, Directory.GetFiles(root["States/ken/ladder"], "stage0?_*.state").Length);
            }
            finally { ProjectPaths.OverrideRoot(before); }
        }
    }

    /// <summary>
    /// The launcher as a person runs it at a terminal, on a root of its own: script(1) gives it one, so the
    /// stand-in keyboard reads the keys typed there; what it shows is read back from UNITY_PANEL_TEXT.
    /// </summary>
    sealed class TerminalLauncher : System.IDisposable
    {
        /// <summary>
        /// The script(1) process running the launcher in a pseudo-terminal; what is written to its
        /// input reaches the launcher as typed keys.
        /// </summary>
        readonly Process _script;
        /// <summary>
        /// The file the launcher writes its panel text to, named through UNITY_PANEL_TEXT.
        /// </summary>
        readonly string _panel;
        /// <summary>
        /// Filled from the output event on another thread, so every access takes the lock.
        /// </summary>
        readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();

        public TerminalLauncher(string root)
        {
            _panel = Path.Combine(root, "panel.txt");
            // -q keeps script quiet, -f flushes output at once, -e returns the launcher's exit
            // code, -c gives the command; the session record goes to /dev/null.
            var psi = new ProcessStartInfo("script", $"-qfec \"{SF2AIProgram.Exe} -batchmode -root {root}\" /dev/null") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.Environment["UNITY_PANEL_TEXT"] = _panel;
            // Settings go under the root rather than the user's config folder.
            psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
            psi.Environment["TERM"] = "xterm";
            _script = Process.Start(psi);
            _script.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
            _script.BeginOutputReadLine();
            // Waits up to 30 s for the main menu before any test types.
            Assert.True(Until(() => Panel.Contains("일반 플레이")));
        }

        /// <summary>
        /// Reads the file on every call; an IOException while it is being rewritten gives "", which
        /// Until then retries.
        /// </summary>
        public string Panel { get { try { return File.ReadAllText(_panel); } catch (IOException) { return ""; } } }
        public string Log { get { lock (_log) return _log.ToString(); } }
        /// <summary>The selected item of the top screen.</summary>
        string Selected => Panel.Split('\n').LastOrDefault(l => l.EndsWith(" selected]")) ?? "";

        public void Type(string keys) { _script.StandardInput.Write(keys); _script.StandardInput.Flush(); }

        /// <summary>↓ until the selected item reads text, then Enter.</summary>
        public void Choose(string text)
        {
            // Sends ESC [ B, the down-arrow sequence, then waits up to 5 s for the selection to
            // change; at most 100 steps.
            for (int i = 0; i < 100 && !Selected.Contains(text); i++)
            {
                string was = Selected;
                Type("\x1b[B");
                Until(() => Selected != was, 5);
            }
            // Fails here if the text never came up, before Enter is sent.
            Assert.Contains(text, Selected);
            Type("\r");
        }

        public bool Until(System.Func<bool> done, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 20 ms and returns false once the time limit passes.
            while (!done()) { if (clock.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(20); }
            return true;
        }

        /// <summary>The launcher's exit code (script -e passes it on).</summary>
        public int? Exit(int seconds) => _script.WaitForExit(seconds * 1000) ? _script.ExitCode : null;

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited.
            try { _script.Kill(true); } catch (System.InvalidOperationException) { }
            _script.WaitForExit();
        }
    }

    /// <summary>The launcher's jobs that reach past the process: quitting it, and the children it starts.</summary>
    public class ClassicLauncherTests
    {
        [Fact]
        public void EscWithATrainingRunningStopsItAndQuitsWhenAskedTo()
        {
            using var root = new TempRoot();
            // A sleep process gives active.json a live Pid.
            using var trainer = Process.Start("sleep", "120");   // the run's trainer, live
            try
            {
                Directory.CreateDirectory(root["Training/runs/ryu_01"]);
                // active.json marks ryu_01 as the running training with the sleep process's Pid.
                File.WriteAllText(root["Training/runs/active.json"],
                    JsonConvert.SerializeObject(new TrainingService.ActiveRun { RunId = "ryu_01", Character = "ryu", Pid = trainer.Id, MaxSteps = 100_000 }));
                using var launcher = new TerminalLauncher(root.Dir);
                // A lone ESC asks to quit, and the launcher asks what to do with the training
                // first.
                launcher.Type("\x1b");
                Assert.True(launcher.Until(() => launcher.Panel.Contains("학습이 진행 중입니다. 앱을 닫을 때 학습을 어떻게 할까요?")));
                launcher.Choose("학습 중지 후 종료");
                Assert.Equal(0, launcher.Exit(30));
                // Stopping works through a stop file in the run's folder, while the trainer's
                // process is left running.
                Assert.True(File.Exists(root["Training/runs/ryu_01/stop"]));
                Assert.False(trainer.HasExited);        // told to stop, not killed
            }
            finally { trainer.Kill(); }
        }

        [Fact]
        public void TrainingScreenCollectsStageStatesWithTheBtForTheQueuedCharacter()
        {
            using var root = new TempRoot();
            root.MakeMameStage01("ryu");
            using var launcher = new TerminalLauncher(root.Dir);
            // Opens the training screen from the main menu.
            launcher.Choose("학습");
            launcher.Choose("▶ 다음");                  // ryu is queued (the default preset)
            launcher.Choose("BT로 스테이지 스테이트 미리 수집");
            // The status names the character being collected.
            Assert.True(launcher.Until(() => launcher.Panel.Contains("BT 스테이지 스테이트 수집 시작 (류)")));
            // The program started again with -collect-stages ryu on this root logs its summary and writes the pool.
            Assert.True(launcher.Until(() => launcher.Log.Contains("[SF2AI] collect-stages ryu: +"), 60), launcher.Log);
            // The pool is read from the test root, so the restarted program got -root too.
            var pool = JArray.Parse(File.ReadAllText(root["States/ryu/pool.json"]));
            Assert.Contains(pool, e => (int)e["Stage"] > 1);
            // Every pool entry's file exists under States/ryu.
            Assert.All(pool, e => Assert.True(File.Exists(root[Path.Combine("States/ryu", (string)e["File"])])));
        }
    }
}
