using System;
using System.Collections.Generic;
using Unity.InferenceEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;
using UnityEngine;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.Agents
{
    /// <summary>
    /// One side of the 1v1: a root Agent with no environment of its own. Two instances share one
    /// match; they cannot sensibly live under a single Agent because each player decides and is
    /// rewarded separately.
    /// </summary>
    public sealed class VersusAgent : Agent
    {
        VersusMatch _match;
        public int Player { get; private set; }
        TrainingOptions _opt;
        ActionSet _actions = ActionSet.Base;
        readonly float[] _obs = new float[ObservationEncoder.Size];
        readonly float[] _tobs = new float[TaskObservation.Size];  // max task layout
        FighterBrain _brain;
        PadButtons _held;
        int _framesLeft;
        bool _pending, _pendingChoice;
        public TaskUsage Usage { get; } = new TaskUsage();

        readonly RewardMemory _trade = new RewardMemory();

        readonly List<(string, float)> _stats = new List<(string, float)>();
        readonly List<MatchRecord> _matches = new List<MatchRecord>();
        MatchTracker _matchTracker;
        float _matchReward;
        int _episode;
        long _matchFrames;
        float _reward;
        bool _finished;
        int _winner;
        long _frames;
        public event Action<string, float> Stat;
        public event Action<MatchRecord> MatchEnded;

        // The single canonical saved-match shape, shared with the load-back reconstruction.
        void AddMatch(MatchRecord m) { m.Reward = _matchReward; _matchReward = 0; _matches.Add(m); }
        public long Decisions { get; private set; }
        public FighterBrain Brain => _brain;

        public static VersusAgent Create(VersusMatch match, int player, TrainingOptions opt, Transform parent)
        {
            var go = new GameObject($"VersusAgent_P{player + 1}");
            // The object stays inactive until the behaviour parameters and fields are set. Agent
            // initialization runs on enable and needs them.
            go.SetActive(false);
            go.transform.SetParent(parent);
            var bp = go.AddComponent<BehaviorParameters>();
            bp.BehaviorName = "SF2";
            var (obsSize, spec) = SF2Agent.SpecFor(opt.ActionMode);
            // Head selects WHAT to do only; timing stays deterministic. Both players must agree on
            // the action count — they are the same network.
            var actionSet = SF2AI.Core.Fighting.ActionSet.For(opt.Character, opt.ExtendedTasks);
            // Branch 0 is sized to this character's task set and branch 1 to the 6 buttons. The
            // base set keeps the spec from SpecFor.
            if (opt.ActionMode == ActionMode.Tasks && !actionSet.IsBase)
                spec = ActionSpec.MakeDiscrete(actionSet.Count, FightTasks.ButtonCount);
            bp.BrainParameters.VectorObservationSize = obsSize;
            bp.BrainParameters.ActionSpec = spec;
            // Both players share the behaviour name "SF2". TeamId is what tells the two sides
            // apart.
            bp.TeamId = player;

            var agent = go.AddComponent<VersusAgent>();
            agent._match = match;
            agent.Player = player;
            agent._opt = opt;
            agent._actions = actionSet;
            // A MaxStep of 0 means ML-Agents never ends the episode by step count. Only
            // ApplyResults ends it.
            agent.MaxStep = 0;
            if (opt.ActionMode == ActionMode.Tasks)
                agent._brain = new FighterBrain(player, SF2AI.Core.Fighting.InputTiming.LoadDefault());
            if (agent._brain != null) agent._brain.Timing.AirIdleFrames = opt.AirDecisionFrames;

            match.Attach(agent);
            go.SetActive(true);
            return agent;
        }

        /// <summary>One reset only: the first agent to reset resets the whole match.</summary>
        public override void OnEpisodeBegin()
        {
            // Both agents get OnEpisodeBegin, but only player 0 resets the match, so it resets
            // once.
            if (Player == 0) _match.Begin();
            _pending = _pendingChoice = _finished = false;
            _held = 0;
            _framesLeft = 0;
            // Never carry a previous episode's reward into a new episode.
            _reward = 0;
            _episode++;
            if (_matchTracker == null) _matchTracker = new MatchTracker(Player);
            _matchTracker.Reset(); _matchFrames = 0; Decisions = 0;
            if (_brain != null)
            {
                _brain.Reset();
                var s0 = _match.State;
                // The brain starts from the state the match was just reset to.
                _brain.Observe(ref s0);
            }
        }

        public override void CollectObservations(VectorSensor sensor)
        {
            var s = _match.State;
            if (_brain != null)
            {
                _brain.EncodeObservation(ref s, _tobs);
                // Sanitize returns the number of bad values. The stat records 1 per observation,
                // however many were bad.
                if (ObservationEncoder.Sanitize(_tobs) > 0) Stat?.Invoke("SF2/BadObservation", 1);
                sensor.AddObservation(_tobs);
                return;
            }
            ObservationEncoder.Encode(ref s, Player, _obs);
            if (ObservationEncoder.Sanitize(_obs) > 0) Stat?.Invoke("SF2/BadObservation", 1);
            sensor.AddObservation(_obs);
        }

        /// <summary>
        /// Takes the policy's choice: a task and button for the brain, or a held pad state for the
        /// chosen number of frames.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actions)
        {
            var dd = actions.DiscreteActions;
            var s = _match.State;
            if (_brain != null)
            {
                // Clamping keeps policy output inside the task set and buttons 0–5. For example,
                // index 40 with 30 tasks becomes 29.
                var t = new TaskChoice(_actions.Task(Mathf.Clamp(dd[0], 0, _actions.Count - 1)),
                    (TaskButton)Mathf.Clamp(dd[1], 0, 5), "policy", s.Frame);
                _brain.SetChoice(t);
                Usage.Count(_brain.View, t.Task, t.Button);
                _pendingChoice = true;
            }
            else
            {
                _held = ActionDecoder.Decode(dd[0], dd[1], ActionDecoder.FacingRight(ref s, Player));
                // A hold lasts at least 1 frame, even when DecisionFrames is 0 or negative.
                _framesLeft = Math.Max(1, _opt.DecisionFrames);
                _pending = true;
            }
            Decisions++;
        }

        public bool HasPending => _pending || _pendingChoice;

        /// <summary>Between rounds nobody decides; this is what tells the coordinator not to ask.</summary>
        public bool NeedsDecision => !_finished && !HasPending && !_match.InTransition
            && (_brain == null ? _framesLeft <= 0 : _brain.AwaitingDecision);

        public RewardMemory RewardMemory => _trade;

        /// <summary>Reward only — never request a policy decision (it is stepped once per tick per
        /// agent by the coordinator, not once per agent per RequestDecision).</summary>
        public void Observe(in GameState prev, in GameState cur)
        {
            if (_brain != null && _brain.LastChoice.Valid)
                _trade.NoteTask(FightTasks.IsLocomotion(_brain.LastChoice.Task), FightTasks.IsAttack(_brain.LastChoice.Task),
                    _brain.LastChoice.Frame, FightTasks.IsJump(_brain.LastChoice.Task));
            float step = _opt.Rewards.Step(in prev, in cur, Player, out string lastTrade, _trade);
            _reward += step;
            _matchReward += step; _matchFrames++;
            // A row appears only when the tracker reports a finished match.
            if (_matchTracker?.Step(in prev, in cur, _matchFrames, _episode, 0, "versus", Decisions) is { } row) AddMatch(row);
            // A match win also counts as a round win. A lost round records 0.
            if (lastTrade == "round won" || lastTrade == "match won") _stats.Add(("SF2/VsRoundWin", 1));
            if (lastTrade == "round lost") _stats.Add(("SF2/VsRoundWin", 0));

            // The brain is not fed states from the ended phase.
            if (_brain != null && cur.Phase != GamePhase.Continue) _brain.Observe(in cur);
            // The hold counts down only during Round frames, so transitions do not use it up.
            if (_brain == null && cur.Phase == GamePhase.Fight && _framesLeft > 0) _framesLeft--;
        }

        public PadButtons Pad(in GameState s) => FighterBrain.Pad(_brain, in s, _held);

        public void ConsumePending() { _pending = false; _pendingChoice = false; }
        public void Finish(int winner, long frames)
        {
            // A match cut off mid-way still yields a row. The reward is cleared so the next match
            // starts at 0.
            var row = _matchTracker?.Abort(_match.State, _matchFrames, Decisions);
            if (row != null) AddMatch(row.Value);
            _matchReward = 0;
            _finished = true; _winner = winner; _frames = frames;
        }
        /// <summary>
        /// Match-level resolution, called by the coordinator: hands over the collected reward,
        /// stats and match rows, and ends the episode once the match is finished.
        /// </summary>
        public void ApplyResults()
        {
            // The reward gathered since the last call is handed to ML-Agents in one call.
            if (_reward != 0) AddReward(_reward);
            _reward = 0;
            foreach (var (k, v) in _stats) Stat?.Invoke(k, v);
            _stats.Clear();
            foreach (var r in _matches) MatchEnded?.Invoke(r);
            _matches.Clear();
            if (!_finished) return;
            // Cleared first so the match stats below fire only once per finish.
            _finished = false;
            Stat?.Invoke("SF2/VsMatchWin", _winner == Player ? 1 : 0);
            Stat?.Invoke("SF2/VsMatchFrames", _frames);
            if (_winner >= 0) EndEpisode();    // one winner ends both agents
            else EpisodeInterrupted();         // a draw is not a Winner
        }

        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var d = actionsOut.DiscreteActions;
            if (_brain != null)
            {
                // Integer Random.Range excludes its upper bound, so these values stay inside the
                // clamp ranges used in OnActionReceived.
                d[0] = UnityEngine.Random.Range(0, _actions.Count);
                d[1] = UnityEngine.Random.Range(0, 6);   // random button on a random task
            }
            else
            {
                // The upper bounds are exclusive, giving 0–8 and 0–6.
                d[0] = UnityEngine.Random.Range(0, 9);
                d[1] = UnityEngine.Random.Range(0, 7);
            }
        }
    }
}
