// Stand-in for UnityEngine.UIElements' UIDocument (UI Toolkit can't be had here): a component whose
// root element sits in its panel settings' panel once it has panel settings.
namespace UnityEngine.UIElements
{
    public sealed class UIDocument : MonoBehaviour
    {
        PanelSettings _panelSettings;
        VisualElement _root;

        public PanelSettings panelSettings
        {
            get => _panelSettings;
            set
            {
                _panelSettings = value;
                if (_root == null) return;
                _root.RemoveFromHierarchy();
                _panelSettings?.Panel.visualTree.Add(_root);
            }
        }


        /// <summary>The document's root, made on first use and put on the panel settings' panel.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null && _panelSettings != null)
                {
                    _root = new VisualElement { name = gameObject.name + "-container" };
                    _root.style.flexGrow = 1;
                    _panelSettings.Panel.visualTree.Add(_root);
                }
                return _root;
            }
        }

        void OnEnable() { if (_root != null && _root.panel == null) _panelSettings?.Panel.visualTree.Add(_root); }
        void OnDisable() => _root?.RemoveFromHierarchy();
    }
}
