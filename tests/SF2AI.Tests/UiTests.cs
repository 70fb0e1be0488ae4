/*
 * Drives the launcher screens through a ScreenRouter. Each test pushes a screen, feeds MenuCommand
 * values through Dispatch (and Update for key capture), then checks the router's top screen, menu
 * indices, row text and the files the screens write. The tests share singletons such as
 * TrainingService.Instance, ModelRegistry.Instance, AppSettings.Current and ControllerHub.Service.
 * Tests that create checkpoints, registry entries or files remove them in finally blocks. The
 * Collection attributes keep these tests from running in parallel with others in the same
 * collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SF2AI.Core;
using SF2AI.Core.Input;
using SF2AI.Core.Training;
using SF2AI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>The classic launcher screens on the stand-in UI Toolkit, driven the way ScreenRouter drives them.</summary>
    [Collection("frame loop")]
    public class UiTests
    {
        /// <summary>
        /// Submit on a main-menu item pushes its screen and hides the one below, and Cancel pops
        /// back with the menu still on the same item.
        /// </summary>
        [Fact]
        public void MainMenuMovesThroughItemsOpensSettingsAndBacksOut()
        {
            var root = new VisualElement();
            var router = new ScreenRouter(root);
            var main = new MainMenuScreen(TrainingService.Instance, () => { });
            router.Push(main);
            // Fixing the start at index 0 makes the wrap arithmetic below independent of whatever
            // settings.json remembered.
            main.Menu.Select(0);   // the menu comes up on the item last chosen (settings.json)
            Assert.True(main.Menu.Items[0].ClassListContains(MenuList.SelectedClass));

            router.Dispatch(MenuCommand.Up);   // the main menu wraps: up from the first item is "종료"
            Assert.Equal(MainMenuScreen.Items.Length - 1, main.Menu.Index);
            // From Items.Length - 1, the first Down wraps to 0, and the next three reach 1, 2 and
            // 3, so "설정" must sit at index 3, as the final assert checks.
            for (int i = 0; i < 4; i++) router.Dispatch(MenuCommand.Down);
            Assert.Equal("설정", main.Menu.Items[main.Menu.Index].text);
            Assert.False(main.Menu.Items[0].ClassListContains(MenuList.SelectedClass));

            // Submit pushes SettingsScreen on top (depth 2), hides the main root with
            // DisplayStyle.None and attaches the new root to the shared root element.
            router.Dispatch(MenuCommand.Submit);
            Assert.IsType<SettingsScreen>(router.Top);
            Assert.Equal(2, router.Depth);
            Assert.Equal(DisplayStyle.None, main.Root.style.display.value);
            Assert.Same(root, router.Top.Root.parent);

            // Popping restores Flex display and detaches the settings root, which leaves one child
            // under root.
            router.Dispatch(MenuCommand.Cancel);
            Assert.Same(main, router.Top);
            Assert.Equal(DisplayStyle.Flex, main.Root.style.display.value);
            Assert.Equal(1, root.childCount);
            Assert.Equal(3, main.Menu.Index);
        }

        /// <summary>
        /// Left and Right on a controller row change the MatchConfig value and rewrite only that
        /// row's text.
        /// </summary>
        [Fact]
        public void PlaySetupChangesTheControllerRowWithLeftAndRight()
        {
            var router = new ScreenRouter(new VisualElement());
            var setup = new PlaySetupScreen(new MatchConfig { P1 = Controller.Human, P2 = Controller.Cpu });
            router.Push(setup);
            var row = setup.Menu.Items[0];
            Assert.Equal("P1 조종: 사람", row.text);

            // Right from Human gives BT and Left returns to Human, so BT follows Human in the
            // controller order.
            router.Dispatch(MenuCommand.Right);
            Assert.Equal(Controller.BT, setup.Config.P1);
            Assert.Equal("P1 조종: BT", row.text);
            router.Dispatch(MenuCommand.Left);
            Assert.Equal(Controller.Human, setup.Config.P1);

            // The P2 row starts from the built-in CPU, and the menu clamps at its first item.
            router.Dispatch(MenuCommand.Up);
            // Up on index 0 stays at 0, because this menu clamps instead of wrapping like the main
            // menu.
            Assert.Equal(0, setup.Menu.Index);
            // Two Downs from index 0 land on index 2, the P2 row, where Left from Cpu gives BT.
            // Row 0 keeps its P1 text, which shows that only the selected row changed.
            router.Dispatch(MenuCommand.Down); router.Dispatch(MenuCommand.Down);
            router.Dispatch(MenuCommand.Left);
            Assert.Equal(Controller.BT, setup.Config.P2);
            Assert.Equal("P1 조종: 사람", row.text);
        }

        /// <summary>
        /// Submit on a mapping slot starts capture, the next pressed key is stored for that action,
        /// and the mapping is written to controls.json.
        /// </summary>
        [Fact]
        public void ControllerMappingCapturesAPressedKeyIntoControlsJson()
        {
            // A fresh GUID directory per run keeps controls.json from colliding with other runs,
            // and finally deletes it.
            var dir = Path.Combine(Path.GetTempPath(), "sf2ai-ui-" + System.Guid.NewGuid().ToString("N"));
            var file = Path.Combine(dir, "controls.json");
            // Swapping ControllerHub.Service points the screens at the temp file, and finally
            // resets it to null so other tests don't see this binding service.
            ControllerHub.Service = new InputBindingService(file, true);
            try
            {
                Time.BeginFrame();
                var router = new ScreenRouter(new VisualElement());
                router.Push(new ControllerScreen());
                // The keyboard row is found by its text, so the test does not depend on the order
                // in which devices are listed.
                var keyboardRow = router.Top.Menu.Items.First(b => b.text.Contains("Keyboard"));
                router.Top.Menu.Select(router.Top.Menu.Items.ToList().IndexOf(keyboardRow));
                router.Dispatch(MenuCommand.Submit);
                var mapping = Assert.IsType<DeviceMappingScreen>(router.Top);

                router.Dispatch(MenuCommand.Down);      // from the slot row to LP
                router.Dispatch(MenuCommand.Submit);
                Assert.True(mapping.Capturing);

                Time.BeginFrame();
                // Capture only ends when an Update sees a pressed key, so an Update with nothing
                // pressed must leave Capturing set.
                router.Update(Time.unscaledTime);       // nothing pressed yet: still waiting
                Assert.True(mapping.Capturing);
                // The key is held down during the Update that reads it and released afterwards.
                Keyboard.current["q"].Press();
                router.Update(Time.unscaledTime);
                Keyboard.current["q"].Release();

                Assert.False(mapping.Capturing);
                Assert.Equal("q", mapping.Mapping.Get(PadAction.LP));
                // controls.json holds a JSON array of per-device mappings, each with a DeviceKey
                // and a Buttons object keyed by action name.
                var saved = JArray.Parse(File.ReadAllText(file));
                Assert.Contains(saved, m => (string)m["DeviceKey"] == "Keyboard:Keyboard" && (string)m["Buttons"]["LP"] == "q");
            }
            finally
            {
                ControllerHub.Service = null;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// While the name TextField has focus, Dispatch leaves the menu alone. After Blur, menu
        /// keys work again.
        /// </summary>
        [Fact]
        public void ModelDetailLeavesTheMenuKeysToAFocusedField()
        {
            // A real UIDocument with loaded PanelSettings gives the screen a panel, which focus
            // and Blur need.
            var doc = new GameObject("ModelDetail").AddComponent<UIDocument>();
            doc.panelSettings = Resources.Load<PanelSettings>("SF2AI/PanelSettings");
            try
            {
                var router = new ScreenRouter(doc.rootVisualElement);
                router.Push(new PlaceholderScreen("Models", "모델 관리", ""));
                var detail = new ModelDetailScreen(new ModelEntry { Id = "ui_test", Character = "ryu", Name = "류 1차" });
                router.Push(detail);
                router.Dispatch(MenuCommand.Submit);    // 이름 편집: the name field takes the focus
                // Backspace (Cancel), S (Down) and Space (Submit) are typing while the field has the focus.
                foreach (var cmd in new[] { MenuCommand.Cancel, MenuCommand.Down, MenuCommand.Submit }) router.Dispatch(cmd);
                // None of the three dispatched commands popped the screen or moved the menu index.
                Assert.Same(detail, router.Top);
                Assert.Equal(0, detail.Menu.Index);

                // Once the field is blurred, Cancel pops the detail screen and reveals the
                // placeholder named "Models".
                detail.Root.Q<TextField>().Blur();
                router.Dispatch(MenuCommand.Cancel);
                Assert.Equal("Models", router.Top.Name);
            }
            finally { Object.Destroy(doc.gameObject); }
        }

        [Fact]
        public void CheckpointRegistrationAddsThePickedCheckpointToModelsJsonAndConvertsIt()
        {
            // Writes an exported checkpoint run named ryu_uipick under the results directory,
            // where the pick screen lists it.
            AgentsTests.ExportedCheckpoint(TrainingService.Instance.ResultsDir, "ryu_uipick");
            var registry = ModelRegistry.Instance;
            try
            {
                var router = new ScreenRouter(new VisualElement());
                // The management screen lists the character stored in LastModelCharacter, so this
                // must be set before the screen is built.
                AppSettings.Current.LastModelCharacter = "ryu";
                var models = new ModelManagementScreen();
                router.Push(models);
                models.Menu.Select(2);                  // 체크포인트 등록
                router.Dispatch(MenuCommand.Submit);
                var pick = Assert.IsType<CheckpointPickScreen>(router.Top);
                pick.Menu.Select(pick.Menu.Items.ToList().FindIndex(b => b.text.StartsWith("ryu_uipick ")));
                router.Dispatch(MenuCommand.Submit);

                // Picking a checkpoint pops the pick screen and returns to the model list.
                Assert.Same(models, router.Top);
                var added = JArray.Parse(File.ReadAllText(Path.Combine(registry.CharDir("ryu"), "models.json"))).Single(e => (string)e["Id"] == "ryu_uipick_5000");
                Assert.True(File.Exists(Path.Combine(registry.CharDir("ryu"), "ryu_uipick_5000", (string)added["Onnx"])));
                // Conversion runs in the background, so this polls up to 240 times at 250 ms
                // (about 60 seconds) until Sentis is set.
                for (int i = 0; i < 240 && registry.Find("ryu", "ryu_uipick_5000").Sentis == null; i++) Thread.Sleep(250);
                // The list rebuilds only on Tick, so without this the row would still show the
                // earlier conversion text.
                models.Tick();                          // the list follows the registry
                var row = models.Menu.Items.Single(b => b.text.StartsWith((string)added["Name"]));
                Assert.DoesNotContain("변환", row.text);
            }
            finally
            {
                // Cleanup runs whether or not the asserts passed. It deletes the registry entry
                // only if it was created, then deletes the checkpoint run.
                var e = registry.Find("ryu", "ryu_uipick_5000");
                if (e != null) registry.Delete(e);
                Directory.Delete(Path.Combine(TrainingService.Instance.ResultsDir, "ryu_uipick"), true);
            }
        }

        /// <summary>
        /// Covers reconversion, a comparison log that needs the converted model, and a delete that
        /// a confirm dialog guards.
        /// </summary>
        [Fact]
        public void ModelDetailReconvertsStartsACompareLogAndDeletesOnlyWhenConfirmed()
        {
            var registry = ModelRegistry.Instance;
            // With convert set to false, the entry starts without a runtime file, and the detail
            // text shows conversion in progress.
            var entry = registry.Register("ryu_uidetail", "ryu", AgentsTests.ExportedCheckpoint(TrainingService.Instance.ResultsDir, "ryu_uidetail"), convert: false);
            string index = Path.Combine(registry.CharDir("ryu"), "models.json");
            try
            {
                var router = new ScreenRouter(new VisualElement());
                AppSettings.Current.LastModelCharacter = "ryu";
                var models = new ModelManagementScreen();
                router.Push(models);
                models.Menu.Select(models.Menu.Items.ToList().FindIndex(b => b.text.StartsWith(entry.Name)));
                router.Dispatch(MenuCommand.Submit);
                var detail = Assert.IsType<ModelDetailScreen>(router.Top);
                var info = detail.Root.Q<Label>(className: "page-body");
                Assert.Contains("런타임 형식 변환 중", info.text);

                detail.Menu.Select(2);                  // 런타임 형식으로 다시 변환
                router.Dispatch(MenuCommand.Submit);
                // Reconversion is asynchronous, so the test polls RuntimeReady for up to about 60
                // seconds before starting the comparison log.
                for (int i = 0; i < 240 && !registry.Find("ryu", entry.Id).RuntimeReady; i++) Thread.Sleep(250);
                detail.Menu.Select(3);                  // 비교 로그 만들기: it needs the converted version
                router.Dispatch(MenuCommand.Submit);
                Assert.Contains("런타임 형식 준비됨 (.sentis)", info.text);
                Assert.Contains("비교 로그를 만드는 중입니다", info.text);

                detail.Menu.Select(4);                  // 삭제, then 취소: kept
                router.Dispatch(MenuCommand.Submit);
                Assert.IsType<ConfirmDialog>(router.Top);
                // Down moves the dialog onto its second button, and Submit there closes the dialog
                // and keeps the entry in models.json.
                router.Dispatch(MenuCommand.Down);
                router.Dispatch(MenuCommand.Submit);
                Assert.Same(detail, router.Top);
                Assert.Contains(entry.Id, File.ReadAllText(index));

                // The detail menu is still on index 4, so the first Submit reopens the dialog and
                // the second confirms on its first button.
                router.Dispatch(MenuCommand.Submit);    // 삭제, then 삭제: gone, back on the list
                router.Dispatch(MenuCommand.Submit);
                Assert.Same(models, router.Top);
                Assert.DoesNotContain(entry.Id, File.ReadAllText(index));
                // Deleting also removes the model's directory, and the list drops the row after
                // the next Tick.
                Assert.False(Directory.Exists(registry.Dir(entry)));
                models.Tick();
                Assert.DoesNotContain(models.Menu.Items, b => b.text.StartsWith(entry.Name));
            }
            finally
            {
                if (registry.Find("ryu", entry.Id) != null) registry.Delete(entry);
                Directory.Delete(Path.Combine(TrainingService.Instance.ResultsDir, "ryu_uidetail"), true);
            }
        }

        [Fact]
        public void VersionPoolPickAddsTheChosenVersionToThePresetsPool()
        {
            var registry = ModelRegistry.Instance;
            var entry = registry.Register("ryu_uipool", "ryu", AgentsTests.ExportedCheckpoint(TrainingService.Instance.ResultsDir, "ryu_uipool"), convert: false);
            try
            {
                // Only runtime-ready versions are offered, so the test converts synchronously and
                // uses ConvertError as the failure message.
                Assert.True(registry.Convert(entry), entry.ConvertError);   // only runtime-ready versions are offered
                var preset = new TrainingPreset { Characters = new List<string> { "ryu" } };
                var router = new ScreenRouter(new VisualElement());
                var screen = new TrainingScreen(TrainingService.Instance, preset);
                router.Push(screen);
                screen.Menu.Select(screen.Menu.Items.ToList().FindIndex(b => b.text.StartsWith("버전 풀 상대")));
                router.Dispatch(MenuCommand.Submit);
                var pick = Assert.IsType<PoolPickScreen>(router.Top);
                var row = pick.Menu.Items.Single(b => b.text.Contains(entry.Name));
                pick.Menu.Select(pick.Menu.Items.ToList().IndexOf(row));
                router.Dispatch(MenuCommand.Submit);

                // Choosing a version marks its row with "[v]" and stores it in the preset pool as
                // "character/id".
                Assert.StartsWith("[v]", row.text);
                Assert.Equal(new[] { "ryu/" + entry.Id }, preset.VersionPoolModels);
                router.Dispatch(MenuCommand.Cancel);
                Assert.Same(screen, router.Top);
            }
            finally
            {
                registry.Delete(entry);
                Directory.Delete(Path.Combine(TrainingService.Instance.ResultsDir, "ryu_uipool"), true);
            }
        }
    }

    /// <summary>AI play on the stand-in libretro core (stubs/build.sh).</summary>
    [Collection("libretro core")]
    public class UiPlayTests
    {
        /// <summary>
        /// The stage dropdown lists twelve arcade stages. The first stage is the opponent the
        /// emulator holds in P2 right after a quick-match start.
        /// </summary>
        [Fact]
        public void AiPlayStageMenuListsTheArcadeRouteOfTheFreshStart()
        {
            var doc = new GameObject("UiPlayTests").AddComponent<UIDocument>();
            doc.panelSettings = Resources.Load<PanelSettings>("SF2AI/PanelSettings");
            var router = new ScreenRouter(doc.rootVisualElement);
            // QuickMatch with P1 on BT starts the core straight into a match, so P2's character id
            // is already the first opponent.
            var cfg = MatchConfig.AiPlayDefault();
            cfg.P1 = Controller.BT;
            cfg.Start = StartMode.QuickMatch;
            var demo = new DemoScreen(cfg, "AiPlay");
            router.Push(demo);
            try
            {
                var emu = demo.Emulator.Emulator;
                // The expected first stage comes from the emulator's live state, read through its
                // memory map.
                string first = StateTool.CharacterName(emu.Map, emu.Read().P2.CharId);
                UIToolkitLoop.Click(demo.Root.Q<Button>("StageSelector"));
                // Clicking opens a GenericDropdownMenu in the panel's visual tree, and the test
                // finds it by its USS class name.
                var menu = doc.rootVisualElement.panel.visualTree.Q(className: GenericDropdownMenu.ussClassName);
                var items = menu.Query<Label>().Select(l => l.text).ToList();
                Assert.Equal(12, items.Count);
                Assert.Equal("1단계 · " + PlaySetupScreen.CharLabel(first), items[0]);
                Assert.Equal("12단계", items[11].Split(' ')[0]);
                // Each label is "N단계 · name", and the twelve names after the separator must all
                // differ.
                Assert.Equal(12, items.Select(t => t.Split(" · ")[1]).Distinct().Count());
            }
            finally
            {
                // OnExit stops the demo's emulator before the GameObject that hosts the panel is
                // destroyed.
                demo.OnExit();
                Object.Destroy(doc.gameObject);
            }
        }
    }
}
