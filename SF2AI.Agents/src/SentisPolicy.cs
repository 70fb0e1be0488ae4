using System;
using Unity.InferenceEngine;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using UnityEngine;

namespace SF2AI.Agents
{
    /// <summary>
    /// The runtime policy: runs an exported network and reads out its decision.
    ///
    /// Two model formats are told apart by the observation width: 38 observations = the button
    /// model, 102 or 104 observations = the BT task model. Task models return
    /// (taskIndex, chosenButton): a task plus the button chosen for it.
    /// </summary>
    public sealed class SentisPolicy : IDisposable
    {
        readonly Worker _worker;
        readonly Tensor<float> _obs, _mask;
        readonly float[] _obsData, _maskData;

        public SentisPolicy(string sentisPath, BackendType backend = BackendType.CPU,
                            string character = null)
        {
            Model = ModelLoader.Load(sentisPath);
            _worker = new Worker(Model, backend);
            // 38 stays the width when obs_0 has no fixed positive second dimension.
            int obsSize = ObservationEncoder.Size;
            foreach (var input in Model.inputs)
                if (input.name == "obs_0" && input.shape.rank == 2 && input.shape.Get(1) > 0)
                    obsSize = input.shape.Get(1);
            // A width of 119 is rejected outright, before the mode test.
            if (obsSize == 119)
                throw new InvalidOperationException(
                    "이전 46전술 형식 모델입니다(관측 119). 새 BT 태스크 형식으로 다시 학습해야 합니다");
            Mode = obsSize == TaskObservation.Size || obsSize == FrameRewardAccumulator.ObservationSize
                ? ActionMode.Tasks : ActionMode.Buttons;
            if (Mode == ActionMode.Buttons && obsSize != ObservationEncoder.Size)
                throw new InvalidOperationException(
                    $"model observation size {obsSize} matches neither mode (38 buttons / {TaskObservation.Size} BT tasks)");
            int maskSize = Mode == ActionMode.Tasks ? 26 : 16;
            TaskCount = FightTasks.Count;
            foreach (var input in Model.inputs)
                if (input.name == "action_masks" && input.shape.rank == 2 && Mode == ActionMode.Tasks)
                {
                    int maskWidth = input.shape.Get(1);
                    // A width that splits into 6 buttons per task with 20 to 23 tasks is read as
                    // one joint head; 21 tasks give a width of 126.
                    if (maskWidth % FightTasks.ButtonCount == 0 && maskWidth / FightTasks.ButtonCount >= FightTasks.Count && maskWidth / FightTasks.ButtonCount <= FightTasks.ExtendedCount)
                    {
                        JointTaskActions = true;
                        TaskCount = maskWidth / FightTasks.ButtonCount;
                        maskSize = maskWidth;
                    }
                    else if (maskWidth - FightTasks.ButtonCount > FightTasks.Count && maskWidth - FightTasks.ButtonCount <= FightTasks.ExtendedCount)
                    {
                        TaskCount = maskWidth - FightTasks.ButtonCount;
                        maskSize = maskWidth;
                    }
                }
            // The task count selects the action set. A count without a matching set fails
            // clearly instead of guessing the catalogue order.
            Actions = Mode == ActionMode.Tasks
                ? ActionSet.FromModel(TaskCount, character)
                  ?? throw new InvalidOperationException(
                      $"model has {TaskCount} tasks: no action set of {character ?? "?"} has that size")
                : ActionSet.Base;

            _obsData = new float[obsSize];
            _maskData = new float[maskSize];
            // Every action starts allowed. The buttons model never rewrites the mask, so it always
            // runs unmasked.
            for (int i = 0; i < maskSize; i++) _maskData[i] = 1f;
            _obs = new Tensor<float>(new TensorShape(1, obsSize), true);
            _mask = new Tensor<float>(new TensorShape(1, maskSize), _maskData);
        }

        public Model Model { get; }
        public ActionMode Mode { get; }
        /// <summary>True when the model has one joint action per (task, button) pair: task count × 6 buttons.</summary>
        public bool JointTaskActions { get; }
        public int TaskCount { get; }

        /// <summary>The task catalogue this model reads in its task mode; the buttons model never reads it.</summary>
        public ActionSet Actions { get; }

        /// <summary>The most recently encoded observation (UI: what the network actually saw).</summary>
        public float[] LastObservation => _obsData;
        public float[] LastActionMask => _maskData;

        // ---- the readout: one task, one button -------------------

        /// <summary>
        /// Buttons model: encode the state, run the network and return both action heads.
        /// </summary>
        /// <returns>(first action head, second action head)</returns>
        public (int Task, int Button) Decide(in GameState s, int player, bool deterministic = true)
        {
            if (Mode != ActionMode.Buttons)
                throw new InvalidOperationException(
                    $"BT task model: use DecideTask");
            Core.ObservationEncoder.Encode(in s, player, _obsData);
            var a = Run(deterministic);
            return (a[0], a[1]);
        }

        /// <summary>Buttons model: the decision decoded into pad buttons.</summary>
        public PadButtons Act(in GameState s, int player = 0, bool deterministic = true)
        {
            var (task, button) = Decide(in s, player, deterministic);
            return Core.ActionDecoder.Decode(task, button, Core.ActionDecoder.FacingRight(in s, player));
        }

        /// <summary>
        /// The BT readout: encode, mask, run, and hand back the one task with the button it
        /// chose.
        /// </summary>
        public TaskChoice DecideTask(FighterBrain brain, in GameState s, long frame, bool deterministic = true)
        {
            if (Mode != ActionMode.Tasks)
                throw new InvalidOperationException($"buttons model: use Decide/Act");
            brain.FormalCommandMask = JointTaskActions;
            brain.EncodeObservation(in s, _obsData);
            for (int i = 0; i < _maskData.Length; i++)
                _maskData[i] = (JointTaskActions
                    ? brain.IsChoiceAllowed(in s, Actions.Task(i / FightTasks.ButtonCount), (TaskButton)(i % FightTasks.ButtonCount))
                    : i >= TaskCount || brain.IsTaskAllowed(in s, Actions.Task(i))) ? 1 : 0;
            var decoded = DecodeTasks(Run(deterministic));
            // If the output has fewer heads than expected, the missing ones read as 0.
            int task = decoded.Length > 0 ? decoded[0] : 0;
            int button = decoded.Length > 1 ? decoded[1] : 0;
            // The unsigned cast also sends negative indices to the fallback.
            task = (uint)task < TaskCount ? task : 0;             // an out-of-range index falls back to task 0
            button = (uint)button < FightTasks.ButtonCount ? button : 0;               // an out-of-range button falls back to button 0
            return new TaskChoice(Actions.Task(task), (TaskButton)button, "policy", frame);
        }

        /// <summary>
        /// A probability reading of both policy heads, DIAGNOSTIC ONLY (never used to act): it
        /// draws stochastic actions under the same masks and measures the empirical distribution.
        /// </summary>
        public float[][] EstimateDistribution(int samples = 16)
        {
            // In task mode the first row covers one entry per task and the second one per button.
            var dist = Mode == ActionMode.Tasks
                ? new[] { new float[TaskCount], new float[FightTasks.ButtonCount] }
                : new[] { new float[ActionDecoder.MoveCount], new float[ActionDecoder.AttackCount] };
            for (int i = 0; i < samples; i++)
            {
                // Each sample reruns the network on the observation and mask from the last Decide
                // or DecideTask call, because nothing is re-encoded here.
                var a = DecodeTasks(Run(false));
                for (int h = 0; h < dist.Length && h < a.Length; h++)
                    if ((uint)a[h] < dist[h].Length) dist[h][a[h]] += 1f / samples;
            }
            return dist;
        }

        /// <summary>
        /// A joint index packs the task and the button as task × 6 + button, so 125 decodes to task
        /// 20 with button 5.
        /// </summary>
        int[] DecodeTasks(int[] action)
            => JointTaskActions ? new[] { action[0] / FightTasks.ButtonCount, action[0] % FightTasks.ButtonCount } : action;

        int[] Run(bool deterministic)
        {
            // The uploads must precede Schedule, or the run would use the previous step's data.
            _obs.Upload(_obsData);
            _mask.Upload(_maskData);
            _worker.SetInput("obs_0", _obs);
            _worker.SetInput("action_masks", _mask);
            _worker.Schedule();
            // The deterministic flag only picks which output tensor is read. Both outputs come
            // from the same scheduled run.
            var output = _worker.PeekOutput(deterministic ? "deterministic_discrete_actions" : "discrete_actions");
            // The actions may come back as ints or as floats depending on the export. Float values
            // are truncated to indices.
            return output switch
            {
                Tensor<int> ints => ints.DownloadToArray(),
                Tensor<float> floats => ToIndices(floats.DownloadToArray()),
                var t => throw new InvalidOperationException($"unexpected action output {t?.GetType().Name}")
            };
        }

        static int[] ToIndices(float[] values)
        {
            var indices = new int[values.Length];
            // The cast truncates toward zero, so 2.9 becomes 2.
            for (int i = 0; i < values.Length; i++) indices[i] = (int)values[i];
            return indices;
        }

        public void Dispose()
        {
            _worker?.Dispose();
            _obs?.Dispose();
            _mask?.Dispose();
        }
    }

    /// <summary>
    /// The task source backed by a neural policy: the bridge between the policy and the running tree.
    /// </summary>
    public sealed class PolicyTaskSource : SF2AI.BehaviorTree.ITaskSource
    {
        readonly SentisPolicy _policy;
        readonly System.Action<SF2AI.BehaviorTree.TaskChoice> _decided;

        /// <param name="decided">called with each fresh choice.</param>
        public PolicyTaskSource(SentisPolicy policy, string name,
                                System.Action<SF2AI.BehaviorTree.TaskChoice> decided = null)
        {
            _policy = policy; _decided = decided; Name = name;
        }

        public string Name { get; }

        public SF2AI.BehaviorTree.TaskChoice Decide(SF2AI.BehaviorTree.FighterBrain brain,
                                                    in SF2AI.Core.GameState s, long frame)
        {
            var choice = _policy.DecideTask(brain, in s, frame);
            _decided?.Invoke(choice);
            return choice;
        }

        /// <summary>
        /// The explicit interface member forwards to the public Decide, so the callback fires on
        /// both call paths.
        /// </summary>
        SF2AI.BehaviorTree.TaskChoice SF2AI.BehaviorTree.ITaskSource.Decide(
            SF2AI.BehaviorTree.FighterBrain brain, in SF2AI.Core.GameState s, long frame)
            => Decide(brain, in s, frame);
    }

}
