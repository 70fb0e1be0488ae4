/*
 * Each tick either keeps holding the current buttons or, once the countdown runs out, picks a new
 * hold length, label and direction, with a chance of adding an attack button. The result is then
 * pushed with its label into a 64-entry history.
 */
using System;
using System.Collections.Generic;
using SF2AI.Core;
using Random = System.Random;

namespace SF2AI.Dummy
{
    /// <summary>Holds a random SF2-legal input for 1–24 ticks and appends to a ring buffer.</summary>
    public sealed class DummyInputSource : IInputSource
    {
        private readonly Random _rng;
        private readonly InputHistory _history = new InputHistory(64);
        private string _node = Nodes[0];
        private PadButtons _current;
        private int _framesLeft;

        private static readonly string[] Nodes = { "거리 유지", "견제", "대공", "잡기", "가드", "파동권" };

        public DummyInputSource(int seed = 1) { _rng = new Random(seed); }

        public PadButtons Current => _current;
        public IReadOnlyList<InputHistoryEntry> History => _history.Entries;

        public void Tick()
        {
            // _framesLeft starts at 0, so the first tick always picks new values. Next(1, 25)
            // gives holds of 1 to 24 ticks.
            if (--_framesLeft <= 0)
            {
                _framesLeft = _rng.Next(1, 25);
                _node = Nodes[_rng.Next(Nodes.Length)];
                // The direction is a numpad value from 1 to 9.
                _current = PadButtonsExtensions.FromNumpad(_rng.Next(1, 10));
                // There is a 40% chance of adding one attack button to the direction.
                if (_rng.NextDouble() < 0.4)
                    _current |= PadButtonsExtensions.Attacks[_rng.Next(PadButtonsExtensions.Attacks.Length)];
            }
            _history.Push(_current, _node);
        }
    }
}
