using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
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
        [Fact]
        public void MainMenuMovesThroughItemsOpensSettingsAndBacksOut()
        {
            var root = new VisualElement();
            var router = new ScreenRouter(root);
            var main = new MainMenuScreen(TrainingService.Instance, () => { });
            router.Push(main);
            main.Menu.Select(0);   // the menu comes up on the item last chosen (settings.json)
            Assert.True(main.Menu.Items[0].ClassListContains(MenuList.SelectedClass));

            router.Dispatch(MenuCommand.Up);   // the main menu wraps: up from the first item is "종료"
            Assert.Equal(MainMenuScreen.Items.Length - 1, main.Menu.Index);
            for (int i = 0; i < 4; i++) router.Dispatch(MenuCommand.Down);
            Assert.Equal("설정", main.Menu.Items[main.Menu.Index].text);
            Assert.False(main.Menu.Items[0].ClassListContains(MenuList.SelectedClass));

            router.Dispatch(MenuCommand.Submit);
            Assert.IsType<SettingsScreen>(router.Top);
            Assert.Equal(2, router.Depth);
            Assert.Equal(DisplayStyle.None, main.Root.style.display.value);
            Assert.Same(root, router.Top.Root.parent);

            router.Dispatch(MenuCommand.Cancel);
            Assert.Same(main, router.Top);
            Assert.Equal(DisplayStyle.Flex, main.Root.style.display.value);
            Assert.Equal(1, root.childCount);
            Assert.Equal(3, main.Menu.Index);
        }

        [Fact]
        public void PlaySetupChangesTheControllerRowWithLeftAndRight()
        {
            var router = new ScreenRouter(new VisualElement());
            var setup = new PlaySetupScreen(new MatchConfig { P1 = Controller.Human, P2 = Controller.Cpu });
            router.Push(setup);
            var row = setup.Menu.Items[0];
            Assert.Equal("P1 조종: 사람", row.text);

            router.Dispatch(MenuCommand.Right);
            Assert.Equal(Controller.BT, setup.Config.P1);
            Assert.Equal("P1 조종: BT", row.text);
            router.Dispatch(MenuCommand.Left);
            Assert.Equal(Controller.Human, setup.Config.P1);

            // The P2 row starts from the built-in CPU, and the menu clamps at its first item.
            router.Dispatch(MenuCommand.Up);
            Assert.Equal(0, setup.Menu.Index);
            router.Dispatch(MenuCommand.Down); router.Dispatch(MenuCommand.Down);
            router.Dispatch(MenuCommand.Left);
            Assert.Equal(Controller.BT, setup.Config.P2);
            Assert.Equal("P1 조종: 사람", row.text);
        }

        [Fact]
        public void ControllerMappingCapturesAPressedKeyIntoControlsJson()
        {
            var dir = Path.Combine(Path.GetTempPath(), "sf2ai-ui-" + System.Guid.NewGuid().ToString("N"));
            var file = Path.Combine(dir, "controls.json");
            ControllerHub.Service = new InputBindingService(file, true);
            try
            {
                Time.BeginFrame();
                var router = new ScreenRouter(new VisualElement());
                router.Push(new ControllerScreen());
                var keyboardRow = router.Top.Menu.Items.First(b => b.text.Contains("Keyboard"));
                router.Top.Menu.Select(router.Top.Menu.Items.ToList().IndexOf(keyboardRow));
                router.Dispatch(MenuCommand.Submit);
                var mapping = Assert.IsType<DeviceMappingScreen>(router.Top);

                router.Dispatch(MenuCommand.Down);      // from the slot row to LP
                router.Dispatch(MenuCommand.Submit);
                Assert.True(mapping.Capturing);

                Time.BeginFrame();
                router.Update(Time.unscaledTime);       // nothing pressed yet: still waiting
                Assert.True(mapping.Capturing);
                Keyboard.current["q"].Press();
                router.Update(Time.unscaledTime);
                Keyboard.current["q"].Release();

                Assert.False(mapping.Capturing);
                Assert.Equal("q", mapping.Mapping.Get(PadAction.LP));
                var saved = JArray.Parse(File.ReadAllText(file));
                Assert.Contains(saved, m => (string)m["DeviceKey"] == "Keyboard:Keyboard" && (string)m["Buttons"]["LP"] == "q");
            }
            finally
            {
                ControllerHub.Service = null;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ModelDetailLeavesTheMenuKeysToAFocusedField()
        {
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
                Assert.Same(detail, router.Top);
                Assert.Equal(0, detail.Menu.Index);

                detail.Root.Q<TextField>().Blur();
                router.Dispatch(MenuCommand.Cancel);
                Assert.Equal("Models", router.Top.Name);
            }
            finally { Object.Destroy(doc.gameObject); }
        }
    }

    /// <summary>AI play on the stand-in libretro core (stubs/build.sh).</summary>
    [Collection("libretro core")]
    public class UiPlayTests
    {
        [Fact]
        public void AiPlayStageMenuListsTheArcadeRouteOfTheFreshStart()
        {
            var doc = new GameObject("UiPlayTests").AddComponent<UIDocument>();
            doc.panelSettings = Resources.Load<PanelSettings>("SF2AI/PanelSettings");
            var router = new ScreenRouter(doc.rootVisualElement);
            var cfg = MatchConfig.AiPlayDefault();
            cfg.P1 = Controller.BT;
            cfg.Start = StartMode.QuickMatch;
            var demo = new DemoScreen(cfg, "AiPlay");
            router.Push(demo);
            try
            {
                var emu = demo.Emulator.Emulator;
                string first = StateTool.CharacterName(emu.Map, emu.Read().P2.CharId);
                UIToolkitLoop.Click(demo.Root.Q<Button>("StageSelector"));
                var menu = doc.rootVisualElement.panel.visualTree.Q(className: GenericDropdownMenu.ussClassName);
                var items = menu.Query<Label>().Select(l => l.text).ToList();
                Assert.Equal(12, items.Count);
                Assert.Equal("1단계 · " + PlaySetupScreen.CharLabel(first), items[0]);
                Assert.Equal("12단계", items[11].Split(' ')[0]);
                Assert.Equal(12, items.Select(t => t.Split(" · ")[1]).Distinct().Count());
            }
            finally
            {
                demo.OnExit();
                Object.Destroy(doc.gameObject);
            }
        }
    }
}
