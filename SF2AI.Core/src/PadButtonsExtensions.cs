/*
 * Extension helpers over the PadButtons flags: they split a value into its direction and attack
 * bits, test flags, resolve opposite directions, convert directions to and from numpad digits,
 * swap left and right, and format a compact label. ToShortString builds on ToNumpad, which first
 * resolves opposite directions through CleanSocd.
 */
using System;
using System.Text;

namespace SF2AI.Core
{
    public static class PadButtonsExtensions
    {
        /// <summary>
        /// Parallel to AttackNames: the button at index i is labelled by the name at index i in
        /// ToShortString.
        /// </summary>
        public static readonly PadButtons[] Attacks =
        {
            PadButtons.LP, PadButtons.MP, PadButtons.HP, PadButtons.LK, PadButtons.MK, PadButtons.HK
        };

        static readonly string[] AttackNames = { "LP", "MP", "HP", "LK", "MK", "HK" };

        public static PadButtons Directions(this PadButtons b)
        {
            return b & PadButtons.DirectionMask;
        }

        public static PadButtons AttackButtons(this PadButtons b)
        {
            return b & PadButtons.AttackMask;
        }

        public static bool Has(this PadButtons b, PadButtons flag)
        {
            // Requires every bit of flag, so a combined flag only matches when all its buttons are
            // held; None is rejected explicitly because it would otherwise match any value.
            return (b & flag) == flag && flag != PadButtons.None;
        }

        public static PadButtons CleanSocd(this PadButtons b)
        {
            // Left with Right cancels to neutral, while Up with Down keeps Up.
            if ((b & (PadButtons.Left | PadButtons.Right)) == (PadButtons.Left | PadButtons.Right)) b &= ~(PadButtons.Left | PadButtons.Right);
            if ((b & (PadButtons.Up | PadButtons.Down)) == (PadButtons.Up | PadButtons.Down)) b &= ~PadButtons.Down;   // up wins

            return b;
        }

        /// <summary>
        /// Integer in 0..9 using the numpad layout.
        /// 7 8 9
        /// 4 5 6
        /// 1 2 3
        /// </summary>
        public static int ToNumpad(this PadButtons b)
        {
            b = b.CleanSocd();

            int h = b.Has(PadButtons.Left) ? -1 : (b.Has(PadButtons.Right) ? 1 : 0);
            int v = b.Has(PadButtons.Down) ? -1 : (b.Has(PadButtons.Up) ? 1 : 0);
            // Example: Down+Right gives h=1, v=-1, so 5+1-3=3; no direction gives 5.
            return 5 + h + 3 * v;
        }

        public static PadButtons FromNumpad(int numpad)
        {
            if (numpad < 1 || numpad > 9) throw new ArgumentOutOfRangeException("numpad");

            // Example: 7 gives col=6%3-1=-1 and row=6/3-1=1, so Left|Up; this inverts ToNumpad for
            // 1..9.
            int col = (numpad - 1) % 3 - 1;
            int row = (numpad - 1) / 3 - 1;

            PadButtons b = PadButtons.None;
            if (col < 0) b |= PadButtons.Left;
            if (col > 0) b |= PadButtons.Right;
            if (row < 0) b |= PadButtons.Down;
            if (row > 0) b |= PadButtons.Up;
            return b;
        }

        public static PadButtons MirrorHorizontal(this PadButtons b)
        {
            bool left = b.Has(PadButtons.Left);
            bool right = b.Has(PadButtons.Right);
            // A value holding both Left and Right keeps both after the swap.
            b &= ~(PadButtons.Left | PadButtons.Right);
            if (left) b |= PadButtons.Right;
            if (right) b |= PadButtons.Left;
            return b;
        }

        public static string ToShortString(this PadButtons b)
        {
            var sb = new StringBuilder();
            // Example: Down with LP and HK gives "2+LP+HK".
            sb.Append(b.ToNumpad());
            for (int i = 0; i < Attacks.Length; i++)
            {
                if (b.Has(Attacks[i])) sb.Append('+').Append(AttackNames[i]);
            }
            if (b.Has(PadButtons.Coin)) sb.Append("+Coin");
            if (b.Has(PadButtons.Start)) sb.Append("+Start");
            return sb.ToString();
        }
    }
}
