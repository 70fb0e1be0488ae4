using System;

namespace SF2AI.Core
{
    /// <summary>
    /// Turns the two policy heads (move, attack) into a pad mask for one side — one frame, not a script.
    /// When the side faces left the direction is mirrored horizontally.
    /// </summary>
    public static class ActionDecoder
    {
        // move code → numpad digit
        static readonly int[] MoveNumpad = { 5, 1, 2, 3, 4, 6, 7, 8, 9 };
        public const int MoveCount = 9;
        public const int AttackCount = 7;

        public static PadButtons Decode(int move, int attack, bool facingRight)
        {
            // move is clamped to 0..8, and code 0 maps to numpad 5, no direction.
            var buttons = PadButtonsExtensions.FromNumpad(MoveNumpad[Math.Max(0, Math.Min(8, move))]);
            // Mirroring makes the move codes relative to the side's facing rather than the screen.
            if (!facingRight) buttons = buttons.MirrorHorizontal();
            // An attack of 0 or outside 1..6 adds no button, so AttackCount 7 is six buttons plus
            // none.
            if (attack > 0 && attack <= 6) buttons |= PadButtonsExtensions.Attacks[attack - 1];
            return buttons;
        }

        /// <summary>
        /// A side faces right when it stands left of (or level with) the opponent;
        /// true when positions are unknown.
        /// </summary>
        public static bool FacingRight(in GameState s, int player)
        {
            if (!s.Has(GameStateFields.P1X | GameStateFields.P2X)) return true;
            // Level X makes both sides face right.
            return s.Player(player).X <= s.Player(1 - player).X;
        }
    }
}
