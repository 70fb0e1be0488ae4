/*
 * Base for screens on the router stack: the router sets Router on push and calls the lifecycle
 * hooks, Tick each frame and OnCommand for each command. By default a command goes to Menu first,
 * and an unhandled Cancel calls Router.Back. Covering maps to exit and uncovering to enter, so a
 * screen coming back into view reselects its menu item through Refresh.
 */
using UnityEngine.UIElements;

namespace SF2AI.UI {
    /// 라우터 스택에 올라가는 화면의 기반이다. 본문(Root)은 "screen" 클래스를 가진
    /// VisualElement이며 화면은 메뉴 명령을 받아 처리한다.
    public abstract class Screen {
        protected Screen(string name) {
            Name = name;
            Root = new VisualElement { name = name };
            Root.AddToClassList("screen");
        }

        public string Name { get; }
        public VisualElement Root { get; }
        public ScreenRouter Router { get; internal set; }
        public MenuList Menu { get; protected set; }
        /// <summary>
        /// When true, the router leaves the screen below visible but disabled instead of hiding it.
        /// </summary>
        public virtual bool IsModal => false;

        public virtual void OnEnter() => Menu?.Refresh();
        public virtual void OnExit() { }
        public virtual void OnCovered() => OnExit();
        public virtual void OnUncovered() => OnEnter();
        public virtual void Tick() { }

        public virtual void OnCommand(MenuCommand cmd) {
            if (Menu != null && Menu.Handle(cmd)) return;
            if (cmd == MenuCommand.Cancel) OnCancel();
        }

        /// <summary>
        /// On the root screen, Back raises BackFromRoot instead of popping.
        /// </summary>
        protected virtual void OnCancel() => Router.Back();

        protected static Label Title(string text, string cls = "title") { var l = new Label(text); l.AddToClassList(cls); return l; }
        protected static Button MenuButton(string text, string cls = "menu-item") { var b = new Button { text = text }; b.AddToClassList(cls); return b; }
    }
}
