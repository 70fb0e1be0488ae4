using System;

namespace SF2AI.Core
{
    /// <summary>
    /// Public fields so the serializer can fill them. A weight of 0 turns its term off, because Add
    /// drops zero values.
    /// </summary>
    [Serializable]
    public sealed class RewardConfig
    {
        public float SpecialHit = 0f;                  // bonus for a special that lands a hit
        public float ThrowLanded = 0f;                 // bonus for throwing the opponent
        public float Thrown = 0f;                      // penalty for being thrown
        public float DamageDealt = 1f;                 // per 100% health of damage dealt
        public float DamageTaken = 1f;                 // per 100% health of damage taken (subtracted)
        public float RoundWin = 1f;                    // bonus for winning a round
        public float RoundLoss = 1f;                   // penalty for losing a round
        public float MatchWin = 3f;                    // bonus for winning the match
        public float NewStage = 2f;                   // bonus for advancing a stage
        public float Ending = 10f;                      // bonus for reaching the ending (game beaten)
        public float GameOver = 3f;                    // penalty for the game-over prompt
        public float TimePenalty = 0.0005f;            // per Step call
        public float BigHitMin = 15f;                  // a hit counts as "big" from this much damage

        public float BigHit = 0f;                      // bonus per point of damage above BigHitMin
        public int TradeFrames = 0;                    // trade window in frames; 0 = disabled
        public float SpecialTaken = 0f;                // penalty when a special hits us
        public float SpecialDodge = 0f;                // bonus per dodged special
        public int DodgeMoveRange = 100;               // range passed to the dodge detection for moves (px)
        public int DodgeProjectileRange = 50;          // range passed to the dodge detection for fireballs (px)
        public float Whiff = 0f;                       // penalty per frame of a whiffed attack
        public float WhiffSpecial = -1f;               // >=0: own penalty per frame of a whiffed SPECIAL (falls back to Whiff)
        public float WhiffSpecialFixed = 0f;            // one-shot penalty on a whiffed special
        public float WhiffJumpFixed = 0f;               // one-shot penalty on a whiffed jump-attack
        public float WhiffFixed = 0f;                  // one-shot penalty per other whiffed attack
        public float WhiffAsHit = 0f;                  // >0: charge a whiff like the hit it would have been, scaled by this
        public float HitBonus = 0f;                    // bonus for landing a clean hit (attack connects, not blocked)
        public float TimeOver = 0f;                    // penalty when the round timer runs out
        public int ApproachMin = 0;                    // 0=off; approach needed before MoveHit pays
        public float WhiffDist = 0f;                   // penalty per 100 px beyond WhiffDistStart at which a whiff started
        public int WhiffDistStart = 70;                // horizontal distance (px) under which whiffing costs nothing extra
        public float ApproachReward = 0f;              // reward per 100 px stepped toward the opponent while farther than ApproachRewardStart
        public int ApproachRewardStart = 70;           // horizontal distance (px) above which approaching is rewarded
        public float MoveHit = 0f;                     // bonus for a hit that follows a move within MoveHitFrames
        public int MoveHitFrames = 60;                 // frames since that move for MoveHit to still apply
        public float MoveHitJump = -1f;                // own MoveHit when the move was a jump (<0 = use MoveHit)

        // Total per-frame reward. evt receives a short name for notable transitions
        // (round won, game over, ...) so the caller can log them.

        public float Step(in GameState prev, in GameState cur, int player, out string evt)
        {
            return Step(in prev, in cur, player, out evt, null);
        }

        /// <summary>
        /// As above; mem supplies the state for the trade, dodge, whiff and move-hit terms and
        /// collects the per-term sums.
        /// </summary>
        public float Step(in GameState prev, in GameState cur, int player, out string evt,
                          RewardMemory mem)
        {
            evt = null;
            // 144 is used when MaxHealth was not read. Example: 36 damage with DamageDealt 1 gives
            // 36/144 = 0.25.
            float maxHp = cur.MaxHealth > 0 ? cur.MaxHealth : 144f;
            var me0 = prev.Player(player); var me1 = cur.Player(player);
            var op0 = prev.Player(1 - player); var op1 = cur.Player(1 - player);

            // Per-term accounting for diagnostics.
            var terms = mem?.Terms;
            float sum = 0f;
            // Zero values are skipped, so disabled terms never touch the diagnostic sums or the
            // total.
            void Add(int term, float v) { if (v == 0f) return; sum += v; if (terms != null) terms[term] += v; }

            // Charged on every call, including frames outside the fight.
            Add(RewardTerms.Time, -TimePenalty);

            // Fight accounting must see transitions out of the fight too (round over, victory,
            // game over): requiring FIGHT in both frames would skip exactly that final frame.
            bool fight = prev.Phase == GamePhase.Fight || cur.Phase == GamePhase.Fight;

            // Damage is linear in health points: each point is worth 1/maxHp.
            float hitTotal = 0f;
            float dmgDealt = 0f, bonus = 0f, special = 0f;
            // Damage counts only while the opponent was alive in the previous frame. Health below
            // 0 is clamped. Example: 20 to -5 counts 20.
            if (fight && op0.Health > 0 && op1.Health < op0.Health)
            {
                int dmg = op0.Health - System.Math.Max(0, op1.Health);
                dmgDealt = DamageDealt * dmg / maxHp;
                // The comparison is strict. Example: BigHitMin 15, 30 damage, BigHit 1, maxHp 144
                // gives 15/144, about 0.104.
                if (BigHit != 0f && dmg > BigHitMin) bonus = BigHit * (dmg - BigHitMin) / maxHp;
            }
            if (SpecialHit != 0f && fight && SpecialHitRule.Landed(in prev, in cur, player))
                special = SpecialHit;
            hitTotal = dmgDealt + bonus + special;

            bool gotHit = fight && me0.Health > 0 && me1.Health < me0.Health;
            if (gotHit) Add(RewardTerms.Taken, -DamageTaken * (me0.Health - System.Math.Max(0, me1.Health)) / maxHp);

            // The hit terms are added before the trade, so the trade only has to add the
            // difference.
            Add(RewardTerms.Dealt, dmgDealt);
            Add(RewardTerms.BigHit, bonus);
            Add(RewardTerms.SpecialHit, special);

            // With a trade window the memory replaces the hit terms by its trade result.
            long now = mem?.Now(cur) ?? 0;
            if (mem != null && TradeFrames > 0)
            {
                // Adding the trade result minus hitTotal leaves the trade result as the net hit
                // reward. Example: hitTotal 0.2 and trade 0 adds -0.2.
                Add(RewardTerms.TradeCancel, mem.Trade(hitTotal, gotHit, now, TradeFrames) - hitTotal);
            }

            if (SpecialTaken != 0f && fight && SpecialHitRule.Landed(in prev, in cur, 1 - player))
            {
                Add(RewardTerms.SpecialTaken, -SpecialTaken);
            }
            if (SpecialDodge != 0f && mem != null && fight)
            {
                Add(RewardTerms.Dodge,
                    SpecialDodge * mem.Dodges(in prev, in cur, player, DodgeMoveRange, DodgeProjectileRange));
            }
            // The whole whiff block, including the WhiffFrames call, runs only when at least one
            // whiff weight is set.
            if (Whiff != 0f || WhiffSpecial > 0f || WhiffSpecialFixed != 0f || WhiffFixed != 0f
                || WhiffJumpFixed != 0f || WhiffAsHit != 0f || WhiffDist != 0f)
            {
                if (mem != null)
                {
                    int wf = mem.WhiffFrames(in prev, in cur, player);
                    // Example: WhiffDist 1, WhiffDistStart 70, a whiff started at 170 px gives
                    // -1.0.
                    if (wf > 0 && WhiffDist != 0f && mem.LastWhiffDistance > WhiffDistStart)
                    {
                        // Whiffing from far away costs extra per 100 px beyond WhiffDistStart.
                        Add(RewardTerms.WhiffFar, -WhiffDist * (mem.LastWhiffDistance - WhiffDistStart) / 100f);
                    }
                    // With WhiffAsHit a whiff is charged like the hit it would have been: the
                    // average damage of a connecting attack, priced as a hit, plus the fixed charge.
                    float avgDmg = wf > 0 && WhiffAsHit > 0f ? mem.LastWhiffAvgDamage : -1f;
                    // On this path the per-frame Whiff and WhiffSpecial rates are not charged.
                    // Only the hit price and the fixed charge apply.
                    if (wf > 0 && avgDmg >= 0f)
                    {
                        float quality = DamageDealt * avgDmg / maxHp
                                        + (BigHit != 0f && avgDmg > BigHitMin
                                            ? BigHit * (avgDmg - BigHitMin) / maxHp : 0f);
                        float fixedP = mem.LastWhiffWasSpecial ? WhiffSpecialFixed
                                       : (mem.LastWhiffWasJump ? WhiffJumpFixed : WhiffFixed);
                        // now - wf is the frame the whiff started. A jump move found there is
                        // charged at the MoveHitJump price, or MoveHit when MoveHitJump is
                        // negative.
                        bool moved = mem.TakeArmedAt(now - wf, MoveHitFrames, out bool jmpPaid);
                        if (moved && jmpPaid) fixedP += MoveHitJump >= 0f ? MoveHitJump : MoveHit;
                        Add(RewardTerms.Whiff, -WhiffAsHit * quality - fixedP);
                    }
                    else if (wf > 0)
                    {
                        // A negative WhiffSpecial (default -1) falls back to Whiff. Example: Whiff
                        // 0.01 over 20 frames gives -0.2, plus the fixed charge.
                        Add(RewardTerms.Whiff, -(mem.LastWhiffWasSpecial && WhiffSpecial >= 0f
                            ? WhiffSpecial : Whiff) * wf
                            - (mem.LastWhiffWasSpecial ? WhiffSpecialFixed
                               : mem.LastWhiffWasJump ? WhiffJumpFixed : WhiffFixed));
                    }
                }
            }
            // Clean-hit bonus: reward landing a connecting, non-blocked attack.
            if (HitBonus != 0f && fight && cur.Has(player == 0 ? GameStateFields.P1Attacked : GameStateFields.P2Attacked)
                && op1.State == PlayerStates.Hit && op0.State != PlayerStates.Hit && op1.HitNotBlocked)
            {
                // Needs the player's Attacked field in cur, and is paid only on the frame the
                // opponent enters Hit unblocked.
                Add(RewardTerms.HitBonus, HitBonus);
            }

            // Shaping: reward stepping toward the opponent while farther than ApproachRewardStart.
            if (ApproachReward != 0f && fight && Math.Abs(op0.X - me0.X) > ApproachRewardStart)
            {
                // Only same-state frames count, and moves over 16 px are ignored. Example:
                // ApproachReward 1, a 4 px step toward the opponent gives +0.04; a step away gives
                // -0.04.
                bool stepping = (me1.State == PlayerStates.Stance || me1.State == PlayerStates.Walk || me1.State == PlayerStates.Special)
                                && me1.State == me0.State;           // same state in both frames
                int deltaRaw = me1.X - me0.X;
                if (stepping && Math.Abs(deltaRaw) <= 16)            // larger jumps are teleports, not steps
                    Add(RewardTerms.Approach, ApproachReward * deltaRaw * Math.Sign(op0.X - me0.X) / 100f);
            }
            // Approach tracking for MoveHit: the step toward the opponent this frame.
            if (ApproachMin > 0 && mem != null && fight)
            {
                int sign = Math.Sign(op0.X - me0.X);
                bool stepping = (me1.State == PlayerStates.Stance || me1.State == PlayerStates.Walk || me1.State == PlayerStates.Special)
                                && me1.State == me0.State;           // same state in both frames
                int newDeltaRaw = me1.X - me0.X;
                // A big one-frame jump means the player was teleported, not an approach step.
                int delta = stepping && Math.Abs(newDeltaRaw) <= 16 ? newDeltaRaw * sign : 0;
                // Called on every fight frame, including zero steps.
                mem.NoteApproach(now, delta, MoveHitFrames);
            }

            // Paid on the frame the opponent enters Hit, blocked or not. Blocked hits must also
            // pass TakeGuardBonus.
            if ((MoveHit != 0f || MoveHitJump > 0f) && mem != null && fight
                && cur.Has(player == 0 ? GameStateFields.P1Attacked : GameStateFields.P2Attacked)
                && op1.State == PlayerStates.Hit && op0.State != PlayerStates.Hit)
            {
                // A hit that follows a recent move pays MoveHit (MoveHitJump after a jump);
                // a blocked hit pays only while the guard bonus allows it.
                bool jumpPay = mem.ArmedAfterJump;
                bool blocked = !op1.HitNotBlocked;
                if (ApproachMin > 0)
                {
                    bool inWin = mem.TakeMoveWithin(now, MoveHitFrames);
                    // The larger of the two applies: MoveHit once Approached reaches ApproachMin,
                    // or MoveHitJump after a jump within the window.
                    float pay = Math.Max(mem.Approached >= ApproachMin ? MoveHit : 0f,
                                         inWin && jumpPay && MoveHitJump >= 0f ? MoveHitJump : 0f);
                    // pay is tested first, so the guard bonus is never taken for a zero payment.
                    if (pay > 0f && (!blocked || mem.TakeGuardBonus()))
                        Add(RewardTerms.MoveHit, pay);
                }
                else if (!blocked || mem.TakeGuardBonus())
                {
                    if (mem.TakeMoveWithin(now, MoveHitFrames))
                        Add(RewardTerms.MoveHit, jumpPay && MoveHitJump >= 0f ? MoveHitJump : MoveHit);
                }
            }

            // Throws: the opponent enters the thrown state (landed) or we do (thrown).
            if (ThrowLanded != 0f && fight && op1.State == PlayerStates.Throw && op0.State != PlayerStates.Throw)
            {
                Add(RewardTerms.Throw, ThrowLanded);
            }
            if (Thrown != 0f && fight && me1.State == PlayerStates.Throw && me0.State != PlayerStates.Throw)
            {
                Add(RewardTerms.Thrown, -Thrown);
            }

            // round won = our round wins went up; match won when they reach 2.
            if (me1.RoundWins > me0.RoundWins)
            {
                // Round results are not gated on the fight phase, so a round-win counter change is
                // seen in any phase.
                Add(RewardTerms.Round, RoundWin);
                evt = "round won";
                // evt keeps the last assignment. Priority: ending, then game over, new stage,
                // round lost, match won, round won.
                if (me1.RoundWins >= 2)
                { Add(RewardTerms.Match, MatchWin); evt = "match won"; }
            }
            if (op1.RoundWins > op0.RoundWins)
            {
                Add(RewardTerms.Round, -RoundLoss);
                evt = "round lost";
            }

            // Round timed out: the round timer ran from above 0 to 0 (requires the timer field in
            // both frames) while both health values are still non-negative.
            if (TimeOver != 0f && fight && prev.Has(GameStateFields.RoundTimer)
                && cur.Has(GameStateFields.RoundTimer) && prev.RoundTimer > 0 && cur.RoundTimer == 0
                && op1.Health >= 0 && me1.Health >= 0)
            {
                Add(RewardTerms.TimeOver, -TimeOver);
            }

            // new stage = advanced to the next opponent (independent of the round outcome).
            if (cur.Has(GameStateFields.Stage) && cur.Stage > prev.Stage && prev.Has(GameStateFields.Stage))
            {
                // The stage field must be present in both frames; a drop in stage pays nothing.
                Add(RewardTerms.Stage, NewStage);
                evt = "new stage";
            }

            // game over = the continue prompt appeared.
            if (cur.Phase == GamePhase.Continue && prev.Phase != GamePhase.Continue)
            {
                // Edge-triggered: charged once per entry into Continue.
                Add(RewardTerms.GameOver, -GameOver);
                evt = "game over";
            }

            // ending = ending sequence reached, once.
            if (cur.Phase == GamePhase.Ending && prev.Phase != GamePhase.Ending)
            {
                Add(RewardTerms.Ending, Ending);
                evt = "ending";
            }

            return sum;
        }
    }
}
