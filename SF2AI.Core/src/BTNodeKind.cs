/*
 * Byte-sized enums naming behavior-tree node kinds and node result statuses.
 */
namespace SF2AI.Core
{
    public enum BTNodeKind : byte { Selector, Sequence, Condition, Action, Decorator }
    public enum BTStatus : byte { None, Success, Failure, Running }
}
