// Stand-in for the ML-Agents package's vector observations (Unity.MLAgents.Sensors; the package
// can't be had here): the sensor CollectObservations fills for one decision.
using System.Collections.Generic;

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        readonly List<float> _observations;
        readonly int _size;

        public VectorSensor(int observationSize, string name = null)
        {
            _size = observationSize;
            _observations = new List<float>(observationSize);
        }

        public void AddObservation(float observation) => _observations.Add(observation);
        public void AddObservation(int observation) => _observations.Add(observation);
        public void AddObservation(IList<float> observation)
        {
            for (int i = 0; i < observation.Count; i++) _observations.Add(observation[i]);
        }

        /// <summary>
        /// The observations of this decision, cut or padded with zeros to the observation size the
        /// behaviour declares, as ML-Agents does (with a warning) when the counts differ.
        /// </summary>
        internal float[] Write()
        {
            if (_observations.Count > _size)
                UnityEngine.Debug.LogWarning($"More observations ({_observations.Count}) made than vector observation size ({_size}). The observations will be truncated.");
            else if (_observations.Count < _size)
                UnityEngine.Debug.LogWarning($"Fewer observations ({_observations.Count}) made than vector observation size ({_size}). The observations will be padded.");
            var o = new float[_size];
            for (int i = 0; i < _size && i < _observations.Count; i++) o[i] = _observations[i];
            return o;
        }

        internal void Reset() => _observations.Clear();
    }
}
