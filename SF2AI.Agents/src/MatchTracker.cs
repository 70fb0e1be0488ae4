/*
 * Turns a stream of consecutive game-state pairs into per-fight records and tallies.
 * MatchTracker.Step takes each previous/current frame pair. It opens a MatchRecord when the Fight
 * phase shows a 0-0 scoreboard, steps the record's CombatCounts on later frames, adds up health
 * dealt and taken, and returns the finished record when a side reaches two round wins or the
 * Ending phase appears. Counters fire on edges between prev and cur, so a state held over many
 * frames counts once, and each type writes a CSV row whose columns follow its Header. TaskUsage
 * separately tallies task and button choices under every situation label that applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.Agents
{
    /// <summary>
    /// Per-match combat outcome from the running side's eyes: attacks landed/blocked,
    /// knockdowns given/taken. Frame-pass counting (never one event per stunned frame).
    /// </summary>
    public struct CombatCounts
    {
        /// <summary>
        /// Attack outcomes are split by the victim's HitNotBlocked flag on the frame it enters Hit.
        /// Seen on the opponent they go to HitsLanded or MyAttacksBlocked; seen on the running side
        /// they go to HitsTaken or Blocks.
        /// </summary>
        public int HitsLanded, MyAttacksBlocked, HitsTaken, Blocks;
        public int KnockdownsTaken, KnockdownsDealt;
        public int ThrowsLanded, ThrownTimes, Specials, Jumps;
        public int PerfectRounds;
        public int SpecialHits;
        public int Whiffs;
        /// <summary>
        /// Keeps its own state across Step calls, and each true result from its Step adds one to
        /// Whiffs.
        /// </summary>
        WhiffTracker _whiff;
        /// <summary>Frames inside matches — the denominator for rates.</summary>
        public long FightFrames;

        /// <summary>
        /// Column order matches ToCsv, with fight_seconds between perfect_rounds and special_hits;
        /// a new counter must go at the same position in both.
        /// </summary>
        public const string Header =
            "hits_landed,attacks_blocked,hits_taken,blocks,"
            + "knockdowns_taken,knockdowns_dealt,throws_landed,thrown,specials,jumps,"
            + "perfect_rounds,fight_seconds,special_hits,whiffs";
        /// <summary>
        /// Fight time is printed in seconds at 60 frames per second, with one decimal and the
        /// invariant culture, so 5430 frames becomes 90.5 on any locale.
        /// </summary>
        public string ToCsv()
        {
            return string.Join(
                ",",
                HitsLanded,
                MyAttacksBlocked,
                HitsTaken,
                Blocks,
                KnockdownsTaken,
                KnockdownsDealt,
                ThrowsLanded,
                ThrownTimes,
                Specials,
                Jumps,
                PerfectRounds,
                (FightFrames / 60.0).ToString("0.0", CultureInfo.InvariantCulture),
                SpecialHits,
                Whiffs
            );
        }

        /// <summary>
        /// Called once per frame pair. player is 0 or 1, and 1 - player selects the opponent. Every
        /// counter fires on a change between prev and cur, so skipping or repeating a pair changes
        /// the counts. A perfect round needs a new round win with health at or above a positive
        /// MaxHealth.
        /// </summary>
        public void Step(in GameState prev, in GameState cur, int player)
        {
            // FightFrames grows only while the current phase is Fight, so other frames inside a
            // match don't dilute rates.
            if (cur.Phase == GamePhase.Fight)
                FightFrames++;
            PlayerState my0 = prev.Player(player);
            PlayerState my = cur.Player(player);
            PlayerState op0 = prev.Player(1 - player);
            PlayerState op = cur.Player(1 - player);

            // Attack pass: one count per pass — any engine hit flag counts once.
            if (op.State == PlayerStates.Hit && op0.State != PlayerStates.Hit)
            {
                // Landed versus blocked is read on the first Hit frame only; a later flag change
                // within the same Hit state is not counted again.
                if (op.HitNotBlocked)
                    HitsLanded++;
                else
                    MyAttacksBlocked++;
            }
            if (my.State == PlayerStates.Hit && my0.State != PlayerStates.Hit)
            {
                if (my.HitNotBlocked)
                    HitsTaken++;
                else
                    Blocks++;
            }

            // Knockdowns (reaction 0x0E): once at each downed-state entry.
            if (my.State == PlayerStates.Hit && my.Reaction == 0x0e)
            {
                // A knockdown counts when the Hit/0x0E pair is new on this frame, whether the
                // state or only the reaction changed; holding it counts once.
                if (my0.State != PlayerStates.Hit || my0.Reaction != 0x0e)
                    KnockdownsTaken++;
            }
            if (op.State == PlayerStates.Hit && op.Reaction == 0x0e)
            {
                if (op0.State != PlayerStates.Hit || op0.Reaction != 0x0e)
                    KnockdownsDealt++;
            }

            // Throws are read crosswise: the opponent entering Throw is a throw landed, and this
            // side entering Throw is being thrown.
            if (op.State == PlayerStates.Throw && op0.State != PlayerStates.Throw)
                ThrowsLanded++;
            if (my.State == PlayerStates.Throw && my0.State != PlayerStates.Throw)
                ThrownTimes++;
            if (my.State == PlayerStates.Special && my0.State != PlayerStates.Special)
                Specials++;
            if (my.State == PlayerStates.Jump && my0.State != PlayerStates.Jump)
                Jumps++;
            // Perfect round: won with health untouched.
            if (my.RoundWins > my0.RoundWins && cur.MaxHealth > 0 && my.Health >= cur.MaxHealth)
                PerfectRounds++;
            // Detection is delegated to SpecialHitRule with the same frame pair and side; each
            // true result adds one.
            if (SpecialHitRule.Landed(in prev, in cur, player))
                SpecialHits++;
            if (_whiff.Step(in prev, in cur, player))
                Whiffs++;
        }

        /// <summary>
        /// Sums every public counter and FightFrames from o into this instance. The private whiff
        /// tracker is left as it was.
        /// </summary>
        public void Add(in CombatCounts o)
        {
            HitsLanded += o.HitsLanded;
            MyAttacksBlocked += o.MyAttacksBlocked;
            HitsTaken += o.HitsTaken;
            Blocks += o.Blocks;
            KnockdownsTaken += o.KnockdownsTaken;
            KnockdownsDealt += o.KnockdownsDealt;
            ThrowsLanded += o.ThrowsLanded;
            ThrownTimes += o.ThrownTimes;
            Specials += o.Specials;
            Jumps += o.Jumps;
            PerfectRounds += o.PerfectRounds;
            FightFrames += o.FightFrames;
            SpecialHits += o.SpecialHits;
            Whiffs += o.Whiffs;
        }
    }

    /// <summary>
    /// Character "execution proofs" (walk pressure, jump variants, special choice, combo
    /// conversion) — frame-pass counted, hit-gated for combos so blocked strings
    /// don't count.
    /// </summary>
    public struct ExecutionCounts
    {
        /// <summary>
        /// Sum of absolute X movement on frames where P1 stays in Stance and moves the way the pad
        /// points.
        /// </summary>
        public int WalkDistance;
        public int ForwardJumpTakeoffs;
        public int BackJumpTakeoffs;
        public int AirAttackStarts;
        public int TatsumakiStarts;
        public int Combos;

        // Special choice, anti-air fork, tatsumaki air.
        public int HadokenStarts;
        public int ShoryukenStarts;
        public int RisingAirAttacks;
        public int FallingAirAttacks;

        // Projectile crossing pressure — whole window, not at cast.
        public Core.Fighting.ProjectileDodgeTracker Projectiles;
        /// <summary>
        /// _cast is a running attack-start stamp. _hpCast is its value on the last frame P2's
        /// health dropped, and _hpFrame is that frame. _stunCast is the stamp the current stun
        /// episode is compared against.
        /// </summary>
        int _cast,
            _stunCast,
            _hpCast;
        /// <summary>
        /// _inStun latches that P2 is inside one stun episode; _stunCombo allows at most one combo
        /// per episode.
        /// </summary>
        bool _inStun;
        bool _stunCombo;
        long _hpFrame;

        /// <summary>
        /// Order matches ToCsv; the last five columns come from the Projectiles tracker.
        /// </summary>
        public const string Header =
            "walk_distance,forward_jump_takeoffs,back_jump_takeoffs,air_attack_starts,"
            + "tatsumaki_starts,rising_air_attacks,falling_air_attacks,combos,hadoken_starts,"
            + "shoryuken_starts,proj_faced,proj_dodged,proj_hit,proj_blocked,proj_tatsu";
        public string ToCsv()
        {
            return string.Join(
                ",",
                WalkDistance,
                ForwardJumpTakeoffs,
                BackJumpTakeoffs,
                AirAttackStarts,
                TatsumakiStarts,
                RisingAirAttacks,
                FallingAirAttacks,
                Combos,
                HadokenStarts,
                ShoryukenStarts,
                Projectiles.Faced,
                Projectiles.Dodged,
                Projectiles.Hit,
                Projectiles.Blocked,
                Projectiles.Passed
            );
        }

        /// <summary>
        /// Reads P1 as the acting side and P2 as the victim, and uses the pad for direction. It
        /// needs every consecutive frame pair for the edge tests and frame windows to hold.
        /// </summary>
        public void Step(in GameState prev, in GameState cur, PadButtons pad)
        {
            // Attack-start stamp: each new ground attack, special or air attack bumps
            // the cast counter.
            bool attacking =
                cur.P1.State == PlayerStates.Attack
                || cur.P1.State == PlayerStates.Special
                || (cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag);
            bool was =
                prev.P1.State == PlayerStates.Attack
                || prev.P1.State == PlayerStates.Special
                || (prev.P1.State == PlayerStates.Jump && prev.P1.AttackFlag);
            // A stamp is taken on entering an attacking state, switching between attacking states,
            // or changing SpecialId inside Special, so two different moves chained back to back
            // give two stamps.
            if (attacking && (!was || cur.P1.State != prev.P1.State ||
                                       (cur.P1.State == PlayerStates.Special && cur.P1.SpecialId != prev.P1.SpecialId)))
                _cast++;

            // A hit that lands while the victim is already stunned (same resolution = combo
            // follow-up) counts once per stun episode — and only when this side cast
            // again since the stun began. The cast stamp comes from the resolving hit's
            // own frame.
            bool hit = cur.P2.Health < prev.P2.Health && prev.P2.Health >= 0;
            // When both healths reach 0 on this frame and P1 was alive before, the drop is not
            // recorded as a hit.
            if (cur.P1.Health == 0 && cur.P2.Health == 0 && prev.P1.Health > 0)
                hit = false; // double KO is round-end damage, not execution
            // Worked case: the latch was set by a hit at frame 100 and the next hit comes at frame
            // 150. Since 50 exceeds 40, the latch clears and this hit opens a fresh episode
            // instead of counting as a combo.
            if (hit && _inStun && cur.Frame - _hpFrame > 40)
                _inStun = false; // stale latch: a fresh knockdown isn't a combo conversion
            if (hit)
            {
                // Remembers when, and under which cast stamp, the latest health drop happened.
                _hpFrame = cur.Frame;
                _hpCast = _cast;
            }
            // P2 is stunned while in Hit with an unblocked flag, or while in state 6 only if
            // already latched, so state 6 can extend an episode but never start one.
            bool stunned =
                (cur.P2.State == PlayerStates.Hit && cur.P2.HitNotBlocked) || (cur.P2.State == 6 && _inStun);
            // On entering an episode, a hit within the last 3 frames supplies its stamp; otherwise
            // the current cast count is used.
            if (stunned && !_inStun)
            {
                _inStun = true;
                _stunCombo = false;
                // Prefer the resolving hit's stamp.
                _stunCast = cur.Frame - _hpFrame <= 3 ? _hpCast : _cast;
            }
            else if (stunned && hit && _hpCast != _stunCast && !_stunCombo)
            {
                // Worked case: the opening hit at frame 100 stamps 5, so _stunCast is 5. After one
                // more attack start, a hit at frame 115 stamps 6, which differs from 5, and adds
                // one combo. Later hits in the episode add none while _stunCombo stays set.
                _stunCombo = true;
                Combos++;
            }
            // Each hit inside the episode moves the reference stamp to its own cast.
            if (stunned && hit)
                _stunCast = _hpCast;
            // Leaving stun ends the episode, so the next stunned frame starts a new one.
            if (!stunned)
                _inStun = false;

            // dir is +1 for Right, -1 for Left and 0 for neither; Right wins if both are held.
            int dx = cur.P1.X - prev.P1.X;
            int dir =
                (pad & PadButtons.Right) != 0 ? 1 : (pad & PadButtons.Left) != 0 ? -1 : 0;
            // dx * dir > 0 keeps only movement toward the held direction, and the cap of 16 drops
            // larger per-frame jumps in X. Example: with Right held, X going from 100 to 102 adds
            // 2, while 100 to 98 adds nothing.
            if (prev.P1.State == PlayerStates.Stance && cur.P1.State == PlayerStates.Stance && Math.Abs(dx) <= 16 && dx * dir > 0)
                WalkDistance += Math.Abs(dx);
            // A takeoff is the frame Stance or Crouch turns into Jump with Up and a direction
            // held; a neutral jump counts in neither tally.
            if ((prev.P1.State == PlayerStates.Stance || prev.P1.State == PlayerStates.Crouch)
                && cur.P1.State == PlayerStates.Jump
                && (pad & PadButtons.Up) != 0
                && dir != 0)
            {
                // Direction is compared with facing on the previous frame: facing right with Right
                // held is forward, and with Left held is backward.
                if (dir == (prev.P1.FacingRight ? 1 : -1))
                    ForwardJumpTakeoffs++;
                else
                    BackJumpTakeoffs++;
            }
            // An air attack starts when AttackFlag appears during Jump, or when Jump begins with
            // it already set.
            if (cur.P1.State == PlayerStates.Jump && cur.P1.AttackFlag && (prev.P1.State != PlayerStates.Jump || !prev.P1.AttackFlag))
            {
                AirAttackStarts++;
                // A Y smaller than on the previous frame counts as falling; equal or larger Y
                // counts as rising.
                if (cur.P1.Y < prev.P1.Y)
                    FallingAirAttacks++;
                else
                    RisingAirAttacks++;
            }
            // Each of these three counters fires on entering Special with its SpecialId, or on
            // switching to that id from another special.
            if (cur.P1.State == PlayerStates.Special && cur.P1.SpecialId == 2
                && (prev.P1.State != PlayerStates.Special || prev.P1.SpecialId != 2))
                TatsumakiStarts++;
            if (cur.P1.State == PlayerStates.Special && cur.P1.SpecialId == 0
                && (prev.P1.State != PlayerStates.Special || prev.P1.SpecialId != 0))
                HadokenStarts++;
            if (cur.P1.State == PlayerStates.Special && cur.P1.SpecialId == 4
                && (prev.P1.State != PlayerStates.Special || prev.P1.SpecialId != 4))
                ShoryukenStarts++;
            // The projectile tracker keeps its own window state and is stepped on every call,
            // after the counters above.
            Projectiles.Step(in prev, in cur);
        }
    }

    /// <summary>One fight's outcome (the attract-mode replay is never a fight and
    /// never a row).</summary>
    public struct MatchRecord
    {
        /// <summary>
        /// Mode, Episode and StartStage come from the caller when the fight opens; the remaining
        /// fields are filled while it runs and when it closes.
        /// </summary>
        public string Mode;
        public int Episode;
        public int StartStage;
        /// <summary>Stage at fight start (1-based), 0 unknown.</summary>
        public int Stage;
        /// <summary>The running player's opponent (character id), -1 unknown.</summary>
        public int Opponent;
        /// <summary>
        /// Set by MatchTracker.Close, either from the result Step detected or as "timeout" from
        /// Abort.
        /// </summary>
        public string Result; // "win" / "loss" / "timeout" / "ending"
        public int MyRounds;
        public int OppRounds;
        public int TimeoutWins;
        /// <summary>
        /// Health at close, clamped at 0; only win and timeout keep it, and other results record 0.
        /// </summary>
        public int MyHealth;
        public int Dealt;
        public int Taken;
        /// <summary>
        /// Episode frames between the fight opening and closing.
        /// </summary>
        public long Frames;
        public long AgentDecisions;
        public CombatCounts Combat;
        public ExecutionCounts Execution;
        public float Reward;

        /// <summary>
        /// Embeds the combat and execution headers where ToCsv places their rows, so each line has
        /// as many fields as the header.
        /// </summary>
        public const string Header =
            "time,env,env_decisions,mode,episode,start_stage,stage,opponent,result,"
            + "my_rounds,opp_rounds,my_health,dealt,taken,frames,agent_decisions,"
            + CombatCounts.Header
            + ",reward,"
            + ExecutionCounts.Header
            + ",timeout_wins";
        /// <summary>
        /// Opponent is written as its name when the id is non-negative and found in names,
        /// otherwise as the number, so an unknown opponent shows as -1. Time is the local write
        /// time in round-trip format.
        /// </summary>
        public string ToCsv(int env, long envDecisions, IReadOnlyDictionary<int, string> names)
        {
            return string.Join(
                ",",
                DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                env,
                envDecisions,
                Mode,
                Episode,
                StartStage,
                Stage,
                Opponent >= 0 && names != null && names.TryGetValue(Opponent, out var n)
                    ? n
                    : Opponent.ToString(CultureInfo.InvariantCulture),
                Result,
                MyRounds,
                OppRounds,
                MyHealth,
                Dealt,
                Taken,
                Frames,
                AgentDecisions,
                Combat.ToCsv(),
                Reward.ToString("0.###", CultureInfo.InvariantCulture),
                Execution.ToCsv(),
                TimeoutWins
            );
        }
    }

    /// <summary>
    /// Task-mix counts for the forensics CSV and the Training Studio's coverage panel:
    /// per task-call counter, tallied under every situation flag the running side
    /// faced, plus "all" — so coverage reads as "how many dist_close calls picked
    /// Pressure" straight off the table.
    /// </summary>
    public sealed class TaskUsage
    {
        /// <summary>
        /// Each row is one situation, task and button key with its count since the last Write.
        /// </summary>
        public const string Header =
            "time,env_decisions,situation,task,task_name,button,button_name,count";
        readonly System.Collections.Generic.Dictionary<
            (string situation, int task, int button), int
        > _counts = new();

        /// <summary>
        /// Yields "all" and exactly one distance bucket, then any flags that apply. Example:
        /// distance 100 with the opponent airborne yields all, dist_mid and opp_air.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Situations(
            Core.Fighting.FighterView me)
        {
            yield return "all";
            // Under 70 is close, 70 to 159 is mid, and 160 or more is far.
            yield return me.Distance < 70
                ? "dist_close"
                : me.Distance < 160
                    ? "dist_mid"
                    : "dist_far";
            if (me.OppAirborne)
                yield return "opp_air";
            if (me.OppAttacking)
                yield return "opp_attack";
            // int.MaxValue marks no projectile; one closer than 250 raises the flag.
            if (me.OppProjectileDistance != int.MaxValue
                && me.OppProjectileDistance < 250)
                yield return "opp_projectile";
            if (me.Condition == FighterCondition.Knockdown)
                yield return "knockdown";
            if (me.Condition == FighterCondition.HitStun
                || me.Condition == FighterCondition.BlockStun)
                yield return "stun";
            if (me.Condition == FighterCondition.Airborne)
                yield return "my_air";
            if (me.WallBehind < 60)
                yield return "cornered";
            if (me.OppWallBehind < 60)
                yield return "opp_cornered";
        }

        /// <summary>
        /// One decision adds one under each situation label it matched. The "all" rows therefore
        /// hold the total decision count, and the situation rows overlap.
        /// </summary>
        public void Count(
            in Core.Fighting.FighterView me,
            Core.Fighting.FightTask task,
            Core.Fighting.TaskButton button)
        {
            foreach (var s in Situations(me))
            {
                var k = (s, (int)task, (int)button);
                // A missing key leaves c at 0, so a first occurrence stores 1.
                _counts.TryGetValue(k, out int c);
                _counts[k] = c + 1;
            }
        }

        /// <summary>
        /// Adds this window's counts into total and empties this instance, so each count moves into
        /// total once.
        /// </summary>
        public void MergeInto(TaskUsage total)
        {
            foreach (var kv in _counts)
            {
                total._counts.TryGetValue(kv.Key, out int c);
                total._counts[kv.Key] = c + kv.Value;
            }
            _counts.Clear();
        }

        /// <summary>Rows in the pending window.</summary>
        public int Rows => _counts.Count;

        /// <summary>
        /// Writes one row per key, all stamped with the same local time and envDecisions, with
        /// labels from FightTasks. It then clears, so the next Write starts a new window.
        /// </summary>
        public void Write(System.IO.TextWriter w, long envDecisions)
        {
            string now = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            foreach (var kv in _counts)
                w.WriteLine(
                    string.Join(
                        ",",
                        now,
                        envDecisions,
                        kv.Key.situation,
                        kv.Key.task,
                        Core.Fighting.FightTasks.Label((Core.Fighting.FightTask)kv.Key.task),
                        kv.Key.button,
                        Core.Fighting.FightTasks.ButtonLabel(
                            (Core.Fighting.TaskButton)kv.Key.button
                        ),
                        kv.Value
                    )
                );
            _counts.Clear();
        }
    }

    /// <summary>
    /// Detects fight starts/ends from the state stream alone — the attract-mode replay
    /// flips P* machine states too, so counting transitions alone would flood the CSV
    /// (and push real matches off its bounded pending window).
    /// </summary>
    public sealed class MatchTracker
    {
        /// <summary>
        /// _player is 0 or 1 and picks the running side in each state. _active marks an open fight
        /// whose record is _r, started at episode frame _startFrames.
        /// </summary>
        readonly int _player;
        bool _active;
        MatchRecord _r;
        long _startFrames;

        public MatchTracker(int player) => _player = player;

        /// <summary>
        /// Drops any open fight without producing a record.
        /// </summary>
        public void Reset() => _active = false;

        /// <returns>The finished record when a fight ended on this update, else null.</returns>
        public MatchRecord? Step(
            in GameState prev,
            in GameState cur,
            long episodeFrames,
            int episode,
            int startStage,
            string mode,
            long decisions)
        {
            // Round-win edges below compare prev to cur, so a skipped frame pair can miss a
            // fight's end.
            PlayerState my0 = prev.Player(_player);
            PlayerState my = cur.Player(_player);
            PlayerState op0 = prev.Player(1 - _player);
            PlayerState op = cur.Player(1 - _player);

            // A fight begins only mid-Fight with a fresh 0-0 scoreboard — the attract
            // replay starts at 0-0 too, hence the phase gate.
            if (!_active && cur.Phase == GamePhase.Fight && my.RoundWins == 0 && op.RoundWins == 0)
            {
                _active = true;
                _startFrames = episodeFrames;
                // Stage is stored 1-based when the state carries it, else 0. Opponent is the other
                // side's CharId when its field is present, else -1.
                _r = new MatchRecord
                {
                    Mode = mode,
                    Episode = episode,
                    StartStage = startStage,
                    Stage = cur.Has(GameStateFields.Stage) ? cur.Stage + 1 : 0,
                    Opponent = cur.Has(_player == 0 ? GameStateFields.P2CharId : GameStateFields.P1CharId)
                        ? op.CharId
                        : -1,
                };
            }
            if (!_active)
                return null;

            // Combat counting runs on every frame of an open fight, including the frames that open
            // and close it.
            _r.Combat.Step(in prev, in cur, _player);
            // Damage counts when either frame is in Fight, so a drop on the frame the phase leaves
            // Fight is still caught.
            if (prev.Phase == GamePhase.Fight || cur.Phase == GamePhase.Fight)
            {
                // Only drops from positive health count, and the new value is clamped at 0: health
                // going from 30 to -1 adds 30.
                if (op0.Health > 0 && op.Health < op0.Health)
                    _r.Dealt += op0.Health - Math.Max(0, op.Health);
                if (my0.Health > 0 && my.Health < my0.Health)
                    _r.Taken += my0.Health - Math.Max(0, my.Health);
            }

            string result = null;
            // The win check comes first, so if both sides reach 2 on the same frame the fight is a
            // win.
            if (my.RoundWins >= 2 && my0.RoundWins < 2)
                result = "win";
            else if (op.RoundWins >= 2 && op0.RoundWins < 2)
                result = "loss";
            else if (cur.Phase == GamePhase.Ending)
                result = "ending";
            if (result == null)
                return null;
            return Close(result, my.RoundWins, op.RoundWins, Math.Max(0, my.Health),
                episodeFrames, decisions);
        }

        /// <summary>Force-closes a fight (recovery/episode boundary before the result
        /// arrived): health comes from the abort-time state, so a fight closed mid-round
        /// reports its real health loss instead of a blank.</summary>
        public MatchRecord? Abort(in GameState cur, long episodeFrames, long decisions)
        {
            if (!_active)
                return null;
            // Reports "timeout" with the scoreboard and clamped health from the given state.
            return Close(
                "timeout",
                cur.Player(_player).RoundWins,
                cur.Player(1 - _player).RoundWins,
                Math.Max(0, cur.Player(_player).Health),
                episodeFrames,
                decisions
            );
        }

        /// <summary>
        /// Clears _active so the next 0-0 Fight frame can open a new record, and returns the struct
        /// by value.
        /// </summary>
        MatchRecord Close(
            string result,
            int my,
            int opp,
            int health,
            long episodeFrames,
            long decisions)
        {
            _active = false;
            _r.Result = result;
            _r.MyRounds = my;
            _r.OppRounds = opp;
            _r.MyHealth = result == "win" || result == "timeout" ? health : 0;
            // Measured against episodeFrames, so Step and Abort must receive the same episode
            // counter.
            _r.Frames = episodeFrames - _startFrames;
            _r.AgentDecisions = decisions;
            return _r;
        }
    }
}
