using SF2AI.Core;

namespace SF2AI.BehaviorTree
{
    /// <summary>
    /// 행동트리 데모 — 규칙 기반 캐릭터(CPU 또는 휴리스틱 AI).
    ///
    /// 우선순위(위가 최우선):
    ///   1) 대공   : 상대가 점프 중이고 가까우면 → 승룡권
    ///   2) 가드   : 상대가 가까이서 공격 중이면 → 앉아 막기
    ///   3) 견제   : 멀리서 쿨다운 지나면 → 파동권
    ///   4) 접근   : 멀리 있으면 → 앞으로 걷기
    ///   5) 근접   : 붙으면 → 앉아 중발 2회 연속
    /// </summary>
    public static class DemoTrees
    {
        public const int Ground = 40;

        static int Dist(in GameState s) => s.Distance;

        /// <summary>
        /// Children are tried top to bottom and the first sequence that succeeds wins. Approach
        /// (&gt;90) and close attack (≤90) split the whole distance range, so one of the last two
        /// always has its distance condition met.
        /// </summary>
        public static BTNode BasicShoto()
        {
            return new BTSelector("Root").With(
                new BTSequence("대공").With(
                    new BTCondition("상대 점프 중?", (s, p) => s.Player(1 - p).Y > 60),
                    new BTCondition("거리 < 110", (s, p) => Dist(s) < 110),
                    Moves.Shoryuken("승룡권", PadButtons.HP)),

                new BTSequence("가드").With(
                    new BTCondition("상대 공격 중?", (s, p) => s.Player(1 - p).State == PlayerStates.Attack),
                    new BTCondition("거리 < 120", (s, p) => Dist(s) < 120),
                    Moves.Walk("앉아 막기", 1, 12)),

                new BTSequence("견제").With(
                    new BTCondition("거리 ≥ 150", (s, p) => Dist(s) >= 150),
                    new BTCooldown("쿨다운 90f", 90, Moves.Hadouken("파동권", PadButtons.MP))),

                new BTSequence("접근").With(
                    new BTCondition("거리 > 90", (s, p) => Dist(s) > 90),
                    Moves.Walk("앞으로 걷기", 6, 8)),

                new BTSequence("근접 공격").With(
                    new BTCondition("거리 ≤ 90", (s, p) => Dist(s) <= 90),
                    new BTRepeat("2회 반복", 2, Moves.Press("앉아 중발", 2, PadButtons.MK, 3, 12))));
        }
    }
}
