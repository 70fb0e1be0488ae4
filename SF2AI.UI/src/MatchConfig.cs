using SF2AI.Agents;
using SF2AI.Agents.AgentBridge;
using System;

namespace SF2AI.UI {
    /// 화면이 주고받는 대전 설정값이다. 화면끼리는 이 값으로만 대화하고
    /// 이 값이 LauncherApp의 정적 칸을 거쳐 대전으로 건너간다.
    [Serializable]
    public sealed class MatchConfig {
        /// 아케이드 시작 대기의 상한(프레임)이다.
        public int ArcadeStartDelayMax = 3600;
        public Controller P1;
        public string P1Char = "ryu";
        public string P1Model;                         // 표시용 출처
        public string P1TreeLabel;                     // BT 경로 표시용
        public Controller P2 = Controller.Cpu;
        public string P2Char = "ken";
        public string P2Model;
        public StartMode Start;
        public bool Audio = true;
        public bool PanelsVisible;
        public MatchMode Mode = MatchMode.AiPlay;

        /// <summary>
        /// Any mode not listed, including AiPlay, falls to the default arm. ModeClass below follows
        /// the same rule.
        /// </summary>
        public static string ModeName(MatchMode mode) => mode switch {
            MatchMode.Normal => "일반 플레이",
            MatchMode.Anomaly => "이상 검출 플레이",
            MatchMode.TreeTest => "행동 트리 테스트",
            _ => "AI 플레이"
        };

        public static string ModeClass(MatchMode mode) => mode switch {
            MatchMode.Normal => "mode-normal",
            MatchMode.Anomaly => "mode-anomaly",
            MatchMode.TreeTest => "mode-tree",
            _ => "mode-ai"
        };

        /// <summary>
        /// This is a shallow copy. The shown fields are ints, bools, enums and immutable strings,
        /// but any reference-type field added later would be shared between copies.
        /// </summary>
        public MatchConfig Clone() => (MatchConfig)MemberwiseClone();

        /// AI 플레이의 시작 설정값이다. 휴먼(1P) 대 내장 CPU(2P)가 기본이다.
        public static MatchConfig AiPlayDefault() => new MatchConfig {
            P1 = Controller.Human, P2 = Controller.Cpu,
            Start = StartMode.Arcade, Audio = false, PanelsVisible = true
        };

        /// <summary>
        /// Builds on AiPlayDefault, so audio stays off, panels stay visible and P2 remains the
        /// built-in CPU playing "ken". Only P1 and the start mode change.
        /// </summary>
        public static MatchConfig AiMatch(string character, Controller controller, string source) {
            var c = AiPlayDefault();
            c.P1Char = character; c.P1 = controller; c.P1Model = source;
            c.Start = StartMode.QuickMatch;
            return c;
        }

        // 조작 주체의 표시 문구다.
        public static string Name(Controller c) => c switch {
            Controller.Human => "사람",
            Controller.BT => "BT",
            Controller.RL => "RL",
            _ => "내장 CPU"
        };

        /// 진단 오버레이와 로그가 공유하는 한 줄 요약이다.
        public string Describe() =>
            "P1: " + Name(P1) + "(" + P1Char + ")   P2: " + (P2 == Controller.Cpu ? "내장 CPU" : Name(P2) + "(" + P2Char + ")");
    }
}
