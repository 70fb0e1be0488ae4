using System;
using System.Collections.Generic;

namespace SF2AI.Core.Fighting;

/// <summary>
/// An own projectile's spawn: it appears at owner x + dir × a
/// per-character distance, within <see cref="Tolerance"/>.
/// </summary>
public static class OwnFireball
{
    /// <summary>
    /// Keys are lowercase and matched case-sensitively. Other characters get -1, so Spawned is
    /// false for them.
    /// </summary>
    private static readonly Dictionary<string, int> SpawnAhead = new()
    {
        ["ryu"] = 80, ["ken"] = 80, ["sagat"] = 104, ["dhalsim"] = 56,
        ["guile"] = 64
    };

    public const int Tolerance = 4;

    /// <summary>-1: no measured forward distance for the character.</summary>
    public static int Ahead(string? character) =>
        character is not null && SpawnAhead.TryGetValue(character, out int a) ? a : -1;

    /// <summary>
    /// A fireball (owner 0) appears in this read, at the measured spawn
    /// distance ahead of the caster, while the caster is in a special move.
    /// </summary>
    public static bool Spawned(in GameState prev, in GameState cur,
        string? character)
    {
        int ahead = Ahead(character);
        // The caster is always P1. The special state may show in either read, so a fireball
        // appearing as the move ends still counts.
        if (ahead < 0 || !cur.Has(GameStateFields.Projectiles)
            || (cur.P1.State != PlayerStates.Special && prev.P1.State != PlayerStates.Special))
            return false;
        for (int slot = 0; slot < 2; slot++)
        {
            var p = cur.Projectile(slot);
            var o = prev.Projectile(slot);
            // Only a slot newly holding an own projectile in this read is tested.
            if (!p.Alive || p.Owner != 0 || (o.Alive && o.Owner == 0)) continue;
            int dir = cur.P1.FacingRight ? 1 : -1;
            // Facing left (dir -1) at X 500 with distance 80, a projectile at X 416 to 424
            // matches.
            if (Math.Abs((p.X - cur.P1.X) * dir - ahead) <= Tolerance)
                return true;
        }
        return false;
    }

    /// <summary>Whether any own projectile is alive.</summary>
    public static bool AnyOwn(in GameState s) =>
        (s.Proj0.Alive && s.Proj0.Owner == 0)
        || (s.Proj1.Alive && s.Proj1.Owner == 0);
}
