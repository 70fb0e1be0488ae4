namespace SF2AI.Core.Fighting
{
    // Per-fighter snapshot, seen from this fighter ("mine") and its opponent.
    // A reader fills only what its table provides and leaves the rest zero.
    public struct FighterView
    {
        public int Player;                // P1 = 0, P2 = 1
        public FighterCondition Condition;
        public int FramesInCondition;
        public int FramesSinceWakeup;
        public bool Forced;
        public bool Grounded;
        public bool FacingRight;
        public int X, Y;
        public int Health;
        public int MaxHealth;
        public int Vx, Vy;
        /// <summary>
        /// TaskObservation scales this by 400 and clamps to 0..1.
        /// </summary>
        public int Distance;              // horizontal distance to the opponent
        public int WallBehind;
        public int WallAhead;
        /// <summary>
        /// TaskObservation divides by 2, 4 and 2, mapping these ranges onto 0..1.
        /// </summary>
        public int AtkKind, AtkStrength, AtkStance;  // 0..2, 0..4, 0..2
        public int SpecialId;
        public int FramesSinceBlock;
        public bool AttackConnected;

        // The opponent's side of the picture: its condition and posture, its back
        // wall, the distance to its projectile (int.MaxValue when none is alive),
        // and this fighter's own projectile flag.
        public int OppFramesInCondition;
        public FighterCondition OppCondition;
        public bool OppAirborne;
        public bool OppAttacking;
        public int OppWallBehind;
        /// <summary>
        /// Encoders compare against int.MaxValue exactly, so keep that sentinel when no projectile
        /// is alive.
        /// </summary>
        public int OppProjectileDistance;
        public bool OwnProjectileAlive;
        public string Diagnostic;
    }
}
