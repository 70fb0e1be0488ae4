// Stand-in for UnityEngine.UIElements' PanelSettings and StyleSheet (UI Toolkit can't be had here).
// Each PanelSettings owns one panel, where UIDocuments using it put their roots. A StyleSheet keeps
// the USS text it was loaded from; nothing is drawn, so no rule is applied.
namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject
    {
        Panel _panel;
        internal Panel Panel => _panel ??= new Panel();
    }

    public class StyleSheet : ScriptableObject
    {
        internal string Text;
    }
}
