using System;
using System.Collections.Generic;
using System.IO;
using SF2AI.Core;
using SF2AI.Core.Input;
using SF2AI.Emulation.Libretro;
using UnityEngine;

namespace SF2AI.UI
{
    /// <summary>
    /// Real libretro emulator driven from a Unity component: owns it, feeds controller input,
    /// steps it at the core's own frame rate, reads the game state.
    /// </summary>
    public sealed class EmulatorDriver : MonoBehaviour, IInputSource
    {
        public const string DefaultCore = "mame2003_plus_libretro.dll";
        public const string HumanSource = "사람";

        public LibretroEmulator Emulator { get; private set; }
        public string Error { get; private set; }
        public bool Paused { get; set; }
        public float Speed { get; set; } = 1f;

        /// <summary>
        /// One entry per player: a function returning its <b>current</b> buttons and their
        /// source, or null to be driven by the player's configured controller. Player 1's
        /// source is recorded in the history.
        /// </summary>
        public Func<(PadButtons buttons, string source)>[] Controllers { get; } = new Func<(PadButtons, string)>[2];

        readonly InputHistory _history = new InputHistory(64);

        /// <summary>The latest buttons recorded for Player 1.</summary>
        public PadButtons Current => _history.Current;

        /// <summary>Player 1's recent inputs, each with the source that supplied it.</summary>
        public IReadOnlyList<InputHistoryEntry> History => _history.Entries;

        public GameState State { get; private set; }

        public event Action<long> FrameStepped;

        public static string CorePath => Path.Combine(ProjectPaths.Cores, DefaultCore);
        public static string RomPath => Path.Combine(ProjectPaths.Roms, "sf2ce.zip");
        public static bool Available => File.Exists(CorePath) && File.Exists(RomPath);

        /// <summary>
        /// Create the driver with its own emulator, or return null when the core or ROM is
        /// missing or the emulator fails to start.
        /// </summary>
        public static EmulatorDriver TryCreate()
        {
            if (!Available)
            {
                Debug.LogWarning($"[SF2AI] emulator not available (core {CorePath}, rom {RomPath})");
                return null;
            }
            // The component is added before the emulator starts. On any failure the object is
            // destroyed and the caller gets null.
            var obj = new GameObject("EmulatorDriver");
            var d = obj.AddComponent<EmulatorDriver>();
            try
            {
                var ram = RamMap.LoadDefault();
                foreach (var w in ram.Warnings)
                    Debug.Log("[SF2AI] " + w);
                d.Emulator = new LibretroEmulator(CorePath, RomPath, ram,
                    System.IO.Path.Combine(Application.persistentDataPath, "libretro"), fastTilemap: true);
                Debug.Log($"[SF2AI] emulator ready: {d.Emulator.Core.LibraryName} ram={(d.Emulator.RamAvailable ? "yes" : "no")}");
                return d;
            }
            catch (Exception ex)
            {
                Debug.LogError("[SF2AI] emulator start failed: " + ex);
                d.Error = ex.Message;
                Destroy(obj);
                return null;
            }
        }

        void Update()
        {
            if (Emulator == null || Paused) return;
            // Unscaled time keeps the emulator running when Time.timeScale changes, and Speed
            // multiplies the elapsed time.
            _accum += Time.unscaledDeltaTime * Speed;
            double frame = 1.0 / Emulator.Fps;
            int guard = 0;
            // Caps the frames stepped per Update at 4 × Speed with a minimum of 4: speed 2 allows
            // 8 frames and speed 0.5 allows 4.
            int maxSteps = Mathf.CeilToInt(4 * Mathf.Max(1f, Speed));
            while (_accum >= frame && guard++ < maxSteps)
            {
                _accum -= frame;
                StepFrame();
            }
            // If still more than the cap behind, the backlog is dropped rather than caught up over
            // later updates. A remainder under the cap carries over.
            if (_accum > frame * maxSteps) _accum = 0;
        }

        public void StepFrame()
        {
            // The service is read every frame, so replacing the hub's service takes effect on the
            // next frame.
            var hub = ControllerHub.Service;
            (PadButtons p1, string s1) = Controllers[0] != null ? Controllers[0]() : (hub.Read(0), HumanSource);
            // Only Player 1's source goes into the history. Player 2's source is discarded.
            PadButtons p2 = Controllers[1] != null ? Controllers[1]().buttons : hub.Read(1);

            // Buttons must be set before RunFrames so this frame uses them. State is read and
            // FrameStepped raised only after the step.
            Emulator.SetButtons(0, p1);
            Emulator.SetButtons(1, p2);
            _history.Push(p1, s1);
            Emulator.RunFrames(1);
            State = Emulator.Read();
            FrameStepped?.Invoke(Emulator.FrameNumber);
        }

        double _accum;

        void OnDestroy()
        {
            // Releases the emulator when the GameObject is destroyed, including the destroy in
            // TryCreate's failure path.
            Emulator?.Dispose();
            Emulator = null;
        }
    }
}
