/*
 * Turns each pair of consecutive game states into per-frame reward signals about P1's movement,
 * attacks, guards and specials. Each tracker keeps its own memory between calls, so Observe must
 * be fed prev/cur frames in order. A prev phase other than Fight clears that memory, and most
 * trackers also clear it when cur leaves Fight. Movement is recognised from held pad direction,
 * the current task and an X change of at most 16 pixels per frame. An attack start then consumes
 * that movement and fixes the credit or eligibility for the whole attack, including projectiles it
 * spawns. In the two contact trackers, opponent contact is a fresh entry into Hit or a flip of
 * HitNotBlocked, and payment per attack is capped at a fixed amount.
 */
using System;

namespace SF2AI.Core.Fighting
{
    /// <summary>Credits P1 attacks that follow a qualifying walk or controlled jump, pays that
    /// credit once per opponent hit/guard (also through projectiles the attack fired), and
    /// counts P1's fresh guards.</summary>
    public sealed class SizedContactTracker
    {
        /// <summary>
        /// Frames allowed between the last walk step and an attack start, and the longest gap after
        /// which a resumed walk still extends the same walk instead of starting over.
        /// </summary>
        public int WindowFrames = 30;
        /// <summary>
        /// Net walk displacement in the held direction needed before an attack can be credited as
        /// following a walk; for example, 32 pixels at up to 16 per frame takes at least two steps.
        /// </summary>
        public int MinMovePixels = 32;
        /// <summary>
        /// Guard reward for the n-th guard of the round is OwnGuardBonus × GuardDecayRatio^n ×
        /// (SpecialGuardMultiplier if special); for example, with ratio 0.5 and multiplier 2, the
        /// third special guard pays 0.1 × 0.25 × 2 = 0.05.
        /// </summary>
        public float OwnGuardBonus = 0.1f;
        public float GuardDecayRatio = 1f;
        public float SpecialGuardMultiplier = 1f;
        /// <summary>
        /// When set, an attack in special 2 gets zero total, so it creates no credit at all.
        /// </summary>
        public bool ExcludeTatsumakiBonus;
        /// <summary>
        /// Counts guards since the last round reset and drives the decay exponent; only
        /// ResetRoundRewards and Reset zero it.
        /// </summary>
        public int GuardOrdinal { get; private set; }
        /// <summary>
        /// True only on the frame a guard is counted; cleared at the start of every Observe that
        /// passes the phase check.
        /// </summary>
        public bool NewGuard { get; private set; }
        public bool LastGuardSpecial { get; private set; }
        /// <summary>
        /// Set on frames where an opponent hit or guard meets a credit, even when nothing is left
        /// to pay, and null on other frames.
        /// </summary>
        public string ContactTechnique { get; private set; }
        /// <summary>
        /// Frame the paying credit was created; unlike ContactTechnique, it is not cleared between
        /// contacts.
        /// </summary>
        public long ContactStartedFrame { get; private set; }
        /// <summary>
        /// Clears only the round guard count, leaving walk, flight, attack and credit memory
        /// intact.
        /// </summary>
        public void ResetRoundRewards() => GuardOrdinal = 0;

        /// <summary>
        /// Full reset. Setting _guardAt to long.MinValue / 2 keeps cur.Frame - _guardAt from
        /// overflowing for non-negative frames while still passing the "more than two frames" test.
        /// </summary>
        public void Reset()
        {
            ResetRoundRewards();
            NewGuard = LastGuardSpecial = false;
            ContactTechnique = null;
            _walking = _hasWalk = _flight = _attacking = false;
            _walkOrigin = _walkDirection = _walkPixels = _attackState = _special = 0;
            _walkAt = _attackEnded = 0;
            _guardAt = long.MinValue / 2;
            _credit = null;
            Array.Clear(_projectiles, 0, _projectiles.Length);
        }

        /// <summary>
        /// Returns payment from credits that did not follow movement in Hit, payment from credits
        /// that did follow movement in the second slot, and the guard reward in GuardBonus.
        /// </summary>
        public (float Hit, float Guard, float GuardBonus) Observe(
            in GameState prev, in GameState cur, PadButtons pad,
            FightTask task, TaskButton button)
        {
            // Any frame pair that does not start in Fight drops all memory and pays nothing.
            if (prev.Phase != GamePhase.Fight)
            {
                Reset();
                return default;
            }
            float hit = 0, growthHitPart = 0, guardBonus = 0;
            // Per-frame outputs are cleared before detection, so they describe only this frame.
            NewGuard = false; ContactTechnique = null;
            // A fresh guard: P1 enters block stun, or takes further chip damage more than two
            // frames after the last counted guard.
            if (cur.Has(GameStateFields.P1Combat) && cur.P1.State == PlayerStates.Hit && !cur.P1.HitNotBlocked
                && (prev.P1.State != PlayerStates.Hit || prev.P1.HitNotBlocked
                    || (cur.P1.Health < prev.P1.Health && cur.Frame - _guardAt > 2)))
            {
                // An opponent projectile on screen marks the guard as special.
                bool projectileGuard = false;
                // Owner 1 marks an opponent projectile. Both frames are checked so a projectile
                // that vanishes on the contact frame still marks the guard.
                if (cur.Has(GameStateFields.Projectiles))
                    for (var i = 0; i < 2; i++)
                        projectileGuard |= (cur.Projectile(i).Alive && cur.Projectile(i).Owner == 1)
                            || (prev.Projectile(i).Alive && prev.Projectile(i).Owner == 1);
                // Chip damage (health dropping while guarding) or an opponent in Special on either
                // frame also counts as a special guard.
                LastGuardSpecial = cur.P1.Health < prev.P1.Health || prev.P2.State == PlayerStates.Special
                    || cur.P2.State == PlayerStates.Special || projectileGuard;
                // The current GuardOrdinal is used before the increment, so the first guard of a
                // round pays the undecayed bonus.
                guardBonus = OwnGuardBonus * (float)Math.Pow(GuardDecayRatio, GuardOrdinal)
                    * (LastGuardSpecial ? SpecialGuardMultiplier : 1f);
                GuardOrdinal++; NewGuard = true;
                // Later chip damage inside the same block stun counts as a new guard only if it
                // comes more than two frames after this.
                _guardAt = cur.Frame;
            }
            // Right takes precedence if both directions are held; no direction gives 0.
            int heading = (pad & PadButtons.Right) != 0 ? 1 : (pad & PadButtons.Left) != 0 ? -1 : 0;
            int dx = cur.P1.X - prev.P1.X;
            var walkingTask = task == FightTask.Forward || task == FightTask.Back;
            // A walk step needs a Forward or Back task, Stance on both frames, and movement in the
            // held direction of 1 to 16 pixels; larger X changes are ignored.
            if (walkingTask && heading != 0 && prev.P1.State == PlayerStates.Stance
                && cur.P1.State == PlayerStates.Stance && dx * heading > 0 && Math.Abs(dx) <= 16)
            {
                // A new walk origin is taken when no walk is in progress, the direction reverses,
                // or the last step is older than WindowFrames.
                if (!_walking || _walkDirection != heading || cur.Frame - _walkAt > WindowFrames)
                { _walkOrigin = prev.P1.X; _walkDirection = heading; _walkPixels = 0; }
                // Net travel from the origin, clamped at 0; for example, origin 100, heading -1
                // and X 60 gives 40 pixels, which meets the default 32.
                _walkPixels = Math.Max(0, (cur.P1.X - _walkOrigin) * _walkDirection);
                _walking = true; _walkAt = cur.Frame;
                // Once reached, the qualifying walk stays latched until it expires or an attack
                // consumes it, even if the player stops.
                _hasWalk = _hasWalk || _walkPixels >= MinMovePixels;
            }
            else if (!walkingTask || cur.P1.State != PlayerStates.Stance)
                _walking = false;
            // A walk older than WindowFrames can no longer qualify an attack.
            if (_hasWalk && cur.Frame - _walkAt > WindowFrames) _hasWalk = false;
            if (prev.P1.State == PlayerStates.Stance || prev.P1.State == PlayerStates.Crouch)
            {
                // A controlled flight needs a jump from Stance or Crouch under the JumpForward
                // task with Up held; it ends as soon as P1 leaves Jump.
                if (cur.P1.State == PlayerStates.Jump && task == FightTask.JumpForward
                    && (pad & PadButtons.Up) != 0)
                    _flight = true;
            }
            if (cur.P1.State != PlayerStates.Jump) _flight = false;
            var airNormal = cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag;
            var special = cur.P1.State == PlayerStates.Special;
            // Ground normals, air normals (Jump with AttackFlag) and specials all count as attacks
            // here.
            var attacking = cur.P1.State == PlayerStates.Attack || airNormal || special;
            // An attack starts when attacking begins, the attack state changes, or a different
            // special id appears, so chained moves each get their own credit.
            if (attacking && (!_attacking || _attackState != cur.P1.State
                || (special && _special != cur.P1.SpecialId)))
            {
                // Projectiles from the previous attack lose their credit once a new attack starts.
                Array.Clear(_projectiles, 0, _projectiles.Length);
                // Moved needs a still-valid walk; an air normal additionally needs to be inside a
                // controlled flight.
                var moved = _hasWalk && cur.Frame >= _walkAt && cur.Frame - _walkAt <= WindowFrames
                    && (!airNormal || _flight);
                // Retry level is the button's numeric value mod 3, clamped to 0..2, giving walkHit
                // 0.05, 0.10 or 0.15.
                int retry = Math.Max(0, Math.Min(2, (int)button % 3));
                float walkHit = 0.05f * (retry + 1);
                // Example at retry 1: a moved special pays 0.1 + 0.1 = 0.2, a moved normal 0.1 +
                // 0.05 = 0.15, and an unmoved air normal in flight 0.15; any other attack gets 0
                // and no credit.
                float total = ExcludeTatsumakiBonus && special && cur.P1.SpecialId == 2 ? 0f
                    : moved ? walkHit + (special ? 0.1f : 0.05f)
                    : airNormal && _flight ? walkHit + 0.05f
                    : 0f;
                // Guard value is 0 for specials, half the total for moved attacks, and half
                // walkHit otherwise (used only by flight air normals, the only unmoved case with a
                // credit).
                float guardTotal = special ? 0f
                    : moved ? total * 0.5f
                    : walkHit * 0.5f;
                // A zero total leaves _credit null, so the attack can pay neither hit nor guard.
                _credit = total <= 0 ? null : new Credit {
                    Hit = total, Guard = guardTotal,
                    Special = special,
                    Moved = moved, Frame = cur.Frame,
                    Technique = special
                        ? "special_" + cur.P1.SpecialId
                        : (airNormal ? "air_normal" : "normal") };
                // Starting an attack consumes the walk, so the next attack needs a fresh one.
                _hasWalk = _walking = false; _walkPixels = 0;
            }
            // Frame the attack ended; it opens the two-frame window in which the attack's own
            // credit can still be paid.
            if (_attacking && !attacking) _attackEnded = cur.Frame;
            if (cur.Has(GameStateFields.Projectiles))
                for (var i = 0; i < 2; i++)
                {
                    // A slot counts as a new P1 projectile (owner 0) when it is alive now but was
                    // dead or owned by the opponent last frame.
                    var o = prev.Projectile(i); var n = cur.Projectile(i);
                    // A P1 projectile born during the attack carries that attack's credit.
                    if (n.Alive && n.Owner == 0
                        && (!o.Alive || o.Owner != 0))
                        _projectiles[i] = _credit;
                }
            // The attack's own credit stays usable for two frames after it ends; after that
            // a still-alive projectile it fired carries the credit.
            var contactCredit = _credit;
            // The attack's credit is dropped more than two frames after it ends; for example, an
            // attack ending at frame 100 can still pay at frames 101 and 102.
            if (!attacking && cur.Frame - _attackEnded > 2) contactCredit = null;
            // Falls back to a live projectile's credit; if both slots qualify, slot 1 wins.
            if (contactCredit == null && !attacking)
                for (var i = 0; i < 2; i++)
                    if (_projectiles[i] != null
                        && ((prev.Projectile(i).Alive && prev.Projectile(i).Owner == 0)
                            || (cur.Projectile(i).Alive && cur.Projectile(i).Owner == 0)))
                        contactCredit = _projectiles[i];
            // A contact is the opponent entering Hit, or switching between blocked and unblocked
            // while in Hit, with a credit available.
            if (cur.Has(GameStateFields.P2Combat)
                && cur.P2.State == PlayerStates.Hit
                && (prev.P2.State != PlayerStates.Hit || prev.P2.HitNotBlocked != cur.P2.HitNotBlocked)
                && contactCredit != null)
            {
                // Pay only what this credit has not paid yet.
                var full = cur.P2.HitNotBlocked ? contactCredit.Hit : contactCredit.Guard;
                // Paid is shared by hit and guard. With Hit 0.15 and Guard 0.075, a guard then a
                // hit pays 0.075 each, but a hit then a guard pays 0.15 then 0. The projectile
                // slots hold the same Credit object, so payment through either route counts
                // against both.
                var paid = Math.Max(0, full - contactCredit.Paid); contactCredit.Paid += paid;
                ContactTechnique = contactCredit.Technique;
                ContactStartedFrame = contactCredit.Frame;
                // Credits that followed movement pay through the second slot of the result; all
                // others pay through Hit.
                if (contactCredit.Moved) growthHitPart = paid;
                else hit = paid;
            }
            // A slot whose P1 projectile is gone releases its credit.
            if (cur.Has(GameStateFields.Projectiles))
                for (var i = 0; i < 2; i++)
                {
                    if (!(cur.Projectile(i).Alive && cur.Projectile(i).Owner == 0))
                        _projectiles[i] = null;
                }
            _attacking = attacking;
            _attackState = cur.P1.State;
            // Last frame's attacking flag, state and special id are the baseline for the next
            // attack-start test.
            _special = cur.P1.SpecialId;
            // Leaving Fight on this frame also clears memory, but this frame's outputs are still
            // returned.
            if (cur.Phase != GamePhase.Fight) Reset();
            return (hit, growthHitPart, guardBonus);
        }
        bool _walking, _hasWalk, _flight;
        int _walkOrigin, _walkDirection, _walkPixels;
        long _walkAt, _guardAt = long.MinValue / 2;
        bool _attacking; int _attackState, _special;
        /// <summary>
        /// One credit reference per projectile slot.
        /// </summary>
        readonly Credit[] _projectiles = new Credit[2];
        long _attackEnded;
        Credit _credit;
        /// <summary>
        /// Mutable payment record; Paid accumulates across every contact it funds.
        /// </summary>
        sealed class Credit { public float Hit, Guard, Paid; public bool Special,
            Moved; public string Technique; public long Frame; }
    }

    /// <summary>Credits a normal or air-normal attack that follows movement closing in on the
    /// opponent (a forward walk or a controlled forward jump), paid once per hit or guard
    /// up to the configured bonus.</summary>
    public sealed class ApproachContactTracker
    {
        /// <summary>
        /// Frames a closing move stays usable and the longest gap before accumulated pixels restart
        /// from zero.
        /// </summary>
        public int WindowFrames = 60;
        /// <summary>
        /// Accumulated absolute pixels of closing movement needed; the default 1 means any single
        /// closing step qualifies.
        /// </summary>
        public int MinMovePixels = 1;
        /// <summary>
        /// Both bonuses default to 0, so nothing is paid until they are set.
        /// </summary>
        public float HitBonus;
        public float GuardBonus;

        long _moveAt; int _pixels, _attackState;
        bool _hasMove, _moveAir, _flight, _spentFlight, _attackActive, _eligible;
        float _paid;

        public void Reset()
        {
            _moveAt = 0;
            _pixels = _attackState = 0;
            _paid = 0;
            _hasMove = _moveAir = _flight = _spentFlight = _attackActive = _eligible = false;
        }

        /// <summary>
        /// Returns the portion of HitBonus or GuardBonus paid this frame for an eligible attack.
        /// </summary>
        public float Observe(in GameState prev, in GameState cur, PadButtons pad, FightTask task)
        {
            if (prev.Phase != GamePhase.Fight) { Reset(); return 0; }
            int dx = cur.P1.X - prev.P1.X;
            // Direction toward the opponent on the previous frame; 0 when both share an X, which
            // blocks every move and flight.
            int toward = System.Math.Sign(prev.P2.X - prev.P1.X);
            int heading = (pad & PadButtons.Right) != 0 ? 1 : (pad & PadButtons.Left) != 0 ? -1 : 0;
            // A controlled flight is a jump started from the ground with up held toward the opponent.
            if ((prev.P1.State == PlayerStates.Stance || prev.P1.State == PlayerStates.Crouch))
                if (cur.P1.State == PlayerStates.Jump && task == FightTask.JumpForward
                    && heading == toward && toward != 0 && (pad & PadButtons.Up) != 0)
                {
                    _flight = true;
                    // A new flight makes the airborne move usable again for the next attack.
                    _spentFlight = false;
                }
            if (cur.P1.State != PlayerStates.Jump) _flight = false;
            // A ground step needs the Forward task, Stance on both frames and the stick held
            // toward the opponent.
            var ground = task == FightTask.Forward && prev.P1.State == PlayerStates.Stance
                && cur.P1.State == PlayerStates.Stance && heading == toward;
            // Air movement counts only during a controlled flight not yet spent on an attack.
            var air = _flight && !_spentFlight && prev.P1.State == PlayerStates.Jump && cur.P1.State == PlayerStates.Jump;
            var closing = System.Math.Abs(cur.P2.X - cur.P1.X) < System.Math.Abs(prev.P2.X - prev.P1.X);
            // Movement is gathered only between attacks, must head toward the opponent at 1 to 16
            // pixels per frame, and must shrink the gap between the fighters.
            if (!_attackActive && (ground || air) && dx * toward > 0 && System.Math.Abs(dx) <= 16 && closing)
            {
                if (!_hasMove || cur.Frame - _moveAt > WindowFrames) _pixels = 0;
                // Pixels add up as absolute steps; for example, three 2-pixel steps total 6.
                // _moveAir records whether the latest step was airborne.
                _hasMove = true; _moveAir = air; _pixels += System.Math.Abs(dx); _moveAt = cur.Frame;
            }
            var attacking = cur.P1.State == PlayerStates.Attack
                || (cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag);
            var active = attacking || cur.P1.State == PlayerStates.Special;
            // Unlike the other trackers, a change of special id alone does not start a new attack
            // here.
            var started = active && (!_attackActive || _attackState != cur.P1.State);
            if (started)
            {
                // Only normals qualify, never specials. A jump attack needs an airborne last move
                // and a still-active flight, and a ground attack needs a ground last move, plus
                // enough recent pixels.
                _eligible = attacking && (cur.P1.State == PlayerStates.Jump ? _moveAir && _flight : !_moveAir)
                    && _hasMove && _pixels >= MinMovePixels && cur.Frame >= _moveAt
                    && cur.Frame - _moveAt <= WindowFrames;
                // The start consumes the movement and clears what this attack has paid.
                _hasMove = false; _pixels = 0; _paid = 0;
                // Marks the flight spent so later movement in the same jump cannot qualify another
                // attack.
                if (_flight) _spentFlight = true;
            }
            var contact = cur.Has(GameStateFields.P2Combat) && cur.P2.State == PlayerStates.Hit
                && (prev.P2.State != PlayerStates.Hit || prev.P2.HitNotBlocked != cur.P2.HitNotBlocked);
            float credit = 0;
            // Pays while the attack runs and on the first frame after it ends, since _attackActive
            // still holds last frame's value then.
            if (_eligible && (attacking || (_attackActive && !started)) && contact)
            {
                // Pay only the part of the bonus this attack has not paid yet.
                var value = cur.P2.HitNotBlocked ? HitBonus : GuardBonus;
                // With HitBonus 0.2 and GuardBonus 0.1, a guard then a hit pays 0.1 each; a hit
                // then a guard pays 0.2 then 0.
                credit = System.Math.Max(0, value - _paid); _paid += credit;
            }
            _attackActive = active; _attackState = cur.P1.State;
            // Eligibility lasts only until the attack ends, which limits the post-attack grace to
            // one frame.
            if (!active) { _eligible = false; }
            if (cur.Phase != GamePhase.Fight) Reset();
            return credit;
        }
    }

    /// <summary>Flags opponent HP loss caused while P1's Tatsumaki (special 2) is active or
    /// within the grace window after it, and whether that damage was guarded. Any other
    /// attack closes the window.</summary>
    public sealed class TatsumakiDamageTracker
    {
        public bool IsTatsumakiDamage { get; private set; }
        public bool IsGuardDamage { get; private set; }
        /// <summary>
        /// Base for per-round decay of the cast multiplier.
        /// </summary>
        public float DecayRatio = 1f;
        public int UseOrdinal { get; private set; }
        public bool Started { get; private set; }
        /// <summary>
        /// DecayRatio^UseOrdinal captured at each cast start; with ratio 0.5, the third cast of a
        /// round gets 0.25.
        /// </summary>
        public float CastMultiplier { get; private set; } = 1f;
        public void ResetRoundRewards() { UseOrdinal = 0; CastMultiplier = 1f; }

        /// <summary>
        /// long.MinValue marks the tail and the remembered contact as unset.
        /// </summary>
        long _tailUntil = long.MinValue, _contactAt = long.MinValue;
        bool _guardedContact;
        public void Reset() { _tailUntil = _contactAt = long.MinValue; ResetRoundRewards();
            Started = IsTatsumakiDamage = IsGuardDamage = _guardedContact = false; }

        /// <summary>
        /// graceFrames sets both how long the window stays open after the cast ends and how long a
        /// remembered contact stays valid.
        /// </summary>
        public void Observe(in GameState prev, in GameState cur, int graceFrames)
        {
            // All outputs are per-frame and reset on every call.
            IsTatsumakiDamage = IsGuardDamage = Started = false;
            if (prev.Phase != GamePhase.Fight) { Reset(); return; }
            bool sourceCast = prev.P1.State == PlayerStates.Special && prev.P1.SpecialId == 2;
            bool special = cur.P1.State == PlayerStates.Special && cur.P1.SpecialId == 2;
            // A cast starts on the first frame in special 2 after any other state.
            if (special && !sourceCast)
            {
                CastMultiplier = (float)System.Math.Pow(DecayRatio, UseOrdinal);
                UseOrdinal++;
                Started = true;
            }
            // Another special, a normal, or a freshly started air attack ends the window.
            var otherAttack = (cur.P1.State == PlayerStates.Special && cur.P1.SpecialId != 2)
                || cur.P1.State == PlayerStates.Attack
                || (cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag
                    && !(prev.P1.State == PlayerStates.Jump && prev.P1.AttackFlag));
            // The grace window runs through cur.Frame + graceFrames inclusive, counted from the
            // first frame after the cast.
            if (sourceCast && !special) _tailUntil = cur.Frame + graceFrames;
            if (otherAttack) _tailUntil = long.MinValue;
            // Damage is credited during the cast, on its transition frame, or within the tail, but
            // never on a frame where another attack is active.
            var credited = !otherAttack && (sourceCast || special || cur.Frame <= _tailUntil);
            // Remember the opponent's hit/guard state while the window is open.
            if (credited && cur.Has(GameStateFields.P2Combat) && cur.P2.State == PlayerStates.Hit)
            {
                // The opponent's hit/guard state is remembered so damage arriving on a later frame
                // without a Hit state can still be classified.
                _contactAt = cur.Frame;
                _guardedContact = !cur.P2.HitNotBlocked;
            }
            // Opponent HP loss counts outside the Bonus phase, provided the previous HP was not
            // negative.
            if (credited && cur.Phase != GamePhase.Bonus
                && prev.P2.Health >= 0 && cur.P2.Health < prev.P2.Health)
            {
                IsTatsumakiDamage = true;
                // Judge guardedness from the opponent's current, previous or remembered state.
                if (cur.Has(GameStateFields.P2Combat) && cur.P2.State == PlayerStates.Hit)
                    IsGuardDamage = !cur.P2.HitNotBlocked;
                else if (prev.Has(GameStateFields.P2Combat) && prev.P2.State == PlayerStates.Hit)
                    IsGuardDamage = !prev.P2.HitNotBlocked;
                else if (_contactAt != long.MinValue && cur.Frame >= _contactAt
                    && cur.Frame - _contactAt <= graceFrames)
                    IsGuardDamage = _guardedContact;
            }
            // The remembered contact is discarded as soon as the window closes or another attack
            // appears.
            if (otherAttack || !credited) _contactAt = long.MinValue;
            // Leaving Fight closes the window without touching the round counters.
            if (cur.Phase != GamePhase.Fight) _tailUntil = _contactAt = long.MinValue;
        }
    }

    /// <summary>Pays 1 when a usage of special 2 or 4 closes without the opponent having lost
    /// HP during it.</summary>
    public sealed class NonProjectileSpecialTracker
    {
        bool _active, _damaged;
        int _special;
        /// <summary>
        /// Frame the special first ended for the current usage; -1 while it is still running or no
        /// usage is open.
        /// </summary>
        long _endedAt = -1;
        public void Reset() { _active = _damaged = false; _endedAt = -1; }
        /// <summary>Closes the current usage; returns 1 if it was active and undamaged.</summary>
        int Close() { var amount = _active && !_damaged ? 1 : 0; Reset(); return amount; }

        /// <summary>graceFrames is how long a usage stays open after the special ends.</summary>
        public int Observe(in GameState prev, in GameState cur, int graceFrames)
        {
            if (prev.Phase != GamePhase.Fight) { Reset(); return 0; }
            // A usage starts on entering Special or switching to a different special id while in
            // Fight.
            var started = cur.Phase == GamePhase.Fight
                && cur.P1.State == PlayerStates.Special
                && (prev.P1.State != PlayerStates.Special || prev.P1.SpecialId != cur.P1.SpecialId);
            var attackStarted = (cur.P1.State == PlayerStates.Attack && prev.P1.State != PlayerStates.Attack)
                || (cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag && !prev.P1.AttackFlag);
            // Any new special or new attack first closes the open usage, so back-to-back uses are
            // scored separately.
            var close = (started || attackStarted) && _active ? Close() : 0;
            // Only specials 2 and 4 open a usage; other starts just close the previous one.
            if (started && (cur.P1.SpecialId == 2 || cur.P1.SpecialId == 4))
                { _active = true; _special = cur.P1.SpecialId; }
            if (!_active) return close;
            // Any opponent HP loss while the usage is open spoils it, including during the grace
            // period.
            if (cur.Phase != GamePhase.Bonus && prev.P2.Health >= 0
                && cur.P2.Health < prev.P2.Health)
                _damaged = true;
            // The end frame is set once and is not cleared if the same special resumes.
            if (!(cur.P1.State == PlayerStates.Special && cur.P1.SpecialId == _special))
                if (_endedAt < 0) _endedAt = cur.Frame;
            var roundEnded = cur.P1.RoundWins > prev.P1.RoundWins
                || cur.P2.RoundWins > prev.P2.RoundWins;
            // With graceFrames 10, a special ending at frame 100 closes at frame 110. One frame
            // can return 2 when a new start closes one usage and the round ends on the same frame.
            if (cur.Phase != GamePhase.Fight
                || roundEnded || (_endedAt >= 0 && cur.Frame - _endedAt >= graceFrames))
                close += Close();
            return close;
        }
    }

    /// <summary>Tracks whether P1's current attack, or a projectile it fired, followed a
    /// qualifying step or controlled jump, and whether P1 lost HP during or right after
    /// its own special move.</summary>
    public sealed class ArcadeActionCredit
    {
        public int WindowFrames = 60;
        public int MinMovePixels = 1;
        /// <summary>True while an eligible attack, or a projectile it fired, is active, and
        /// briefly after that projectile disappears.</summary>
        public bool MovementDamageEligible { get; private set; }
        /// <summary>
        /// True on frames where P1 loses HP while in Special on either frame, or during a hit/throw
        /// reaction entered directly from a special.
        /// </summary>
        public bool SpecialDamageTaken { get; private set; }

        bool _hasMove, _controlledFlight, _flightSpent, _attackActive, _attackEligible,
            _reactionFromSpecial;
        /// <summary>
        /// The MinValue / 2 sentinel keeps the frame subtraction from overflowing.
        /// </summary>
        long _moveAt, _lastSpecialDamage = long.MinValue / 2;
        int _movePixels, _attackState, _attackSpecial;
        /// <summary>
        /// Eligibility fixed at each P1 projectile's birth, kept per slot.
        /// </summary>
        readonly bool[] _projectileEligible = new bool[2];
        /// <summary>
        /// Remaining frames of eligibility after an eligible projectile disappears.
        /// </summary>
        int _projectileTailFrames;
        /// <summary>
        /// Clears memory but leaves the current outputs untouched.
        /// </summary>
        void ClearMemory()
        {
            _hasMove = _controlledFlight = _flightSpent = _attackActive = _attackEligible =
                _reactionFromSpecial = false; _moveAt = 0; _movePixels = 0;
            _lastSpecialDamage = long.MinValue / 2; _projectileTailFrames = 0;
            Array.Clear(_projectileEligible, 0, _projectileEligible.Length);
        }
        public void Reset() { ClearMemory(); MovementDamageEligible = SpecialDamageTaken = false; }

        /// <summary>The task supplies the selected ground step or controlled jump; travel in the
        /// held direction within the window makes the next attack eligible.</summary>
        public void Observe(in GameState prev, in GameState cur, PadButtons pad, FightTask task)
        {
            MovementDamageEligible = SpecialDamageTaken = false;
            // Outputs were already cleared above, so only memory needs clearing here.
            if (prev.Phase != GamePhase.Fight) { ClearMemory(); return; }
            // A hit reaction entered straight from a special still counts as special damage.
            var attackingDamage = prev.P1.Health >= 0 && cur.P1.Health < prev.P1.Health;
            // The reaction is not re-armed on the frame right after special damage was recorded,
            // so damage on the transition frame does not count twice.
            if (prev.P1.State == PlayerStates.Special
                && (cur.P1.State == PlayerStates.Hit || cur.P1.State == PlayerStates.Throw)
                && cur.Frame - _lastSpecialDamage > 1)
                _reactionFromSpecial = true;
            SpecialDamageTaken = attackingDamage
                && (prev.P1.State == PlayerStates.Special || cur.P1.State == PlayerStates.Special
                    || _reactionFromSpecial);
            // The reaction flag lasts until damage is taken or P1 leaves the hit/throw reaction.
            if (attackingDamage)
            {
                if (SpecialDamageTaken) _lastSpecialDamage = cur.Frame;
                _reactionFromSpecial = false;
            }
            else if (cur.P1.State != PlayerStates.Hit && cur.P1.State != PlayerStates.Throw)
                _reactionFromSpecial = false;
            // Last frame's attack status is captured before this frame updates it.
            var headEligible = _attackActive && _attackEligible;
            var wasAttacking = _attackActive;
            var wasProjectileEligible = _projectileEligible[0] || _projectileEligible[1];
            int dx = cur.P1.X - prev.P1.X;
            int heading = (pad & PadButtons.Right) != 0 ? 1 : (pad & PadButtons.Left) != 0 ? -1 : 0;
            // A controlled flight here takes either jump task, needs Up plus any direction, and
            // does not check where the opponent is.
            if (prev.P1.State == PlayerStates.Stance || prev.P1.State == PlayerStates.Crouch)
                if (cur.P1.State == PlayerStates.Jump && (task == FightTask.JumpForward || task == FightTask.JumpBack)
                    && (pad & PadButtons.Up) != 0 && heading != 0)
                { _controlledFlight = true; _flightSpent = false; }
            if (cur.P1.State != PlayerStates.Jump) _controlledFlight = false;
            // A ground step is any Forward or Back step in the held direction, whether or not it
            // approaches the opponent.
            var ground = (task == FightTask.Forward || task == FightTask.Back)
                && prev.P1.State == PlayerStates.Stance && cur.P1.State == PlayerStates.Stance
                && dx * heading > 0;
            // Any horizontal motion during an unspent flight counts, whatever direction is held.
            var air = _controlledFlight && !_flightSpent && prev.P1.State == PlayerStates.Jump
                && cur.P1.State == PlayerStates.Jump && dx != 0;
            // Steps of 1 to 16 pixels are gathered only between attacks and only in Fight.
            if (cur.Phase == GamePhase.Fight && !_attackActive && (ground || air)
                && Math.Abs(dx) <= 16)
            {
                if (!_hasMove || cur.Frame - _moveAt > WindowFrames) _movePixels = 0;
                _movePixels += Math.Abs(dx); _moveAt = cur.Frame; _hasMove = true;
            }
            var attacking = cur.P1.State == PlayerStates.Attack
                || cur.P1.State == PlayerStates.Special
                || (cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag);
            // Specials count as attacks here, and a change of special id starts a new one.
            var started = attacking && (!_attackActive || _attackState != cur.P1.State
                || (cur.P1.State == PlayerStates.Special && _attackSpecial != cur.P1.SpecialId));
            if (started)
            {
                // A new attack drops the previous attack's projectiles from eligibility.
                Array.Clear(_projectileEligible, 0, _projectileEligible.Length);
                // The new attack also ignores whether the old projectiles were eligible on the
                // previous frame.
                wasProjectileEligible = false;
                // Eligibility is fixed at the start from movement within WindowFrames, and the
                // movement is then consumed.
                _attackEligible = _hasMove && _movePixels >= MinMovePixels
                    && cur.Frame >= _moveAt && cur.Frame - _moveAt <= WindowFrames;
                _hasMove = false; _movePixels = 0;
                if (_controlledFlight) _flightSpent = true;
            }
            _attackActive = attacking; _attackState = cur.P1.State; _attackSpecial = cur.P1.SpecialId;
            if (!attacking) _attackEligible = false;
            // An eligible attack that just ended stays eligible for one more frame through
            // headEligible. On a start frame, only the new attack's eligibility counts.
            MovementDamageEligible = (headEligible && !started) || (attacking && _attackEligible);
            // Each P1 projectile is tracked separately; its eligibility is fixed at birth and
            // leaves a two-frame tail when it disappears.
            if (cur.Has(GameStateFields.Projectiles))
                for (var i = 0; i < 2; i++)
                {
                    var old = prev.Projectile(i); var now = cur.Projectile(i);
                    var alive = now.Alive && now.Owner == 0;
                    // A newborn projectile inherits the eligibility of the attack still running or
                    // the one that just started.
                    if (alive
                        && (!old.Alive || old.Owner != 0))
                        _projectileEligible[i] = (headEligible && !started) || _attackEligible;
                    // An eligible projectile that disappears arms a tail of two.
                    if (!alive && _projectileEligible[i])
                        _projectileTailFrames = 2;
                    if (!alive)
                        _projectileEligible[i] = false;
                }
            // The tail applies only when P1 was attacking on neither frame. A projectile vanishing
            // at frame 50 keeps eligibility at frames 50 and 51.
            if (!attacking && !wasAttacking
                && (wasProjectileEligible || _projectileTailFrames > 0))
                MovementDamageEligible = true;
            // Starting any attack cancels the tail.
            if (attacking) _projectileTailFrames = 0;
            else if (_projectileTailFrames > 0) _projectileTailFrames--;
            if (cur.Phase != GamePhase.Fight) ClearMemory();
        }
    }
}
