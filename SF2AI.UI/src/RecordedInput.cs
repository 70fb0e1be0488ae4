/*
 * Implements IInputSource over an InputHistory capped at 64 entries: Push records a pad state with
 * its source label, and Current and History read it back.
 */
using System.Collections.Generic;
using SF2AI.Core;

namespace SF2AI.UI {
    /// 최근 입력 64개를 보관하는 입력 기록이다.
    public sealed class RecordedInput : IInputSource {
        private readonly InputHistory _history = new InputHistory(64);

        public PadButtons Current => _history.Current;
        public IReadOnlyList<InputHistoryEntry> History => _history.Entries;

        public void Push(PadButtons pad, string source) => _history.Push(pad, source);
        public void Clear() => _history.Clear();
    }
}
