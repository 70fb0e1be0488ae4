/*
 * A modal dialog that shows a message above a wrapping row of buttons, one for each (label,
 * action) choice. Cancel runs the last choice's action, or goes back through the router if no
 * choices were given.
 */
using System;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>공용 확인 모달. 취소 = 마지막 항목.</summary>
    public sealed class ConfirmDialog : Screen
    {
        private readonly Action _cancel;

        public ConfirmDialog(string message,
            params (string label, Action action)[] choices) : base("ConfirmDialog")
        {
            Root.AddToClassList("dialog-backdrop");
            var dialog = new VisualElement();
            dialog.AddToClassList("dialog");
            Root.Add(dialog);
            dialog.Add(Title(message, "dialog-message"));
            var buttons = new VisualElement();
            buttons.AddToClassList("dialog-buttons");
            dialog.Add(buttons);
            Menu = new MenuList(wrap: true);
            foreach (var (label, action) in choices)
                buttons.Add(Menu.Add(MenuButton(label, "dialog-button"), action));
            // For choices ("Yes", a) and ("No", b), cancel runs b.
            _cancel = choices.Length > 0 ? choices[choices.Length - 1].action : null;
        }

        public override bool IsModal => true;

        protected override void OnCancel()
        {
            if (_cancel != null)
                _cancel();
            else
                Router.Back();
        }
    }
}
