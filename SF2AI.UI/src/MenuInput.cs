/*
 * Turns keyboard and gamepad state into at most one menu command per call to Poll, which the
 * caller makes once per frame with the current time. Submit and cancel presses take priority and
 * fire once per press. A held direction fires immediately, again after RepeatDelay, then every
 * RepeatInterval while the same direction stays held. _held and _nextRepeat carry the only state
 * between calls.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace SF2AI.UI {
    /// 키보드(방향키·WASD)와 게임패드(D패드·스틱)의 입력을 MenuCommand로 환산한다.
    public sealed class MenuInput {
        /// <summary>
        /// Holding Down from t=0 yields Down at 0, then at the first poll at or after 0.35, then
        /// 0.44, 0.53 and so on.
        /// </summary>
        public const float RepeatDelay = 0.35f;            // 첫 반복까지의 지연
        public const float RepeatInterval = 0.09f;         // 이후 반복 간격
        /// <summary>
        /// Applied to each axis on its own; a full 45° diagonal (about 0.707 on both axes) passes
        /// the vertical checks first, so it reads as Up or Down.
        /// </summary>
        public const float StickThreshold = 0.6f;

        private MenuCommand _held;
        private float _nextRepeat;

        public MenuCommand Poll(float now) {
            MenuCommand cmd;
            // Returning early leaves _held untouched, so a direction held through a press keeps
            // its repeat timing.
            if (Pressed(out cmd)) return cmd;              // 확정·취소는 반복 없이
            var held = HeldDirection();
            // Releasing resets _held, so the next press of any direction fires at once.
            if (held == MenuCommand.None) { _held = MenuCommand.None; return MenuCommand.None; }
            // A change of direction counts as a fresh press and restarts the initial delay.
            if (held != _held) { _held = held; _nextRepeat = now + RepeatDelay; return held; }
            if (now >= _nextRepeat) { _nextRepeat = now + RepeatInterval; return held; }
            return MenuCommand.None;
        }

        private static bool Pressed(out MenuCommand cmd) {
            cmd = MenuCommand.None;
            var kb = Keyboard.current;
            if (kb != null) {
                // Submit is checked before cancel, so Enter and Escape in the same frame give
                // Submit.
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame) cmd = MenuCommand.Submit;
                else if (kb.escapeKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame) cmd = MenuCommand.Cancel;
            }
            // Gamepads are consulted only when the keyboard gave nothing; the first pad in
            // Gamepad.all with a press wins.
            if (cmd == MenuCommand.None) {
                foreach (var gp in Gamepad.all) {
                    if (gp.buttonSouth.wasPressedThisFrame || gp.startButton.wasPressedThisFrame) { cmd = MenuCommand.Submit; break; }
                    if (gp.buttonEast.wasPressedThisFrame) { cmd = MenuCommand.Cancel; break; }
                }
            }
            return cmd != MenuCommand.None;
        }

        private static MenuCommand HeldDirection() {
            var kb = Keyboard.current;
            if (kb != null) {
                // Fixed priority Up, Down, Left, Right: holding Up and Down together gives Up.
                if (kb.upArrowKey.isPressed || kb.wKey.isPressed) return MenuCommand.Up;
                if (kb.downArrowKey.isPressed || kb.sKey.isPressed) return MenuCommand.Down;
                if (kb.leftArrowKey.isPressed || kb.aKey.isPressed) return MenuCommand.Left;
                if (kb.rightArrowKey.isPressed || kb.dKey.isPressed) return MenuCommand.Right;
            }
            foreach (var gp in Gamepad.all) {
                var v = gp.dpad.ReadValue();
                // A D-pad vector under 0.5 in magnitude (squared 0.25) falls back to the left
                // stick, so a pressed D-pad overrides the stick.
                if (v.sqrMagnitude < 0.25f) v = gp.leftStick.ReadValue();
                if (v.y > StickThreshold) return MenuCommand.Up;
                if (v.y < -StickThreshold) return MenuCommand.Down;
                if (v.x < -StickThreshold) return MenuCommand.Left;
                if (v.x > StickThreshold) return MenuCommand.Right;
            }
            return MenuCommand.None;
        }
    }
}
