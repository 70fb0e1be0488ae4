namespace SF2AI.Core
{
    /// <summary>Whether a side's special move or projectile just landed an unblocked hit.</summary>
    public static class SpecialHitRule
    {
        /// <summary>
        /// The opponent entered an unblocked hit this frame while this side was in its special
        /// state, or had a projectile out, on the previous or current frame.
        /// </summary>
        public static bool Landed(in GameState prev, in GameState cur, int player)
        {
            // Without the opponent's combat slice HitNotBlocked is not meaningful, so nothing is
            // credited.
            if (!cur.Has(player == 0 ? GameStateFields.P2Combat : GameStateFields.P1Combat)) return false;
            var opp0 = prev.Player(1 - player);
            var opp = cur.Player(1 - player);
            // Only the first frame of state 14 counts, so a long hitstun credits once.
            if (opp.State != PlayerStates.Hit || opp0.State == PlayerStates.Hit || !opp.HitNotBlocked) return false;
            var me0 = prev.Player(player);
            // Both frames are checked because the special state or projectile may already be gone
            // on the hit frame.
            return cur.Player(player).State == PlayerStates.Special || me0.State == PlayerStates.Special
                || OwnProjectile(in prev, player) || OwnProjectile(in cur, player);
        }

        static bool OwnProjectile(in GameState s, int player)
        {
            if (!s.Has(GameStateFields.Projectiles)) return false;
            for (int slot = 0; slot < 2; slot++)
            {
                var p = s.Projectile(slot);
                if (p.Alive && p.Owner == player) return true;
            }
            return false;
        }
    }
}
