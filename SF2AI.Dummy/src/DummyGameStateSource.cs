/*
 * Holds one game state snapshot that Tick advances: both players drift randomly, and the round
 * timer drops once every 60 frames. A round ends when either player's health or the timer reaches
 * zero. The state is then reset, but the frame count, stage and round wins are carried over.
 */
using System;
using SF2AI.Core;
using Random = System.Random;

namespace SF2AI.Dummy
{
    /// <summary>Synthesizes HUD ticks for plumbing tests. Keeps the stage across rounds.</summary>
    public sealed class DummyGameStateSource : IGameStateSource
    {
        public const int MaxHealth = 144;
        private readonly Random _rng;
        private GameState _s;

        public DummyGameStateSource(int seed = 3) { _rng = new Random(seed); Reset(); }

        public GameState Read() => _s;

        public void Reset()
        {
            _s = new GameState
            {
                P1 = new PlayerState { Health = MaxHealth, X = 160, CharId = 0 },
                P2 = new PlayerState { Health = MaxHealth, X = 224, CharId = 4 },
                RoundTimer = 99, Stage = 1, Phase = GamePhase.Fight,
                MaxHealth = MaxHealth, Valid = GameStateFields.All,
            };
        }

        public void Tick()
        {
            _s.Frame++;
            Step(ref _s.P1); Step(ref _s.P2);
            if (_s.Frame % 60 == 0 && _s.RoundTimer > 0) _s.RoundTimer--;
            if (_s.P1.Health == 0 || _s.P2.Health == 0 || _s.RoundTimer == 0)
            {
                // A tie in health, including a timeout with equal health, goes to P1.
                if (_s.P1.Health >= _s.P2.Health) _s.P1.RoundWins++; else _s.P2.RoundWins++;
                // Wins are kept modulo 2, so a player on 1 win who wins again goes back to 0.
                int w1 = _s.P1.RoundWins % 2, w2 = _s.P2.RoundWins % 2; long fr = _s.Frame; int stage = _s.Stage;
                Reset(); _s.Frame = fr; _s.Stage = stage; _s.P1.RoundWins = w1; _s.P2.RoundWins = w2;
            }
        }

        private void Step(ref PlayerState p)
        {
            // X moves by between -2 and +2 per tick and stays within 32 to 352.
            p.X = Math.Clamp(p.X + _rng.Next(-2, 3), 32, 352);
            // There is a 2% chance to jump to height 40. Y then drops by 2 per tick and returns to
            // 0 after 20 ticks.
            p.Y = _rng.NextDouble() < 0.02 ? 40 : Math.Max(0, p.Y - 2);
            p.State = _rng.NextDouble() < 0.05 ? _rng.Next(0x00, 0x20) : p.State;
            // There is a 3% chance per tick of losing 1 to 11 health, floored at 0.
            if (_rng.NextDouble() < 0.03) p.Health = Math.Max(0, p.Health - _rng.Next(1, 12));
        }
    }
}
