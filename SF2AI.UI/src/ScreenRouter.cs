using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI {
    /// 화면 스택이다. 모달은 위에 쌓이고 모달이 아닌 화면이 올라오면 덮인 화면은 숨긴다.
    /// 입력 폴링은 라우터가 맡고 화면은 명령만 받는다.
    public sealed class ScreenRouter {
        private readonly VisualElement _host;
        private readonly List<Screen> _stack = new List<Screen>();
        private readonly MenuInput _input = new MenuInput();
        private int _changedFrame = -1;

        public ScreenRouter(VisualElement host) { _host = host; }

        public Screen Top => _stack.Count > 0 ? _stack[_stack.Count - 1] : null;
        public int Depth => _stack.Count;
        public event Action<Screen> Changed;
        public event Action BackFromRoot;

        public void Push(Screen s) {
            // A modal screen leaves the screen below it visible but disabled, out of reach of clicks
            // and of the keyboard focus; OnCovered still fires on that screen.
            if (Top != null) { if (s.IsModal) Top.Root.SetEnabled(false); else Top.Root.style.display = DisplayStyle.None; }
            Top?.OnCovered();
            s.Router = this;
            _stack.Add(s);
            _host.Add(s.Root);
            s.Root.style.display = DisplayStyle.Flex;
            s.OnEnter();
            // A command polled in the same frame as a stack change is dropped. Input that arrives
            // while a screen appears, for example one pushed from Tick, therefore does not reach
            // that screen.
            _changedFrame = Time.frameCount;
            Debug.Log($"[SF2AI] screen: {s.Name}");
            Changed?.Invoke(s);
        }

        public void Back() {
            // The root screen is never popped; its owner decides through BackFromRoot.
            if (_stack.Count <= 1) { BackFromRoot?.Invoke(); return; }
            var old = Top;
            _stack.RemoveAt(_stack.Count - 1);
            // The screen is removed from the stack before OnExit, so during OnExit Top is already
            // the screen beneath it.
            old.OnExit();
            old.Root.RemoveFromHierarchy();
            Top.Root.style.display = DisplayStyle.Flex;
            Top.Root.SetEnabled(true);
            Top.OnUncovered();
            _changedFrame = Time.frameCount;
            Debug.Log($"[SF2AI] screen: {Top.Name}");
            Changed?.Invoke(Top);
        }

        // 스택을 비우고 새 루트 화면으로 바꾼다.
        public void Reset(Screen s) {
            // Every screen gets OnExit here, including covered ones that already received it
            // through OnCovered.
            foreach (var old in _stack) { old.OnExit(); old.Root.RemoveFromHierarchy(); }
            _stack.Clear();
            Push(s);
        }

        public void Update(float now) {
            Top?.Tick();
            // Input is polled even in a gated frame, so MenuInput's held and repeat state stays
            // current.
            var cmd = _input.Poll(now);
            if (cmd != MenuCommand.None && _changedFrame != Time.frameCount) Dispatch(cmd);
        }

        // 테스트 접근 경계다. 실제 장치가 같은 명령으로 들어온다.
        public void Dispatch(MenuCommand cmd) => Top?.OnCommand(cmd);
    }
}
