using System;
using System.Collections.Generic;
using SF2AI.Core;

namespace SF2AI.Agents;

/// <summary>
/// One two-player match: the unmodified game rules (chips, distance rule,
/// difficulties, round endings) with two agents on the two pads. This is NOT
/// the ladder's match overrides (round 1 attackable on match envs, etc.) —
/// CPU opponents and future self-play share the normal
/// cycle, so they are measured under normal rules.
/// </summary>
public sealed class VersusMatch
{
    public const int MaxFramesPerStep = 600; // safety valve for a stuck round transition

    readonly IEmulator _emu;
    readonly Func<PadButtons, PadButtons, int, GameState> _step;
    readonly TrainingOptions _opt;
    readonly List<string> _states;
    readonly Random _rng;
    readonly PoolOpponent _pool; // null = self-play
    readonly VersusAgent[] _agents = new VersusAgent[2];
    GameState _s;
    long _frames;
    bool _ended;
    int _scriptTick;

    public VersusMatch(IEmulator emu, Func<PadButtons, PadButtons, int, GameState> step,
        TrainingOptions opt, List<string> states, int seed, PoolOpponent pool = null)
    {
        _emu = emu; _step = step; _opt = opt; _states = states; _rng = new Random(seed); _pool = pool;
    }

    public GameState State => _s;
    public bool SelfPlay => _pool == null;
    public VersusAgent Agent(int p) => _agents[p];
    public string Opponent => _pool?.Name ?? "self-play";
    public void Attach(VersusAgent agent) => _agents[agent.Player] = agent;

    /// <summary>Before a step: the pool opponent's clocked decision for this frame.</summary>
    public void PrepareStep() => _pool?.Prepare(_s);

    public void Begin()
    {
        // This needs at least one state in the list, because an empty list makes the index lookup
        // throw.
        _emu.LoadState(_states[_rng.Next(_states.Count)]);
        _s = _emu.Read();
        _frames = 0;
        _ended = false;
        // The pool opponent is reset on the loaded state so its decision clock starts fresh for
        // each match.
        _pool?.Reset(_s);
    }

    /// <summary>Between rounds the game needs zero input (the round sequence
    /// runs itself); the agent's clock pauses.</summary>
    public bool InTransition => !_ended && _s.Phase != GamePhase.Fight;

    /// <summary>
    /// The match ends on two round wins for either side, on the frame limit, or when the ending
    /// sequence starts.
    /// </summary>
    bool Ended => _s.P1.RoundWins >= 2 || _s.P2.RoundWins >= 2 || _frames >= _opt.MaxEpisodeFrames
        || _s.Phase == GamePhase.Ending;

    /// <summary>
    /// One coordinator tick, after PrepareStep: between rounds the game runs on its own (Start is
    /// tapped on every fifth frame) until play resumes, for at most MaxFramesPerStep frames; in a
    /// fight one frame is played with both sides' pads, unless a brain still waits for its decision.
    /// A match that has ended is handed to the agents with its winner (-1 = none).
    /// </summary>
    public void Simulate()
    {
        if (_ended) return;
        if (InTransition)
            for (var i = 0; i < MaxFramesPerStep && InTransition && !Ended; i++)
                Advance(_scriptTick++ % 5 == 0 ? PadButtons.Start : PadButtons.None, PadButtons.None);
        else if (!Ended)
        {
            var p1 = _agents[0]?.Pad(_s) ?? PadButtons.None;
            var p2 = _pool != null ? _pool.Pad(_s) : _agents[1]?.Pad(_s) ?? PadButtons.None;
            // The pad of a step that asks for a decision is never played.
            if (_agents[0]?.Brain?.AwaitingDecision != true && _agents[1]?.Brain?.AwaitingDecision != true)
                Advance(p1, p2);
        }
        foreach (var a in _agents) a?.ConsumePending();
        if (!Ended) return;
        _ended = true;
        var winner = _s.P1.RoundWins >= 2 && _s.P2.RoundWins < 2 ? 0 : _s.P2.RoundWins >= 2 && _s.P1.RoundWins < 2 ? 1 : -1;
        foreach (var a in _agents) a?.Finish(winner, _frames);
    }

    void Advance(PadButtons p1, PadButtons p2)
    {
        // The pre-step state is kept so each agent sees the full transition for this frame.
        var before = _s;
        _s = _step(p1, p2, 1);
        _frames++;
        // Agent slots can be empty, for example when only one side is attached.
        foreach (var a in _agents) a?.Observe(before, _s);
        // The pool opponent's countdown runs after the agents have observed the frame.
        _pool?.FrameDone(_s);
    }
}
