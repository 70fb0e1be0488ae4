/*
 * Follows P1 through pairs of consecutive GameStates, giving each attack a Cast record with an id,
 * name and start frame, and decides which cast a hit belongs to. Each Observe call compares prev
 * and cur. It resets Started and Ended for that step, opens a new cast when an attack begins or
 * its identity changes, and binds newly appearing P1 projectiles to the current cast. DamageSource
 * reads this state to pick the body attack, a projectile's cast, or a placeholder record.
 */
using System.Collections.Generic;

namespace SF2AI.Core.Fighting
{
    // Tracks P1's attack casts across game-state snapshots and attributes damage
    // to the body attack or own projectile that caused it.
    public sealed class TechniqueRewardTrace
    {
        public sealed class Cast
        {
            /// <summary>
            /// This class sets only Id, Name and Frame; Task and Button are left for callers.
            /// </summary>
            public int Id, Task, Button;
            public long Frame;
            public string Name;
        }

        /// <summary>
        /// Every cast since the last Reset, keyed by id; nothing is removed before Reset.
        /// </summary>
        readonly Dictionary<int, Cast> _casts = new Dictionary<int, Cast>();
        readonly Cast[] _projectiles = new Cast[2];
        Cast _body;
        bool _attacking;
        int _state, _special, _kind, _strength, _stance, _nextId;
        /// <summary>
        /// long.MinValue / 2 marks that nothing has ended yet while keeping cur.Frame - _endedAt
        /// from overflowing.
        /// </summary>
        long _endedAt = long.MinValue / 2;

        public Cast Find(int id) => _casts.TryGetValue(id, out var c) ? c : null;
        public Cast FindFrame(long frame)
        {
            // Linear scan that returns the first cast whose start frame matches.
            foreach (var c in _casts.Values) if (c.Frame == frame) return c;
            return null;
        }
        public bool Started { get; private set; }
        public Cast Ended { get; private set; }
        public Cast Current => _body;

        public void Reset()
        {
            _casts.Clear();
            System.Array.Clear(_projectiles, 0, 2);
            _body = null; _attacking = false; _nextId = 0;
            _endedAt = long.MinValue / 2; Started = false; Ended = null;
        }

        public void Observe(in GameState prev, in GameState cur)
        {
            Started = false; Ended = null;
            bool attacking = cur.P1.State == PlayerStates.Attack || cur.P1.State == PlayerStates.Special || cur.P1.JumpAttack;
            // A new cast also begins mid-attack when the state code changes, when the special id
            // changes in Special, or when the normal's kind, strength or stance changes in Attack.
            bool changed = cur.P1.State != _state
                || cur.P1.State == PlayerStates.Special && cur.P1.SpecialId != _special
                || cur.P1.State == PlayerStates.Attack && (cur.P1.AtkKind != _kind
                    || cur.P1.AtkStrength != _strength || cur.P1.AtkStance != _stance);
            // Ended is taken before _body is replaced, so a chained attack reports the old cast
            // ending and the new one starting in the same step.
            if (_attacking && (!attacking || changed)) Ended = _body;
            if (attacking && (!_attacking || changed))
            {
                // Names look like special_3, air_normal, or normal_1_2_0 (kind, strength, stance).
                string name = cur.P1.State == PlayerStates.Special ? "special_" + cur.P1.SpecialId.ToString()
                    : cur.P1.JumpAttack ? "air_normal"
                    : "normal_" + cur.P1.AtkKind + "_" + cur.P1.AtkStrength + "_" + cur.P1.AtkStance;
                _body = new Cast { Id = ++_nextId, Name = name, Frame = cur.Frame };
                _casts[_body.Id] = _body;
                Started = true;
            }
            // Only a full stop records the end frame; switching straight to another attack does
            // not.
            if (_attacking && !attacking) _endedAt = cur.Frame;

            // Assign a projectile to the current cast when it first appears; the slot
            // is cleared once neither frame shows an own projectile in it.
            if (cur.Has(GameStateFields.Projectiles))
            {
                for (int i = 0; i < 2; i++)
                {
                    var before = prev.Projectile(i);
                    var p = cur.Projectile(i);
                    // Owner 0 counts as P1's; a slot is bound when it changes from empty or
                    // enemy-owned to P1-owned.
                    if (p.Alive && p.Owner == 0 && (!before.Alive || before.Owner != 0)) _projectiles[i] = _body;
                    if ((!before.Alive || before.Owner != 0) && (!p.Alive || p.Owner != 0)) _projectiles[i] = null;
                }
            }
            _attacking = attacking;
            _state = cur.P1.State; _special = cur.P1.SpecialId;
            _kind = cur.P1.AtkKind; _strength = cur.P1.AtkStrength; _stance = cur.P1.AtkStance;
        }

        public Cast DamageSource(in GameState cur)
        {
            // The body attack still counts for up to two frames after it ends: if it ended at
            // frame 100, a hit seen at frame 102 still credits it.
            Cast source = _attacking || cur.Frame - _endedAt <= 2 ? _body : null;
            for (int i = 0; i < 2; i++)
            {
                if (_projectiles[i] != null)
                {
                    // A body cast plus a projectile from another cast, or two projectiles from
                    // different casts, yield an ambiguous record with Id 0 that is not stored in
                    // _casts.
                    if (source != null && source.Id != _projectiles[i].Id)
                        return new Cast { Name = "ambiguous_body_projectile" };
                    source = _projectiles[i];
                }
            }
            // The unknown placeholder also has Id 0 and is not stored, so Find never returns it.
            return source ?? new Cast { Name = "unknown" };
        }
    }
}
