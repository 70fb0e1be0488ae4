using UnityEngine;
using UnityEngine.UIElements;
using SF2AI.Core;
using SF2AI.UI;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
    }
}
