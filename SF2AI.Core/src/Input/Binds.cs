/*
 * Turns raw Unity Input System devices into PadButtons for up to two player slots.
 * ControllerMapping says which control paths feed each action and how analog directions are
 * quantized. SocdResolver cleans up opposite directions held together. InputBindingService owns
 * the slots and a per-DeviceKey mapping table that it persists as JSON, and it chains Read →
 * MappingFor → ReadRaw → SocdResolver.Resolve each tick. The constructor subscribes to
 * InputSystem.onDeviceChange, and Dispose must be called to unsubscribe. Mappings are keyed by
 * DeviceKey, so devices that produce the same key share one mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace SF2AI.Core.Input {
    /// <summary>
    /// 디바이스 하나가 어떻게 <see cref="PadButtons"/>로 읽히는가.
    ///
    /// Unity의 Input Actions를 쓰지 않고 디바이스의 컨트롤 경로를 직접 읽는다.
    /// </summary>
    [Serializable]
    public sealed class ControllerMapping {
        /// <summary>"Keyboard:Keyboard" 같은 식별자. 키가 곧 기록의 키다.</summary>
        public string DeviceKey;
        /// <summary>기본 매핑 이름(keyboard/gamepad/stick).</summary>
        public string Preset;
        public SocdMode Socd;
        /// <summary>
        /// 액션 → "leftShoulder"처럼 디바이스 기준 상대 컨트롤 경로.
        /// </summary>
        public Dictionary<string, string> Buttons = new Dictionary<string, string>();
        /// <summary>방향 컨트롤. 키보드는 위/아래/왼쪽/오른쪽 키 순서, 그 밖은 dpad/stick/hat.</summary>
        public List<string> DirectionControls = new List<string>();
        /// <summary>
        /// StickToDirections raises any dead zone below 0.01 to 0.01.
        /// </summary>
        public float DeadZone = 0.35f;
        /// <summary>대각으로 인식하는 각도 폭. 대각 중심 양쪽으로 절반씩.</summary>
        public float DiagonalDegrees = 45f;

        /// <summary>
        /// Parallel to ActionButtons: Actions[i] is read into ActionButtons[i]. DefaultMapping's
        /// Map also assigns paths in this order.
        /// </summary>
        public static readonly PadAction[] Actions = {
            PadAction.LP, PadAction.MP, PadAction.HP,
            PadAction.LK, PadAction.MK, PadAction.HK, PadAction.Coin, PadAction.Start,
        };
        public static readonly PadButtons[] ActionButtons = {
            PadButtons.LP, PadButtons.MP, PadButtons.HP,
            PadButtons.LK, PadButtons.MK, PadButtons.HK, PadButtons.Coin, PadButtons.Start,
        };

        /// <summary>
        /// A missing action yields an empty path, which Pressed treats as never pressed.
        /// </summary>
        public string Get(PadAction a) => Buttons.TryGetValue(a.ToString(), out var v) ? v : "";
        public void Set(PadAction a, string controlPath) => Buttons[a.ToString()] = controlPath ?? "";

        /// <summary>
        /// MemberwiseClone shares the collections, so both are copied here. Editing the clone then
        /// leaves the stored mapping untouched until SetMapping replaces it.
        /// </summary>
        public ControllerMapping Clone() {
            var m = (ControllerMapping)MemberwiseClone();
            m.Buttons = new Dictionary<string, string>(Buttons);
            m.DirectionControls = new List<string>(DirectionControls);
            return m;
        }

        /// <summary>
        /// 아날로그 입력을 8방향으로 양자화한다. 데드존 미만이면 입력 없음.
        /// </summary>
        public static PadButtons StickToDirections(Vector2 v, float deadZone, float diagonalDegrees) {
            // Example: (0.3, 0.3) has magnitude about 0.42, which passes a 0.35 dead zone. Its
            // angle is 45°, so it returns Up|Right.
            if (v.magnitude < Mathf.Max(0.01f, deadZone)) return PadButtons.None;

            var angle = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
            // Normalizes the angle to [0, 360) so the sector tests below can use plain
            // comparisons.
            if (angle < 0) angle += 360;

            // 대각선 중심 4개에서 diagonalDegrees의 절반 이내면 대각이다.
            // 그 밖은 직선이다.
            var half = Mathf.Clamp(diagonalDegrees, 1f, 89f) * 0.5f;
            float[] diagonals = { 45f, 135f, 225f, 315f };
            foreach (var d in diagonals) {
                if (Mathf.Abs(Mathf.DeltaAngle(angle, d)) <= half) {
                    var vertical = d < 180 ? PadButtons.Up : PadButtons.Down;
                    // Diagonals at 45° and 315° pair with Right, and those at 135° and 225° pair
                    // with Left.
                    return vertical | ((d < 90 || d > 270) ? PadButtons.Right : PadButtons.Left);
                }
            }
            // These checks cover the straight sectors left over after the diagonal test, with
            // edges at 45/135/225/315.
            if (angle >= 315 || angle < 45) return PadButtons.Right;
            if (angle >= 135 && angle < 225) return PadButtons.Left;
            return angle < 135 ? PadButtons.Up : PadButtons.Down;
        }
    }

    /// <summary>
    /// 반대 방향 동시 입력(SOCD) 정리.
    ///
    /// 좌우 동시: 중립, LastWins면 마지막에 누른 쪽.
    /// 상하 동시: UpWins면 위, LastWins면 마지막에 누른 쪽, 그 밖은 중립.
    /// </summary>
    public sealed class SocdResolver {
        /// <summary>
        /// Raw state from the previous call, used to detect presses that begin on this call. Each
        /// slot has its own resolver, so this history follows one device stream.
        /// </summary>
        PadButtons _prev;
        PadButtons _lastH, _lastV;

        public PadButtons Resolve(PadButtons raw, SocdMode mode) {
            // If Left and Right both start on the same call, Right is checked later and becomes
            // _lastH. The same applies to Down over Up.
            var newly = raw & ~_prev;
            _prev = raw;
            if (newly.Has(PadButtons.Left)) _lastH = PadButtons.Left;
            if (newly.Has(PadButtons.Right)) _lastH = PadButtons.Right;
            if (newly.Has(PadButtons.Up)) _lastV = PadButtons.Up;
            if (newly.Has(PadButtons.Down)) _lastV = PadButtons.Down;

            var o = raw;
            // Example: Left has been held and Right is pressed now. Under LastWins the result is
            // Right only; under any other mode, horizontal becomes neutral.
            if ((o & (PadButtons.Left | PadButtons.Right)) == (PadButtons.Left | PadButtons.Right)) {
                o &= ~(PadButtons.Left | PadButtons.Right);
                if (mode == SocdMode.LastWins) o |= _lastH;
            }
            if ((o & (PadButtons.Up | PadButtons.Down)) == (PadButtons.Up | PadButtons.Down)) {
                o &= ~(PadButtons.Up | PadButtons.Down);
                // NeutralUpPriority keeps Up when both vertical directions are held; modes other
                // than it and LastWins leave vertical neutral.
                if (mode == SocdMode.NeutralUpPriority) o |= PadButtons.Up;
                else if (mode == SocdMode.LastWins) o |= _lastV;
            }
            return o;
        }
    }

    /// <summary>
    /// 슬롯에 장치를 배정하고 매핑을 관리한다. UI는 이것만 본다.
    /// </summary>
    public sealed class InputBindingService : IDisposable {
        /// <summary>
        /// _socd is initialized with exactly two resolvers, so it must grow together with this
        /// count.
        /// </summary>
        public const int Slots = 2;

        readonly string _path;
        readonly Dictionary<string, ControllerMapping> _mappings = new Dictionary<string, ControllerMapping>();
        readonly InputDevice[] _slots = new InputDevice[Slots];
        /// <summary>
        /// Marks a slot held only temporarily, as the keyboard is at startup. PollJoin lets a
        /// joining device take such a slot, and Assign clears the flag.
        /// </summary>
        readonly bool[] _provisional = new bool[Slots];
        readonly SocdResolver[] _socd = { new SocdResolver(), new SocdResolver() };
        /// <summary>
        /// Unslotted devices whose Start was down at the last PollJoin. Only a release followed by
        /// a new press triggers a join.
        /// </summary>
        readonly HashSet<InputDevice> _startHeld = new HashSet<InputDevice>();

        public static string DefaultPath => Path.Combine(Application.persistentDataPath, "controls.json");

        static readonly JsonSerializerSettings Json = new JsonSerializerSettings {
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
            Formatting = Formatting.Indented,
        };

        /// <summary>
        /// Saved mappings load before the keyboard claims P1 provisionally, so the keyboard's
        /// stored mapping is already in place.
        /// </summary>
        public InputBindingService(string path = null, bool keyboardJoinsP1 = true) {
            _path = path ?? DefaultPath;
            Load();
            InputSystem.onDeviceChange += OnDeviceChange;
            if (keyboardJoinsP1 && Keyboard.current != null) {
                _slots[0] = Keyboard.current;
                _provisional[0] = true; // 패드가 들어오면 내주는 임시 배정
            }
        }

        /// <summary>슬롯·매핑·장치 목록이 바뀌면 발화. UI는 이것만 구독한다.</summary>
        public event Action Changed;

        /// <summary>
        /// Builds a new filtered list on every access.
        /// </summary>
        public IReadOnlyList<InputDevice> Devices =>
            InputSystem.devices.Where(IsPlayable).ToList();

        public InputDevice SlotDevice(int slot) => _slots[slot];
        public bool IsProvisional(int slot) => _provisional[slot];
        public int SlotOf(InputDevice d) => Array.IndexOf(_slots, d);

        public static bool IsPlayable(InputDevice d) =>
            d is Gamepad || d is Joystick || d is Keyboard;

        /// <summary>
        /// Gamepads are keyed by their concrete type name. The product name is used when present,
        /// and the layout otherwise.
        /// </summary>
        public static string DeviceKey(InputDevice d) {
            var kind = d is Gamepad ? d.GetType().Name
                : d is Joystick ? nameof(Joystick)
                : d is Keyboard ? nameof(Keyboard)
                : d.GetType().Name;
            var name = string.IsNullOrEmpty(d.description.product) ? d.layout : d.description.product;
            return kind + ":" + name;
        }

        /// <summary>
        /// Clearing the device from every other slot first keeps one device in at most one slot.
        /// Assign does not save; only mappings are persisted.
        /// </summary>
        public void Assign(int slot, InputDevice d) {
            for (int i = 0; i < Slots; i++)
                if (_slots[i] == d) _slots[i] = null; // 한 장치는 한 슬롯
            _slots[slot] = d;
            _provisional[slot] = false;
            Debug.Log($"[SF2AI] P{slot + 1} <- {(d == null ? "none" : DeviceKey(d))}");
            Changed?.Invoke();
        }

        public void Unassign(int slot) => Assign(slot, null);

        /// <summary>
        /// The default mapping created here is cached in memory and is written to disk only on the
        /// next Save.
        /// </summary>
        public ControllerMapping MappingFor(InputDevice d) {
            var key = DeviceKey(d);
            if (!_mappings.TryGetValue(key, out var m)) {
                m = DefaultMapping(d);
                _mappings[key] = m;
            }
            return m;
        }

        /// <summary>
        /// Overwrites DeviceKey from the device itself, replaces the table entry, writes the whole
        /// table and raises Changed.
        /// </summary>
        public void SetMapping(InputDevice d, ControllerMapping m) {
            m.DeviceKey = DeviceKey(d);
            _mappings[m.DeviceKey] = m;
            Save();
            Changed?.Invoke();
        }

        /// <summary>입력 감지한 컨트롤 하나를 바인딩한다.</summary>
        public void Bind(InputDevice d, PadAction a, string controlPath) {
            // Working on a clone means the stored object is replaced rather than mutated, and
            // SetMapping then saves it.
            var m = MappingFor(d).Clone();
            m.Set(a, controlPath);
            SetMapping(d, m);
        }

        /// <summary>장치의 기본 매핑으로 되돌리고 저장한다.</summary>
        public void ResetToPreset(InputDevice d) => SetMapping(d, DefaultMapping(d));

        /// <summary>
        /// 장치 종류별 기본 매핑.
        ///
        /// 키보드: 방향키, U I O = LP MP HP, J K L = LK MK HK, 5 = 코인, 1 = 스타트.
        /// 패드: West North RB = LP MP HP, South East RT = LK MK HK.
        /// </summary>
        public static ControllerMapping DefaultMapping(InputDevice d) {
            // The paths passed to Map follow the Actions order: LP, MP, HP, LK, MK, HK, Coin,
            // Start.
            var m = new ControllerMapping { DeviceKey = DeviceKey(d) };
            if (d is Keyboard) {
                m.Preset = "keyboard";
                m.DirectionControls = new List<string> { "upArrow", "downArrow", "leftArrow", "rightArrow" };
                Map(m, "u", "i", "o", "j", "k", "l", "5", "1");
            } else if (d is Gamepad) {
                m.Preset = "gamepad";
                m.DirectionControls = new List<string> { "dpad", "leftStick" };
                Map(m, "buttonWest", "buttonNorth", "rightShoulder",
                       "buttonSouth", "buttonEast", "rightTrigger", "select", "start");
            } else {
                // 게임패드로 인식되지 않는 조이스틱.
                m.Preset = "stick";
                m.DirectionControls = new List<string> { "hat", "stick" };
                Map(m, "trigger", "button2", "button3", "button4", "button5", "button6", "button9", "button10");
            }
            return m;
        }

        static void Map(ControllerMapping m, params string[] paths) {
            for (int i = 0; i < paths.Length; i++) m.Set(ControllerMapping.Actions[i], paths[i]);
        }

        // ---- 읽기 ----

        /// <summary>슬롯의 이번 틱 입력(SOCD 정리 후).</summary>
        public PadButtons Read(int slot) {
            var d = _slots[slot];
            // A device that has left the system reads as no input. Its slot keeps the device until
            // OnDeviceChange clears it.
            if (d == null || !d.added) return PadButtons.None;
            var m = MappingFor(d);
            // Each call advances the slot's SOCD history, so Read should be called once per slot
            // per tick.
            return _socd[slot].Resolve(ReadRaw(d, m), m.Socd);
        }

        public static PadButtons ReadRaw(InputDevice d, ControllerMapping m) {
            var o = PadButtons.None;
            for (int i = 0; i < ControllerMapping.Actions.Length; i++) {
                if (Pressed(d, m.Get(ControllerMapping.Actions[i])))
                    o |= ControllerMapping.ActionButtons[i];
            }
            // Keyboard directions are four digital keys indexed up/down/left/right. The vector
            // path below is skipped for them.
            if (d is Keyboard) {
                var keys = new[] { PadButtons.Up, PadButtons.Down, PadButtons.Left, PadButtons.Right };
                for (int i = 0; i < 4 && i < m.DirectionControls.Count; i++)
                    if (Pressed(d, m.DirectionControls[i])) o |= keys[i];
                return o;
            }
            // 방향 컨트롤은 모두 OR로 합친다. dpad는 데드존 0.5·대각 45도 고정,
            // stick/hat은 매핑의 데드존과 대각 폭으로 양자화한다.
            foreach (var path in m.DirectionControls) {
                // A path that does not resolve, or does not resolve to a Vector2Control, adds
                // nothing. A DpadControl is a Vector2Control.
                var c = d.TryGetChildControl(path);
                if (c is Vector2Control v2) {
                    var v = v2.ReadValue();
                    bool exact = c is DpadControl;
                    o |= exact
                        ? ControllerMapping.StickToDirections(v, 0.5f, 45f)
                        : ControllerMapping.StickToDirections(v, m.DeadZone, m.DiagonalDegrees);
                }
            }
            return o;
        }

        static bool Pressed(InputDevice d, string path) {
            if (string.IsNullOrEmpty(path)) return false;
            var c = d.TryGetChildControl(path);
            if (c is ButtonControl b) return b.isPressed;
            // An axis such as a trigger counts as pressed above half travel. For example, 0.6 is
            // pressed and 0.5 is not.
            if (c is AxisControl a) return a.ReadValue() > 0.5f;
            return false;
        }

        /// <summary>
        /// 슬롯이 없는 디바이스가 Start를 누른 순간 슬롯을 얻는다.
        /// 얻은 슬롯 번호를 돌려주고, 없으면 -1.
        /// </summary>
        public int PollJoin() {
            // Example: the keyboard holds slot 0 provisionally and a gamepad presses Start. Slot 0
            // passes the check, the pad takes it, and the keyboard is left unslotted, so it can
            // later join slot 1 with its own Start.
            foreach (var d in Devices) {
                if (SlotOf(d) >= 0) continue;
                var start = Pressed(d, MappingFor(d).Get(PadAction.Start));
                bool wasHeld = _startHeld.Contains(d);
                if (start) _startHeld.Add(d); else _startHeld.Remove(d);
                // Proceeds only on the rising edge of Start. A device with no free or provisional
                // slot is skipped and the scan moves to the next device.
                if (!start || wasHeld) continue;
                for (int i = 0; i < Slots; i++) {
                    // 슬롯이 비었거나 임시 배정(키보드)이면 넘겨받는다 —
                    // 자기 패드로 바로 시작할 수 있어야 한다.
                    if (_slots[i] == null || _provisional[i]) { Assign(i, d); return i; }
                }
            }
            return -1;
        }

        // ---- 바인딩 감지 ----

        /// <summary>이번 프레임에 눌린 버튼 하나. 합성·노이즈 컨트롤과 방향 성분은 무시한다.</summary>
        public static string FirstPressedControl(InputDevice d) {
            // Returns the first match in allControls order, so only one control is reported even
            // if several went down in the same frame.
            foreach (var c in d.allControls) {
                if (c.synthetic || c.noisy) continue;
                if (!(c is ButtonControl b)) continue;
                // Skipping direction components keeps d-pad or stick directions from being
                // captured as button bindings.
                if (c.parent is Vector2Control) continue; // Up/Down/Left/Right 성분
                if (b.wasPressedThisFrame) return RelativePath(d, c);
            }
            return null;
        }

        /// <summary>
        /// Strips the device path and the following slash. For example, "/Keyboard/u" under
        /// "/Keyboard" becomes "u", which is the form TryGetChildControl accepts.
        /// </summary>
        static string RelativePath(InputDevice d, InputControl c) =>
            c.path.Substring(d.path.Length + 1);

        // ---- 디바이스 추가/제거 ----

        void OnDeviceChange(InputDevice d, InputDeviceChange change) {
            // A lost device leaves its slot, but its mapping stays cached and reapplies if the
            // same DeviceKey returns.
            if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected) {
                for (int i = 0; i < Slots; i++)
                    if (_slots[i] == d) _slots[i] = null;
                Debug.Log($"[SF2AI] device removed: {DeviceKey(d)}");
                Changed?.Invoke();
            } else if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected) {
                Debug.Log($"[SF2AI] device added: {DeviceKey(d)}");
                Changed?.Invoke(); // 목록 갱신. 슬롯은 사용자가 고른다.
            }
        }

        // ---- 저장/불러오기 ----

        void Load() {
            // Any read or parse failure only logs, and the presets are used. Entries without a
            // DeviceKey are skipped, and a later entry with the same key overwrites an earlier
            // one.
            try {
                if (!File.Exists(_path)) return;
                var list = JsonConvert.DeserializeObject<List<ControllerMapping>>(File.ReadAllText(_path), Json);
                if (list != null)
                    foreach (var m in list)
                        if (!string.IsNullOrEmpty(m.DeviceKey)) _mappings[m.DeviceKey] = m;
            } catch (Exception e) {
                Debug.LogWarning($"[SF2AI] controls.json unreadable, using presets: {e.Message}");
            }
        }

        public void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Writes every cached mapping, including defaults that MappingFor created without
                // explicit binding.
                File.WriteAllText(_path, JsonConvert.SerializeObject(_mappings.Values.ToList(), Json));
            } catch (Exception e) {
                Debug.LogWarning($"[SF2AI] controls.json not saved: {e.Message}");
            }
        }

        public void Dispose() => InputSystem.onDeviceChange -= OnDeviceChange;
    }
}
