/*
 * Exposes the root node view of a behavior tree.
 */
namespace SF2AI.Core
{
    public interface IBehaviorTreeSource
    {
        BTNodeView Root { get; }
    }
}
