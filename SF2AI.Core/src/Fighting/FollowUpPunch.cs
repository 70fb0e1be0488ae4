using UnityEngine;

namespace SF2AI.Core.Fighting
{
    /// <summary>
    /// Window gate for the jump punch → kick combos. Pure data + static predicates, no I/O.
    /// </summary>
    public static class FollowUpPunch
    {
        /// <summary>Minimum horizontal distance for the gate.</summary>
        public const int MinDistance = 30;
        /// <summary>Maximum horizontal distance for the gate.</summary>
        public const int MaxDistance = 115;
        /// <summary>Press frames of the follow-up input.</summary>
        public const int PressFrames = 3;
        /// <summary>Window length in frames before the follow-up is given up.</summary>
        public const int GiveUpFrames = 150;

        /// <summary>Height band in which the follow-up is allowed.</summary>
        public const int MinHeight = 85;
        /// <summary>
        /// Both height bounds are inclusive in Ready, which also requires Y below the previous
        /// frame's Y and treats that as rising.
        /// </summary>
        public const int MaxHeight = 160;

        /// <summary>Punch/kick attack family, index-aligned: 0 standing, 1 crouching, 2 air.</summary>
        public static PadButtons Kick(TaskButton button) => PadButtonsExtensions.Attacks[3 + (int)button % 3];
        /// <summary>
        /// Punches use Attacks slots 0 to 2 and kicks slots 3 to 5, keeping families aligned. For
        /// example, button value 4 gives slot 1 here and slot 4 for Kick.
        /// </summary>
        public static PadButtons Punch(TaskButton button) => PadButtonsExtensions.Attacks[(int)button % 3];

        /// <summary>True when the player is airborne, rising, and the distance and
        /// height band hold — the punch→kick combo is then available.</summary>
        public static bool Ready(in PlayerState me, int previousY, int distance) =>
            me.State == PlayerStates.Jump && me.Y < previousY && me.Y >= MinHeight && me.Y <= MaxHeight
            && distance >= MinDistance && distance <= MaxDistance;
    }
}
