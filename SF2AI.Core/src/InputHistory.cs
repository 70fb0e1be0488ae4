using System;
using System.Collections.Generic;

namespace SF2AI.Core
{
    /// <summary>
    /// One row of the input history: a button set and how long it has been held.
    /// Held repeats collapse (HoldFrames counts up) rather than opening a new row, so a long walk
    /// reads as one entry instead of hundreds.
    /// </summary>
    [Serializable]
    public struct InputHistoryEntry
    {
        public PadButtons Buttons;
        public int HoldFrames;
        public string Source;       // “player”, “ai”, “task:走る”, …

        public InputHistoryEntry(PadButtons buttons, int holdFrames, string source)
        {
            Buttons = buttons;
            HoldFrames = holdFrames;
            Source = source;
        }

        public override string ToString() => $"{Buttons.ToShortString()} x{HoldFrames} [{Source}]";
    }

    /// <summary>
    /// The running input history shown on the status panel. Deliberately free of Unity types so
    /// it is testable in the pure-C# tier; the panel view renders Entries, newest first.
    /// </summary>
    public sealed class InputHistory
    {
        readonly int _capacity;
        readonly List<InputHistoryEntry> _entries = new List<InputHistoryEntry>();

        /// <summary>capacity: the most rows kept. old entries fall off the end as new ones go on top.</summary>
        public InputHistory(int capacity = 64)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
        }

        /// <summary>Newest entry first.</summary>
        public IReadOnlyList<InputHistoryEntry> Entries => _entries;

        /// <summary>The newest entry's buttons, or None when the history is empty.</summary>
        public PadButtons Current => _entries.Count > 0 ? _entries[0].Buttons : PadButtons.None;
        public long TotalFrames { get; private set; }

        /// <summary>Record one frame of input that was requested by <paramref name="source"/>.</summary>
        public void Push(PadButtons buttons, string source)
        {
            // Counts every pushed frame, merged or not. Pushing A, A, B leaves rows [B x1, A x2]
            // and TotalFrames 3.
            TotalFrames++;
            // Merges only when both the buttons and the source string match the top row. The same
            // buttons from another source open a new row.
            if (_entries.Count > 0 && _entries[0].Buttons == buttons && _entries[0].Source == source)
            {
                var top = _entries[0];
                top.HoldFrames++;
                _entries[0] = top;
                return;
            }
            // Capacity is checked only when a row is added, and the oldest row is the one dropped.
            _entries.Insert(0, new InputHistoryEntry(buttons, 1, source));
            if (_entries.Count > _capacity) _entries.RemoveAt(_entries.Count - 1);
        }

        public void Clear()
        {
            _entries.Clear();
            TotalFrames = 0;
        }
    }
}
