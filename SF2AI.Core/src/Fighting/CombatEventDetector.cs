/*
 * Compares each game state with the previous one, per fighter, and publishes whiff, knockdown,
 * throw, block, hit, chip, KO and round events to the trace bus. A resolver classifies each
 * fighter's condition. The detector remembers the last condition and whether each fighter's
 * current swing has connected, so an attack that ends without a hit, throw or block is reported as
 * a whiff. The first Update after construction or Reset only records a baseline.
 */
using System;

namespace SF2AI.Core.Fighting
{
    /// <summary>
    /// Detects combat events from the game-state stream and publishes them to the
    /// trace bus. HP loss while the struck fighter is in block stun is reported as
    /// chip damage, otherwise as a hit.
    /// </summary>
    public sealed class CombatEventDetector
    {
        readonly BTTraceBus _bus;
        GameState _prev;
        bool _has;
        readonly FighterStateResolver _resolver = new FighterStateResolver();
        /// <summary>
        /// Condition each fighter had on the previous Update, used to detect transitions.
        /// </summary>
        readonly FighterCondition[] _last = new FighterCondition[2];
        /// <summary>
        /// Whether each fighter's current attack has connected; set when the opponent is hit,
        /// blocks or is thrown.
        /// </summary>
        readonly bool[] _attackConnected = new bool[2];

        public CombatEventDetector(BTTraceBus bus)
        {
            _bus = bus;
        }

        /// <summary>
        /// _last and the previous state are re-seeded on the next Update; connection flags keep
        /// their values.
        /// </summary>
        public void Reset()
        {
            _has = false;
            _resolver.Reset();
        }

        public void Update(in GameState s)
        {
            // The resolver is updated on every call, including the baseline one.
            _resolver.Update(in s);
            if (!_has)
            {
                _prev = s;
                for (int i = 0; i < 2; i++) _last[i] = _resolver[i].Condition;
                _has = true;
                return;
            }
            // Transitions of fighter i report events about i itself, or credit the opponent for
            // throws and blocks.
            for (int i = 0; i < 2; i++)
            {
                var v = _resolver[i];
                var o = _resolver[1 - i];
                var prev = _prev.Player(i);
                var cur = s.Player(i);

                // A fighter's classification changed.
                if (v.Condition != _last[i])
                {
                    var from = _last[i];
                    _last[i] = v.Condition;
                    // A swing that ends with no recorded connection is reported as a whiff.
                    if (from == FighterCondition.Attacking || from == FighterCondition.SpecialMove)
                    {
                        if (!_attackConnected[i])
                            Emit(s, i, "whiff", v, from == FighterCondition.SpecialMove ? "special" : "normal");
                    }
                    if (v.Condition == FighterCondition.Attacking
                        || v.Condition == FighterCondition.SpecialMove)
                        _attackConnected[i] = false;      // new swing begins
                    if (v.Condition == FighterCondition.Knockdown)
                        Emit(s, i, "knockdown", v, null);
                    if (v.Condition == FighterCondition.Thrown)
                    {
                        // Being thrown is reported as the opponent's throw, which also marks the
                        // opponent's attack as connected.
                        Emit(s, 1 - i, "throw", o, "opponent thrown");
                        _attackConnected[1 - i] = true;
                    }
                    if (v.Condition == FighterCondition.BlockStun)
                    {
                        Emit(s, 1 - i, "block", o, "opponent blocked");
                        _attackConnected[1 - i] = true;
                    }
                }

                // Health decreased: a connecting hit, or chip damage while in block stun.
                if (cur.Health < prev.Health && prev.Health >= 0)
                {
                    // The opponent caused the loss, so the event and the connection are attributed
                    // to them.
                    _attackConnected[1 - i] = true;
                    bool chip = v.Condition == FighterCondition.BlockStun;
                    Emit(s, 1 - i, chip ? "chip" : "hit", o,
                        $"{prev.Health - Math.Max(0, cur.Health)} damage");
                    if (cur.Health < 0) Emit(s, i, "ko", v, null);
                }

                // Round wins.
                if (cur.RoundWins > prev.RoundWins)
                    Emit(s, i, "round", v, $"round won ({cur.RoundWins})");
            }
            _prev = s;
        }

        void Emit(in GameState s, int player, string kind, in FighterView v, string detail)
        {
            // Result repeats the kind, and both fighters' HP are taken from the current state.
            _bus.Publish(new TraceEvent
            {
                Frame = s.Frame,
                Fighter = BTTraceBus.FighterName(player),
                Kind = kind,
                State = v.Condition.ToString(),
                Result = kind,
                HpA = s.P1.Health,
                HpB = s.P2.Health,
                Detail = detail,
            });
        }
    }
}
