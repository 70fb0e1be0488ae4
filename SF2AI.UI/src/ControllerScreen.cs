/*
 * Two screens for controllers: a list of devices showing each one's player slot and mapping
 * preset, and an editor for a single device. The list rebuilds whenever the binding service raises
 * Changed while it is shown. The editor builds its rows once, with a parallel _adjust list for ◀
 * ▶, and Refresh rewrites their labels. Value edits take Mapping.Clone(), change one field and
 * pass it to SetMapping. Button capture begins in StartCapture; Tick then polls the device each
 * frame, binds the first pressed control, and menu commands are dropped until the frame after.
 */
using System.Collections.Generic;
using SF2AI.Core.Input;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

namespace SF2AI.UI
{
    /// <summary>컨트롤러 탭: 연결/배정 상태 + 장치별 버튼 매핑.</summary>
    public sealed class ControllerScreen : Screen
    {
        private readonly VisualElement _list;
        private readonly InputBindingService _svc;

        public ControllerScreen() : base("Controllers")
        {
            _svc = ControllerHub.Service;
            Root.AddToClassList("page");
            Root.Add(Title("컨트롤러"));
            var hint = new Label("아무 장치에서 스타트를 누르면 빈 자리(P1/P2)에 배정됩니다. 장치를 골라 버튼 매핑을 바꿉니다.");
            hint.AddToClassList("page-body");
            Root.Add(hint);
            _list = new VisualElement();
            Root.Add(_list);
        }

        public override void OnEnter()
        {
            // Rebuilt on entry to pick up changes made on DeviceMappingScreen. Subscribed on each
            // entry and removed in OnExit (also when covered), so only the shown screen rebuilds.
            _svc.Changed += Rebuild;
            Rebuild();
            base.OnEnter();
        }

        /// <summary>
        /// Unsubscribing here pairs with the subscription in OnEnter, so repeated entries do not
        /// stack handlers.
        /// </summary>
        public override void OnExit() => _svc.Changed -= Rebuild;

        private void Rebuild()
        {
            var index = Menu?.Index ?? 0;
            _list.Clear();
            Menu = new MenuList();
            foreach (var dev in _svc.Devices)
            {
                var slot = _svc.SlotOf(dev);
                // A slot below 0 means unassigned and shows a dash. A provisional assignment is
                // marked as such.
                var status = slot >= 0
                    ? $"P{slot + 1}{(_svc.IsProvisional(slot) ? "(임시)" : "")}" : "—";
                _list.Add(Menu.Add(MenuButton($"{status}   {dev.displayName}   [{_svc.MappingFor(dev).Preset}]"),
                    () => Router.Push(new DeviceMappingScreen(dev))));
            }
            _list.Add(Menu.Add(MenuButton("◀ 뒤로"), () => Router.Back()));
            // The cursor is kept across rebuilds and clamped to the new device count.
            Menu.Select(UnityEngine.Mathf.Clamp(index, 0, Menu.Count - 1));
        }
    }

    /// <summary>장치 하나의 버튼 매핑 화면. "확인 = 캡처 시작" → 5초 안에 누른 버튼을
    /// raw 컨트롤 경로로 기록한다. Esc 또는 시간 초과 시 캡처를 취소한다.</summary>
    public sealed class DeviceMappingScreen : Screen
    {
        private const float CaptureSeconds = 5f;
        private readonly InputDevice _device;
        private readonly InputBindingService _svc;
        private readonly Label _status;
        private Button _slotButton;
        private Button _socdButton;
        private Button _deadButton;
        private Button _diagButton;
        private readonly List<System.Action<int>> _adjust = new List<System.Action<int>>();
        private readonly Button[] _actionButtons = new Button[ControllerMapping.Actions.Length];
        private int _capturing = -1; // ControllerMapping index being captured, -1 = idle
        private float _captureUntil;
        /// <summary>
        /// Menu commands are dropped up to and including this frame number.
        /// </summary>
        private int _ignoreUntilFrame;

        public DeviceMappingScreen(InputDevice device) : base("DeviceMapping")
        {
            _device = device;
            _svc = ControllerHub.Service;
            Root.AddToClassList("page");
            Root.Add(Title(device.displayName));
            _status = new Label();
            _status.AddToClassList("hint");
            Root.Add(_status);
            var box = new VisualElement();
            Root.Add(box);
            Menu = new MenuList();
            // Confirm and ◀ ▶ both cycle the slot forward, because the direction argument is
            // ignored.
            _slotButton = Row(box, () => CycleSlot(), d => CycleSlot());
            for (var i = 0; i < ControllerMapping.Actions.Length; i++)
            {
                // A copy per iteration: a lambda capturing the for variable would see its final
                // value.
                var idx = i;
                _actionButtons[i] = Row(box, () => StartCapture(idx), null);
            }
            _socdButton = Row(box, () => ChangeSocd(1), ChangeSocd);
            _deadButton = Row(box, () => ChangeDead(1), ChangeDead);
            _diagButton = Row(box, () => ChangeDiag(1), ChangeDiag);
            Row(box, () => { _svc.ResetToPreset(_device); Refresh(); }, null).text = "기본 프리셋으로 되돌리기";
            Row(box, () => Router.Back(), null).text = "◀ 뒤로";
            Refresh();
        }

        public bool Capturing => _capturing >= 0;
        public ControllerMapping Mapping => _svc.MappingFor(_device);

        /// <summary>
        /// Every row on this screen is created here, adding to the menu and to _adjust in the same
        /// order, so Menu.Index also indexes _adjust in OnCommand.
        /// </summary>
        private Button Row(VisualElement parent, System.Action submit, System.Action<int> adjust)
        {
            var b = MenuButton("");
            b.AddToClassList("mapping-row");
            parent.Add(Menu.Add(b, submit));
            _adjust.Add(adjust);
            return b;
        }

        private void Refresh()
        {
            var m = Mapping;
            var slot = _svc.SlotOf(_device);
            _slotButton.text = $"배정: {(slot >= 0 ? "P" + (slot + 1) : "없음")}   (◀ ▶ 변경)";
            for (var i = 0; i < ControllerMapping.Actions.Length; i++)
            {
                var a = ControllerMapping.Actions[i];
                var c = m.Get(a);
                // The row being captured shows a prompt instead of its current binding. An empty
                // binding shows as none.
                _actionButtons[i].text = _capturing == i
                    ? $"{Label(a)}:  … 버튼을 누르세요"
                    : $"{Label(a)}:  {(string.IsNullOrEmpty(c) ? "(없음)" : c)}";
            }
            _socdButton.text = $"SOCD: {SocdLabel(m.Socd)}";
            _deadButton.text = $"아날로그 데드존: {m.DeadZone:0.00}";
            _diagButton.text = $"대각선 각도 구간: {m.DiagonalDegrees:0}°";
            _status.text = _capturing >= 0
                ? $"{CaptureSeconds:0}초 안에 {_device.displayName}의 버튼을 누르세요 (Esc 취소)"
                : "확인 = 지정/변경, ◀ ▶ = 값 조절, 취소 = 뒤로";
        }

        private static string Label(PadAction a) => a switch
        {
            PadAction.LP => "약P",
            PadAction.MP => "중P",
            PadAction.HP => "강P",
            PadAction.LK => "약K",
            PadAction.MK => "중K",
            PadAction.HK => "강K",
            PadAction.Coin => "코인",
            _ => "스타트",
        };

        private static string SocdLabel(SocdMode s) => s switch
        {
            SocdMode.NeutralUpPriority => "좌+우 = 중립, 위+아래 = 위",
            SocdMode.LastWins => "나중에 누른 방향 우선",
            _ => "좌+우 = 중립, 위+아래 = 중립",
        };

        private void CycleSlot()
        {
            var s = _svc.SlotOf(_device);
            var next = s < 0 ? 0 : s == 0 ? 1 : -1; // 미배정 -> P1 -> P2 -> 미배정
            // Unassign takes the slot number, not the device.
            if (next < 0)
                _svc.Unassign(s);
            else
                _svc.Assign(next, _device);
            Refresh();
        }

        private void ChangeSocd(int dir)
        {
            // The stored mapping is changed through SetMapping with an edited Clone result, not in
            // place.
            var m = Mapping.Clone();
            var count = System.Enum.GetValues(typeof(SocdMode)).Length;
            // The wrap relies on SocdMode values running from 0 to count - 1. For example, dir =
            // -1 from value 0 gives count - 1.
            m.Socd = (SocdMode)(((int)m.Socd + dir + count) % count);
            _svc.SetMapping(_device, m);
            Refresh();
        }

        private void ChangeDead(int dir)
        {
            var m = Mapping.Clone();
            m.DeadZone = UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.Round((m.DeadZone + 0.05f * dir) * 100f) / 100f, 0.05f, 0.9f);
            _svc.SetMapping(_device, m);
            Refresh();
        }

        private void ChangeDiag(int dir)
        {
            var m = Mapping.Clone();
            // Steps of 5 degrees, clamped to 15–75.
            m.DiagonalDegrees = UnityEngine.Mathf.Clamp(m.DiagonalDegrees + 5f * dir, 15f, 75f);
            _svc.SetMapping(_device, m);
            Refresh();
        }

        public void StartCapture(int actionIndex)
        {
            _capturing = actionIndex;
            // The deadline uses unscaled time, so a changed time scale does not stretch the
            // 5-second window.
            _captureUntil = UnityEngine.Time.unscaledTime + CaptureSeconds;
            Refresh();
        }

        public override void Tick()
        {
            if (_capturing < 0)
                return;
            var kb = Keyboard.current;
            // Capture is cancelled on timeout or on Esc. Esc does not cancel when the device being
            // mapped is itself a keyboard, so Esc can then be captured as a binding.
            if (UnityEngine.Time.unscaledTime > _captureUntil
                || (kb != null && kb.escapeKey.wasPressedThisFrame && !(_device is Keyboard)))
            {
                _capturing = -1;
                Refresh();
                return;
            }
            // When nothing is pressed, the poll repeats next frame until the deadline.
            var captured = InputBindingService.FirstPressedControl(_device);
            if (captured == null)
                return;
            _svc.Bind(_device, ControllerMapping.Actions[_capturing], captured);
            UnityEngine.Debug.Log($"[SF2AI] bind {_device.displayName} {ControllerMapping.Actions[_capturing]} = {captured}");
            _capturing = -1;
            _ignoreUntilFrame = UnityEngine.Time.frameCount + 1; // 캡처한 버튼이 곧바로 메뉴 입력으로 처리되지 않도록 다음 프레임까지 무시
            Refresh();
        }

        public override void OnCommand(MenuCommand cmd)
        {
            // During capture, and through the frame after a binding, commands are dropped so the
            // captured press does not also act on the menu.
            if (_capturing >= 0 || UnityEngine.Time.frameCount <= _ignoreUntilFrame)
                return;
            if (cmd == MenuCommand.Left || cmd == MenuCommand.Right)
                if (_adjust[Menu.Index] != null)
                {
                    _adjust[Menu.Index](cmd == MenuCommand.Right ? 1 : -1);
                    return;
                }
            base.OnCommand(cmd);
        }
    }
}
