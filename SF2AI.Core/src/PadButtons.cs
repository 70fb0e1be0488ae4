/*
 * Bit flags for one pad: directions in bits 0-3, six attack buttons in bits 4-9, and Coin and
 * Start in bits 10-11. The masks group these bits, so (b & PunchMask) != 0 tests whether any punch
 * is held.
 */
using System;

namespace SF2AI.Core
{
    [Flags]
    public enum PadButtons : ushort
    {
        None       = 0,
        Up         = 1 << 0,
        Down       = 1 << 1,
        Left       = 1 << 2,
        Right      = 1 << 3,
        LP         = 1 << 4,
        MP         = 1 << 5,
        HP         = 1 << 6,
        LK         = 1 << 7,
        MK         = 1 << 8,
        HK         = 1 << 9,
        Coin       = 1 << 10,
        Start      = 1 << 11,
        DirectionMask = Up | Down | Left | Right,
        AttackMask = LP | MP | HP | LK | MK | HK,
        PunchMask  = LP | MP | HP,
        KickMask   = LK | MK | HK,
        SystemMask = Coin | Start,
    }
}
