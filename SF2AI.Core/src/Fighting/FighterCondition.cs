/*
 * Fifteen fighter conditions with Unknown as zero; TaskObservation.Conditions sizes each one-hot
 * block to this count, so a sixteenth value would encode as an all-zero block.
 */
namespace SF2AI.Core.Fighting
{
    // 선언 순서가 관측 원-핫 슬롯 인덱스다.
    public enum FighterCondition
    {
        Unknown,
        MatchEnd,
        RoundTransition,
        KO,
        Thrown,
        Knockdown,
        HitStun,
        BlockStun,
        Attacking,
        SpecialMove,
        TurningAround,
        Airborne,
        GuardStance,
        Crouching,
        Neutral,
    }
}
