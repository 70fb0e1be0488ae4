/*
 * Three settings that select how conflicting direction inputs are resolved.
 */
namespace SF2AI.Core.Input
{
    public enum SocdMode { NeutralUpPriority, LastWins, BothNeutral }
}
