/*
 * Keeps parallel lists of buttons and their actions plus one selected index, marked on the button
 * by the "selected" class. Selection moves by pointer hover or by Handle with direction commands,
 * and an item runs its action on click or on Submit. Selected fires on every Select call.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace SF2AI.UI {
    /// 세로(또는 가로) 항목 목록이다. 포인터 진입은 선택 이동으로 받는다
    /// (마우스 ↔ 키보드 공존).
    public sealed class MenuList {
        public const string SelectedClass = "selected";

        private readonly bool _horizontal;
        private readonly bool _wrap;
        private readonly List<Button> _items = new List<Button>();
        private readonly List<Action> _actions = new List<Action>();

        /// <summary>
        /// horizontal makes Left/Right move the selection instead of Up/Down; wrap chooses
        /// wrap-around over clamping at the ends.
        /// </summary>
        public MenuList(bool horizontal = false, bool wrap = true) { _horizontal = horizontal; _wrap = wrap; }

        public int Index { get; private set; }
        public int Count => _items.Count;
        public IReadOnlyList<Button> Items => _items;
        public event Action<int> Selected;

        public Button Add(Button b, Action action) {
            // Captured per item, so hovering a button selects its own index.
            int i = _items.Count;
            _items.Add(b); _actions.Add(action);
            // A null action leaves the click unbound, and Submit on that item does nothing.
            if (action != null) b.clicked += action;
            b.focusable = false;                       // 포커스는 화면 라우터가 키보드로 관리
            b.RegisterCallback<PointerEnterEvent>(_ => Select(i));
            // The first button added is selected at once, so Index points at a real item from then
            // on.
            if (_items.Count == 1) Select(0);
            return b;
        }

        public void Select(int i) {
            // An empty list ignores the call and leaves Index as it is.
            if (_items.Count == 0) return;
            // With wrap, goes around in both directions: with 3 items, -1 becomes 2 and 3 becomes 0.
            // Without wrap, stops at the first and last items.
            i = _wrap ? ((i % _items.Count) + _items.Count) % _items.Count : Math.Clamp(i, 0, _items.Count - 1);
            if (Index < _items.Count) _items[Index].RemoveFromClassList(SelectedClass);
            Index = i;
            _items[i].AddToClassList(SelectedClass);
            // Fires even when the index does not change, such as repeated hovers over the same
            // button.
            Selected?.Invoke(i);
        }

        public bool Handle(MenuCommand cmd) {
            // Returning false lets Screen.OnCommand turn Cancel, or the other axis's directions,
            // into its own handling.
            if (_items.Count == 0) return false;
            MenuCommand back = _horizontal ? MenuCommand.Left : MenuCommand.Up;
            MenuCommand fwd = _horizontal ? MenuCommand.Right : MenuCommand.Down;
            if (cmd == back) { Select(Index - 1); return true; }
            if (cmd == fwd) { Select(Index + 1); return true; }
            if (cmd == MenuCommand.Submit) {
                // Submit on a disabled button is consumed without running the action.
                if (_items[Index].enabledSelf) _actions[Index]?.Invoke();
                return true;
            }
            return false;
        }

        // 항목 재구성 후 선택을 유지한다.
        public void Refresh() {
            // Clamps a stale index: Index 5 with three items selects item 2.
            if (_items.Count > 0) Select(Math.Min(Index, _items.Count - 1));
        }
    }
}
