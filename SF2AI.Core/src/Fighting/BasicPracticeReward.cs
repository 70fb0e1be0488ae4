/*
 * Turns each pair of consecutive game-state snapshots into a scalar reward for a practice lesson.
 * In attack mode, player index 0 is tracked and damage to the opponent pays. In any other mode,
 * player index 1 is tracked and the guard checks read P1's state. Step opens an attempt when the
 * tracked player starts an attack and credits live or recently expired projectiles and delayed
 * damage to attempts. It settles each attempt once no hit can still be attributed to it, appending
 * Event records to Events. Combo lessons route damage through ComboReward, and per-attack expected
 * damage is averaged from settled successes.
 */
using System;
using System.Collections.Generic;

namespace SF2AI.Core.Fighting;

/// <summary>
/// Per-step reward for the basic-practice lessons. Each attack or guard attempt
/// is tracked from its start until no delayed hit can still be attributed to it,
/// then settled as a success or failure of the current lesson.
/// </summary>
public sealed class BasicPracticeReward
{
    /// <summary>
    /// Only "attack" selects attack scoring; "guard" enables the guard checks in Step; any other
    /// value settles through the guard branches of Settle.
    /// </summary>
    private string _mode;
    private readonly BasicPracticeConfig _config;
    /// <summary>
    /// Maps an attempt key to a running damage sum and count. Seeds have count 1, so Expected never
    /// divides by zero. Example: seed 20, then a success dealing 30, gives (50, 2) and an
    /// expectation of 25.
    /// </summary>
    private readonly Dictionary<string, (float sum, int count)> _expected = new();
    /// <summary>
    /// Attempts not yet settled; Step removes each one as it settles.
    /// </summary>
    private readonly List<Attempt> _attempts = [];
    /// <summary>
    /// For each of the two projectile slots, the attempt credited with the tracked player's
    /// projectile, kept while it flies and for the grace window afterwards.
    /// </summary>
    private readonly Attempt?[] _projectiles = new Attempt?[2];
    /// <summary>
    /// Distinct attempt Ids that dealt damage to the current combo; three or more earn the bonus
    /// and a combo_3hit event.
    /// </summary>
    private readonly HashSet<int> _comboCasts = [];
    /// <summary>
    /// Tracked player index; the opponent is always 1 - _actor.
    /// </summary>
    private int _actor;
    /// <summary>
    /// Most recently started attempt; it stays set after ending so damage within the grace window
    /// can still be credited to it.
    /// </summary>
    private Attempt? _current;
    /// <summary>
    /// Ids start at 1 from _next, so 0 means "no attempt" in events and combo fields.
    /// </summary>
    private int _next, _idleFrames;
    private bool _attacking;
    /// <summary>
    /// Sentinel so the first frame after a reset is always processed.
    /// </summary>
    private long _lastFrame = long.MinValue;
    private int _comboFirstTrial; // first cast of the counted combo (hits are credited to it)
    private int _comboPendingHP; // damage so far before the combo is confirmed
    private float _comboExpected;
    /// <summary>
    /// Frame of the latest combo damage; the grace window for seeing hit-stun counts from here.
    /// </summary>
    private long _comboDamageFrame;
    /// <summary>
    /// Empty outside attack mode; every combo lesson is normalized to "attack_combo".
    /// </summary>
    private string _attackProfile = "";

    /// <summary>
    /// Holds only the events of the latest Step call, since it is cleared first thing.
    /// </summary>
    public readonly List<Event> Events = [];

    public float Step(in GameState prev, in GameState cur,
        PadButtons learnerPad = PadButtons.None, FightTask task = FightTask.Attack,
        TaskButton button = TaskButton.LP, string jumpDirection = "none")
    {
        // Clearing before the duplicate-frame check means a repeated frame returns 0 with no
        // events and no state change.
        Events.Clear();
        if (cur.Frame == _lastFrame) return 0f;
        _lastFrame = cur.Frame;
        // Only pairs whose earlier snapshot is in a fight are scored; a current snapshot outside
        // the fight still settles every open attempt further down.
        if (prev.Phase != GamePhase.Fight) return 0f;

        var actor = prev.Player(_actor);
        var learnerNow = cur.Player(_actor);
        var attacking = cur.Phase == GamePhase.Fight && Attacking(learnerNow);
        // A new attempt starts when attacking begins, when the state changes while attacking, or
        // when the special id changes within the Special state. A continuous normal attack stays
        // one attempt.
        var newAttack =
            attacking && (!_attacking || learnerNow.State != actor.State ||
                          (learnerNow.State == PlayerStates.Special &&
                           learnerNow.SpecialId != actor.SpecialId));
        // Closing the previous attempt stamps End, which starts its grace window.
        if (_attacking && (!attacking || newAttack) && _current is not null)
        {
            _current.Ended = true; _current.End = cur.Frame;
        }

        if (newAttack)
        {
            bool special = learnerNow.State == PlayerStates.Special;
            // Outside attack mode, validity needs P1 in one of these raw state codes and a
            // distance within the chosen limit: 280 for special id 0, 100 in the Jump state, 50
            // otherwise.
            bool legal = prev.P1.State is 0 or 2 or 8 or 4;
            _current = new Attempt
            {
                Id = ++_next, Special = special,
                Valid = _mode == "attack" || (legal && prev.Distance <=
                    (special && learnerNow.SpecialId == 0 ? 280 : learnerNow.State == PlayerStates.Jump ? 100 : 50))
            };
            _attempts.Add(_current);
            _idleFrames = 0;
            // Specials use the registry's lesson-specific type when SpecialByLesson is set, with
            // the button value taken modulo 3; e.g. a button value of 4 gives suffix ":1".
            _current.Key = learnerNow.State == PlayerStates.Special && BasicLessonActions.Default.SpecialByLesson
                ? $"special_{BasicLessonActions.Default.SpecialType(learnerNow.SpecialId, _attackProfile)}:{(int)button % 3}"
                : AttackKey(learnerNow, task, button);
            // The expectation is snapshotted at start, so later average updates do not change this
            // attempt's failure penalty.
            _current.Expected = Expected(_current.Key);
            _current.AttackType = _mode == "attack"
                ? AttackType(prev, cur, task, jumpDirection, _attackProfile) : "";
            Events.Add(new Event
            {
                Kind = _current.Valid ? "attempt_start" : "attempt_unqualified",
                Trial = _current.Id, AttackType = _current.AttackType
            });
        }
        _attacking = attacking;

        var attributed = new HashSet<Attempt>();
        // Projectile slots are read only when the state carries projectile fields.
        if (cur.Has(GameStateFields.Projectiles))
            for (var slot = 0; slot < 2; slot++)
            {
                var before = prev.Projectile(slot);
                var after = cur.Projectile(slot);
                // A slot that becomes alive with the tracked owner this frame is credited to
                // _current, which may be null if no attempt has started yet.
                if (after.Alive && after.Owner == _actor &&
                    (!before.Alive || before.Owner != _actor)) _projectiles[slot] = _current;
                // While the owned projectile is alive in either snapshot, its attempt is
                // attributed and End is pushed to this frame, so it cannot settle mid-flight;
                // continue skips the expiry check.
                if ((before.Alive && before.Owner == _actor) ||
                    (after.Alive && after.Owner == _actor))
                    if (_projectiles[slot] is { } owned)
                    {
                        attributed.Add(owned); owned.End = cur.Frame; continue;
                    }
                // After the projectile is gone, its attempt keeps receiving credit until the grace
                // window from its last End passes, then the slot is freed.
                if (_projectiles[slot] is { } expired &&
                    cur.Frame - expired.End <= _config.DamageGraceFrames)
                    attributed.Add(expired);
                else _projectiles[slot] = null;
            }

        // The active attempt is _current while attacking, or within the grace window after it
        // ended; otherwise none.
        var active = attacking ? _current
            : _current is not null && cur.Frame - _current.End <= _config.DamageGraceFrames
                ? _current : null;
        // A projectile owner that differs from the active attempt makes both ambiguous, so neither
        // is scored. With no active attempt, the first owner becomes active and a second,
        // different owner makes both ambiguous.
        foreach (var attributedAttempt in attributed)
            if (active is not null && !ReferenceEquals(active, attributedAttempt))
            {
                active.Ambiguous = true; attributedAttempt.Ambiguous = true;
            }
            else active = attributedAttempt;

        // Both the opponent's new health and the result are floored at 0, so a health refill gives
        // no damage; e.g. 120 to -5 counts as 120.
        var damage = Math.Max(0,
            prev.Player(1 - _actor).Health - Math.Max(0, cur.Player(1 - _actor).Health));
        var reward = 0f;
        if (_mode == "attack" && damage > 0)
        {
            // Typed lessons pay only when the damage has an unambiguous attempt of the lesson's
            // attack type; otherwise it is reported as other_damage with zero reward.
            var typed = !TypedAttack || (active is not null && !active.Ambiguous &&
                                         active.AttackType == _attackProfile);
            // Damage as a fraction of maximum health, e.g. 18 of 100 gives 0.18; Math.Max guards a
            // zero maximum.
            var value = typed ? (float)damage / Math.Max(1, cur.MaxHealth) : 0f;
            reward += value; _idleFrames = 0;
            // Damage is added to the attempt even when unpaid, so Settle can still classify it as
            // an other_attack_success.
            if (active is not null) active.Damage += damage;
            Events.Add(new Event
            {
                Kind = typed ? "damage" : "other_damage", Trial = active?.Id ?? 0,
                Damage = damage, Reward = value, AttackType = active?.AttackType ?? "unknown"
            });
        }

        // Combo lessons add ComboReward on top of any reward above, and it runs every frame so a
        // chain can end without new damage.
        if (TypedAttack && _attackProfile == "attack_combo") reward += ComboReward(cur, active, damage);

        // A non-special attack that puts the opponent into the thrown state
        // counts as attack_throw.
        if (_mode == "attack" && active is not null && !active.Ambiguous && !active.Special &&
            cur.Player(1 - _actor).State == PlayerStates.Throw &&
            prev.Player(1 - _actor).State != PlayerStates.Throw)
        {
            active.Threw = true; active.AttackType = "attack_throw";
        }

        // The attacker's own attack being blocked is recorded on the attempt.
        // The HitNotBlocked latch excludes hit-stun.
        if (_mode == "attack" && active is not null)
        {
            var defenderNow = cur.Player(1 - _actor);
            if (defenderNow.State == PlayerStates.Hit && !defenderNow.HitNotBlocked)
                active.Blocked = true;
        }

        if (_mode == "guard")
        {
            // The learner holds back (away from the attacker) while blocking.
            var guardBlocked = cur.P1.State == PlayerStates.Hit && !cur.P1.HitNotBlocked;
            var guardHitIndicator = cur.P1.State == PlayerStates.Hit && cur.P1.HitNotBlocked;
            // The learner must hold away from the attacker: Left when P2 is at or right of P1.
            // E.g. P2.X 300 and P1.X 200 require Left.
            var blockHeld = (learnerPad & (prev.P2.X >= prev.P1.X
                ? PadButtons.Left : PadButtons.Right)) != 0;
            if (active is not null)
            {
                if (guardBlocked && blockHeld)
                {
                    // A transition into hit-stun without a held push (e.g. a
                    // collision bump) is no block; blocking already in hit-stun
                    // is: every later hit of a combo re-enters that state.
                    if (prev.P1.State != PlayerStates.Hit || damage > 0 ||
                        active.PendingDamage >= 0)
                    {
                        active.Blocked = true; active.Valid = true; active.PendingDamage = -1;
                    }
                }

                if (guardHitIndicator)
                {
                    // Counts a hit on entering unblocked hit-stun, on switching from blocked to
                    // unblocked, or on new damage while already in it.
                    if (prev.P1.State != PlayerStates.Hit || !prev.P1.HitNotBlocked ||
                        damage > 0)
                    { active.Hit = true; active.Valid = true; }
                }

                if (damage > 0)
                {
                    // Holding back against a special defers the decision: a fresh, unblocked frame
                    // stamps PendingDamage so a block in the next frames can still claim it. Any
                    // other damage is a hit at once.
                    if (blockHeld && active.Special)
                    {
                        // Damage from a special while holding back is only
                        // counted as a hit once the grace period has passed.
                        if (!guardBlocked)
                        {
                            if (prev.P1.State != PlayerStates.Hit ||
                                prev.P1.HitNotBlocked)
                                active.PendingDamage = cur.Frame;
                        }
                    }
                    else
                    {
                        active.Hit = true; active.Valid = true;
                    }
                }
            }
            // Pending special damage that was not turned into a block within
            // the grace period is a hit.
            foreach (var candidate in _attempts)
                if (candidate.PendingDamage >= 0 &&
                    cur.Frame - candidate.PendingDamage > _config.DamageGraceFrames)
                {
                    candidate.Hit = true; candidate.Valid = true; candidate.PendingDamage = -1;
                }
        }

        // Walking backwards keeps RemoveAt from skipping entries. Leaving the fight settles all
        // attempts. Otherwise an attempt settles once it ended, holds no projectile credit, and is
        // past the grace window; e.g. End 200 with grace 15 settles at frame 216.
        for (var index = _attempts.Count - 1; index >= 0; index--)
        {
            var attempt = _attempts[index];
            if (cur.Phase != GamePhase.Fight || attempt.Ended &&
                !attributed.Contains(attempt) && cur.Frame - attempt.End > _config.DamageGraceFrames)
            {
                reward += Settle(attempt); _attempts.RemoveAt(index); _idleFrames = 0;
            }
        }

        // The practice opportunity only expires once no delayed hit can still be
        // attributed to an earlier attempt.
        if (_mode == "attack" && (!TypedAttack || _config.IdlePenaltyTyped) &&
            cur.Phase == GamePhase.Fight && _attempts.Count == 0 &&
            cur.P1.State is PlayerStates.Stance or PlayerStates.Crouch or PlayerStates.Jump)
        {
            _idleFrames++;
            if (_idleFrames >= _config.OpportunityFrames)
            {
                // The penalty is either the fallback expected damage as a fraction of maximum
                // health or the fixed AttackFailure.
                var missing = _config.ExpectedFailures
                    ? _fallback / Math.Max(1, cur.MaxHealth) : _config.AttackFailure;
                _idleFrames = 0; reward -= missing;
                Events.Add(new Event
                    { Kind = "opportunity_failure", Reward = -missing, ExpectedHP = _fallback });
            }
        }
        return reward;
    }

    /// <summary>
    /// Classifies from P1 only. A special uses the registry type. A jump attack is split by
    /// direction and by whether Y grew since the previous frame. Anything else is crouching or
    /// standing.
    /// </summary>
    private static string AttackType(in GameState prev, in GameState cur, FightTask task,
        string jumpDirection, string lesson)
    {
        var actor = cur.P1;
        if (actor.State == PlayerStates.Special)
            return BasicLessonActions.Default.SpecialType(actor.SpecialId, lesson);
        if (actor.JumpAttack)
            return jumpDirection switch
            {
                "forward" => actor.Y <= prev.P1.Y ? "attack_falling" : "attack_rising",
                "neutral" => actor.Y > prev.P1.Y ? "attack_neutral_rising" : "attack_neutral_falling",
                "back" => actor.Y <= prev.P1.Y ? "attack_back_falling" : "attack_back_rising",
                _ => "other"
            };
        // && binds tighter than ||, so the Attack state with AtkStance 2 forms one clause; a
        // previous Crouch or a crouch task also gives crouching.
        return actor.State == PlayerStates.Attack && actor.AtkStance == 2 ||
               prev.P1.State == PlayerStates.Crouch ||
               task == FightTask.CrouchAttack || task == FightTask.CrouchBackAttack
            ? "attack_crouching" : "attack_standing";
    }

    /// <summary>
    /// An attack lesson without a profile pays any damage and always has idle penalties.
    /// </summary>
    private bool TypedAttack => _mode == "attack" && !string.IsNullOrEmpty(_attackProfile);

    /// <summary>
    /// Builds keys such as "special_&lt;id&gt;:&lt;button mod 3&gt;" or "air:2"; these must match
    /// the keys of the expected-damage tables.
    /// </summary>
    public static string AttackKey(PlayerState actor, FightTask task, TaskButton button)
    {
        if (actor.State == PlayerStates.Special)
            return "special_" + actor.SpecialId + ":" + ((int)button % 3);
        var family = actor.JumpAttack ? "air"
            : task is FightTask.CrouchAttack or FightTask.CrouchBackAttack ? "crouch" : "stand";
        return family + ":" + (int)button;
    }

    private static bool Attacking(PlayerState player) =>
        player.State is PlayerStates.Attack or PlayerStates.Special || player.JumpAttack;

    /// <summary>
    /// Mean damage of settled successes for the key, or the fallback for unknown keys.
    /// </summary>
    private float Expected(string key)
        => _expected.TryGetValue(key, out var value) ? value.sum / value.count : _fallback;

    /// <summary>
    /// Clears per-episode tracking and the combo-done markers but keeps mode, profile and the
    /// learned damage averages.
    /// </summary>
    public void Reset()
    {
        _attempts.Clear(); Array.Clear(_projectiles, 0, 2);
        _current = null; _attacking = false;
        _next = _idleFrames = 0; _lastFrame = long.MinValue; Events.Clear(); ClearCombo();
        _comboDoneFirst = 0; _comboDoneUntil = 0;
    }

    /// <summary>
    /// After the counted combo completed, attempts stamped before the
    /// completion deadline do not score their misses as failures but as
    /// "combo_extra_miss".
    /// </summary>
    private int _comboDoneFirst;
    /// <summary>
    /// long.MaxValue while a confirmed combo is still running, then 120 frames past its end.
    /// </summary>
    private long _comboDoneUntil;

    /// <summary>
    /// Leaves the combo-done markers alone, so extra misses stay excused after the chain is
    /// cleared.
    /// </summary>
    private void ClearCombo()
    {
        _comboFirstTrial = _comboPendingHP = 0; _comboExpected = 0f;
        _comboConfirmed = _comboSawHitStun = false;
        _comboCasts.Clear(); _comboBonusPaid = false;
    }

    // Whether the counted combo's second hit landed.
    public bool ComboSecondLanded => _comboConfirmed;

    private bool _comboConfirmed;
    /// <summary>
    /// Set once the opponent is seen in hit-stun after the pending hit; required for confirmation
    /// and for paying a single hit.
    /// </summary>
    private bool _comboSawHitStun;
    private bool _comboBonusPaid;

    private static bool JumpLesson(string profile) =>
        profile is "attack_rising" or "attack_falling" or "attack_neutral_jump" or
            "attack_neutral_rising" or "attack_neutral_falling" or "attack_back_rising" or
            "attack_back_falling";

    /// <summary>
    /// The order of checks decides the kind: ambiguity first, then the combo extra miss, the throw
    /// lesson, other attack lessons, and finally guard validity, dodge and block.
    /// </summary>
    private float Settle(Attempt attempt)
    {
        string kind;
        float value = 0f;
        if (attempt.Ambiguous) kind = "ambiguous_unscored";
        else if (_mode == "attack" && _attackProfile == "attack_combo" && attempt.Damage == 0 &&
                 _comboDoneFirst != 0 && attempt.Id > _comboDoneFirst &&
                 attempt.End <= _comboDoneUntil)
            kind = "combo_extra_miss"; // stamped queue drain after the counted combo
        else if (_mode == "attack" && _attackProfile == "attack_throw")
        {
            // Throwing is the task's success; every other attempt is a failure.
            kind = attempt.Threw ? "attack_success" : "attack_failure";
            value = attempt.Threw ? _config.ThrowSuccess : -_config.AttackFailure;
        }
        else if (_mode == "attack")
        {
            // In a combo lesson, a zero-damage attempt counts as the lesson's own failure whatever
            // its type.
            var lessonHit = !TypedAttack || attempt.AttackType == _attackProfile ||
                            (_attackProfile == "attack_combo" && attempt.Damage == 0); // combo attempt-stamp miss stays its lesson
            var probationMiss = !lessonHit && JumpLesson(_attackProfile); // wrong attack type in a jump lesson is a failure
            kind = lessonHit ? attempt.Damage > 0 ? "attack_success" : "attack_failure"
                : probationMiss ? "attack_failure"
                : attempt.Damage > 0 ? "other_attack_success" : "other_attack_failure";
            var blockedType = lessonHit && attempt.Damage == 0 && attempt.Blocked && JumpLesson(_attackProfile);
            if (blockedType) kind = "attack_blocked"; // counted attack, blocked
            // Only counted misses and wrong-type jump attempts are penalized. The order is: a
            // non-negative override, then the attempt's expectation divided by 144, then the fixed
            // AttackFailure. Successes get 0 here because damage was paid per frame.
            if ((attempt.Damage == 0 && lessonHit || probationMiss) && !blockedType)
                value = _failOverride >= 0f ? -_failOverride : _config.ExpectedFailures
                    ? -attempt.Expected / 144f
                    : -_config.AttackFailure;
            // A missed attempt drops any pending combo chain without paying its damage.
            if (attempt.Damage == 0 && _attackProfile == "attack_combo") ClearCombo();
            // Every damaging attempt updates the running average under its key, typed or not.
            if (attempt.Damage > 0)
            {
                var old = _expected.TryGetValue(attempt.Key, out var e) ? e : default;
                _expected[attempt.Key] = (old.sum + attempt.Damage, old.count + 1);
            }
        }
        else if (!attempt.Valid) kind = "invalid_opportunity";
        else if (_dodge)
        {
            // Dodging succeeds only with no hit, no block and nothing pending.
            var success = !attempt.Hit && !attempt.Blocked && attempt.PendingDamage < 0;
            kind = success ? "guard_success" : "guard_failure";
            value = success ? _config.GuardSuccess : -_config.GuardFailure;
        }
        else if (attempt.Blocked && !attempt.Hit && attempt.PendingDamage < 0)
        { kind = "guard_success"; value = _config.GuardSuccess; }
        else { kind = "guard_failure"; value = -_config.GuardFailure; }

        Events.Add(new Event
        {
            Kind = kind, Trial = attempt.Id, Damage = attempt.Damage, Reward = value,
            ExpectedHP = attempt.Expected, AttackType = attempt.AttackType
        });
        return value;
    }

    /// <summary>
    /// Combo scoring: the first damaging attempt is held pending; damage from a
    /// later attempt confirms the combo only after the opponent was seen in
    /// hit-stun, otherwise the chain is dropped. A pending chain that ends
    /// unconfirmed pays its damage as a single hit.
    /// </summary>
    private float ComboReward(in GameState cur, Attempt? source, int hp)
    {
        float reward = 0f;
        // Unblocked hit-stun, or raw state 6 once hit-stun has already been seen, keeps the chain
        // alive.
        var inHitStun = cur.P2.State == PlayerStates.Hit && cur.P2.HitNotBlocked ||
                        cur.P2.State == 6 &&
                        _comboSawHitStun;
        if (_comboFirstTrial != 0)
        {
            // The chain ends once the opponent leaves hit-stun, or when no
            // hit-stun was seen within the grace period.
            if (inHitStun) _comboSawHitStun = true;
            // A chain ends when the fight phase ends, or when out of hit-stun after hit-stun was
            // seen, or when the grace window passes without any hit-stun.
            if (cur.Phase != GamePhase.Fight || !inHitStun &&
                (_comboSawHitStun || cur.Frame - _comboDamageFrame > _config.DamageGraceFrames))
            {
                // Confirmed chains were paid per hit, so only events are added; attack_success
                // also needs a third cast when the lesson demands one.
                if (_comboConfirmed)
                {
                    if (!_needThird || _comboCasts.Count >= 3)
                        Events.Add(new Event
                            { Kind = "attack_success", Trial = _comboFirstTrial, AttackType = "attack_combo" });
                    Events.Add(new Event
                    {
                        Kind = _comboCasts.Count >= 3 ? "combo_3hit" : "combo_2hit",
                        Trial = _comboFirstTrial, AttackType = "attack_combo"
                    });
                    _comboDoneFirst = _comboFirstTrial; _comboDoneUntil = cur.Frame + 120;
                }
                else if (_comboSawHitStun)
                {
                    var value = (float)_comboPendingHP / Math.Max(1, cur.MaxHealth);
                    reward += value;
                    Events.Add(new Event
                    {
                        Kind = "combo_single", Trial = _comboFirstTrial,
                        Damage = _comboPendingHP, Reward = value, AttackType = "attack_combo"
                    });
                }
                ClearCombo();
            }
        }

        // Only unambiguous, attributable damage during the fight can feed a chain.
        if (hp <= 0 || source is null || source.Ambiguous || cur.Phase != GamePhase.Fight)
            return reward;
        // Damage landing on a guarding dummy is a block, not combo damage.
        if (cur.P2.State == PlayerStates.Hit && !cur.P2.HitNotBlocked)
            return reward;

        // The first damage starts a pending chain and earns nothing yet.
        if (_comboFirstTrial == 0)
        {
            _comboFirstTrial = source.Id;
            _comboPendingHP = hp;
            _comboCasts.Add(source.Id);
            _comboExpected = source.Expected;
            _comboDamageFrame = cur.Frame;
            _comboSawHitStun = inHitStun;
            Events.Add(new Event
            {
                Kind = "combo_pending", Trial = source.Id, Damage = hp, AttackType = "attack_combo"
            });
            return reward;
        }

        _comboDamageFrame = cur.Frame;
        if (!_comboConfirmed)
        {
            // Further damage from the first attempt stays pending; a second
            // attempt confirms only with hit-stun evidence.
            if (source.Id == _comboFirstTrial) { _comboPendingHP += hp; return reward; }
            // A second attempt without hit-stun evidence drops the chain; both the pending and the
            // new damage go unpaid.
            if (!_comboSawHitStun)
            {
                ClearCombo();
                return reward;
            }
            // Confirmation releases the pending damage with this hit, e.g. pending 10 plus 8 with
            // maximum 100 pays 0.18. The done markers excuse misses for as long as the chain runs.
            _comboConfirmed = true;
            _comboDoneFirst = _comboFirstTrial; _comboDoneUntil = long.MaxValue;
            hp += _comboPendingHP; _comboPendingHP = 0;
        }

        _comboCasts.Add(source.Id);
        var attemptReward = (float)hp / Math.Max(1, cur.MaxHealth);
        Events.Add(new Event
        {
            Kind = "damage", Trial = source.Id, Damage = hp, Reward = attemptReward,
            AttackType = "attack_combo"
        });
        // The bonus is paid once per chain, when the third distinct attempt deals damage.
        if (_comboCasts.Count >= 3 && !_comboBonusPaid)
        {
            _comboBonusPaid = true; reward += _config.ComboThreeHitBonus;
            Events.Add(new Event
                { Kind = "combo_bonus", Trial = source.Id, Reward = _config.ComboThreeHitBonus, AttackType = "attack_combo" });
        }
        return reward + attemptReward;
    }
    /// <summary>
    /// A negative value means no per-lesson failure penalty.
    /// </summary>
    private float _failOverride = -1f;
    private bool _needThird;
    /// <summary>
    /// Calls Reset, so open attempts are dropped without settling or events; learned averages stay.
    /// </summary>
    public void SetMode(string mode, string attackProfile = "", string? profile = null)
    {
        _mode = mode; _actor = mode == "attack" ? 0 : 1;
        _dodge = profile == "dodge_projectile"; _attackProfile = mode == "attack"
            ? BasicPracticeProgress.IsComboLesson(attackProfile) ? "attack_combo" : attackProfile : "";
        _needThird = mode == "attack" && BasicLessonActions.Default.HasThird(attackProfile);
        _failOverride = mode == "attack" ? BasicLessonActions.Default.FailurePenaltyOf(attackProfile) : -1f;
        Reset();
    }
    private bool _dodge;
    /// <summary>
    /// Set only in the constructor, so SetMode cannot change it.
    /// </summary>
    private readonly float _fallback;

    public BasicPracticeReward(string mode, BasicPracticeConfig config)
    {
        _mode = mode;
        _config = config;
        _actor = mode == "attack" ? 0 : 1;
        // Config entries seed with count 1, but a non-null registry table replaces them all.
        foreach (var item in config.ExpectedDamageHP) _expected[item.Key] = (item.Value, 1);
        // The lesson-action registry's per-attack expectations replace the
        // configured ones when present; its fallback applies when it is set.
        var registry = BasicLessonActions.Default.ExpectedDamageHP;
        if (registry is not null)
        {
            _expected.Clear();
            foreach (var item in registry) _expected[item.Key] = (item.Value, 1);
        }
        // The registry fallback wins only when positive.
        _fallback = BasicLessonActions.Default.FallbackExpectedHP > 0
            ? BasicLessonActions.Default.FallbackExpectedHP : config.FallbackExpectedHP;
    }

    private sealed class Attempt
    {
        public int Id, Damage;
        /// <summary>
        /// PendingDamage is -1 when nothing is pending, otherwise the frame the special damage was
        /// stamped.
        /// </summary>
        public long End, PendingDamage = -1;
        public bool Ended, Valid, Blocked, Hit, Ambiguous, Special, Threw;
        public string Key, AttackType;
        public float Expected;
    }

    public struct Event
    {
        /// <summary>
        /// The event name; Trial is 0 when no attempt is credited.
        /// </summary>
        public string Kind;
        public string AttackType;
        public int Trial, Damage;
        public float Reward, ExpectedHP;
    }
}
