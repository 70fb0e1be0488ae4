/*
 * A two-pane flex container with a draggable handle between the panes. The constructor adds first,
 * handle and second as children, gives both panes flex-basis 0 so their sizes follow flexGrow, and
 * restores the saved ratio from PlayerPrefs or falls back to the default. Every Ratio assignment
 * clamps to 0..1, re-applies flexGrow, display and minimum sizes through ApplyFlex, and raises
 * RatioChanged. Pressing the handle captures the pointer and each move turns its position into a
 * ratio limited by the minimum sizes; release or loss of capture ends the drag and saves, and a
 * double-click resets to the default.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>
    /// 맞닿은 두 패널 사이를 끌어서 크기를 조정하는 분할판.
    ///
    /// 핸들은 레이아웃 안의 일반 요소이고, 자식 크기는 flex-grow 비율로 나누며,
    /// 비율은 PlayerPrefs에 키 단위로 저장한다.
    /// 한쪽을 접어 다른 패널이 전체를 쓰게 할 수도 있다.
    /// </summary>
    public sealed class SplitPane : VisualElement
    {
        public const float HandleSize = 6f;
        public const string HandleClass = "split-handle";
        /// <summary>
        /// True stacks the panes top and bottom and measures along height; false lays them side by
        /// side and measures along width.
        /// </summary>
        private readonly bool _vertical;
        private readonly VisualElement _handle;
        private float _ratio;
        private bool _dragging, _firstCollapsed, _secondCollapsed;
        /// <summary>
        /// -1 means no pointer is being tracked.
        /// </summary>
        private int _pointerId = -1;

        public SplitPane(string prefsKey, bool vertical, float defaultRatio,
            float minFirst, float minSecond, VisualElement first, VisualElement second)
        {
            PrefsKey = prefsKey;
            _vertical = vertical;
            DefaultRatio = defaultRatio;
            MinFirst = minFirst;
            MinSecond = minSecond;
            First = first;
            Second = second;

            AddToClassList("split");
            AddToClassList(vertical ? "split-vertical" : "split-horizontal");
            style.flexDirection = vertical ? FlexDirection.Column : FlexDirection.Row;
            style.flexGrow = 1f;
            style.flexShrink = 1f;

            foreach (var pane in new[] { first, second })
            {
                pane.AddToClassList("split-pane");
                pane.style.flexShrink = 1f;
                // With a basis of 0, the grow values act as plain proportions: ratio 0.3 gives the
                // first pane 0.3 and the second 0.7 of the space.
                pane.style.flexBasis = 0f;
                pane.style.overflow = Overflow.Hidden;
            }

            _handle = new VisualElement { name = prefsKey + "-handle" };
            _handle.AddToClassList(HandleClass);
            _handle.AddToClassList(vertical ? "split-handle-v" : "split-handle-h");
            // The handle has a fixed thickness only along the split axis, and flexShrink 0 keeps
            // layout from squeezing it.
            if (vertical) { _handle.style.height = HandleSize; } else { _handle.style.width = HandleSize; }
            _handle.style.flexShrink = 0f;

            Add(first);
            Add(_handle);
            Add(second);

            _handle.RegisterCallback<PointerDownEvent>(OnDown);
            _handle.RegisterCallback<PointerMoveEvent>(OnMove);
            _handle.RegisterCallback<PointerUpEvent>(OnUp);
            // Ends the drag and saves when capture is lost some other way; after OnUp has already
            // ended the drag, EndDrag returns at once.
            _handle.RegisterCallback<PointerCaptureOutEvent>(_ => EndDrag(save: true));

            // Runs before layout exists, so the stored value is only clamped to 0..1, not to the
            // minimum sizes. RatioChanged fires here before any caller can subscribe.
            Ratio = PlayerPrefs.HasKey(PrefsKey) ? PlayerPrefs.GetFloat(PrefsKey) : defaultRatio;
        }

        public string PrefsKey { get; }
        public float DefaultRatio { get; }
        /// <summary>첫 패널(왼쪽/위)의 최소 크기(px).</summary>
        public float MinFirst { get; }
        /// <summary>두 번째 패널(오른쪽/아래)의 최소 크기(px).</summary>
        public float MinSecond { get; }
        public VisualElement First { get; }
        public VisualElement Second { get; }
        public VisualElement Handle => _handle;
        /// <summary>사용자가 핸들을 끄는 중.</summary>
        public bool IsDragging => _dragging;

        /// <summary>비율이 설정될 때 발생한다.</summary>
        public event Action<float> RatioChanged;

        /// <summary>첫 패널이 차지하는 비율(0~1). 나머지는 두 번째 패널이 쓴다.</summary>
        public float Ratio
        {
            get => _ratio;
            set
            {
                // Limits only to 0..1; minimum sizes are enforced by ClampRatio callers and by the
                // minWidth/minHeight styles.
                _ratio = Mathf.Clamp01(value);
                ApplyFlex();
                RatioChanged?.Invoke(_ratio);
            }
        }

        /// <summary>분할 방향 길이(px). 핸들 두께 6px은 ClampRatio 안에서 뺀다.</summary>
        private float Length => _vertical ? layout.height : layout.width;

        // ── 접기 ────────────────────────────────────────────────────────────
        // 접힌 쪽은 display:none이 되고, 한쪽이라도 접히면 핸들도 사라진다.

        /// <summary>첫 패널을 완전히 접어 두 번째 패널만 보인다.</summary>
        public bool FirstCollapsed
        {
            get => _firstCollapsed;
            set { _firstCollapsed = value; ApplyFlex(); }
        }

        /// <summary>두 번째 패널을 완전히 접어 첫 패널만 보인다.</summary>
        public bool SecondCollapsed
        {
            get => _secondCollapsed;
            set { _secondCollapsed = value; ApplyFlex(); }
        }

        /// <summary>양쪽이 모두 접힌 상태.</summary>
        public bool FullyCollapsed => _firstCollapsed && _secondCollapsed;

        private void ApplyFlex()
        {
            First.style.display = _firstCollapsed ? DisplayStyle.None : DisplayStyle.Flex;
            Second.style.display = _secondCollapsed ? DisplayStyle.None : DisplayStyle.Flex;
            // The handle is hidden whenever either side is collapsed, which also stops dragging
            // from starting.
            _handle.style.display = (_firstCollapsed || _secondCollapsed) ? DisplayStyle.None : DisplayStyle.Flex;
            // When the partner is collapsed, the visible pane gets grow 1 so it fills the whole
            // space regardless of the ratio.
            First.style.flexGrow = _secondCollapsed ? 1f : _ratio;
            Second.style.flexGrow = _firstCollapsed ? 1f : 1f - _ratio;
            if (_vertical)
            {
                // A collapsed pane's minimum drops to 0 so it reserves no space.
                First.style.minHeight = _firstCollapsed ? 0f : MinFirst;
                Second.style.minHeight = _secondCollapsed ? 0f : MinSecond;
            }
            else
            {
                First.style.minWidth = _firstCollapsed ? 0f : MinFirst;
                Second.style.minWidth = _secondCollapsed ? 0f : MinSecond;
            }
        }

        /// <summary>두 패널의 최소 크기를 적용한 비율(전체가 MinFirst+MinSecond보다 좁으면 가운데).</summary>
        public float ClampRatio(float r)
        {
            float total = Length - HandleSize;
            // Before the first layout the length is NaN or 0, so only the 0..1 clamp applies.
            if (float.IsNaN(total) || total <= 0f) { return Mathf.Clamp01(r); }
            // For total 400, MinFirst 100 and MinSecond 150 the allowed range is 0.25 to 0.625.
            // For total 200 the bounds cross (0.5 > 0.25), so the result is 0.5.
            float lo = MinFirst / total, hi = 1f - MinSecond / total;
            return lo > hi ? 0.5f : Mathf.Clamp(r, lo, hi);
        }

        /// <summary>로컬 좌표를 최소 크기 제한에 따른 비율로 바꾼다.</summary>
        public void SetFromLocalPosition(Vector2 local)
        {
            // Subtracts half the handle so the handle's centre follows the pointer; local x 206 in
            // a 406px pane gives along 203 and total 400, so the ratio is 0.5075.
            float along = (_vertical ? local.y : local.x) - HandleSize * 0.5f;
            float total = Length - HandleSize;
            if (total <= 0f) { return; }
            Ratio = ClampRatio(along / total);
        }

        /// <summary>
        /// Saves right away, unlike Ratio changes made from code.
        /// </summary>
        public void ResetToDefault() { Ratio = ClampRatio(DefaultRatio); Save(); }

        public void Save()
        {
            PlayerPrefs.SetFloat(PrefsKey, _ratio);
            PlayerPrefs.Save();
        }

        private void OnDown(PointerDownEvent e)
        {
            // Only the left button starts a drag or a reset.
            if (e.button != (int)MouseButton.LeftMouse) { return; }
            // A double-click resets instead of starting a drag.
            if (e.clickCount >= 2)
            {
                ResetToDefault();
                e.StopPropagation();
                return;
            }
            _dragging = true;
            _pointerId = e.pointerId;
            // Capture keeps move and up events coming after the pointer leaves the 6px handle.
            _handle.CapturePointer(e.pointerId);
            _handle.AddToClassList("dragging");
            e.StopPropagation();
        }

        private void OnMove(PointerMoveEvent e)
        {
            // Ignores other pointers, such as a second touch, during a drag.
            if (!_dragging || e.pointerId != _pointerId) { return; }
            // e.position is in panel space; the ratio is measured in this container's local space.
            SetFromLocalPosition(this.WorldToLocal(e.position));
            e.StopPropagation();
        }

        private void OnUp(PointerUpEvent e)
        {
            if (!_dragging || e.pointerId != _pointerId) { return; }
            // Applies the final position before EndDrag saves it.
            SetFromLocalPosition(this.WorldToLocal(e.position));
            EndDrag(save: true);
            e.StopPropagation();
        }

        private void EndDrag(bool save)
        {
            if (!_dragging) { return; }
            _dragging = false;
            // Releases only if the handle still holds capture, since capture may already be gone
            // when called from the capture-out callback.
            if (_handle.HasPointerCapture(_pointerId)) { _handle.ReleasePointer(_pointerId); }
            _pointerId = -1;
            _handle.RemoveFromClassList("dragging");
            if (save) { Save(); }
        }
    }
}
