// Stand-in for the ML-Agents package's Agent (Unity.MLAgents; the package can't be had here).
// An agent reads its BehaviorParameters when its GameObject is enabled and registers with the
// Academy; each Academy step it answers the decision it asked for with RequestDecision: observations
// (CollectObservations), action mask (WriteDiscreteActionMask), actions from Heuristic (no trainer
// and no model can be had) and OnActionReceived. EndEpisode and EpisodeInterrupted collect the last
// observations and call OnEpisodeBegin before they return, as ML-Agents does.
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Demonstrations;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;

namespace Unity.MLAgents
{
    public class Agent : UnityEngine.MonoBehaviour
    {
        /// <summary>Steps after which the episode is interrupted; 0 = never.</summary>
        public int MaxStep;

        bool _initialized, _requestDecision, _requestAction, _decisionPending, _done;
        float _reward;
        int _stepCount, _completedEpisodes;
        VectorSensor _sensor;
        DiscreteActionMask _mask;
        int[] _discrete;
        ActionBuffers _actions;

        public int CompletedEpisodes => _completedEpisodes;

        protected virtual void OnEnable() => LazyInitialize();

        protected virtual void OnDisable()
        {
            Academy.Instance.Unregister(this);
            _requestAction = _requestDecision = _decisionPending = false;
        }

        void LazyInitialize()
        {
            if (_initialized) { Academy.Instance.Register(this); return; }
            _initialized = true;
            var bp = GetComponent<BehaviorParameters>() ?? gameObject.AddComponent<BehaviorParameters>();
            var spec = bp.BrainParameters.ActionSpec;
            _sensor = new VectorSensor(bp.BrainParameters.VectorObservationSize);
            _mask = new DiscreteActionMask(spec.BranchSizes);
            _discrete = new int[spec.NumDiscreteActions];
            _actions = new ActionBuffers(new float[spec.NumContinuousActions], _discrete);
            Academy.Instance.Register(this);
            // Until the academy's first reset, that reset begins the episode.
            if (Academy.Instance.TotalStepCount != 0) OnEpisodeBegin();
        }

        public virtual void OnEpisodeBegin() { }
        public virtual void CollectObservations(VectorSensor sensor) { }
        public virtual void WriteDiscreteActionMask(IDiscreteActionMask actionMask) { }
        public virtual void OnActionReceived(ActionBuffers actions) { }
        public virtual void Heuristic(in ActionBuffers actionsOut)
        {
            UnityEngine.Debug.LogWarning("Heuristic method called but not implemented. Returning placeholder actions.");
        }

        public void AddReward(float increment) { _reward += increment; }

        /// <summary>Asks for observations and a new action at the next Academy step.</summary>
        public void RequestDecision() { _requestDecision = true; _requestAction = true; }

        public void EndEpisode() => EndEpisodeAndReset(false);
        /// <summary>Ends the episode without it counting as a terminal state (as at MaxStep).</summary>
        public void EpisodeInterrupted() => EndEpisodeAndReset(true);

        void EndEpisodeAndReset(bool interrupted)
        {
            NotifyAgentDone(interrupted);
            AgentReset();
        }

        void NotifyAgentDone(bool interrupted)
        {
            if (_done) return;
            _done = true;
            // The last observations go with the "done" step.
            var observations = Observe();
            Recorder?.Write(observations, null, _discrete, _reward, true, interrupted);
            _completedEpisodes++;
            _reward = 0f;
            _requestAction = _requestDecision = _decisionPending = false;
        }

        void AgentReset()
        {
            _stepCount = 0;
            OnEpisodeBegin();
        }

        float[] Observe()
        {
            _sensor.Reset();
            CollectObservations(_sensor);
            return _sensor.Write();
        }

        DemonstrationRecorder Recorder
        {
            get
            {
                var r = GetComponent<DemonstrationRecorder>();
                return r != null && r.Record ? r : null;
            }
        }

        // ---- called by the Academy, in this order, each step ----

        internal void ForceReset() => AgentReset();

        internal void SendInfo()
        {
            if (!_requestDecision) return;
            _requestDecision = false;
            _done = false;
            var observations = Observe();
            _mask.Reset();
            WriteDiscreteActionMask(_mask);
            // A step is recorded with the actions taken since the last decision, as ML-Agents stores them.
            Recorder?.Write(observations, _mask.Masked, _discrete, _reward, false, false);
            _decisionPending = true;
            _reward = 0f;
        }

        internal void DecideAction()
        {
            if (!_decisionPending) return;
            _decisionPending = false;
            _actions.Clear();
            Heuristic(in _actions);
        }

        internal void AgentStep()
        {
            if (_requestAction)
            {
                _requestAction = false;
                OnActionReceived(_actions);
            }
            if (_stepCount >= MaxStep && MaxStep > 0)
            {
                NotifyAgentDone(true);
                AgentReset();
            }
        }

        internal void IncrementStep() => _stepCount++;
    }
}
