using System;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.Agents;

/// <summary>
/// An older agent version playing P2 greedily under the same
/// decision clock the player does. Constraint: the
/// opponent is an ENVIRONMENT actor — its Sentis model is loaded directly,
/// never registered as a game actuator, and it may read game state.
/// </summary>
public sealed class PoolOpponent : IDisposable
{
    readonly SentisPolicy _policy;
    readonly FighterBrain? _brain;
    readonly int _decisionFrames;
    PadButtons _held;
    int _framesLeft;

    public PoolOpponent(string sentisPath, string name, int decisionFrames, int airDecisionFrames = 0, string? character = null)
    {
        Name = name;
        // A decision interval below 1 is raised to 1, so the button path always holds its choice
        // for at least one frame.
        _decisionFrames = Math.Max(1, decisionFrames);
        _policy = new SentisPolicy(sentisPath, character: character);
        // A behavior-tree brain is built only for task-mode models. Button-mode models drive the
        // pad directly.
        if (_policy.Mode == ActionMode.Tasks)
            _brain = new FighterBrain(1, InputTiming.LoadDefault());
        if (_brain != null) _brain.Timing.AirIdleFrames = airDecisionFrames;
    }

    public string Name { get; }

    public void Reset(in GameState s)
    {
        _brain?.Reset();
        _brain?.Observe(in s);
        // Clearing the held buttons and countdown makes the first fight frame decide immediately.
        _held = PadButtons.None; _framesLeft = 0;
    }

    /// <summary>Clocked decision before a fight frame.</summary>
    public void Prepare(in GameState s)
    {
        // Decisions are only made during the fight. Round transitions get no new choice.
        if (s.Phase != GamePhase.Fight) return;
        if (_brain != null)
        {
            // In task mode the brain sets its own pacing, and the policy is queried only when it
            // asks for a decision.
            if (_brain.AwaitingDecision)
                _brain.SetChoice(_policy.DecideTask(_brain, s, s.Frame, true));
        }
        else if (_framesLeft <= 0)
        {
            _held = _policy.Act(s, 1, true);
            // In button mode a new choice is made every _decisionFrames frames. With 4, that is on
            // fight frames 0, 4, 8 and so on.
            _framesLeft = _decisionFrames;
        }
    }

    public PadButtons Pad(in GameState s) => FighterBrain.Pad(_brain, in s, _held);

    /// <summary>After each frame: observe outside the fight and count down the held decision.</summary>
    public void FrameDone(in GameState s)
    {
        // The brain keeps its state current while outside the fight.
        if (_brain != null && s.Phase != GamePhase.Fight) _brain.Observe(in s);
        if (_framesLeft > 0) _framesLeft--;
    }

    public void Dispose() => _policy.Dispose();
}
