using System;
using System.Collections.Generic;

namespace SF2AI.Core.Fighting;

/// <summary>
/// Derives the stable per-player conditions and components of <see cref="FighterView"/>.
/// The training policy, the state-overlay UI and the diagnosis tools all read
/// this one classifier, so they cannot disagree about what a frame means.
/// </summary>
public sealed class FighterStateResolver
{
    /// <summary>
    /// Valid for player 0 or 1. Holds the view built by the last Update.
    /// </summary>
    public FighterView this[int player] => _views[player];

    public System.Collections.Generic.IReadOnlyList<string> Diagnostics => _diagnostics;

    /// <summary>
    /// Classify bonus stages like fight play. Their health fields hold the
    /// bonus stage's own counters, not HP.
    /// </summary>
    public bool LearnBonus { get; set; }

    /// <summary>
    /// int.MaxValue marks "no wakeup or block since reset". With _lastFrame at -1, the next Update
    /// counts one frame and skips velocity. Views, positions and diagnostics are kept.
    /// </summary>
    public void Reset()
    {
        _since[0] = _since[1] = 0;
        _sinceWakeup[0] = _sinceWakeup[1] = int.MaxValue;
        _sinceBlock[0] = _sinceBlock[1] = int.MaxValue;
        _connected[0] = _connected[1] = false;
        _last[0] = _last[1] = FighterCondition.Unknown;
        _lastFrame = -1;
    }

    /// <summary>The game's own read of one player.</summary>
    public static FighterCondition Classify(in GameState s, int player,
        bool learnBonus = false)
    {
        var mine = s.Player(player);
        // Without this player's character id, the knockdown and block checks below fall back to
        // HitStun.
        bool both = s.Has(player == 0
            ? GameStateFields.P1CharId
            : GameStateFields.P2CharId);
        // The episode is over (continue screen or ending movie); every other
        // reading of the match is moot.
        if (s.Phase == GamePhase.Continue || s.Phase == GamePhase.Ending)
            return FighterCondition.MatchEnd;
        // During a learning-run bonus stage the health fields hold the
        // bonus's own counters, not HP.
        if (!(learnBonus && s.Phase == GamePhase.Bonus) && s.Has(
                GameStateFields.P1Health | GameStateFields.P2Health)
            && mine.Health < 0)
            return FighterCondition.KO;
        // KO is checked first, so a negative health outside the fight phase still reads KO, not
        // RoundTransition.
        if (s.Phase != GamePhase.Fight && !(learnBonus && s.Phase == GamePhase.Bonus))
            return FighterCondition.RoundTransition;

        // Raw game state codes. Any unlisted code reads Unknown, which IsForced treats as forced.
        switch (mine.State)
        {
            case 20: return FighterCondition.Thrown;
            case 14: // reaction
                // Knockdown by the reaction id, otherwise block or hit stun.
                if (both && mine.Reaction == 14) return FighterCondition.Knockdown;
                return both && !mine.HitNotBlocked
                    ? FighterCondition.BlockStun
                    : FighterCondition.HitStun;
            case 10: return FighterCondition.Attacking;
            case 12: // special attacks
                return FighterCondition.SpecialMove;
            case 6: return FighterCondition.TurningAround;
            case 4: return FighterCondition.Airborne;
            case 8: return FighterCondition.GuardStance;
            case 2: return FighterCondition.Crouching;
            case 0: return FighterCondition.Neutral;
            default: return FighterCondition.Unknown;
        }
    }

    /// <summary>
    /// Match conditions and reaction stuns: scripted game actions whose
    /// entry and exit the player cannot choose.
    /// </summary>
    public static bool IsForced(FighterCondition c) =>
        c is FighterCondition.MatchEnd or FighterCondition.RoundTransition
        or FighterCondition.KO or FighterCondition.Thrown
        or FighterCondition.Knockdown or FighterCondition.HitStun
        or FighterCondition.BlockStun or FighterCondition.Unknown;

    /// <summary>
    /// Committed conditions: the player chose them but cannot leave them at will.
    /// </summary>
    public static bool IsCommitted(FighterCondition c) =>
        c is FighterCondition.Attacking or FighterCondition.SpecialMove
        or FighterCondition.TurningAround or FighterCondition.Airborne;

    /// <param name="s">Full, raw-decoded state.</param>
    public void Update(in GameState s)
    {
        // Frames elapsed since the last update, at least one.
        long elapsed = _lastFrame < 0 ? 1 : Math.Max(1, s.Frame - _lastFrame);
        for (int p = 0; p < 2; p++)
        {
            var c = Classify(s, p, LearnBonus);
            // elapsed is at least 1, so a repeated or backward frame number still advances the
            // count by one.
            if (c == _last[p]) _since[p] += (int)elapsed;
            else
            {
                // Leaving knockdown starts the wakeup count, leaving block
                // stun the block count.
                if (_last[p] == FighterCondition.Knockdown) _sinceWakeup[p] = 0;
                if (_last[p] == FighterCondition.BlockStun) _sinceBlock[p] = 0;
                // A new attack clears the flag, so AttackConnected covers only the current attack.
                // Switching from Attacking to SpecialMove clears it too.
                if (c is FighterCondition.Attacking or FighterCondition.SpecialMove)
                    _connected[p] = false;
                _since[p] = 0;
            }
            // The counter is zeroed on leaving knockdown and then gets elapsed in the same update.
            // The first view after wakeup reads 1, not 0, at one frame per update. SafeAdd
            // saturates at the same int.MaxValue used as the sentinel.
            if (_sinceWakeup[p] != int.MaxValue && c != FighterCondition.Knockdown)
                _sinceWakeup[p] = SafeAdd(_sinceWakeup[p], (int)elapsed);
            if (_sinceBlock[p] != int.MaxValue && c != FighterCondition.BlockStun)
                _sinceBlock[p] = SafeAdd(_sinceBlock[p], (int)elapsed);
            // Whether this player's attack reached the opponent since it started.
            var opp = Classify(s, 1 - p, LearnBonus);
            // Set whenever the opponent is stunned or thrown, whatever this player is doing.
            if (opp is FighterCondition.HitStun or FighterCondition.BlockStun
                or FighterCondition.Thrown) _connected[p] = true;
            var mine = s.Player(p);
            var theirs = s.Player(1 - p);
            // Y up to 40 counts as ground. Without a character id, facing falls back to "toward
            // the opponent".
            var view = new FighterView
            {
                Player = p,
                Condition = c,
                FramesInCondition = _since[p],
                FramesSinceWakeup = _sinceWakeup[p],
                Forced = IsForced(c),
                X = mine.X,
                Y = mine.Y,
                Health = mine.Health,
                MaxHealth = s.MaxHealth,
                Grounded = mine.State != PlayerStates.Jump && mine.Y <= 40,
                FacingRight = s.Has(p == 0 ? GameStateFields.P1CharId : GameStateFields.P2CharId)
                    ? mine.FacingRight : mine.X <= theirs.X,
                Distance = Math.Abs(mine.X - theirs.X),
                FramesSinceBlock = _sinceBlock[p],
                AttackConnected = _connected[p],
                AtkKind = mine.AtkKind, AtkStrength = mine.AtkStrength,
                AtkStance = mine.AtkStance, SpecialId = mine.SpecialId,
                OppCondition = Classify(s, 1 - p, LearnBonus),
            };
            // A raised opponent in reaction (14) or thrown (20) state does not count as airborne.
            view.OppAirborne = theirs.State == PlayerStates.Jump
                || (theirs.Y > 40 && theirs.State != PlayerStates.Hit
                    && theirs.State != PlayerStates.Throw);
            view.OppAttacking = theirs.State is PlayerStates.Attack or PlayerStates.Special;
            if (_lastFrame >= 0)
            {
                // Integer division truncates: 7 pixels over 2 frames gives 3.
                view.Vx = (mine.X - _lastX[p]) / (int)elapsed;
                view.Vy = (mine.Y - _lastY[p]) / (int)elapsed;
            }
            // Default stage bounds.
            int left = s.StageLeft > 0 ? s.StageLeft : 294;
            int right = s.StageRight > 0 ? s.StageRight : 987;
            // Goes negative if X lies outside the bounds.
            view.WallBehind = view.FacingRight ? mine.X - left : right - mine.X;
            view.WallAhead = view.FacingRight ? right - mine.X : mine.X - left;
            bool theirFacesRight = s.Has(p == 0
                ? GameStateFields.P2CharId
                : GameStateFields.P1CharId)
                ? theirs.FacingRight : theirs.X <= mine.X;
            view.OppWallBehind = theirFacesRight ? theirs.X - left : right - theirs.X;
            // An opponent projectile counts only while it is not moving away
            // from this player.
            view.OppProjectileDistance = int.MaxValue;
            if (s.Has(GameStateFields.Projectiles))
                for (int slot = 0; slot < 2; slot++)
                {
                    var pr = s.Projectile(slot);
                    if (!pr.Alive) continue;
                    if (pr.Owner == p) { view.OwnProjectileAlive = true; continue; }
                    int last = slot == 0 ? _lastProjX0 : _lastProjX1;
                    // The projectile counts while it holds still or moves toward this player. A
                    // fighter right of it needs its X not to fall, a fighter left of it needs its
                    // X not to rise. Distance stays int.MaxValue when none qualifies.
                    if (mine.X >= pr.X ? pr.X >= last : pr.X <= last)
                        view.OppProjectileDistance = Math.Min(
                            view.OppProjectileDistance, Math.Abs(pr.X - mine.X));
                }
            // Unmodelled states are recorded for diagnosis.
            if (c == FighterCondition.Unknown)
            {
                view.Diagnostic = $"unknown state code {mine.State} (P{p + 1}, frame {s.Frame})";
                // The list is capped at 200 entries, but every view still carries its message.
                if (_diagnostics.Count < 200) _diagnostics.Add(view.Diagnostic);
            }
            else if (c == FighterCondition.Airborne && mine.Y <= 40 && view.FramesInCondition > 120)
                view.Diagnostic = "airborne state but on the ground for 120+ frames";
            _views[p] = view;
            _last[p] = c;
            _lastX[p] = mine.X;
            _lastY[p] = mine.Y;
        }
        // Copied after the loop, because player 0's view is built before player 1's count is
        // updated.
        _views[0].OppFramesInCondition = _views[1].FramesInCondition;
        _views[1].OppFramesInCondition = _views[0].FramesInCondition;
        // Saved after both players, so both compare against the same previous read.
        _lastProjX0 = s.Proj0.X;
        _lastProjX1 = s.Proj1.X;
        _lastFrame = s.Frame;
    }

    /// <summary>
    /// Saturates instead of wrapping. b is always at least 1 here.
    /// </summary>
    private static int SafeAdd(int a, int b) => a > int.MaxValue - b ? int.MaxValue : a + b;

    private int _lastProjX0;
    private int _lastProjX1;
    private readonly FighterView[] _views = new FighterView[2];
    private readonly int[] _since = new int[2];
    private readonly int[] _sinceWakeup = { int.MaxValue, int.MaxValue };
    private readonly int[] _sinceBlock = { int.MaxValue, int.MaxValue };
    private readonly bool[] _connected = new bool[2];
    private readonly FighterCondition[] _last = new FighterCondition[2];
    private readonly int[] _lastX = new int[2];
    private readonly int[] _lastY = new int[2];
    private long _lastFrame = -1;
    private readonly List<string> _diagnostics = new();
}
