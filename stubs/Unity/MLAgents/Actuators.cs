// Stand-in for the ML-Agents package's actions (Unity.MLAgents.Actuators; the package can't be had
// here): the action spec of discrete branches, the action buffers handed to the agent and the mask
// the agent writes for its branches.
using System;

namespace Unity.MLAgents.Actuators
{
    public struct ActionSpec
    {
        int[] _branchSizes;

        public int NumContinuousActions { get; set; }
        /// <summary>The number of choices of each discrete branch.</summary>
        public int[] BranchSizes { get => _branchSizes ?? Array.Empty<int>(); set => _branchSizes = value; }
        public int NumDiscreteActions => BranchSizes.Length;

        public static ActionSpec MakeDiscrete(params int[] branchSizes) => new ActionSpec { BranchSizes = (int[])branchSizes.Clone() };
    }

    /// <summary>A window on an array; writes land in the array.</summary>
    public readonly struct ActionSegment<T> where T : struct
    {
        public readonly T[] Array;
        public readonly int Offset;
        public readonly int Length;

        public ActionSegment(T[] array) : this(array, 0, array.Length) { }
        public ActionSegment(T[] array, int offset, int length) { Array = array; Offset = offset; Length = length; }

        public static ActionSegment<T> Empty => new ActionSegment<T>(System.Array.Empty<T>());

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException($"Index out of bounds, expected a number between 0 and {Length}");
                return Array[Offset + index];
            }
            set
            {
                if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException($"Index out of bounds, expected a number between 0 and {Length}");
                Array[Offset + index] = value;
            }
        }

        public void Clear() { if (Length > 0) System.Array.Clear(Array, Offset, Length); }
    }

    public readonly struct ActionBuffers
    {
        public ActionSegment<float> ContinuousActions { get; }
        /// <summary>One entry per discrete branch: the index chosen in that branch.</summary>
        public ActionSegment<int> DiscreteActions { get; }

        public ActionBuffers(float[] continuousActions, int[] discreteActions)
            : this(new ActionSegment<float>(continuousActions ?? System.Array.Empty<float>()),
                   new ActionSegment<int>(discreteActions ?? System.Array.Empty<int>())) { }

        public ActionBuffers(ActionSegment<float> continuousActions, ActionSegment<int> discreteActions)
        {
            ContinuousActions = continuousActions;
            DiscreteActions = discreteActions;
        }

        public void Clear() { ContinuousActions.Clear(); DiscreteActions.Clear(); }
    }

    public interface IDiscreteActionMask
    {
        void SetActionEnabled(int branch, int actionIndex, bool isEnabled);
    }

    /// <summary>The mask of one decision: every action starts enabled.</summary>
    sealed class DiscreteActionMask : IDiscreteActionMask
    {
        readonly int[] _starts;
        readonly bool[] _masked;

        public DiscreteActionMask(int[] branchSizes)
        {
            _starts = new int[branchSizes.Length];
            int total = 0;
            for (int b = 0; b < branchSizes.Length; b++) { _starts[b] = total; total += branchSizes[b]; }
            _masked = new bool[total];
        }

        public void SetActionEnabled(int branch, int actionIndex, bool isEnabled)
        {
            int end = branch + 1 < _starts.Length ? _starts[branch + 1] : _masked.Length;
            if ((uint)branch >= (uint)_starts.Length || actionIndex < 0 || _starts[branch] + actionIndex >= end)
                throw new IndexOutOfRangeException($"Invalid action mask: branch {branch}, action {actionIndex}");
            _masked[_starts[branch] + actionIndex] = !isEnabled;
        }

        public void Reset() => Array.Clear(_masked, 0, _masked.Length);

        /// <summary>True where the action is masked, branch after branch.</summary>
        public bool[] Masked => _masked;
    }
}
