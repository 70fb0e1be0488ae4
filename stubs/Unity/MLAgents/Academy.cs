// Stand-in for the ML-Agents package's academy (Unity.MLAgents; the package can't be had here).
// It is stepped by hand (EnvironmentStep). No trainer can connect to it, so IsCommunicatorOn is
// false, every agent's decisions come from its Heuristic, and the statistics sent to a trainer are
// dropped, as ML-Agents drops them when no trainer is connected.
using System;
using System.Collections.Generic;

namespace Unity.MLAgents
{
    public enum StatAggregationMethod { Average, MostRecent, Sum, Histogram }

    public sealed class StatsRecorder
    {
        /// <summary>Sent to the trainer; with none connected the value goes nowhere.</summary>
        public void Add(string key, float value, StatAggregationMethod aggregationMethod = StatAggregationMethod.Average) { }
    }

    public class Academy
    {
        static readonly Lazy<Academy> Lazy = new Lazy<Academy>(() => new Academy());
        public static Academy Instance => Lazy.Value;

        readonly List<Agent> _agents = new List<Agent>();
        bool _hadFirstReset;

        Academy() { }

        /// <summary>Kept as set; this stand-in never steps itself (the code turns it off and steps by hand).</summary>
        public bool AutomaticSteppingEnabled { get; set; } = true;
        public bool IsCommunicatorOn => false;
        public StatsRecorder StatsRecorder { get; } = new StatsRecorder();
        /// <summary>Steps since the academy was first reset.</summary>
        internal int TotalStepCount { get; private set; }

        internal void Register(Agent agent) { if (!_agents.Contains(agent)) _agents.Add(agent); }
        internal void Unregister(Agent agent) => _agents.Remove(agent);

        /// <summary>
        /// One step: the first one resets every agent (OnEpisodeBegin); then each agent that asked
        /// for a decision collects its observations and action mask, gets its actions from its
        /// heuristic and acts on them; every agent's step count goes up by one.
        /// </summary>
        public void EnvironmentStep()
        {
            if (!_hadFirstReset)
            {
                _hadFirstReset = true;
                foreach (var a in _agents.ToArray()) a.ForceReset();
            }
            foreach (var a in _agents.ToArray()) a.SendInfo();
            foreach (var a in _agents.ToArray()) a.DecideAction();
            foreach (var a in _agents.ToArray()) a.AgentStep();
            TotalStepCount++;
            foreach (var a in _agents.ToArray()) a.IncrementStep();
        }
    }
}
