using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            settings.Menu.Select(0);
            router.Dispatch(MenuCommand.Right);
            Assert.Equal(1, settings.TabIndex);
            router.Dispatch(MenuCommand.Left);
            router.Dispatch(MenuCommand.Left);      // the tab row wraps
            Assert.Equal(SettingsScreen.Tabs.Length - 1, settings.TabIndex);
            Assert.Equal(SettingsScreen.Tabs.Length - 1, AppSettings.Current.LastSettingsTab);
        }

        [Fact]
        public void TrainingQueueFollowsTheTickingOrderAndMustNotBeEmpty()
        {
            var router = new ScreenRouter(new VisualElement());
            var screen = new TrainingCharacterScreen();
            router.Push(screen);
            int count = PlaySetupScreen.Characters.Length;
            for (int i = 0; i < count; i++)
                if (!screen.Menu.Items[i].text.StartsWith("[ ]")) { screen.Menu.Select(i); router.Dispatch(MenuCommand.Submit); }

            screen.Menu.Select(count);                  // ▶ 다음 with nobody queued
            router.Dispatch(MenuCommand.Submit);
            Assert.IsType<ConfirmDialog>(router.Top);
            router.Dispatch(MenuCommand.Submit);
            Assert.Same(screen, router.Top);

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
            File.WriteAllText(file, "{ \"Characters\": [\"ken\"], \"MaxSteps\": 30000, \"AirDecisionFrames\": 0 }");
            try
            {
                var preset = new TrainingPreset { Characters = new List<string> { "guile" }, RunId = "guile_01", Resume = true };
                var router = new ScreenRouter(new VisualElement());
                var screen = new TrainingScreen(TrainingService.Instance, preset);
                router.Push(screen);
                screen.Menu.Select(screen.Menu.Items.ToList().FindIndex(b => b.text.StartsWith("프리셋 불러오기")));
                var row = screen.Menu.Items[screen.Menu.Index];
                for (int i = 0; i < 100 && !row.text.EndsWith("agent_classic_test"); i++) router.Dispatch(MenuCommand.Right);
                router.Dispatch(MenuCommand.Submit);

                Assert.Equal(30000, preset.MaxSteps);
                Assert.Equal(new[] { "guile" }, preset.Characters);
                Assert.False(preset.Resume);
                Assert.Equal("", preset.RunId);

                // Saved over the chosen file, the queue goes in once, as -train reads it back.
                screen.Menu.Select(screen.Menu.Items.ToList().FindIndex(b => b.text.StartsWith("프리셋으로 저장")));
                router.Dispatch(MenuCommand.Submit);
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
            menu.Menu.Select(2);                    // mode: arcade → versus
            router.Dispatch(MenuCommand.Right);
            Assert.Equal("ken", menu.BuildConfig().P2Char);

            menu.Menu.Select(0);
            for (int i = 0; i < 20 && !menu.Menu.Items[0].text.Contains("켄"); i++) router.Dispatch(MenuCommand.Right);
            var cfg = menu.BuildConfig();
            Assert.Equal(("ken", "ryu", Controller.Cpu), (cfg.P1Char, cfg.P2Char, cfg.P2));
        }
    }

    // The core and the keyboard are one per process: tests on them run alone.
    [CollectionDefinition("libretro core", DisableParallelization = true)]
    public class LibretroCoreCollection { }

    /// <summary>Matches on the stand-in libretro core (stubs/build.sh).</summary>
    [Collection("libretro core")]
    public class ClassicMatchTests
    {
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

                var demo = Assert.IsType<DemoScreen>(router.Top);
                Assert.Equal("Play", demo.Name);
                Assert.NotSame(setup.Config, demo.Config);
                Assert.True(demo.Config.Audio);
                Assert.NotNull(demo.Audio);             // the core's sound goes to an audio stream
                Assert.NotNull(demo.Emulator);
                Assert.Equal((Controller.Human, Controller.Cpu), (demo.Side(0).Kind, demo.Side(1).Kind));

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
                Key(router, Keyboard.current.spaceKey);
                Assert.True(demo.Paused);
                long frame = demo.FrameNumber;
                Key(router, Keyboard.current.periodKey);
                Assert.Equal(frame + 1, demo.FrameNumber);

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
                var cfg = MatchConfig.AiPlayDefault();
                cfg.P1 = Controller.BT;
                cfg.Start = StartMode.QuickMatch;
                var demo = new DemoScreen(cfg, "AiPlay");
                router.Push(demo);
                var selector = demo.Root.Q<Button>("StageSelector");
                UIToolkitLoop.Click(selector);
                var items = demo.Root.panel.visualTree.Query<VisualElement>(className: GenericDropdownMenu.itemUssClassName).ToList();
                string text = items[2].Q<Label>().text;
                UIToolkitLoop.Click(items[2]);
                demo.Tick();                            // the jump starts: the selector waits
                for (int i = 0; i < 20000 && !selector.enabledSelf; i++) demo.Tick();

                Assert.Equal(text + " ▼", selector.text);
                var state = demo.Emulator.Emulator.Read();
                Assert.Equal(3, state.Stage + 1);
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
                var cfg = new MatchConfig { P1 = Controller.BT, P2 = Controller.Cpu, Start = StartMode.QuickMatch, Mode = MatchMode.Anomaly };
                var demo = new DemoScreen(cfg, "Play", logged.Add, "ryu");
                router.Push(demo);
                var button = demo.Root.Q<Button>("InjectAnomaly");
                demo.Paused = true;
                for (int i = 0; i < 600 && !button.enabledSelf; i++) demo.StepOneFrame();
                Assert.True(button.enabledSelf);        // the fight is on: the checks are watching

                UIToolkitLoop.Click(button);
                Assert.Single(logged);
            });
        }
    }

    [Collection("project root")]
    public class ClassicOverviewTests
    {
        [Fact]
        public void MainMenuOverviewTakesTimeoutRoundsFromTheColumnTheTrainerWrites()
        {
            string root = Path.Combine(Path.GetTempPath(), "sf2ai-overview-" + System.Guid.NewGuid().ToString("N"));
            string before = ProjectPaths.Root;
            UIDocument doc = null;
            try
            {
                ProjectPaths.OverrideRoot(root);
                Directory.CreateDirectory(Path.Combine(root, "Training", "runs", "ryu_01"));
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
                router.Update(Time.unscaledTime);
                var details = main.Root.Q<Label>("MainRewardDetails");
                Assert.StartsWith("전체  |  실행 ryu_01  |  학습 캐릭터 류", details.text);
                Assert.Contains("라운드 1승/1패 (50.00%)  |  완료 매치 1승/1판", details.text);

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
    }
}
