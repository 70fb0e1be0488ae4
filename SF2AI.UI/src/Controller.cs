using SF2AI.Core;

namespace SF2AI.UI
{
    /// <summary>
    /// Members are numbered from 0 in order, so inserting one shifts the values of later members.
    /// </summary>
    public enum Controller
    {
        Human,    // 사람
        BT,       // 행동 트리
        Cpu,      // 게임 내장 CPU
        RL,       // 학습된 모델
    }
    public enum MatchMode
    {
        Normal,
        AiPlay,
        Anomaly,
        TreeTest,
    }
    /// <summary>시작 메뉴의 두 길.</summary>
    public enum StartMode
    {
        QuickMatch,   // 빠른 대전
        Arcade,       // 아케이드 모드
    }
    /// <summary>메뉴 조작 의도.</summary>
    public enum MenuCommand { None, Up, Down, Left, Right, Submit, Cancel }
}
