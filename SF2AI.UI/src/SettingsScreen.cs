/*
 * Builds a settings page with a horizontal, wrapping row of tabs. Selecting a tab fills a body
 * label with that tab's text, and confirming it opens a sub-screen or runs an action. Text for the
 * emulator, environment and screen tabs is built from live state each time one of them is shown;
 * the other tabs use fixed strings from TabBodies. The selected tab index goes into AppSettings on
 * every change, is saved on exit, and is restored, clamped, when the screen is next built.
 */
using System.IO;
using SF2AI.Agents;
using SF2AI.Core;
using SF2AI.Core.Training;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>설정. 좌우로 탭을 옮기고 확인으로 여는 구조. 컨트롤러 설정은
    /// 두 번째 탭의 항목이기도 하다.</summary>
    public sealed class SettingsScreen : Screen
    {
        public static readonly string[] Tabs =
            { "모델 관리", "컨트롤러", "에뮬레이터", "환경", "화면" };

        /// <summary>
        /// Indexed by tab position; entry 4 is empty because ShowTab uses ScreenModeText for that
        /// tab.
        /// </summary>
        static readonly string[] TabBodies =
        {
            "캐릭터별 학습 버전 목록, 이름/메모 수정, 삭제, 체크포인트 등록, "
            + "평가 지표 비교, 스테이지 스테이트 풀 확인.\n확인 = 열기",
            "연결된 장치, P1/P2 배정, 버튼 매핑, SOCD, 아날로그 데드존.\n(T-D6에서 구현)",
            "RAM 자동 탐색 실행과 결과, 세이브스테이트 자동 생성, 데모 코어 선택."
            + "\n(T-B2, T-B4에서 구현)",
            "도구 설치 상태(MAME, 코어 DLL, Python 가상환경, ROM)와 설치 실행, "
            + "벤치마크와 권장 병렬 수.\n(T-B1과 함께 구현)",
            ""
        };

        readonly Label _body;

        /// <summary>
        /// Any mode other than Windowed is labelled as full screen.
        /// </summary>
        static string ScreenModeText() =>
            $"현재: {(UnityEngine.Screen.fullScreenMode == UnityEngine.FullScreenMode.Windowed ? "창 모드" : "전체 화면")} " +
            $"({UnityEngine.Screen.width}\u00d7{UnityEngine.Screen.height})\n" +
            "확인 = 전체 화면 \u2194 창 전환 (어디서나 Alt+Enter도 됨). " +
            "창 모드에서는 창을 최대화하거나 크기를 바꿀 수 있습니다.";

        static void ToggleScreenMode()
        {
            // Leaving windowed mode applies the current resolution reported by Unity in
            // FullScreenWindow mode; the other direction changes only the mode.
            if (UnityEngine.Screen.fullScreenMode == UnityEngine.FullScreenMode.Windowed)
            {
                var r = UnityEngine.Screen.currentResolution;
                UnityEngine.Screen.SetResolution(r.width, r.height, UnityEngine.FullScreenMode.FullScreenWindow);
            }
            else
            {
                UnityEngine.Screen.fullScreenMode = UnityEngine.FullScreenMode.Windowed;
            }
        }

        public SettingsScreen() : base("Settings")
        {
            Root.AddToClassList("page");
            Root.Add(Title("설정", "title"));
            var tabs = new VisualElement();
            tabs.AddToClassList("tab-row");
            Root.Add(tabs);
            Menu = new MenuList(horizontal: true, wrap: true);
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Each tab index picks its confirm action; the environment tab gets null because
                // it has nothing to open.
                tabs.Add(Menu.Add(MenuButton(Tabs[i], "tab"), i switch
                {
                    0 => () => Router.Push(new ModelManagementScreen()),
                    1 => () => Router.Push(new ControllerScreen()),
                    2 => () =>
                    {
                        // The message from the run is appended below a freshly rebuilt status
                        // text.
                        LadderStateMaker.Start(out var message);
                        // `_body` is assigned later in the constructor, but this lambda runs only
                        // on confirm, after construction has finished.
                        _body.text = EmulatorText() + "\n\n" + message;
                    },
                    3 => null,
                    4 => () =>
                    {
                        ToggleScreenMode();
                        _body.text = ScreenModeText();
                    },
                    _ => null,
                }));
            }

            _body = new Label();
            _body.AddToClassList("page-body");
            Root.Add(_body);
            var hint = new Label("◀ ▶ 탭 이동   확인 열기   B / Esc 뒤로");
            hint.AddToClassList("hint");
            Root.Add(hint);
            Menu.Selected += ShowTab;
            // The clamp guards against a stale saved index; for example, a stored 7 becomes 4.
            Menu.Select(System.Math.Clamp(AppSettings.Current.LastSettingsTab, 0, Tabs.Length - 1));
        }

        public int TabIndex => Menu.Index;

        static string EmulatorText() => LadderStateMaker.StatusText() + "\n\n" + TabBodies[2]
            + "\n확인 = 빠진 캐릭터의 단계별 대전 스테이트 만들기 (코어 하나에 캐릭터 하나)";

        static string EnvironmentText()
        {
            // The lesson environment count is computed from the plan's slots; exactly 1 means one
            // environment cycles from basics to combos, otherwise one goes to each.
            var plan = MachineLayout.Current();
            var over = File.Exists(CpuLayout.OverridePath)
                ? $"\nPC별 CPU 지정 파일 사용: {Path.GetFileName(CpuLayout.OverridePath)}" : "";
            return $"이 PC 학습 슬롯 (윈도우에서 읽음, 환경 하나에 스레드 하나)\n{plan.Summary()}{over}"
                + $"\n단계별 대전 과제 환경: {plan.LadderLessonEnvs(plan.Slots)}개 "
                + $"({(plan.LadderLessonEnvs(plan.Slots) == 1 ? "기본기→콤보 순환" : "기본기 1, 콤보 1")})"
                + "\n\n" + TabBodies[3];
        }

        void ShowTab(int i)
        {
            _body.text = i == 4 ? ScreenModeText()
                : i == 3 ? EnvironmentText()
                : i == 2 ? EmulatorText()
                : TabBodies[i];
            // The index is remembered on every selection but written to storage only in OnExit.
            AppSettings.Current.LastSettingsTab = i;
        }

        public override void OnExit() => AppSettings.Current.Save();
    }
}
