// Stand-in for the ML-Agents package's demonstration recorder (Unity.MLAgents.Demonstrations; the
// package can't be had here). While Record is on, every step its agent sends (observations, action
// mask, the actions taken, reward, done) is written to <DemonstrationDirectory>/<DemonstrationName>.demo
// (a free name gets a _N suffix, as ML-Agents does). The file here is JSON lines, not ML-Agents'
// binary format: a first line with the name and sizes, then one line per step. As in ML-Agents, the
// program quits once NumStepsToRecord steps (> 0) are written.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Unity.MLAgents.Demonstrations
{
    public class DemonstrationRecorder : UnityEngine.MonoBehaviour
    {
        public bool Record;
        public int NumStepsToRecord;
        public string DemonstrationName;
        public string DemonstrationDirectory;

        StreamWriter _writer;
        int _steps;

        void Update()
        {
            if (Record && NumStepsToRecord > 0 && _steps >= NumStepsToRecord) UnityEngine.Application.Quit(0);
        }

        void OnDestroy() => Close();

        internal void Close()
        {
            _writer?.Dispose();
            _writer = null;
        }

        internal void Write(float[] observations, bool[] masked, int[] actions, float reward, bool done, bool maxStepReached)
        {
            if (_writer == null) Open();
            _writer.WriteLine(new JObject
            {
                ["step"] = _steps,
                ["observations"] = new JArray(observations),
                ["action_mask"] = masked == null ? null : new JArray(Array.ConvertAll(masked, m => m ? 0 : 1)),
                ["actions"] = new JArray(actions),
                ["reward"] = reward,
                ["done"] = done,
                ["max_step_reached"] = maxStepReached,
            }.ToString(Formatting.None));
            _steps++;
        }

        void Open()
        {
            var dir = string.IsNullOrEmpty(DemonstrationDirectory)
                ? Path.Combine(UnityEngine.Application.dataPath, "Demonstrations") : DemonstrationDirectory;
            Directory.CreateDirectory(dir);
            var name = string.IsNullOrEmpty(DemonstrationName) ? "Demo" : DemonstrationName;
            var path = Path.Combine(dir, name + ".demo");
            for (int n = 0; File.Exists(path); n++) path = Path.Combine(dir, name + "_" + n + ".demo");
            _writer = new StreamWriter(path) { AutoFlush = true };
            var bp = GetComponent<Policies.BehaviorParameters>();
            _writer.WriteLine(new JObject
            {
                ["demonstration"] = name,
                ["behavior"] = bp?.FullyQualifiedBehaviorName,
                ["observation_size"] = bp?.BrainParameters.VectorObservationSize,
                ["action_branches"] = bp == null ? null : new JArray(bp.BrainParameters.ActionSpec.BranchSizes),
            }.ToString(Formatting.None));
        }
    }
}
