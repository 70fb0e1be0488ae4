/*
 * Builds the launcher's UI host and chooses its first screen. Create adds a UIDocument with panel
 * settings and this component to an inactive object, stores the run mode, then activates the
 * object so OnEnable runs with both in place. OnEnable loads styles and fonts, hooks the model
 * registry into character progress and the training screen, creates the router, and pushes either
 * the agent shell or the main menu with an optional screen over it. Each frame, Update polls
 * controller joins, polls training every half second and drives the router.
 */
using System.Linq;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;
using SF2AI.Core.Training;
using SF2AI.UI.AgentUI;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI {
    /// 런처 UI의 진입점이다. UIDocument를 만들고 화면 라우터를 띄운다.
    /// 기본 모드에서 에이전트 UI를 쓰고 에이전트 연결이 시작되면 에이전트 셸을,
    /// 아니면 메인 메뉴를 루트로 둔다.
    [RequireComponent(typeof(UIDocument))]
    public sealed class LauncherApp : MonoBehaviour {
        /// <summary>
        /// Resources paths without extensions: the panel settings are loaded in Create, the style
        /// sheet in OnEnable.
        /// </summary>
        public const string PanelSettingsPath = "SF2AI/PanelSettings";
        public const string StyleSheetPath = "SF2AI/Launcher";
        // 셋업 화면에서 고른 대전을 유임하는 화면에 넘기는 칸이다.
        public static MatchConfig StartConfig;

        public ScreenRouter Router { get; private set; }
        public MainMenuScreen MainMenu { get; private set; }
        /// <summary>
        /// Read only when OnEnable builds the main menu, and OnEnable already runs inside Create,
        /// so a later assignment doesn't reach that menu; Update polls TrainingService.Instance
        /// directly either way.
        /// </summary>
        public ITrainingMonitor Training { get; set; } = Core.Training.TrainingService.Instance;

        /// <summary>
        /// Starts at 0, so the first Update polls training at once.
        /// </summary>
        private float _nextPoll;
        private RunMode _startMode;

        public static LauncherApp Create(RunMode mode) {
            var go = new GameObject("LauncherApp");
            // Components added to an inactive object get no OnEnable, so _startMode is set before
            // SetActive(true) triggers it.
            go.SetActive(false);                       // Awake 전에 필요 리소스를 먼저 넣는다.
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = Resources.Load<PanelSettings>(PanelSettingsPath);
            // A missing asset is only logged; the document still gets built.
            if (doc.panelSettings == null) Debug.LogError($"[SF2AI] Resources/{PanelSettingsPath} missing");
            var app = go.AddComponent<LauncherApp>();
            app._startMode = mode;
            go.SetActive(true);
            return app;
        }

        private void OnEnable() {
            var root = GetComponent<UIDocument>().rootVisualElement;
            root.Clear();
            root.AddToClassList("app-root");
            var uss = Resources.Load<StyleSheet>(StyleSheetPath);
            if (uss != null) root.styleSheets.Add(uss); else Debug.LogError($"[SF2AI] Resources/{StyleSheetPath}.uss missing");
            UIFonts.Apply(root);
            WireModelRegistry();

            Router = new ScreenRouter(root);
            // Short-circuiting calls AgentClient.Instance.Start() only in launcher mode with no
            // pending StartConfig and the agent UI chosen; if it returns false, the main menu is
            // used instead.
            if (_startMode == RunMode.Launcher && StartConfig == null && UiChoice.UseAgent && AgentClient.Instance.Start()) {
                var agent = new AgentShellScreen(Quit);
                Router.Push(agent);
                Router.BackFromRoot += agent.RequestQuit;
            } else {
                MainMenu = new MainMenuScreen(Training, Quit);
                Router.Push(MainMenu);
                // The demo sits over the main menu, so backing out of it reveals the menu.
                if (StartConfig != null) Router.Push(new DemoScreen(StartConfig, "AiPlay", null, null));
                else if (_startMode == RunMode.AiPlay) Router.Push(PlaceholderScreens.AiPlay());
                else if (_startMode == RunMode.Play) { var s = new PlaySetupScreen(null); Router.Push(s); s.StartGame(); }
                Router.BackFromRoot += MainMenu.RequestQuit;
            }
        }

        private void Update() {
            ControllerHub.Service.PollJoin();
            // Unscaled time keeps the 0.5 s poll running even when Time.timeScale is 0.
            if (Time.unscaledTime >= _nextPoll) {
                _nextPoll = Time.unscaledTime + 0.5f;
                TrainingService.Instance.Poll();
            }
            Router?.Update(Time.unscaledTime);
        }

        // 모델 출처·캐릭터 진행도 UI 지점이다.
        private static void WireModelRegistry() {
            var reg = ModelRegistry.Instance;
            // For a character with a best model, shows its name with the model count, EndingRate
            // in P0 format (0.5 gives 50%) or "미평가", and AvgStage with one decimal (3.14 gives
            // 3.1) or a dash; with no best model, returns null.
            CharacterProgress.Provider = c => {
                var best = reg.Best(c);
                return best == null ? null
                    : CharacterProgress.Make($"{best.Name} ({reg.List(c).Count}개)",
                        best.Eval == null ? "미평가" : best.Eval.EndingRate.ToString("P0"),
                        best.Eval == null ? "—" : best.Eval.AvgStage.ToString("0.0"));
            };
            // Only entries with a checkpoint count, mapped to their directories; the query is lazy
            // and reads the registry each time it is enumerated.
            TrainingScreen.ModelCandidates = c => reg.List(c).Where(e => e.Checkpoint != null).Select(reg.Dir);
        }

        public void Quit() {
            // Settings are saved before Application.Quit, which does nothing inside the Unity
            // editor.
            AppSettings.Current.Save();
            Debug.Log("[SF2AI] quit");
            Application.Quit();
        }
    }
}
