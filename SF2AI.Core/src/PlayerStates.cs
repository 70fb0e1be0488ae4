namespace SF2AI.Core
{
    /// <summary>
    /// Raw fighter-state codes of PlayerState.State, the values FighterStateResolver.Classify
    /// reads.
    /// </summary>
    public static class PlayerStates
    {
        public const int Stance = 0;
        /// <summary>Walking has no code of its own: it reads as Stance.</summary>
        public const int Walk = 0;
        public const int Crouch = 2;
        public const int Jump = 4;
        public const int Attack = 10;
        public const int Special = 12;
        /// <summary>Hit and block reactions.</summary>
        public const int Hit = 14;
        public const int Throw = 20;
    }
}
