/*
 * Creates the four dummy sources in Awake and advances them from Update with a time accumulator,
 * so simulated frames follow real time scaled by Speed. Each step runs input, then game state,
 * then the tree on every Nth frame, then renders the frame. It then raises FrameStepped with the
 * new frame number.
 */
using System;
using SF2AI.Core;
using UnityEngine;

namespace SF2AI.Dummy
{
    /// <summary>
    /// Creates the dummy sources and steps them at a fixed frame rate.
    /// </summary>
    public sealed class DummyDriver : MonoBehaviour
    {
        [SerializeField] private float framesPerSecond = 60f;
        [SerializeField] private int btTickEveryNFrames = 4;    // "60Hz" sim, 15Hz BT

        public DummyFrameSource Frames { get; private set; }
        public DummyInputSource Input { get; private set; }
        public DummyBehaviorTree Tree { get; private set; }
        public DummyGameStateSource State { get; private set; }

        public long FrameNumber { get; private set; }
        public bool Paused { get; set; }
        public float Speed { get; set; } = 1f;

        public event Action<long> FrameStepped;

        public IFrameSource FrameSource => Frames;
        public IInputSource InputSource => Input;
        public IBehaviorTreeSource TreeSource => Tree;
        public IGameStateSource StateSource => State;

        private void Awake()
        {
            Frames = new DummyFrameSource();
            Input = new DummyInputSource();
            Tree = new DummyBehaviorTree();
            State = new DummyGameStateSource();
        }

        private double _accum;

        private void Update()
        {
            if (Paused) return;
            // Uses unscaled time, so Unity's time scale has no effect, and pausing leaves the
            // accumulator untouched.
            _accum += UnityEngine.Time.unscaledDeltaTime * Speed;
            double step = 1.0 / UnityEngine.Mathf.Max(1, framesPerSecond);
            int guard = 0;
            // Caps the steps per Update at ceil(10 × max(1, Speed)), so Speed 2 allows 20. Time
            // left over stays in _accum and is caught up over later Updates.
            while (_accum >= step && guard++ < UnityEngine.Mathf.CeilToInt(10 * UnityEngine.Mathf.Max(1, Speed)))
            {
                _accum -= step;
                StepFrame();
            }
        }

        public void StepFrame()
        {
            FrameNumber++;
            Input.Tick();
            State.Tick();
            // With the default of 4, the tree ticks on frames 4, 8, 12 and so on, which gives 15
            // Hz at 60 fps.
            if (FrameNumber % UnityEngine.Mathf.Max(1, btTickEveryNFrames) == 0)
                Tree.Tick(FrameNumber, UnityEngine.Time.realtimeSinceStartupAsDouble);
            Frames.Tick();
            FrameStepped?.Invoke(FrameNumber);
        }

        private void OnDestroy() => Frames?.Dispose();
    }
}
