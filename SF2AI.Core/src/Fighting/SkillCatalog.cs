/*
 * Turns consecutive game-state frames into shaped reward for the player-1 fighter, and maps each
 * character's special moves from a JSON move list to input tasks. SituationRewardTracker.Step
 * compares the previous and current frame, updates per-round state and calls Fire for each
 * situation it detects. Fire charges each payout against a per-round cap and records it in Fired.
 * A won or lost round copies the round's counts into RoundCounts and then clears them.
 * SkillCatalog loads the move list once into a cached table that Identify uses to name a cast from
 * a special id, or from a task and button.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SF2AI.Core.Fighting {

    /// <summary>
    /// Per-frame situation rewards for the player-1 fighter, capped and counted per round.
    /// </summary>
    public sealed class SituationRewardTracker {
        /// <summary>
        /// Never null: the constructor replaces a null config with a default one.
        /// </summary>
        readonly SituationRewardConfig _cfg;
        readonly FighterStateResolver _res = new FighterStateResolver();
        /// <summary>
        /// Replaced with default by Reset, which then copies IgnorePassSpecial back into it.
        /// </summary>
        ProjectileDodgeTracker _dodge;
        /// <summary>
        /// Per-round count of each fired situation. It holds floats because per-second situations
        /// count fractions of a second.
        /// </summary>
        readonly Dictionary<string, float> _count = new Dictionary<string, float>();
        /// <summary>
        /// First and second parameter of every catalog situation, read once in the constructor so
        /// that P and P2 are plain lookups.
        /// </summary>
        readonly Dictionary<string, float> _p = new Dictionary<string, float>(), _p2 = new Dictionary<string, float>();
        /// <summary>
        /// Keys of the distinct moves that landed this round, counted for move_variety when the
        /// round is won.
        /// </summary>
        readonly HashSet<string> _landed = new HashSet<string>();
        /// <summary>
        /// Fighter views from the previous Step, compared with the current views to detect when a
        /// condition is entered.
        /// </summary>
        FighterView _pm, _po;
        bool _hasPrev, _wasBehind, _cornered, _atk, _atkHit, _atkProjectile;
        int _roundTaken, _jumps, _farFrames, _guardFrames, _idleFrames;
        /// <summary>
        /// Frame stamps start at long.MinValue / 2 so that cur.Frame minus a stamp cannot overflow
        /// and stays far above any window, and so never passes a "within N frames" test.
        /// </summary>
        long _atkEnd = long.MinValue / 2, _spWhiffFrame = long.MinValue / 2, _jumpHitFrame = long.MinValue / 2;
        long _lastDealtFrame = long.MinValue / 2, _lastTakenFrame = long.MinValue / 2;
        bool _myBall, _myBallPrev;
        // Cast identity: a multi-hit special is one cast.
        int _cast, _lastHitCast, _atkState, _atkKind, _atkStrength, _atkStance, _atkSpecial;
        /// <summary>
        /// _repeat counts back-to-back casts of the same key. The combo counters hold the hit
        /// counts of the current combo, by and against player 1.
        /// </summary>
        int _repeat, _comboMe, _comboOpp;
        string _atkKey, _lastKey;
        /// Situation id -> round total, filled when a round ends.
        public readonly List<(string, float)> RoundCounts = new List<(string, float)>();
        readonly string _character;
        readonly bool _ignorePassSpecial;
        /// <summary>
        /// The parameter lookup preloads every situation in SituationCatalog.All, so P or P2 with
        /// any other id throws KeyNotFoundException. Pass-special ignoring is turned on for every
        /// character except "ryu" and "ken".
        /// </summary>
        public SituationRewardTracker(SituationRewardConfig cfg, string character = "ryu") {
            _cfg = cfg ?? new SituationRewardConfig();
            _character = character;
            _ignorePassSpecial = character != "ryu" && character != "ken";
            _dodge.IgnorePassSpecial = _ignorePassSpecial;
            foreach (var d in SituationCatalog.All) {
                _p[d.Id] = _cfg.Param(d);
                _p2[d.Id] = _cfg.Param2(d);
            }
        }
        /// <summary>
        /// Full reset between episodes: the resolver, the dodge tracker and the previous-frame
        /// flag, then the round state.
        /// </summary>
        public void Reset() { _res.Reset(); _dodge = default; _dodge.IgnorePassSpecial = _ignorePassSpecial; _hasPrev = false; ResetRound(); }
        void ResetRound() {
            // The cast counters and the previous-frame views are kept, so a new round does not
            // break cast identity.
            _count.Clear(); _landed.Clear();
            _roundTaken = _jumps = _farFrames = _guardFrames = _idleFrames = 0;
            _wasBehind = _cornered = false;
            _atk = _atkHit = _myBall = _myBallPrev = false;
            _lastKey = null; _repeat = _comboMe = _comboOpp = 0;
            _atkEnd = _spWhiffFrame = _jumpHitFrame = _lastDealtFrame = _lastTakenFrame = long.MinValue / 2;
        }
        float P(string id) => _p[id];
        float P2(string id) => _p2[id];

        /// Every fired reward as ``(situation id, amount)`` since the last Step.
        public readonly List<(string id, float value)> Fired = new List<(string, float)>();
        /// <summary>
        /// Pay depends on the situation's pay mode. Event pays v once, PerSecond pays v times units
        /// divided by 60, and any other mode pays v times units. A zero value returns early without
        /// counting unless logging is on, and a reached cap returns 0 and adds nothing to Fired.
        /// Example: cap 5, count 4.99 and units 6 with PerSecond give counted = min(0.1, 0.01) =
        /// 0.01. Non-PerSecond units are not clamped, so one call can take the count past the cap.
        /// </summary>
        float Fire(string id, float units = 1f) {
            float v = _cfg.Value(id);
            if (v == 0f && !_cfg.Log) return 0f;
            int cap = _cfg.PerRound(id);
            _count.TryGetValue(id, out float n);
            if (cap > 0 && n >= cap) return 0f;
            var pay = SituationCatalog.Get(id).Pay;
            float counted = pay == SituationPay.PerSecond ? units / 60f : pay == SituationPay.Event ? 1f : units;
            if (cap > 0 && pay == SituationPay.PerSecond) counted = System.Math.Min(counted, cap - n);
            _count[id] = n + counted;
            float r = pay == SituationPay.PerSecond ? v * counted : pay == SituationPay.Event ? v : v * units;
            Fired.Add((id, r)); return r;
        }
        /// <summary>
        /// Stun covers hit stun and knockdown only; the combo-taken check below tests HitStun
        /// alone.
        /// </summary>
        static bool Stun(FighterCondition c) => c == FighterCondition.HitStun || c == FighterCondition.Knockdown;
        static bool Air(FighterView v) => v.Condition == FighterCondition.Airborne;
        /// <summary>
        /// Expects to be called once per frame in order: the previous-frame views, latches and
        /// frame stamps all assume that cur follows the last call's cur.
        /// </summary>
        public float Step(in GameState prev, in GameState cur) {
            Fired.Clear(); RoundCounts.Clear();
            // Per-round counts start fresh when a fight begins.
            if (cur.Phase == GamePhase.Fight && prev.Phase != GamePhase.Fight) ResetRound();
            // The resolver must see cur before its views are read, because _res[0] and _res[1]
            // describe the frame just passed in.
            _res.Update(in cur);
            var pm = _res[0]; var po = _res[1];
            // Frames elapsed, at least 1, so duration rewards still count when the frame number
            // repeats or goes back.
            int dt = (int)System.Math.Max(1, cur.Frame - prev.Frame);
            // maxHp is at least 1, which keeps the percentage and fraction divisions below finite.
            float maxHp = System.Math.Max(1, cur.MaxHealth), reward = 0f;
            // A negative previous health means unknown and gives 0. A negative current health is
            // clamped to 0. Example: previous 100 and current -5 count as 100 dealt.
            int dealt = prev.P2.Health >= 0 ? System.Math.Max(0, prev.P2.Health - System.Math.Max(0, cur.P2.Health)) : 0;
            int taken = prev.P1.Health >= 0 ? System.Math.Max(0, prev.P1.Health - System.Math.Max(0, cur.P1.Health)) : 0;
            // A double K.O. counts as neither dealt nor taken.
            if (cur.P1.Health == 0 && cur.P2.Health == 0 && dealt > 0 && taken > 0) { dealt = 0; taken = 0; }
            // Every in-fight situation needs two fight frames in a row and a stored previous view.
            // Round-end rewards below run in any phase.
            if (_hasPrev && cur.Phase == GamePhase.Fight && prev.Phase == GamePhase.Fight) {
                // Attack cast: a state change.
                var pState = cur.P1.State;   // 10 normal · 12 special · 4 air (strike only)
                // A jump only counts as a cast while AttackFlag is set.
                bool attacking = pState == PlayerStates.Attack || pState == PlayerStates.Special || (pState == PlayerStates.Jump && cur.P1.AttackFlag);
                bool newCast = attacking && (!_atk || cur.P1.State != prev.P1.State ||
                    (cur.P1.State == PlayerStates.Special && cur.P1.SpecialId != prev.P1.SpecialId));
                // The running attack is closed before the new one overwrites its fields, so
                // EndAttack judges the old cast.
                if (_atk && (!attacking || newCast)) EndAttack(in cur, ref reward);
                if (newCast) {
                    _atk = true; _atkHit = false; _atkProjectile = false; _cast++;
                    _atkState = cur.P1.State; _atkKind = cur.P1.AtkKind;
                    _atkStrength = cur.P1.AtkStrength; _atkStance = cur.P1.AtkStance;
                    _atkSpecial = cur.P1.SpecialId;
                    // Examples: special id 3 gives "sp3"; a normal with kind 2, strength 4 and
                    // stance 2 gives "n242".
                    _atkKey = _atkState == PlayerStates.Special ? "sp" + _atkSpecial
                        : _atkState == PlayerStates.Jump ? "air" + _atkKind + _atkStrength
                        : "n" + _atkKind + _atkStrength + _atkStance;
                    // The first parameter of same_move_repeat is a count threshold. With 3 it
                    // fires on the third identical cast in a row and on each one after.
                    _repeat = _atkKey == _lastKey ? _repeat + 1 : 1; _lastKey = _atkKey;
                    if (_repeat >= P("same_move_repeat")) reward += Fire("same_move_repeat");
                    if (_atkState == PlayerStates.Attack) reward += Fire(_atkKind == 2 ? "kick_use" : "punch_use");
                }
                // The cast counts as a hit when damage is dealt, or when the opponent newly enters
                // hit stun, block stun, thrown or knockdown compared with the previous view.
                if (_atk && (dealt > 0 || (po.Condition != _po.Condition && (po.Condition == FighterCondition.HitStun ||
                        po.Condition == FighterCondition.BlockStun || po.Condition == FighterCondition.Thrown ||
                        po.Condition == FighterCondition.Knockdown)))) _atkHit = true;
                // Own ball only: a slot can hold the opponent's ball.
                _myBallPrev = _myBall; if (!OwnAlive(in cur, 0)) _myBall = false;
                // _myBallPrev holds the earlier flag, so the fireball checks below accept a ball
                // that was alive on either frame.
                if (OwnFireball.Spawned(in prev, in cur, _character)) {
                    _myBall = true;
                    if (_atk) _atkProjectile = true;
                    if (cur.Distance <= P("close_fireball")) reward += Fire("close_fireball");
                }
                // A hit up to 6 frames after the attack state ends is still credited to that cast.
                bool castLive = _atk || cur.Frame - _atkEnd <= 6;
                // A special that spawned a projectile is not a landing hit, so its damage goes to
                // the fireball checks instead.
                bool landingHit = castLive && (_atkState == PlayerStates.Attack || _atkState == PlayerStates.Jump || (_atkState == PlayerStates.Special && !_atkProjectile));
                bool oppAir = Air(_po) || prev.P2.State == PlayerStates.Jump;
                if (dealt > 0) {
                    // Damage as a percent of max health: 30 dealt with max 144 is about 20.8,
                    // which fires when the parameter is 20.
                    if (dealt * 100f / maxHp >= P("big_hit")) reward += Fire("big_hit");
                    // finish_hit tests the opponent's health before the hit, not after it.
                    if (System.Math.Max(0, prev.P2.Health) * 100f / maxHp <= P("finish_hit")) reward += Fire("finish_hit");
                    // Block stun on either frame makes the damage chip, paid in units of dealt /
                    // maxHp. The clean-hit checks are skipped for chip.
                    if (po.Condition == FighterCondition.BlockStun || _po.Condition == FighterCondition.BlockStun)
                        reward += Fire("chip_dealt", dealt / maxHp);
                    else {
                        if (_po.Condition == FighterCondition.Attacking || _po.Condition == FighterCondition.SpecialMove)
                            reward += Fire("counter_hit");
                        float hitDist = cur.Distance;
                        // A poke needs a grounded normal at a distance within the closed range [P,
                        // P2].
                        if (landingHit && _atkState == PlayerStates.Attack && !Air(pm) && hitDist >= P("poke_hit") && hitDist <= P2("poke_hit"))
                            reward += Fire("poke_hit");
                        if (landingHit && _atkState == PlayerStates.Attack && _atkStance == 2) reward += Fire("low_hit");
                        if (castLive && _atkState == PlayerStates.Special) reward += Fire("special_hit");
                        if (_po.FramesSinceWakeup <= P("meaty_hit")) reward += Fire("meaty_hit");
                        if (_pm.FramesSinceBlock <= P("block_punish")) reward += Fire("block_punish");
                        if (oppAir && landingHit && _atkState == PlayerStates.Special && !_atkProjectile) reward += Fire("special_anti_air");
                        if (oppAir && landingHit && _atkState == PlayerStates.Attack) reward += Fire("normal_anti_air");
                        if (oppAir && (_myBall || _myBallPrev)) reward += Fire("fireball_then_aa");
                        // A hit that did not come from a landing cast while an own ball is alive
                        // is credited as a far fireball hit.
                        if (!landingHit && (_myBall || _myBallPrev) && hitDist >= P("far_fireball_hit")) reward += Fire("far_fireball_hit");
                        if (_pm.OppWallBehind <= P("hit_cornered_opp")) reward += Fire("hit_cornered_opp");
                        if (castLive && _atkState == PlayerStates.Special && _pm.FramesSinceWakeup <= P("wakeup_reversal"))
                            reward += Fire("wakeup_reversal");
                        if (castLive) {
                            if (_atkState == PlayerStates.Jump) _jumpHitFrame = cur.Frame;
                            else if (_atkState == PlayerStates.Attack || _atkState == PlayerStates.Special) {
                                // The jump stamp is cleared after paying, so one jump-in pays at
                                // most one follow-up.
                                if (cur.Frame - _jumpHitFrame <= P("jump_in_followup")) { reward += Fire("jump_in_followup"); _jumpHitFrame = long.MinValue / 2; }
                            }
                        }
                        // Same cast (multi-hit special) neither scores nor resets the combo.
                        if (castLive && _cast != _lastHitCast) {
                            // The combo goes on only while the opponent was stunned on the
                            // previous frame and the last damage was within P("combo2") frames.
                            // Example: with a window of 20, hits at frames 100 and 110 give a
                            // count of 2 and fire combo2. A third hit that is a special within the
                            // combo_special_finish window fires that as well.
                            bool inCombo = _comboMe > 0 && Stun(_po.Condition) && cur.Frame - _lastDealtFrame <= P("combo2");
                            _comboMe = inCombo ? _comboMe + 1 : 1;
                            if (_comboMe == 2) reward += Fire("combo2");
                            if (_comboMe >= 3 && _atkState == PlayerStates.Special && cur.Frame - _lastDealtFrame <= P("combo_special_finish"))
                                reward += Fire("combo_special_finish");
                            _lastHitCast = _cast;
                        }
                        // Distinct landed moves feed move_variety.
                        if (castLive && _atkKey != null) _landed.Add(_atkKey);
                    }
                    // Stamped for chip damage as well, so chip damage also restarts the combo
                    // window.
                    _lastDealtFrame = cur.Frame;
                }
                if (taken > 0) {
                    // Damage taken this round; perfect_win requires it to be 0.
                    _roundTaken += taken;
                    if (taken * 100f / maxHp >= P("big_hit_taken")) reward += Fire("big_hit_taken");
                    // Pays in proportion to damage as a fraction of max health, judged by health
                    // before the hit.
                    if (System.Math.Max(0, prev.P1.Health) * 100f / maxHp <= P("low_health_taken")) reward += Fire("low_health_taken", taken / maxHp);
                    if (pm.Condition == FighterCondition.BlockStun || _pm.Condition == FighterCondition.BlockStun)
                        reward += Fire("chip_taken", taken / maxHp);
                    else {
                        if (_pm.WallBehind <= P("hit_in_corner")) reward += Fire("hit_in_corner");
                        if (Air(_pm) || prev.P1.State == PlayerStates.Jump) reward += Fire("air_hit_taken");
                        else if (prev.P2.JumpAttack || prev.P2.State == PlayerStates.Jump) reward += Fire("anti_air_fail");
                        // Fires when player 1's previous horizontal speed points toward the
                        // opponent's current side.
                        if (System.Math.Sign(cur.P2.X - cur.P1.X) * _pm.Vx > 0) reward += Fire("approach_hit_taken");
                        if (_pm.FramesSinceBlock <= P("block_then_hit")) reward += Fire("block_then_hit");
                        if (_pm.FramesSinceWakeup <= P("wakeup_hit_taken")) reward += Fire("wakeup_hit_taken");
                        // The whiff stamp from EndAttack is cleared on payment, so one whiffed
                        // special is punished at most once.
                        if (cur.Frame - _spWhiffFrame <= P("special_whiff_punished")) { reward += Fire("special_whiff_punished"); _spWhiffFrame = long.MinValue / 2; }
                        // Unlike the dealt combo, this needs HitStun specifically; a knockdown on
                        // the previous frame restarts the count at 1.
                        bool inCombo = _comboOpp > 0 && _pm.Condition == FighterCondition.HitStun &&
                            cur.Frame - _lastTakenFrame <= P("combo_taken");
                        _comboOpp = inCombo ? _comboOpp + 1 : 1;
                        if (_comboOpp == 2) reward += Fire("combo_taken");
                    }
                    _lastTakenFrame = cur.Frame;
                }
                // Stays set for the rest of the round once player 1 trails, for comeback_win.
                if (cur.P1.Health >= 0 && cur.P2.Health >= 0 && cur.P1.Health < cur.P2.Health) _wasBehind = true;
                // Condition changes fire once on entry.
                if (po.Condition == FighterCondition.Thrown && _po.Condition != FighterCondition.Thrown) reward += Fire("throw_landed");
                if (pm.Condition == FighterCondition.Thrown && _pm.Condition != FighterCondition.Thrown) reward += Fire("thrown");
                if (po.Condition == FighterCondition.Knockdown && _po.Condition != FighterCondition.Knockdown) reward += Fire("knockdown_dealt");
                if (pm.Condition == FighterCondition.Knockdown && _pm.Condition != FighterCondition.Knockdown) reward += Fire("knocked_down");
                if (po.Condition == FighterCondition.BlockStun && _po.Condition != FighterCondition.BlockStun) reward += Fire("make_block");
                if (pm.Condition == FighterCondition.BlockStun && _pm.Condition != FighterCondition.BlockStun) {
                    if (oppAir) reward += Fire("anti_air_block");
                    if (_pm.FramesSinceWakeup <= P("wakeup_block")) reward += Fire("wakeup_block");
                }
                // Counts take-offs per round. With a parameter of 5, the sixth jump and each one
                // after fire.
                if (Air(pm) && !Air(_pm)) {
                    _jumps++;
                    if (_jumps > P("jump_spam")) reward += Fire("jump_spam");
                }
                // A side switch needs nonzero signs on both frames and player 1 airborne on one of
                // them; standing exactly level does not count.
                int oldSide = System.Math.Sign(prev.P1.X - prev.P2.X), curSide = System.Math.Sign(cur.P1.X - cur.P2.X);
                if (oldSide != 0 && curSide != 0 && oldSide != curSide && (Air(pm) || Air(_pm)))
                    reward += Fire("side_switch");
                // A settled dodge outcome is consumed and cleared right away, so each outcome pays
                // once.
                _dodge.Step(in prev, in cur);
                if (_dodge.Settled != null) {
                    if (_dodge.Settled.StartsWith("hit|")) reward += Fire("fireball_hit_taken");
                    else if (_dodge.Settled.StartsWith("guard|")) reward += Fire("fireball_blocked");
                    else if (_dodge.Settled == "dodged|jump") reward += Fire("jump_over_fireball");
                    _dodge.Settled = null;
                }
                // A clash needs no damage this frame, own ball alive on the previous frame (owner
                // 0), an owner-1 projectile alive before, and no projectile of either owner now.
                if (cur.Has(GameStateFields.Projectiles) && dealt == 0 && taken == 0 && _myBallPrev &&
                    OwnAlive(in prev, 1) && !OwnAlive(in cur, 0) && !OwnAlive(in cur, 1))
                    reward += Fire("fireball_clash");
                int dist = cur.Distance;
                // Duration situations pass dt as units, so per-second pay follows elapsed frames.
                if (dist >= P("keep_range") && dist <= P2("keep_range")) reward += Fire("keep_range", dt);
                // Consecutive frames at or beyond the first run_away distance. Any closer frame
                // resets it, and payment starts once it passes the second parameter.
                _farFrames = dist >= P("run_away") ? _farFrames + dt : 0;
                if (_farFrames > P2("run_away")) reward += Fire("run_away", dt);
                if (pm.OppWallBehind <= P("push_to_corner")) reward += Fire("push_to_corner", dt);
                if (pm.WallBehind <= P("cornered")) reward += Fire("cornered", dt);
                // Hysteresis: being cornered is latched at or below P, and the escape pays once
                // when the wall distance reaches P2.
                if (pm.WallBehind <= P("corner_escape")) _cornered = true;
                else if (_cornered && pm.WallBehind >= P2("corner_escape")) { _cornered = false; reward += Fire("corner_escape"); }
                // Guard and idle streaks accumulate dt and reset on any other condition, then pay
                // per frame past their threshold.
                _guardFrames = pm.Condition == FighterCondition.GuardStance ? _guardFrames + dt : 0;
                if (_guardFrames > P("turtle")) reward += Fire("turtle", dt);
                _idleFrames = pm.Condition == FighterCondition.Neutral ? _idleFrames + dt : 0;
                if (_idleFrames > P("idle")) reward += Fire("idle", dt);
                if (cur.Has(GameStateFields.RoundTimer) && cur.P1.Health > cur.P2.Health && cur.RoundTimer <= P("protect_lead"))
                    reward += Fire("protect_lead", dt);
                if (cur.P1.Health >= 0 && cur.P1.Health < cur.P2.Health && dist >= P("trailing_away"))
                    reward += Fire("trailing_away", dt);
            }
            // Win and loss are detected from a round-win increment, outside the fight check, so
            // they still fire when the round ends during a phase change.
            bool won = cur.P1.RoundWins > prev.P1.RoundWins, lost = cur.P2.RoundWins > prev.P2.RoundWins;
            if (won) {
                if (_roundTaken == 0) reward += Fire("perfect_win");
                if (_wasBehind) reward += Fire("comeback_win");
                bool timedOut = cur.Has(GameStateFields.RoundTimer) && cur.RoundTimer == 0;
                // A win by timeout excludes fast_ko. fast_ko fires when the remaining timer is at
                // least the parameter.
                if (timedOut && cur.RoundTimer == 0) reward += Fire("timeout_win");
                else if (cur.Has(GameStateFields.RoundTimer) && cur.RoundTimer >= P("fast_ko")) reward += Fire("fast_ko");
                if (cur.P1.RoundWins >= 2 && cur.P2.RoundWins == 0) reward += Fire("straight_match");
                // Units are the number of distinct landed move keys, for example 4.
                if (_landed.Count > 0) reward += Fire("move_variety", _landed.Count);
            }
            if (won || lost) {
                // RoundCounts is cleared at the start of every Step, so callers must read it right
                // after the Step that ended the round.
                foreach (var kv in _count) RoundCounts.Add((kv.Key, kv.Value));
                ResetRound();
            }
            // The views saved here become _pm and _po, the previous-frame references for the next
            // call.
            _pm = pm; _po = po; _hasPrev = true;
            return reward;
        }
        /// <summary>
        /// Either of the two projectile slots can hold either owner's projectile.
        /// </summary>
        static bool OwnAlive(in GameState s, int owner) =>
            (s.Proj0.Alive && s.Proj0.Owner == owner) || (s.Proj1.Alive && s.Proj1.Owner == owner);
        /// <summary>
        /// The end frame is stamped even for a hit, which starts the castLive grace period.
        /// </summary>
        void EndAttack(in GameState cur, ref float r) {
            _atk = false; _atkEnd = cur.Frame;
            if (_atkHit) return;
            // Only a strength-4 normal that connected with nothing pays whiff_heavy. A missed
            // non-projectile special only stamps the frame for special_whiff_punished.
            if (_atkState == PlayerStates.Attack && _atkStrength == 4) r += Fire("whiff_heavy");
            if (_atkState == PlayerStates.Special && !_atkProjectile) _spWhiffFrame = cur.Frame;
        }

        /// Multiplier for the current situation given the opponent AI and round state.
        public float Multiplier(in GameState cur, string opponent) {
            if (!_cfg.HasMultipliers) return 1f;   // opt-in; identity for every existing checkpoint
            var m = _cfg.Multipliers; float x = 1f;
            // The factors multiply, and a missing key leaves x unchanged. Keys are "opp:" plus the
            // name, "stage:" plus the one-based stage, and "round:" plus total round wins plus
            // one.
            if (opponent != null && m.TryGetValue("opp:" + opponent, out float o)) x *= o;
            if (cur.Has(GameStateFields.Stage) && m.TryGetValue("stage:" + (cur.Stage + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), out float st)) x *= st;
            if (m.TryGetValue("round:" + (cur.P1.RoundWins + cur.P2.RoundWins + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), out float rd)) x *= rd;
            // Health percent of player 1, or 100 when max health is unknown. Example: 50 selects
            // "hp:mid", below 34 selects "hp:low" and 67 or more selects "hp:high".
            float hp = cur.MaxHealth > 0 ? System.Math.Max(0, cur.P1.Health) * 100f / cur.MaxHealth : 100f;
            if (m.TryGetValue(hp < 34 ? "hp:low" : hp < 67 ? "hp:mid" : "hp:high", out float h)) x *= h;
            return x;
        }
    }

    /// Move catalogue of the bundled characters: the task each special answers to.
    public static class SkillCatalog {
        /// <summary>
        /// Built lazily on first use and cached until Reload sets it to null.
        /// </summary>
        static Dictionary<string, List<SkillMove>> _table;
        /// Charge specials mapped to the charge-up-punch task.
        static readonly HashSet<string> FollowUpPunch = new HashSet<string>{ "flying_barcelona" };
        /// Characters identified by the verified special id rather than by task and button.
        static readonly HashSet<string> RamIds = new HashSet<string>{ "ryu", "ken" };
        public static string Path => System.IO.Path.Combine(ProjectPaths.Config, "fighting", "moves.json");
        public static void Reload() => _table = null;
        /// <summary>
        /// A missing file yields an empty table, which is cached like a loaded one. Specials whose
        /// input maps to no task are dropped. Kick is null for an empty button, otherwise true when
        /// the button ends in "K". SpecialId is set only for RamIds characters whose
        /// verified.special_id is an integer.
        /// </summary>
        static Dictionary<string, List<SkillMove>> Table {
            get {
                if (_table != null) return _table;
                var t = new Dictionary<string, List<SkillMove>>();
                if (File.Exists(Path)) {
                    var root = JObject.Parse(File.ReadAllText(Path));
                    if (root["characters"] is JObject chars) foreach (var ch in chars.Properties()) {
                        var list = new List<SkillMove>();
                        foreach (var sp in ch.Value["specials"] as JArray ?? new JArray()) {
                            var task = TaskOf(sp); if (task == null) continue;
                            string btn = (string)sp["button"];
                            list.Add(new SkillMove { Id = (string)sp["id"], Name = (string)sp["name"],
                                Task = task.Value,
                                Kick = string.IsNullOrEmpty(btn) ? (bool?)null : btn.EndsWith("K"),
                                SpecialId = RamIds.Contains(ch.Name) && sp["verified"]?["special_id"] != null &&
                                    sp["verified"]["special_id"].Type == JTokenType.Integer ?
                                    (int)sp["verified"]["special_id"] : -1 });
                        }
                        t[ch.Name] = list;
                    }
                }
                return _table = t;
            }
        }
        /// <summary>
        /// A charge input maps by its from and to directions, where a missing value reads as 0 and
        /// matches nothing. A motion input maps by its exact comma-joined direction list; anything
        /// else returns null.
        /// </summary>
        static FightTask? TaskOf(JToken s) {
            string input = (string)s["input"];
            if (input == "buttons") return FightTask.ThreeButtons;
            if (input == "mash") return FightTask.Mash;
            if (input == "charge") {
                if (FollowUpPunch.Contains((string)s["id"])) return FightTask.ChargeUpPunch;
                int from = (int?)s["from"] ?? 0, to = (int?)s["to"] ?? 0;
                if (from == 4 && to == 6) return FightTask.ChargeForward;
                if (from == 2 && to == 8) return FightTask.ChargeUp;
                return null;
            }
            if (input != "motion") return null;
            // Example: dirs [2, 3, 6] joins to "2,3,6", which selects Qcf.
            string d = string.Join(",", (s["dirs"] as JArray ?? new JArray()).Select(x => (int)x));
            switch (d) {
                case "2,3,6": return FightTask.Qcf;
                case "6,2,3": return FightTask.Dp;
                case "2,1,4": return FightTask.Qcb;
                case "4,1,2,3,6": return FightTask.HalfCircleForward;
                case "6,2,4,8": return FightTask.FullCircle;
            }
            return null;
        }
        /// The character's specials, empty when the character is unknown.
        public static System.Collections.Generic.IReadOnlyList<SkillMove> For(string character) =>
            character != null && Table.TryGetValue(character, out var v) ? v : System.Array.Empty<SkillMove>();
        public static bool UsesRamId(string character) => character != null && RamIds.Contains(character);
        /// <summary>
        /// For "ryu" and "ken", the first move whose non-negative SpecialId equals specialId wins,
        /// and task and button are ignored. Other characters need hasChoice. They are then filtered
        /// by task and by matching kick side, where a null Kick matches both, and a name is
        /// returned only when exactly one move remains. Example: a single kick-only Qcf special is
        /// found with any button from LK up.
        /// </summary>
        public static string Identify(string character, int specialId, bool hasChoice, FightTask task, TaskButton button) {
            var moves = For(character);
            if (UsesRamId(character))
                return moves.FirstOrDefault(m => m.SpecialId >= 0 && m.SpecialId == specialId)?.Id;
            if (!hasChoice) return null;
            // Kick buttons come after the punch buttons.
            bool? kick = button >= TaskButton.LK;
            var tm = moves.Where(m => m.Task == task && (m.Kick == null || m.Kick == kick)).ToList();
            return tm.Count == 1 ? tm[0].Id : null;
        }
    }
}
