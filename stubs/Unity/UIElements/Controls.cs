// Stand-in for UnityEngine.UIElements' controls (UI Toolkit can't be had here): TextElement, Label,
// Button with Clickable, the value fields (TextField, Toggle, DropdownField, IntegerField,
// FloatField, RadioButtonGroup), Foldout, ProgressBar, ScrollView with its scrollers,
// GenericDropdownMenu, and the Q queries and manipulators. Values, choices, clicks and change events
// work on the element tree; nothing is drawn and scroll ranges stay zero (no layout engine).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.SelfAndDescendants().OfType<T>().FirstOrDefault(x =>
                (name == null || x.name == name) && (className == null || x.ClassListContains(className)));

        /// <summary>
        /// Query returns a list built at once, unlike Unity, where Query returns a UQueryBuilder
        /// that is only evaluated when it is used.
        /// </summary>
        public static List<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.SelfAndDescendants().OfType<T>().Where(x =>
                (name == null || x.name == name) && (className == null || x.ClassListContains(className))).ToList();
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        VisualElement _target;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public abstract class PointerManipulator : Manipulator { }

    /// <summary>Pointer down captures the pointer; pointer up over the element (or with no rect set) clicks.</summary>
    public class Clickable : PointerManipulator
    {
        bool _active;
        public event Action<EventBase> clickedWithEventInfo;
        public event Action clicked;

        public Clickable(Action handler) { clicked = handler; }
        public Clickable(Action<EventBase> handler) { clickedWithEventInfo = handler; }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnDown);
            target.RegisterCallback<PointerUpEvent>(OnUp);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnDown);
            target.UnregisterCallback<PointerUpEvent>(OnUp);
        }

        void OnDown(PointerDownEvent e)
        {
            if (e.button != (int)MouseButton.LeftMouse || !target.enabledInHierarchy) return;
            _active = true;
            target.CapturePointer(e.pointerId);
            e.StopPropagation();
        }

        void OnUp(PointerUpEvent e)
        {
            if (!_active || e.button != (int)MouseButton.LeftMouse) return;
            _active = false;
            target.ReleasePointer(e.pointerId);
            var r = target.layout;
            // Layout stays zero here because there is no layout engine, so this check never
            // applies and the click fires wherever the pointer is released. Unity clicks only when
            // the pointer comes up over the element.
            if (r.width > 0 && r.height > 0 && !target.ContainsPoint(e.localPosition)) return;
            clickedWithEventInfo?.Invoke(e);
            clicked?.Invoke();
            e.StopPropagation();
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null) manipulator.target = ele; }
        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null) manipulator.target = null; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler h) return false;
            h.RegisterCallback(callback);
            return true;
        }


        /// <summary>Sets the value and sends a ChangeEvent when it differs, as the controls' value setters do.</summary>
        internal static void SetAndNotify<T>(this INotifyValueChanged<T> control, T previous, T next)
        {
            // The ChangeEvent is sent here even when the element is not in a panel. Unity sets the
            // value without an event until the element is attached to a panel.
            if (EqualityComparer<T>.Default.Equals(previous, next)) return;
            control.SetValueWithoutNotify(next);
            using var e = ChangeEvent<T>.GetPooled(previous, next);
            e.target = (IEventHandler)control;
            ((CallbackEventHandler)control).SendEvent(e);
        }
    }

    public class BindableElement : VisualElement { }

    public class TextElement : BindableElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        string _text = "";

        public TextElement() { AddToClassList(ussClassName); }

        public virtual string text
        {
            get => _text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        public bool enableRichText { get; set; } = true;

        string INotifyValueChanged<string>.value
        {
            get => _text ?? "";
            set => this.SetAndNotify(_text, value ?? "");
        }

        public void SetValueWithoutNotify(string newValue) => _text = newValue ?? "";
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        Clickable _clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => _clickable;
            set
            {
                if (_clickable != null) this.RemoveManipulator(_clickable);
                _clickable = value;
                this.AddManipulator(_clickable);
            }
        }

        public event Action clicked
        {
            add { if (_clickable == null) clickable = new Clickable(value); else _clickable.clicked += value; }
            remove { if (_clickable != null) _clickable.clicked -= value; }
        }
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";
        TValueType _value;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label { focusable = true, tabIndex = -1 };
            labelElement.AddToClassList(labelUssClassName);
            this.label = label;
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.AddToClassList(inputUssClassName);
            hierarchy.Add(this.visualInput);
        }

        protected VisualElement visualInput { get; }
        public Label labelElement { get; }

        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value;
                if (string.IsNullOrEmpty(value)) labelElement.RemoveFromHierarchy();
                else if (labelElement.hierarchy.parent != this) hierarchy.Insert(0, labelElement);
            }
        }

        protected TValueType rawValue { get => _value; set => _value = value; }

        public virtual TValueType value
        {
            get => _value;
            set => this.SetAndNotify(_value, value);
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    /// <summary>A field the keyboard types into: its shown text, and what typing leaves there.</summary>
    internal interface ITextInput { string text { get; } void Type(string text); }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label, int maxLength) : base(label, null) { this.maxLength = maxLength; }
        public int maxLength { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public abstract string text { get; }
    }

    public class TextField : TextInputBaseField<string>, ITextInput
    {
        public new static readonly string ussClassName = "unity-text-field";
        public TextField() : this(null) { }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, maxLength)
        {
            AddToClassList(ussClassName);
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
            SetValueWithoutNotify("");
        }

        public bool multiline { get; set; }
        public override string text => value;
        void ITextInput.Type(string text) => value = text;

        public override string value
        {
            get => base.value;
            set => base.value = maxLength >= 0 && value != null && value.Length > maxLength ? value.Substring(0, maxLength) : value ?? "";
        }
    }

    public abstract class TextValueField<TValueType> : TextInputBaseField<TValueType>, ITextInput
    {
        string _typed;
        protected TextValueField(string label, int maxLength) : base(label, maxLength) { }
        public override string text => _typed ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        public override void SetValueWithoutNotify(TValueType newValue) { _typed = null; base.SetValueWithoutNotify(newValue); }

        /// <summary>Typed text stays as typed; the value follows it whenever it parses (invariant culture).</summary>
        void ITextInput.Type(string text)
        {
            try { value = (TValueType)Convert.ChangeType(text, typeof(TValueType), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { }
            _typed = text;
        }
    }

    public class IntegerField : TextValueField<int>
    {
        public new static readonly string ussClassName = "unity-integer-field";
        public IntegerField() : this(null) { }
        public IntegerField(int maxLength) : this(null, maxLength) { }
        public IntegerField(string label, int maxLength = 1000) : base(label, maxLength) { AddToClassList(ussClassName); }
    }

    public class FloatField : TextValueField<float>
    {
        public new static readonly string ussClassName = "unity-float-field";
        public FloatField() : this(null) { }
        public FloatField(int maxLength) : this(null, maxLength) { }
        public FloatField(string label, int maxLength = 1000) : base(label, maxLength) { AddToClassList(ussClassName); }
    }

    public abstract class BaseBoolField : BaseField<bool>
    {
        readonly Label _text = new Label();

        protected BaseBoolField(string label) : base(label, null)
        {
            this.AddManipulator(new Clickable(() => { if (enabledInHierarchy) ToggleValue(); }));
        }

        protected virtual void ToggleValue() => value = !value;

        public string text
        {
            get => _text.text;
            set
            {
                _text.text = value;
                if (string.IsNullOrEmpty(value)) _text.RemoveFromHierarchy();
                else if (_text.hierarchy.parent == null) visualInput.Add(_text);
            }
        }
    }

    public class Toggle : BaseBoolField
    {
        public new static readonly string ussClassName = "unity-toggle";
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList(ussClassName); }
    }

    public abstract class BasePopupField<TValueType, TValueChoice> : BaseField<TValueType>
    {
        protected BasePopupField(string label) : base(label, null) { }
        internal List<TValueChoice> m_Choices = new List<TValueChoice>();
        public virtual List<TValueChoice> choices
        {
            get => m_Choices;
            set => m_Choices = value ?? throw new ArgumentNullException(nameof(value));
        }
        public string text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class PopupField<T> : BasePopupField<T, T>
    {
        public new static readonly string ussClassName = "unity-popup-field";
        public PopupField() : this(null) { }
        public PopupField(string label) : base(label) { AddToClassList(ussClassName); }
        public PopupField(string label, List<T> choices, int defaultIndex) : this(label)
        {
            this.choices = choices ?? throw new ArgumentNullException(nameof(choices));
            index = defaultIndex;
        }

        /// <summary>The value's place in choices; -1 when the value is not a choice.</summary>
        public virtual int index
        {
            get => m_Choices.IndexOf(value);
            set { if (value >= 0 && value < m_Choices.Count) this.value = m_Choices[value]; else this.value = default; }
        }
    }

    public class DropdownField : PopupField<string>
    {
        public new static readonly string ussClassName = "unity-base-popup-field";
        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { AddToClassList(ussClassName); }
        public DropdownField(List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(null, choices, defaultValue, formatSelectedValueCallback, formatListItemCallback) { }
        /// <summary>
        /// The two format callbacks are ignored in this stub, so text gives the raw value. Unity
        /// uses them to format the shown value and the list items.
        /// </summary>
        public DropdownField(string label, List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(label)
        {
            this.choices = choices ?? throw new ArgumentNullException(nameof(choices));
            SetValueWithoutNotify(defaultValue);
        }
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }
        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(label)
        {
            this.choices = choices ?? throw new ArgumentNullException(nameof(choices));
            if (defaultIndex >= 0 && defaultIndex < choices.Count) SetValueWithoutNotify(choices[defaultIndex]);
        }
    }

    public class RadioButton : BaseBoolField
    {
        public new static readonly string ussClassName = "unity-radio-button";
        public RadioButton() : this(null) { }
        public RadioButton(string label) : base(label) { AddToClassList(ussClassName); }
        protected override void ToggleValue() { if (!value) value = true; }
    }

    public class RadioButtonGroup : BaseField<int>
    {
        public new static readonly string ussClassName = "unity-radio-button-group";
        public static readonly string containerUssClassName = ussClassName + "__container";
        readonly VisualElement _container = new VisualElement();
        List<string> _choices = new List<string>();

        public RadioButtonGroup() : this(null) { }

        public RadioButtonGroup(string label, List<string> radioButtonChoices = null) : base(label, null)
        {
            AddToClassList(ussClassName);
            _container.AddToClassList(containerUssClassName);
            visualInput.Add(_container);
            SetValueWithoutNotify(-1);
            choices = radioButtonChoices;
        }

        public IEnumerable<string> choices
        {
            get => _choices;
            set
            {
                _choices = value?.ToList() ?? new List<string>();
                _container.Clear();
                for (int i = 0; i < _choices.Count; i++)
                {
                    int k = i;
                    var b = new RadioButton { text = _choices[i] };
                    b.SetValueWithoutNotify(k == this.value);
                    b.RegisterValueChangedCallback(e => { if (e.newValue) this.value = k; });
                    _container.Add(b);
                }
            }
        }

        public override void SetValueWithoutNotify(int newValue)
        {
            base.SetValueWithoutNotify(newValue);
            int i = 0;
            foreach (var b in _container.Children().OfType<RadioButton>()) b.SetValueWithoutNotify(i++ == newValue);
        }
    }

    public class Foldout : BindableElement, INotifyValueChanged<bool>
    {
        public static readonly string ussClassName = "unity-foldout";
        public static readonly string contentUssClassName = ussClassName + "__content";
        readonly VisualElement _content = new VisualElement { name = "unity-content" };
        bool _value = true;

        public Foldout()
        {
            AddToClassList(ussClassName);
            toggle = new Toggle { value = true };
            toggle.RegisterValueChangedCallback(e => { value = e.newValue; e.StopPropagation(); });
            hierarchy.Add(toggle);
            _content.AddToClassList(contentUssClassName);
            _content.ContentOwner = this;
            hierarchy.Add(_content);
        }

        public Toggle toggle { get; }
        public override VisualElement contentContainer => _content;
        public string text { get => toggle.text; set => toggle.text = value; }

        public bool value
        {
            get => _value;
            set => this.SetAndNotify(_value, value);
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            _value = newValue;
            toggle.SetValueWithoutNotify(newValue);
            _content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public abstract class AbstractProgressBar : BindableElement, INotifyValueChanged<float>
    {
        public static readonly string ussClassName = "unity-progress-bar";
        readonly Label _title = new Label();
        float _value;

        protected AbstractProgressBar()
        {
            AddToClassList(ussClassName);
            hierarchy.Add(_title);
        }

        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public string title { get => _title.text; set => _title.text = value; }

        public virtual float value
        {
            get => _value;
            set => this.SetAndNotify(_value, value);
        }

        public void SetValueWithoutNotify(float newValue) => _value = newValue;
    }

    public class ProgressBar : AbstractProgressBar { }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    /// <summary>A scrollbar; its value stays within lowValue..highValue.</summary>
    public class Scroller : VisualElement
    {
        float _value;
        public float lowValue { get; set; }
        public float highValue { get; set; }
        public float value
        {
            get => _value;
            set => _value = Mathf.Clamp(value, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
        }
    }

    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";
        readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(viewportUssClassName);
            _content.AddToClassList(contentUssClassName);
            _content.ContentOwner = this;
            contentViewport.hierarchy.Add(_content);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller();
            verticalScroller = new Scroller();
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            mode = scrollViewMode;
        }

        /// <summary>
        /// mode is only stored in this stub and changes nothing else. In Unity, setting it also
        /// switches the view's USS classes and which scrollers are shown.
        /// </summary>
        public ScrollViewMode mode { get; set; }
        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => _content;
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        /// <summary>Kept within the scrollers' ranges (content size less viewport size; zero without layout).</summary>
        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                UpdateRanges();
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        void UpdateRanges()
        {
            var c = _content.layout; var v = contentViewport.layout;
            horizontalScroller.highValue = Math.Max(0, c.width - v.width);
            verticalScroller.highValue = Math.Max(0, c.height - v.height);
        }

        public void ScrollTo(VisualElement child)
        {
            if (child == null || !_content.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            var at = child.worldBound; var top = _content.worldBound;
            scrollOffset = new Vector2(scrollOffset.x, at.y - top.y);
        }
    }

    /// <summary>A drop-down menu of items; DropDown puts it on the target's panel, picking an item runs it and closes the menu.</summary>
    public class GenericDropdownMenu
    {
        public static readonly string ussClassName = "unity-base-dropdown";
        public static readonly string itemUssClassName = ussClassName + "__item";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";
        readonly VisualElement _root = new VisualElement();
        readonly VisualElement _content = new VisualElement();

        public GenericDropdownMenu()
        {
            _root.AddToClassList(ussClassName);
            _root.Add(_content);
        }

        public VisualElement contentContainer => _content;

        public void AddItem(string itemName, bool isChecked, Action action) => Item(itemName, isChecked, true, action);
        public void AddItem(string itemName, bool isChecked, Action<object> action, object data) => Item(itemName, isChecked, true, () => action?.Invoke(data));
        public void AddDisabledItem(string itemName, bool isChecked) => Item(itemName, isChecked, false, null);

        void Item(string itemName, bool isChecked, bool enabled, Action action)
        {
            var row = new VisualElement();
            row.AddToClassList(itemUssClassName);
            row.EnableInClassList(checkmarkUssClassName, isChecked);
            row.SetEnabled(enabled);
            row.Add(new Label(itemName));
            // Picking an item is the only way this stub's menu closes. Unity's menu also closes on
            // a click outside it.
            if (enabled) row.AddManipulator(new Clickable(() => { Close(); action?.Invoke(); }));
            _content.Add(row);
        }

        public void DropDown(Rect position, VisualElement targetElement = null, bool anchored = false) =>
            DropDown(position, targetElement, anchored, false);

        public void DropDown(Rect position, VisualElement targetElement, bool anchored, bool fitContentWidthIfAnchored)
        {
            var tree = targetElement?.panel?.visualTree;
            if (tree == null) return;
            _root.style.position = Position.Absolute;
            _root.style.left = position.x;
            _root.style.top = position.yMax;
            if (anchored && fitContentWidthIfAnchored) _root.style.minWidth = position.width;
            else if (anchored) _root.style.width = position.width;
            tree.Add(_root);
        }

        void Close() => _root.RemoveFromHierarchy();
    }
}
