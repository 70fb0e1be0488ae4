using System;
using System.Collections.Generic;

namespace SF2AI.Core.Training
{
    /// <summary>
    /// One line of the training event log.
    /// </summary>
    public readonly struct TrainingLogEntry
    {
        public readonly DateTime Time;
        public readonly TrainingLogLevel Level;
        public readonly string Text;
        public TrainingLogEntry(DateTime time, TrainingLogLevel level, string text)
        {
            Time = time; Level = level; Text = text;
        }
    }

    /// <summary>
    /// A bounded log of training events. Add(), Tail() and Clear() take the same lock,
    /// so they may be called from different threads.
    /// </summary>
    public sealed class TrainingEventLog
    {
        /// <summary>
        /// Only the newest 300 lines are kept.
        /// </summary>
        public const int Capacity = 300;

        /// <summary>Number of changes since start. Never decreases; Clear() bumps it too.</summary>
        public int Version { get; private set; }
        public DateTime LastTime { get; private set; } = DateTime.MinValue;

        /// <summary>While true, Add() ignores new lines.</summary>
        public bool Muted { get; set; }

        private readonly object _lock = new object();
        private readonly List<TrainingLogEntry> _lines = new List<TrainingLogEntry>();

        /// <summary>The shared log instance.</summary>
        public static TrainingEventLog Instance { get; } = new TrainingEventLog();

        public void Add(TrainingLogLevel level, string text)
        {
            // Muted or empty lines reach neither the console nor the list, and do not bump
            // Version.
            if (Muted || string.IsNullOrEmpty(text)) return;
            // Every line is echoed to the Unity console with a tagged prefix.
            UnityEngine.Debug.Log(
                $"[SF2AI][작업기록:{level}] {text}");
            lock (_lock)
            {
                _lines.Add(new TrainingLogEntry(DateTime.Now, level, text));
                // The oldest lines are dropped from the front.
                if (_lines.Count > Capacity) _lines.RemoveRange(0, _lines.Count - Capacity);
                LastTime = DateTime.Now;
                Version++;
            }
        }

        public List<TrainingLogEntry> Tail(int max)
        {
            lock (_lock)
            {
                // A max above the count returns every line. The copy can be read after the lock is
                // released.
                int start = Math.Max(0, _lines.Count - max);
                return _lines.GetRange(start, _lines.Count - start);
            }
        }

        public void Clear()
        {
            // LastTime is left unchanged by Clear().
            lock (_lock) { _lines.Clear(); Version++; }
        }
    }
}
