using System;

namespace SF2AI.Core
{
    // Validity of each GameState field group: a reader fills only what its table
    // provides, the rest stay zero and unflagged.
    [Flags]
    public enum GameStateFields : uint
    {
        None = 0,
        /// <summary>
        /// One bit per group. Check the flag before using a field, because unflagged fields read
        /// zero.
        /// </summary>
        P1Health = 1 << 0, P2Health = 1 << 1,
        P1X = 1 << 2, P1Y = 1 << 3, P2X = 1 << 4, P2Y = 1 << 5,
        P1State = 1 << 6, P2State = 1 << 7,
        RoundTimer = 1 << 8,
        P1RoundWins = 1 << 9, P2RoundWins = 1 << 10,
        P1CharId = 1 << 11, P2CharId = 1 << 12,
        Stage = 1 << 13,
        Phase = 1 << 14,
        P1Combat = 1 << 15, P2Combat = 1 << 16,
        Projectiles = 1 << 17,
        BonusProgress = 1 << 18,
        /// <summary>A player's attacks on the other side: the opponent's state and combat slice.</summary>
        P1Attacked = P2State | P2Combat, P2Attacked = P1State | P1Combat,
        Position = P1X | P2X,
        Health = P1Health | P2Health, RoundWins = P1RoundWins | P2RoundWins, Characters = P1CharId | P2CharId,
        Basics = Health | RoundTimer,
        BattleStats = P1Health | P2Health | P1X | P1Y | P2X | P2Y | RoundTimer | P1CharId | P2CharId | Phase,
        /// <summary>Facing and attack ids live in the combat slices.</summary>
        FightGeometry = P1Combat | P2Combat, AttackIds = P1Combat | P2Combat,
        All = (1u << 19) - 1,
    }
}
