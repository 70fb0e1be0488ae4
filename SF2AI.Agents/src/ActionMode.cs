/*
 * Selects whether the policy holds raw pad buttons for a set number of frames or picks a task and
 * button for a brain.
 */
namespace SF2AI.Agents
{
    public enum ActionMode
    {
        Buttons = 0,
        Tasks = 1,
    }
}
