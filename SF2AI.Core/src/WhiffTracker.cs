namespace SF2AI.Core
{
    /// <summary>
    /// Detects whiffed attacks (started, hit nothing) from RAM deltas and returns the
    /// frames wasted, for normals as well as specials.
    ///
    /// Started = the player enters attack state (or jump-attack) from a non-attack
    /// state. Connected = the opponent is hit or thrown during the attack animation, or
    /// the own fireball exists. At the end of the animation anything else counts as
    /// a whiff; its length is the number of frames the animation ran.
    /// </summary>
    public struct WhiffTracker
    {
        /// <summary>
        /// This is a mutable struct, so a copy carries its own tracking state; keep exactly one
        /// instance per player and step that one. _connected counts any hit or throw, blocked or
        /// not. _clean needs an unblocked hit.
        /// </summary>
        bool _attacking, _connected, _projectile, _special, _jump, _clean;
        int _frames;
        int _key;               // controls key of the attack (attack_id) - training data
        int _oppStart, _oppMin; // opponent health at the start / lowest during the attack
        int _distStart;         // horizontal distance at the start

        /// <summary>
        /// Horizontal distance (px) at the start of the LAST COMPLETED attack.
        /// Kept until the next attack completes.
        /// </summary>
        public int LastDistance { get; private set; }

        /// <summary>
        /// Control key of the LAST completed attack (attack_id: kind*100+strength*10+stance;
        /// 100+SpecialId for specials, 50 for jump-attacks). Kept until the next attack completes.
        /// </summary>
        public int LastKey { get; private set; }

        /// <summary>
        /// Damage the LAST COMPLETED attack dealt cleanly to the opponent: opponent health at the
        /// attack start minus the lowest health during the attack; 0 if it never hit cleanly.
        /// </summary>
        public int LastHitDamage { get; private set; }

        /// <summary>
        /// Whether the LAST COMPLETED attack was a special (hadouken, rush, ...).
        /// </summary>
        public bool LastWasSpecial { get; private set; }

        /// <summary>
        /// Whether the LAST COMPLETED attack was an airborne attack (jump-attack) and no special.
        /// </summary>
        public bool LastWasJump { get; private set; }

        /// <summary>
        /// Whether an attack is currently running (started but not yet ended).
        /// </summary>
        public bool Active => _attacking;

        /// <summary>
        /// Control key of the attack that is currently running or, when idle, of the last one.
        /// </summary>
        public int CurrentKey => _key;

        /// <summary>
        /// Call once per frame. Returns true at the frame an attack COMPLETES as a whiff; the
        /// frames it wasted are returned by StepFrames.
        /// </summary>
        public bool Step(in GameState prev, in GameState cur, int player)
        {
            return StepFrames(in prev, in cur, player) > 0;
        }

        /// <summary>
        /// As Step, but returns the frame span of a whiffed attack instead of a bool: 0 = nothing
        /// completed as a whiff this frame.
        /// </summary>
        public int StepFrames(in GameState prev, in GameState cur, int player)
        {
            var me0 = prev.Player(player);
            var me1 = cur.Player(player);
            // The opponent index is 1 - player, so player must be 0 or 1.
            var opp0 = prev.Player(1 - player);
            var opp1 = cur.Player(1 - player);

            bool atkNow = me1.State == PlayerStates.Attack || me1.State == PlayerStates.Special
                          || me1.JumpAttack;
            bool atkBefore = me0.State == PlayerStates.Attack || me0.State == PlayerStates.Special
                             || me0.JumpAttack;

            // Only the rising edge starts an attack. A change from Attack to Special or to a
            // jump-attack continues the same attack and does not reset it.
            if (atkNow && !atkBefore)
            {
                _attacking = true;
                _connected = false;
                _projectile = false;
                _special = false;
                _jump = false;
                _clean = false;
                _frames = 0;
                // Start health comes from the previous frame, so damage landing on the start frame
                // is still counted.
                _oppStart = _oppMin = opp0.Health;
                _distStart = System.Math.Abs(opp0.X - me0.X);
            }

            // While idle no state is tracked and nothing is reported.
            if (!_attacking)
                return 0;

            // A clean hit: the opponent enters the hit animation this frame and did not block.
            if (opp1.State == PlayerStates.Hit && opp0.State != PlayerStates.Hit && opp1.HitNotBlocked)
                _clean = true;
            // Negative health readings are clamped to 0. Example: start 100, lowest 76, clean hit
            // gives LastHitDamage 24.
            if (opp1.Health < _oppMin)
                _oppMin = System.Math.Max(0, opp1.Health);

            // Read the control key while the attack is in flight; the last value is the key of
            // the active animation.
            if (me1.State == PlayerStates.Special) _key = 100 + me1.SpecialId;
            else if (me1.JumpAttack) _key = 50;
            else if (me1.State == PlayerStates.Attack) _key = me1.AtkKind * 100 + me1.AtkStrength * 10 + me1.AtkStance;

            // The opponent was hit or thrown during the attack.
            if ((opp1.State == PlayerStates.Hit && opp0.State != PlayerStates.Hit)
                || (opp1.State == PlayerStates.Throw && opp0.State != PlayerStates.Throw))
                _connected = true;

            // The own projectile exists.
            if (OwnProjectile(cur, player))
                _projectile = true;

            // This flag stays set once any frame of the attack was a special, so the whole attack
            // is reported as a special.
            if (me1.State == PlayerStates.Special) _special = true;
            if (me1.JumpAttack) _jump = true;

            // Only attack frames count; the frame the attack ends adds nothing. Example: frame 100
            // to 103 adds 3. If the frame counter did not advance or went back, 1 is added.
            if (atkNow)
            {
                // Count the frames the attack actually runs: each step advances by the frames
                // elapsed since the previous one (capped at 600).
                _frames += cur.Frame > prev.Frame ? (int)System.Math.Min(cur.Frame - prev.Frame, 600) : 1;
                return 0;
            }

            // This runs on the first non-attack frame. The Last* values update for hits and whiffs
            // alike.
            _attacking = false;
            LastKey = _key;
            LastDistance = _distStart;
            LastHitDamage = _clean ? System.Math.Max(0, _oppStart - _oppMin) : 0;
            LastWasSpecial = _special;
            LastWasJump = _jump && !_special;
            // An own projectile that exists at any point counts as a connection, even if it never
            // hits.
            if (_connected || _projectile) return 0;           // hit registered
            // Max keeps the result positive, because 0 means no whiff to Step.
            return System.Math.Max(1, _frames);                 // whiff - reported on the frame the attack ends
        }

        static bool OwnProjectile(in GameState s, int player)
        {
            // Without the projectiles field, a projectile can never rescue an attack from being a
            // whiff.
            if (!s.Has(GameStateFields.Projectiles)) return false;
            // Only slots 0 and 1 are checked.
            for (int i = 0; i < 2; i++)
            {
                var p = s.Projectile(i);
                if (p.Alive && p.Owner == player) return true;
            }
            return false;
        }
    }
}
