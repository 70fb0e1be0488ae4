using System;

namespace SF2AI.Core.Fighting;

/// <summary>
/// Incoming fireballs and their outcomes. Each fireball the opponent throws
/// is followed until it is gone, then settled as hit, guard, tatsumaki or
/// dodged, with what our character did meanwhile as the detail.
/// </summary>
public struct ProjectileDodgeTracker
{
    private struct Slot
    {
        public bool Active;
        public bool Hurt, Block, Tatsu, Jump, OwnProj;
        public long End;
        public int Gap0, GapMax;
    }

    private Slot _s0, _s1;

    /// <summary>
    /// Faced counts starts. Slots cleared between rounds never settle, so the four outcomes can sum
    /// to less than Faced.
    /// </summary>
    public int Faced, Dodged, Hit, Blocked, Passed;
    /// <summary>When set, a tatsumaki during the fireball is not counted
    /// as a pass.</summary>
    public bool IgnorePassSpecial;

    /// <summary>
    /// One read. Returns how many incoming fireballs settled as dodged.
    /// </summary>
    public int Step(in GameState prev, in GameState cur)
    {
        if (!cur.Has(GameStateFields.Projectiles))
            return 0;
        if (cur.Phase != GamePhase.Fight)
        {
            // Between rounds the object registry holds leftovers: clear the
            // slots.
            _s0 = _s1 = default;
            return 0;
        }
        // Our character is always P1. Reaction state 14 splits into hit or guard by HitNotBlocked.
        bool hurt = cur.P1.State == PlayerStates.Hit && cur.P1.HitNotBlocked;
        bool block = cur.P1.State == PlayerStates.Hit && !cur.P1.HitNotBlocked;
        bool tatsu = !IgnorePassSpecial && cur.P1.State == PlayerStates.Special && cur.P1.SpecialId == 2;
        bool jump = cur.P1.State == PlayerStates.Jump;
        bool own = cur.Projectile(0).Alive && cur.Projectile(0).Owner == 0
            || cur.Projectile(1).Alive && cur.Projectile(1).Owner == 0;
        int span = Math.Abs(cur.P2.X - cur.P1.X);
        // Both slots receive the same per-read flags, so an action counts for every fireball
        // active at that read.
        int dodged = One(ref _s0, prev.Projectile(0), cur.Projectile(0),
                    cur.Frame, hurt, block, tatsu, jump, own, span)
                + One(ref _s1, prev.Projectile(1), cur.Projectile(1),
                    cur.Frame, hurt, block, tatsu, jump, own, span);
        return dodged;
    }

    public const int GraceFrames = 8; // frames after the object is gone before settling

    private int One(ref Slot s, ProjectileState a, ProjectileState b, long frame,
        bool hurt, bool block, bool tatsu, bool jump, bool own, int gap)
    {
        bool live = b.Alive && b.Owner == 1;
        // A slot starts only when it turns opponent-owned. Restarting an active slot drops its
        // gathered flags.
        if (live && !(a.Alive && a.Owner == 1))
        {
            s = new Slot { Active = true, End = frame, Gap0 = gap, GapMax = gap };
            Faced++;
        }
        if (!s.Active) return 0;
        if (live) s.End = frame;
        // Flags keep collecting through the grace frames.
        s.Hurt |= hurt; s.Block |= block; s.Tatsu |= tatsu; s.Jump |= jump; s.OwnProj |= own;
        s.GapMax = Math.Max(s.GapMax, gap);
        // Settles once more than GraceFrames have passed since the last live read. With the last
        // live frame at 100, settling happens at a read on frame 109 or later.
        if (live || frame - s.End <= GraceFrames) return 0;
        s.Active = false;
        // Detail priority: jump, then own fireball. Otherwise "back" when the gap grew by more
        // than 24 since the start.
        string detail = s.Jump ? "jump"
            : s.OwnProj ? "own_fireball"
            : s.GapMax - s.Gap0 > 24 ? "back" : "stay";
        // Outcome priority: hit, guard, tatsumaki, dodged. Only a dodge returns 1.
        if (s.Hurt) { Hit++; Settled = "hit|" + detail; return 0; }
        if (s.Block) { Blocked++; Settled = "guard|" + detail; return 0; }
        if (s.Tatsu) { Passed++; Settled = "tatsumaki|" + detail; return 0; }
        Dodged++;
        Settled = "dodged|" + detail;
        return 1;
    }

    /// <summary>Outcome of the last settle: hit, guard, tatsumaki, or
    /// dodged, plus the detail at settle.</summary>
    public string? Settled;
}
