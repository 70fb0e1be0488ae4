namespace SF2AI.Core.Fighting
{
    // The named tasks. Facing is never in the action: forward and back are
    // relative to the opponent, whichever side is P1.
    // 인덱스는 고정 계약이다. 새 과제는 앞번호를 옮기지 않고 끝에 붙인다.
    public enum FightTask
    {
        /// <summary>
        /// Values run to 22, but the observation has 20 task slots and encodes FightTasks.Observed
        /// instead.
        /// </summary>
        Idle = 0,
        Forward = 1, Back = 2, Crouch = 3, CrouchBack = 4,
        JumpUp = 5, JumpForward = 6, JumpBack = 7,
        Attack = 8, CrouchAttack = 9, ForwardAttack = 10, BackAttack = 11,
        Qcf = 12, Dp = 13, Qcb = 14, HalfCircleForward = 15, FullCircle = 16,
        ChargeForward = 17, ChargeUp = 18, ThreeButtons = 19, Mash = 20,
        CrouchBackAttack = 21, ChargeUpPunch = 22,
    }
}
