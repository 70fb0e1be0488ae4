namespace SF2AI.Core.Fighting
{
    // 상황(조건부 리워드)의 보상 지급 방식.
    public enum SituationPay { Event, DamageFraction, PerSecond, PerCount }
}
