// Stand-in for UnityEngine.UIElements' element tree (UI Toolkit can't be had here): VisualElement
// with hierarchy, classes, inline and resolved style, enabled state, focus, panels, the element
// scheduler and generateVisualContent with a Painter2D that draws nothing. There is no layout
// engine: an element's rect comes from its inline left/top/width/height (pixels, or percent of
// the parent's), zero when unset. UIToolkitLoop is the stand-in's feed: the frame loop calls
// Update each frame (scheduled items, repaints); Click sends a pointer click to an element; the
// keyboard hands it each typed key (KeyDown: Tab moves the focus, Enter clicks the focused element).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Panels are made on first use by PanelSettings and kept in a static list that the loop walks.
    /// Elements join or leave a panel through Hierarchy.Insert and Remove, which send attach and
    /// detach events to the whole subtree and drop any focus held inside it. Scheduled items and
    /// repaint requests wait in static lists until UIToolkitLoop.Update works through them each
    /// frame.
    /// </summary>
    public enum PickingMode { Position, Ignore }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }


    /// <summary>A panel: one root (visualTree) and its focus.</summary>
    sealed class Panel : IPanel
    {
        public Panel()
        {
            visualTree = new VisualElement { name = "PanelRoot" };
            visualTree.OwnPanel = this;
            focusController = new FocusController(this);
            All.Add(this);
        }
        internal static readonly List<Panel> All = new List<Panel>();
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
    }

    public class FocusController
    {
        readonly IPanel _panel;
        internal FocusController(IPanel panel) { _panel = panel; }
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            var old = focusedElement;
            if (old == next) return;
            focusedElement = next;
            if (old != null) old.SendEvent(FocusOutEvent.Make(next));
            if (next != null) next.SendEvent(FocusInEvent.Make(old));
            if (old != null) old.SendEvent(BlurEvent.Make(next));
            if (next != null) next.SendEvent(FocusEvent.Make(old));
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public abstract FocusController focusController { get; }
        public virtual bool canGrabFocus => focusable;

        public virtual void Focus()
        {
            if (canGrabFocus) focusController?.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            if (focusController?.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement ve) { visualElement = ve; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    /// <summary>Takes the path calls and draws nothing (nothing is drawn here).</summary>
    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }

    public class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> _sheets = new List<StyleSheet>();
        public int count => _sheets.Count;
        public StyleSheet this[int index] => _sheets[index];
        public void Add(StyleSheet styleSheet) { if (!_sheets.Contains(styleSheet)) _sheets.Add(styleSheet); }
        public bool Remove(StyleSheet styleSheet) => _sheets.Remove(styleSheet);
        public void Clear() => _sheets.Clear();
        public bool Contains(StyleSheet styleSheet) => _sheets.Contains(styleSheet);
    }

    public class VisualElement : Focusable
    {
        internal Panel OwnPanel;
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly HashSet<string> _classes = new HashSet<string>();
        readonly List<string> _classOrder = new List<string>();
        readonly InlineStyle _style = new InlineStyle();
        VisualElement _parent;
        Action<MeshGenerationContext> _generateVisualContent;

        public VisualElement()
        {
            hierarchy = new Hierarchy(this);
            schedule = new Scheduler(this);
            resolvedStyle = new ResolvedStyle(this);
        }

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle { get; }
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();
        public IVisualElementScheduler schedule { get; }
        public Hierarchy hierarchy { get; }

        public bool visible
        {
            // Reads only the element's own inline visibility, where a keyword counts as visible.
            // Unity reads resolvedStyle.visibility instead, which a hidden ancestor or a
            // stylesheet also decides.
            get => _style.visibility.keyword != StyleKeyword.Undefined || _style.visibility.value == Visibility.Visible;
            set => _style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        // ---- enabled state ----
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        public void SetEnabled(bool value)
        {
            enabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
        }
        public static readonly string disabledUssClassName = "unity-disabled";

        // ---- classes ----
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || !_classes.Add(className)) return;
            _classOrder.Add(className);
        }
        public void RemoveFromClassList(string className)
        {
            if (className != null && _classes.Remove(className)) _classOrder.Remove(className);
        }
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }
        public bool ClassListContains(string cls) => cls != null && _classes.Contains(cls);
        public IEnumerable<string> GetClasses() => _classOrder.ToList();

        // ---- children (through contentContainer, as in Unity) ----
        public virtual VisualElement contentContainer => this;
        public VisualElement parent => _parent == null ? null : _parent.ContentOwner ?? _parent;
        internal VisualElement ContentOwner;   // set on an inner content container: the element whose content it holds

        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? _children[key] : contentContainer[key];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? _children.ToList() : contentContainer.Children();
        public int IndexOf(VisualElement element) => contentContainer == this ? _children.IndexOf(element) : contentContainer.IndexOf(element);

        public void Add(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Add(child); else contentContainer.Add(child);
        }
        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) hierarchy.Insert(index, element); else contentContainer.Insert(index, element);
        }
        public void Remove(VisualElement element)
        {
            if (contentContainer == this) hierarchy.Remove(element); else contentContainer.Remove(element);
        }
        public void RemoveAt(int index)
        {
            if (contentContainer == this) hierarchy.RemoveAt(index); else contentContainer.RemoveAt(index);
        }
        public void Clear()
        {
            if (contentContainer == this) hierarchy.Clear(); else contentContainer.Clear();
        }
        public void Sort(Comparison<VisualElement> comp)
        {
            if (contentContainer == this) hierarchy.Sort(comp); else contentContainer.Sort(comp);
        }

        public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);
        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = _parent; p != null; p = p._parent)
                if (p is T t) return t;
            return null;
        }

        public bool Contains(VisualElement child)
        {
            for (var p = child; p != null; p = p._parent)
                if (p == this) return true;
            return false;
        }

        public struct Hierarchy
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
            public VisualElement parent => _owner._parent;
            public int childCount => _owner._children.Count;
            public VisualElement this[int key] => _owner._children[key];
            public IEnumerable<VisualElement> Children() => _owner._children.ToList();
            public int IndexOf(VisualElement element) => _owner._children.IndexOf(element);
            public void Add(VisualElement child) => Insert(_owner._children.Count, child);
            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot add null child");
                if (child == _owner) throw new ArgumentException("Cannot insert element as its own child");
                if (child._parent == _owner && _owner._children.IndexOf(child) < index) index--;
                child.RemoveFromHierarchy();
                _owner._children.Insert(Math.Min(index, _owner._children.Count), child);
                child._parent = _owner;
                child.PanelChanged(null, _owner.panel);
            }
            public void Remove(VisualElement child)
            {
                if (child == null || child._parent != _owner) throw new ArgumentException("This VisualElement is not my child");
                child.PanelChanged(child.panel, null);
                _owner._children.Remove(child);
                child._parent = null;
            }
            public void RemoveAt(int index) => Remove(_owner._children[index]);
            public void Clear() { foreach (var c in _owner._children.ToList()) Remove(c); }
            public void Sort(Comparison<VisualElement> comp) => _owner._children.Sort(comp);
        }

        // ---- panel and focus ----
        public IPanel panel => OwnPanel ?? _parent?.panel;
        public override FocusController focusController => panel?.focusController;
        /// <summary>
        /// Unity also refuses focus to an element that is hidden or display: none, but this checks
        /// only focusable, enabled state and panel. UIToolkitLoop.Update takes the focus back from
        /// an element under display: none on the next frame.
        /// </summary>
        public override bool canGrabFocus => focusable && enabledInHierarchy && panel != null;

        void PanelChanged(IPanel from, IPanel to)
        {
            if (from == to) return;
            if (from != null)
            {
                if (from.focusController.focusedElement is VisualElement f && Contains(f)) from.focusController.SwitchFocus(null);
                foreach (var e in SelfAndDescendants()) e.SendEvent(DetachFromPanelEvent.GetPooled());
            }
            if (to != null)
                foreach (var e in SelfAndDescendants()) e.SendEvent(AttachToPanelEvent.GetPooled());
        }

        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        // ---- geometry (no layout engine) ----
        static float Px(StyleLength l, float of) =>
            l.keyword != StyleKeyword.Undefined ? 0f : l.value.unit == LengthUnit.Percent ? l.value.value * of / 100f : l.value.value;

        /// <summary>From the inline left/top/width/height; percentages are of the parent's rect.</summary>
        public Rect layout
        {
            get
            {
                var p = _parent?.layout ?? default;
                return new Rect(Px(_style.left, p.width), Px(_style.top, p.height), Px(_style.width, p.width), Px(_style.height, p.height));
            }
        }

        public Rect contentRect
        {
            // Only padding is taken off here, while Unity's contentRect also subtracts the border
            // widths.
            get
            {
                var r = layout;
                float l = Px(_style.paddingLeft, r.width), t = Px(_style.paddingTop, r.height);
                return new Rect(l, t, Math.Max(0, r.width - l - Px(_style.paddingRight, r.width)),
                    Math.Max(0, r.height - t - Px(_style.paddingBottom, r.height)));
            }
        }

        public Rect worldBound
        {
            get
            {
                // The origin here is only the sum of the ancestors' layout positions, while
                // Unity's worldBound also applies each element's transform.
                var r = layout;
                var o = _parent?.worldBound ?? default;
                return new Rect(o.x + r.x, o.y + r.y, r.width, r.height);
            }
        }


        public Vector2 WorldToLocal(Vector2 p) { var w = worldBound; return new Vector2(p.x - w.x, p.y - w.y); }
        public bool ContainsPoint(Vector2 localPoint) => localPoint.x >= 0 && localPoint.y >= 0 && localPoint.x < layout.width && localPoint.y < layout.height;

        // ---- drawing (nothing is drawn) ----
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => _generateVisualContent;
            set => _generateVisualContent = value;
        }

        internal static readonly HashSet<VisualElement> Dirty = new HashSet<VisualElement>();

        /// <summary>The next panel update runs generateVisualContent (with a painter that draws nothing).</summary>
        public void MarkDirtyRepaint() => Dirty.Add(this);

        internal void Repaint() => _generateVisualContent?.Invoke(new MeshGenerationContext(this));

        // ---- scheduling ----
        sealed class Scheduler : IVisualElementScheduler
        {
            readonly VisualElement _owner;
            public Scheduler(VisualElement owner) { _owner = owner; }
            public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => new ScheduledItem(_owner, timerUpdateEvent);
            public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(_owner, _ => updateEvent());
        }
    }

    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    /// <summary>
    /// Runs once after its delay, or every interval when Every is set, while its element is on a panel
    /// (as in Unity); times are milliseconds of real time.
    /// </summary>
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> Active = new List<ScheduledItem>();
        readonly Action<TimerState> _action;
        long _startMs, _delayMs, _intervalMs, _lastMs;
        Func<bool> _until;
        bool _ranOnce;

        internal static long Now => (long)(Time.realtimeSinceStartupAsDouble * 1000);

        public ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            _action = action;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive => Active.Contains(this);

        public void Resume()
        {
            if (isActive) return;
            _startMs = _lastMs = Now;
            _ranOnce = false;
            Active.Add(this);
        }

        public void Pause() => Active.Remove(this);
        public IVisualElementScheduledItem StartingIn(long delayMs) { _delayMs = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { _intervalMs = intervalMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { _until = stopCondition; return this; }

        internal void RunIfDue(long now)
        {
            if (element.panel == null) return;
            if (_until != null && _until()) { Pause(); return; }
            long due = _ranOnce ? _lastMs + _intervalMs : _startMs + _delayMs;
            if (now < due) return;
            var state = new TimerState { start = _lastMs, now = now };
            _lastMs = now;
            _ranOnce = true;
            if (_intervalMs <= 0) Pause();
            _action(state);
        }
    }

    /// <summary>The stand-in's feed for UI Toolkit: what the panel's update and the pointer would do.</summary>
    public static class UIToolkitLoop
    {
        /// <summary>
        /// The panels' update, called by the frame loop once per frame: takes the focus from an element
        /// no longer shown, runs every scheduled item that is due, then repaints the elements on a panel marked dirty.
        /// </summary>
        public static void Update()
        {
            foreach (var p in Panel.All)
                if (p.focusController.focusedElement is VisualElement f && !Shown(f)) p.focusController.SwitchFocus(null);
            long now = ScheduledItem.Now;
            foreach (var item in ScheduledItem.Active.ToList())
                if (item.isActive) item.RunIfDue(now);
            foreach (var e in VisualElement.Dirty.Where(e => e.panel != null).ToList())
            {
                VisualElement.Dirty.Remove(e);
                e.Repaint();
            }
            if (TextViewFile != null && ++_textViewFrames % 15 == 0) WriteTextView();
        }

        // Nothing is drawn; in place of the picture, with UNITY_PANEL_TEXT=<file> the shown texts of
        // every panel (elements not display:none, one line each, indented by depth, with their
        // classes; the focused element marked "» ", by its classes alone when it has no text) are
        // written to that file whenever they change.
        static readonly string TextViewFile = Environment.GetEnvironmentVariable("UNITY_PANEL_TEXT");
        static int _textViewFrames;
        static string _textView;

        static void WriteTextView()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in Panel.All) TextView(p.visualTree, 0, sb);
            string text = sb.ToString();
            if (text == _textView) return;
            _textView = text;
            System.IO.File.WriteAllText(TextViewFile, text);
        }

        static void TextView(VisualElement e, int depth, System.Text.StringBuilder sb)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            string text = e is TextElement t ? t.text : e is ITextInput f ? f.text : e is DropdownField d ? d.text : null;
            bool focused = e.focusController.focusedElement == e;
            if (!string.IsNullOrEmpty(text) || focused)
                sb.Append(' ', depth).Append(focused ? "» " : "").Append(text?.Replace("\n", " / ")).Append("  [").Append(string.Join(" ", e.GetClasses())).Append("]\n");
            foreach (var c in e.hierarchy.Children()) TextView(c, depth + 1, sb);
        }

        /// <summary>A left click on the element: pointer down, pointer up and click, as the panel sends them.</summary>
        public static void Click(VisualElement element, int clickCount = 1)
        {
            var at = element.worldBound;
            var pos = new Vector3(at.x + at.width / 2, at.y + at.height / 2, 0);
            // Unity picks the target from the pointer position through hit testing. Here the three
            // events go straight to the given element, placed at its world centre, so the element
            // gets them even when another element covers it.
            foreach (var e in new IPointerEventFeed[] { PointerDownEvent.GetPooled(), PointerUpEvent.GetPooled(), ClickEvent.GetPooled() })
            {
                e.Set(0, 0, pos, clickCount);
                element.SendEvent((EventBase)e);
            }
        }

        /// <summary>
        /// A typed key, as the panel takes it from the keyboard: a KeyDownEvent to the focused element;
        /// then, unless a handler stopped it, Tab and Shift+Tab move the focus, the focused text or number field
        /// takes the character (Backspace takes the last one off, Enter breaks a multiline field's line)
        /// and Enter clicks the focused element (a DropdownField takes its next choice, wrapping, as
        /// picking it from its menu would). True when Enter went to an element, so it is no key press.
        /// </summary>
        internal static bool KeyDown(KeyCode key, char ch, bool shift)
        {
            var focus = Panel.All.Select(p => p.focusController.focusedElement).OfType<VisualElement>().FirstOrDefault();
            bool enter = key == KeyCode.Return;
            if (focus != null)
            {
                using var e = KeyDownEvent.GetPooled(ch, key, shift ? EventModifiers.Shift : EventModifiers.None);
                focus.SendEvent(e);
                if (e.isPropagationStopped) return enter;
            }
            if (key == KeyCode.Tab)
            {
                var panel = focus?.panel ?? Panel.All.LastOrDefault(p => Ring(p).Any());
                var ring = panel == null ? new List<VisualElement>() : Ring(panel).ToList();
                int i = ring.IndexOf(focus), n = ring.Count;
                // Unity's focus ring holds only elements that can grab focus and puts those with a
                // positive tabIndex first, in tabIndex order. Here any shown element with click
                // callbacks also joins, and the order is plain tree order, wrapping at the ends.
                // For example, with three entries and focus on the last, Tab picks (2+1)%3=0 and
                // Shift+Tab picks (2+2)%3=1.
                if (n > 0) panel.focusController.SwitchFocus(ring[i < 0 ? (shift ? n - 1 : 0) : (i + (shift ? n - 1 : 1)) % n]);
            }
            else if (focus is ITextInput field)
            {
                string text = field.text;
                if (key == KeyCode.Backspace) { if (text.Length > 0) field.Type(text.Substring(0, text.Length - 1)); }
                else if (enter ? focus is TextField { multiline: true } : !char.IsControl(ch)) field.Type(text + (enter ? '\n' : ch));
            }
            else if (enter && focus is DropdownField d) { if (d.choices.Count > 0) d.index = (d.index + 1) % d.choices.Count; }
            else if (enter && focus != null) Click(focus);
            return enter && focus != null;
        }

        /// <summary>What Tab goes through, in tree order: shown elements that are focusable controls or that a click acts on.</summary>
        static IEnumerable<VisualElement> Ring(IPanel panel) =>
            panel.visualTree.SelfAndDescendants().Where(e => (e.focusable && e.tabIndex >= 0 || e.HasClickCallbacks) && Shown(e));

        /// <summary>On a panel, enabled in hierarchy, and neither it nor an ancestor display: none.</summary>
        static bool Shown(VisualElement e)
        {
            if (e.panel == null || !e.enabledInHierarchy) return false;
            for (var p = e; p != null; p = p.hierarchy.parent)
                if (p.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }
    }

    interface IPointerEventFeed { void Set(int pointerId, int button, Vector3 position, int clickCount); }

    static class RectExtensions
    {
        internal static Vector2 Position(this Rect r) => new Vector2(r.x, r.y);
    }
}
