/*
 * Serializable projectile snapshot: alive flag, position and owning player index.
 */
using System;

namespace SF2AI.Core
{
    [Serializable]
    public struct ProjectileState
    {
        public bool Alive;
        public int X;
        public int Y;
        public int Owner;
    }
}
