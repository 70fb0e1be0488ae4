// Stand-in for Unity's Input System package (no input devices are wired here): a keyboard, and
// gamepads and joysticks only as devices that code adds. Controls are set through Press/Release
// (the stand-in's feed, used by the terminal reader and by tests); edges count per frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        readonly IReadOnlyList<T> _items;
        public ReadOnlyArray(IReadOnlyList<T> items) { _items = items ?? Array.Empty<T>(); }
        public int Count => _items?.Count ?? 0;
        public T this[int i] => _items[i];
        public IEnumerator<T> GetEnumerator() => (_items ?? Array.Empty<T>()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription { public string product; }
}

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected }

    public abstract class InputControl
    {
        internal readonly List<InputControl> Children = new List<InputControl>();
        public string name { get; internal set; }
        public string displayName => name;
        public string layout { get; internal set; }
        public InputControl parent { get; internal set; }
        public InputDevice device { get; internal set; }
        public bool synthetic { get; internal set; }
        public bool noisy { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal T Add<T>(T c, string childName) where T : InputControl
        {
            c.name = childName; c.parent = this; c.device = device ?? this as InputDevice;
            c.layout ??= typeof(T).Name.Replace("Control", "");
            Children.Add(c);
            return c;
        }

        public InputControl TryGetChildControl(string childPath)
        {
            InputControl c = this;
            foreach (var part in childPath.Split('/'))
            {
                c = c.Children.FirstOrDefault(x => string.Equals(x.name, part, StringComparison.OrdinalIgnoreCase));
                if (c == null) return null;
            }
            return c;
        }

        internal IEnumerable<InputControl> Descendants() => Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
    }

    public class InputDevice : InputControl
    {
        public bool enabled { get; internal set; } = true;
        public bool added { get; internal set; }
        public InputDeviceDescription description { get; internal set; }
        public ReadOnlyArray<InputControl> allControls => new ReadOnlyArray<InputControl>(Descendants().ToList());
    }

    public class Keyboard : InputDevice
    {
        static Keyboard _current;
        /// <summary>
        /// Any constructed Keyboard becomes current at once, even one never passed to AddDevice;
        /// Unity makes a device current only when it is added or used.
        /// </summary>
        public static Keyboard current { get { InputSystem.Touch(); return _current; } }
        readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>();

        public Keyboard()
        {
            name = layout = "Keyboard";
            // Only these keys, the letters, the digits and F1 to F12 exist in this stub; Unity's
            // keyboard has many more.
            var names = new List<string> { "upArrow", "downArrow", "leftArrow", "rightArrow", "enter", "numpadEnter", "space",
                "escape", "backspace", "period", "numpadPeriod", "tab", "leftShift" };
            for (char ch = 'a'; ch <= 'z'; ch++) names.Add(ch.ToString());
            for (char ch = '0'; ch <= '9'; ch++) names.Add(ch.ToString());
            for (int i = 1; i <= 12; i++) names.Add("f" + i);
            foreach (var n in names) _keys[n] = Add(new KeyControl(), n);
            _current = this;
        }

        /// <summary>
        /// A key name this stub does not define gives null, unlike Unity, where looking up a
        /// control by a path that does not exist throws.
        /// </summary>
        public KeyControl this[string key] => _keys.TryGetValue(key, out var k) ? k : null;
        public KeyControl upArrowKey => _keys["upArrow"];
        public KeyControl downArrowKey => _keys["downArrow"];
        public KeyControl leftArrowKey => _keys["leftArrow"];
        public KeyControl rightArrowKey => _keys["rightArrow"];
        public KeyControl enterKey => _keys["enter"];
        public KeyControl numpadEnterKey => _keys["numpadEnter"];
        public KeyControl spaceKey => _keys["space"];
        public KeyControl escapeKey => _keys["escape"];
        public KeyControl backspaceKey => _keys["backspace"];
        public KeyControl periodKey => _keys["period"];
        public KeyControl numpadPeriodKey => _keys["numpadPeriod"];
        public KeyControl wKey => _keys["w"];
        public KeyControl aKey => _keys["a"];
        public KeyControl sKey => _keys["s"];
        public KeyControl dKey => _keys["d"];
        public KeyControl f1Key => _keys["f1"];
        public KeyControl f2Key => _keys["f2"];
        public KeyControl f3Key => _keys["f3"];
        public KeyControl f4Key => _keys["f4"];
        public KeyControl f5Key => _keys["f5"];
        public KeyControl f6Key => _keys["f6"];
        public KeyControl f7Key => _keys["f7"];
        public KeyControl f9Key => _keys["f9"];
        public KeyControl f10Key => _keys["f10"];
        public KeyControl f11Key => _keys["f11"];
        public KeyControl f12Key => _keys["f12"];
    }

    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> Pads = new List<Gamepad>();
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(Pads.Where(p => p.added).ToList());

        public Gamepad()
        {
            name = layout = "Gamepad";
            foreach (var n in new[] { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
                         "leftTrigger", "rightTrigger", "start", "select" })
                Add(new ButtonControl(), n);
            Add(new DpadControl(), "dpad").AddDirections(synthetic: false);
            // The stick has only four button directions here, so it reads -1, 0 or 1 per axis,
            // with diagonals scaled to length 1, instead of Unity's analog values.
            Add(new StickControl(), "leftStick").AddDirections(synthetic: true);
            Pads.Add(this);
        }

        ButtonControl B(string n) => (ButtonControl)TryGetChildControl(n);
        public ButtonControl buttonSouth => B("buttonSouth");
        public ButtonControl buttonEast => B("buttonEast");
        public ButtonControl startButton => B("start");
        public DpadControl dpad => (DpadControl)TryGetChildControl("dpad");
        public StickControl leftStick => (StickControl)TryGetChildControl("leftStick");
    }

    public class Joystick : InputDevice
    {
        public Joystick()
        {
            name = layout = "Joystick";
            Add(new ButtonControl(), "trigger");
            for (int i = 2; i <= 10; i++) Add(new ButtonControl(), "button" + i);
            Add(new StickControl(), "stick").AddDirections(synthetic: true);
            Add(new DpadControl(), "hat").AddDirections(synthetic: false);
        }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> All = new List<InputDevice>();
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(All.ToList());

        static InputSystem() => AddDevice(new Keyboard());

        public static T AddDevice<T>(T device) where T : InputDevice
        {
            device.added = true;
            All.Add(device);
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        /// <summary>
        /// Only clears enabled in this stub and raises no onDeviceChange; Unity also notifies
        /// listeners with a Disabled change, a value this stub's InputDeviceChange lacks.
        /// </summary>
        public static void DisableDevice(InputDevice device) => device.enabled = false;

        /// <summary>Makes sure the static keyboard exists before Keyboard.current is read.</summary>
        internal static void Touch() { }

        // When standard input is a terminal, typed keys press the keyboard's keys: one key a frame,
        // released on the next frame, and the next key pressed in the frame after that (so a key
        // typed twice is seen as two presses). As in the player, each typed key goes first to the UI
        // (UIToolkitLoop.KeyDown: the focused element, Tab, text fields); an Enter that went to the
        // focused element presses no key.
        static readonly System.Collections.Concurrent.ConcurrentQueue<ConsoleKeyInfo> Typed = new System.Collections.Concurrent.ConcurrentQueue<ConsoleKeyInfo>();
        static KeyControl _typedDown;
        static bool _reading;

        /// <summary>The stand-in's feed: a key typed at the terminal (the terminal reader hands on each one).</summary>
        public static void Type(ConsoleKeyInfo key) => Typed.Enqueue(key);

        /// <summary>Called by the frame loop at the start of each frame.</summary>
        internal static void Update()
        {
            if (!_reading && !Console.IsInputRedirected)
            {
                _reading = true;
                new System.Threading.Thread(ReadTerminal) { IsBackground = true, Name = "terminal keyboard" }.Start();
            }
            if (_typedDown != null) { _typedDown.Release(); _typedDown = null; return; }
            if (!Typed.TryDequeue(out var typed)) return;
            string name = typed.Key switch
            {
                ConsoleKey.UpArrow => "upArrow", ConsoleKey.DownArrow => "downArrow",
                ConsoleKey.LeftArrow => "leftArrow", ConsoleKey.RightArrow => "rightArrow",
                ConsoleKey.Enter => "enter", ConsoleKey.Escape => "escape", ConsoleKey.Backspace => "backspace",
                ConsoleKey.Spacebar => "space", ConsoleKey.OemPeriod => "period", ConsoleKey.Tab => "tab",
                >= ConsoleKey.F1 and <= ConsoleKey.F12 => "f" + (typed.Key - ConsoleKey.F1 + 1),
                >= ConsoleKey.A and <= ConsoleKey.Z => ((char)('a' + (typed.Key - ConsoleKey.A))).ToString(),
                >= ConsoleKey.D0 and <= ConsoleKey.D9 => ((char)('0' + (typed.Key - ConsoleKey.D0))).ToString(),
                _ => null,
            };
            if (name == null && char.IsControl(typed.KeyChar)) return;
            // KeyCode: a letter's or digit's is its character's code
            var code = name == "enter" ? KeyCode.Return : name?.Length == 1 ? (KeyCode)name[0] : Enum.TryParse(name, true, out KeyCode c) ? c : KeyCode.None;
            if (UIElements.UIToolkitLoop.KeyDown(code, typed.KeyChar, (typed.Modifiers & ConsoleModifiers.Shift) != 0)) return;
            if (name != null && Keyboard.current[name] is KeyControl k) { k.Press(); _typedDown = k; }
        }

        static void ReadTerminal()
        {
            try
            {
                while (true) Type(Console.ReadKey(intercept: true));
            }
            catch (InvalidOperationException) { }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl
    {
        internal float Value;
        public virtual float ReadValue() => Value;
    }

    public class ButtonControl : AxisControl
    {
        int _pressFrame = -1;
        public bool isPressed => Value > 0.5f;
        public bool wasPressedThisFrame => isPressed && _pressFrame == Time.frameCount;

        /// <summary>The stand-in's feed: presses or releases the control in this frame.</summary>
        public void Press() { if (!isPressed) _pressFrame = Time.frameCount; Value = 1f; }
        public void Release() => Value = 0f;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        ButtonControl Dir(string n) => (ButtonControl)TryGetChildControl(n);
        public ButtonControl up => Dir("up");
        public ButtonControl down => Dir("down");
        public ButtonControl left => Dir("left");
        public ButtonControl right => Dir("right");

        internal void AddDirections(bool synthetic)
        {
            foreach (var n in new[] { "up", "down", "left", "right" }) Add(new ButtonControl(), n).synthetic = synthetic;
        }

        public Vector2 ReadValue()
        {
            var v = new Vector2((right.isPressed ? 1 : 0) - (left.isPressed ? 1 : 0), (up.isPressed ? 1 : 0) - (down.isPressed ? 1 : 0));
            return v.sqrMagnitude > 1 ? v / v.magnitude : v;
        }
    }

    public class DpadControl : Vector2Control { }
    public class StickControl : Vector2Control { }
}
