// Stand-in for the ML-Agents package's behaviour settings (Unity.MLAgents.Policies; the package
// can't be had here): the component an agent reads its observation size, action spec, behaviour
// name and team from when it is enabled.
using Unity.MLAgents.Actuators;

namespace Unity.MLAgents.Policies
{
    public enum BehaviorType { Default, HeuristicOnly, InferenceOnly }

    public class BrainParameters
    {
        public int VectorObservationSize = 1;
        public ActionSpec ActionSpec { get; set; } = new ActionSpec();
    }

    public class BehaviorParameters : UnityEngine.MonoBehaviour
    {
        public BrainParameters BrainParameters { get; internal set; } = new BrainParameters();
        public string BehaviorName { get; set; } = "My Behavior";
        public BehaviorType BehaviorType { get; set; } = BehaviorType.Default;
        public int TeamId { get; set; }
        internal string FullyQualifiedBehaviorName => BehaviorName + "?team=" + TeamId;
    }
}
