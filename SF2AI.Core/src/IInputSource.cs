/*
 * Reports the currently held pad buttons and recorded input history entries.
 */
using System.Collections.Generic;

namespace SF2AI.Core
{
    public interface IInputSource
    {
        PadButtons Current { get; }
        IReadOnlyList<InputHistoryEntry> History { get; }
    }
}
