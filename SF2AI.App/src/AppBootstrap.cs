/*
 * Reads the parsed command-line arguments, logs any argument errors and stores the run mode in a
 * static property. It then checks a fixed list of batch-tool flags; the first one present runs to
 * completion and quits the process with its result as the exit code. Otherwise it builds a
 * headless training environment through TrainEnvHost, or optionally starts a training run and a
 * demo match before creating the launcher UI. After that it can schedule a timed quit, a screen
 * recording that ScreenRecorder pipes as raw frames into an ffmpeg process, and one or more timed
 * screenshots.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SF2AI.Agents;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Core.Training;
using SF2AI.UI;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SF2AI.App
{
    /// <summary>
    /// Entry point. Parses mode + options, runs any requested batch tool, otherwise hands control to the UI layer.
    /// In <see cref="RunMode.TrainEnv"/> no UI is built at all — the process is a headless training environment.
    /// </summary>
    public sealed class AppBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Base screenshot path, set only when -screenshot is given; timed captures derive their
        /// file names from it.
        /// </summary>
        private string _shotPath;

        /// <summary>
        /// Set once in Awake and readable statically elsewhere; ModeName turns it into log text.
        /// </summary>
        public static RunMode ActiveMode { get; private set; }
        /// <summary>
        /// Stays null in TrainEnv mode and after a batch tool, because only the non-TrainEnv branch
        /// creates the launcher.
        /// </summary>
        public LauncherApp Launcher { get; private set; }

        private void Awake()
        {
            AppArgs args = AppArgs.Current;
            // Argument errors are only logged, so startup continues with whatever mode and options
            // did parse.
            foreach (string e in args.Errors) Debug.LogError("[SF2AI] " + e);
            ActiveMode = args.Mode;
            Application.runInBackground = true;         // environment ticks must not stall when unfocused
            Debug.Log($"[SF2AI] mode={ModeName(ActiveMode)} root={ProjectPaths.Root}");

            // The tool flags are tested in this order, and each branch returns after quitting, so
            // when several are given only the first one runs. A nonzero result from MakeAll
            // becomes exit code 1.
            if (args.Get("make-states", null) != null)
            {
                QuitWith(StateTool.MakeAll(args.Get("make-states", null)) == 0 ? 0 : 1);
                return;
            }

            if (args.Get("collect-stages", null) != null)
            {
                int fail = 0;
                try
                {
                    // Missing or unparsable values fall back to 4 attempts and 60000 frames.
                    int attempts = int.TryParse(args.Get("attempts", null), out int a) ? a : 4;
                    int frames = int.TryParse(args.Get("frames", null), out int f) ? f : 60000;
                    fail = StageCollector.Run(args.Get("collect-stages", null), attempts, frames);
                }
                catch (System.Exception e) { Debug.LogError("[SF2AI] collect-stages failed: " + e); fail = 1; }
                // The failure value from StageCollector.Run is passed through unchanged as the
                // exit code, not reduced to 0 or 1.
                QuitWith(fail);
                return;
            }

            if (args.Get("make-vs-mame", null) != null)
            {
                int fail = 0;
                try { fail = StateTool.MakeVersusMame(args.Get("make-vs-mame", null)); }
                catch (System.Exception e) { Debug.LogError("[SF2AI] make-vs failed: " + e); fail = 1; }
                // Any nonzero result is turned into exit code 1.
                QuitWith(fail != 0 ? 1 : 0);
                return;
            }

            if (args.Get("evaluate", null) != null)
            {
                int fail = 0;
                try
                {
                    // The value is split at '/' into a name and a version; without a slash the
                    // ev[1] lookup throws, and the catch below turns that into exit code 1.
                    string[] ev = args.Get("evaluate", null).Split('/');
                    // An unknown name and version pair throws here, which also ends in exit code
                    // 1.
                    ModelEntry entry = ModelRegistry.Instance.Find(ev[0], ev[1])
                        ?? throw new System.ArgumentException("unknown version " + args.Get("evaluate", null));
                    int runs = int.TryParse(args.Get("runs", null), out int rn) ? rn : 10;
                    // With -rules the runner gets the task source and the -dagger-out writer;
                    // without it the runner gets the -expert-out writer instead.
                    RulesTaskSource source = args.Get("rules", null) != null ? new RulesTaskSource(args.Get("rules", null)) : null;
                    // A using declaration accepts null, so an absent flag simply means no file.
                    // The declarations dispose in reverse order at the end of the try block, so
                    // the runner is disposed before the writers it may still hold.
                    using var dag = args.Get("dagger-out", null) != null ? new StreamWriter(args.Get("dagger-out", null)) : null;
                    using var expert = args.Get("expert-out", null) != null ? new StreamWriter(args.Get("expert-out", null)) : null;
                    using var runner = source != null
                        ? new EvaluationRunner(ev[0], entry, runs, source, dag)
                        : new EvaluationRunner(ev[0], entry, runs, expert);
                    ModelEval eval = runner.RunAll();
                    if (args.Get("eval-out", null) != null)
                        File.WriteAllText(args.Get("eval-out", null), Newtonsoft.Json.JsonConvert.SerializeObject(eval, Newtonsoft.Json.Formatting.Indented));
                    // Prints the whole result on one line, with each rate as a whole percentage
                    // and one entry per opponent.
                    Debug.Log($"[SF2AI] evaluate {args.Get("evaluate", null)}: runs {eval.Runs}, ending {eval.EndingRate:P0}, avg stage {eval.AvgStage:0.00}, avg health {eval.AvgHealthLeft:0}, " +
                              string.Join(", ", eval.OpponentWinRate.Select(kv => $"{kv.Key} {kv.Value:P0}")));
                }
                catch (System.Exception e) { Debug.LogError("[SF2AI] evaluate failed: " + e); fail = 1; }
                QuitWith(fail);
                return;
            }

            if (args.Get("check-model", null) != null)
            {
                // CheckModel's result (0, 1 or 2) becomes the exit code directly.
                QuitWith(CheckModel(args.Get("check-model", null)));
                return;
            }

            if (args.Get("bt-arcade", null) != null)
            {
                // A flag given with an empty value still reaches this branch and defaults to the
                // "ryu" tree.
                string bt = string.IsNullOrEmpty(args.Get("bt-arcade", null)) ? "ryu" : args.Get("bt-arcade", null);
                // Reads the same -frames flag as collect-stages, but parses it as a long with a
                // default of 200,000.
                long btFrames = long.TryParse(args.Get("frames", null), out long f) ? f : 200_000L;
                int fail = 0;
                try
                {
                    using var runner = new ArcadeRunner(bt, args.Get("out", null));
                    runner.Run(btFrames);
                    Debug.Log($"[SF2AI] bt-arcade result {bt}: stages cleared {runner.StagesCleared}, rounds {runner.RoundsWon}-{runner.RoundsLost}, game over {runner.GameOver}");
                }
                catch (System.Exception e) { Debug.LogError("[SF2AI] bt-arcade failed: " + e); fail = 1; }
                QuitWith(fail);
                return;
            }

            // TrainEnv skips -train, the demo flags and the launcher entirely.
            if (ActiveMode == RunMode.TrainEnv)
            {
                StartTrainEnv();
            }
            else
            {
                if (!string.IsNullOrEmpty(args.Get("train", null))) StartTrainingFromArgs(args);

                // build a direct match from any -demo-* flags the callers passed through
                string demo = args.Get("demo-p1", null);
                // "cpu" selects the CPU controller and "rl:NAME" selects RL with model NAME; for
                // example "rl:ryu/v3" gives P1Model "ryu/v3". Any other value selects RL without
                // setting a model here.
                if (!string.IsNullOrEmpty(demo))
                {
                    MatchConfig cfg = MatchConfig.AiPlayDefault();
                    cfg.P1Char = args.Get("demo-char", null) ?? "ryu";
                    // Anything other than "quick", including an absent flag, starts in arcade
                    // mode.
                    cfg.Start = (args.Get("demo-start", null) ?? "arcade") == "quick" ? StartMode.QuickMatch : StartMode.Arcade;
                    if (demo.StartsWith("rl:"))
                    {
                        cfg.P1 = Controller.RL;
                        cfg.P1Model = demo.Substring(3);
                    }
                    else cfg.P1 = demo == "cpu" ? Controller.Cpu : Controller.RL;
                    // Assigned before LauncherApp.Create runs on the next line.
                    LauncherApp.StartConfig = cfg;
                }
                Launcher = LauncherApp.Create(ActiveMode);
            }

            // Reached in every non-batch mode, TrainEnv included. Invoke counts scaled game time.
            if (args.QuitAfterSeconds > 0f) Invoke(nameof(QuitNow), args.QuitAfterSeconds);

            if (!string.IsNullOrEmpty(args.Get("record", null)))
            {
                // Invariant culture lets "2.5" parse on any system locale. The defaults are 70 s
                // at 30 fps, and Begin later clamps the rate.
                float sec = float.TryParse(args.Get("record-seconds", null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 70f;
                float fps = float.TryParse(args.Get("record-fps", null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 30f;
                gameObject.AddComponent<ScreenRecorder>().Begin(args.Get("record", null), sec, fps);
            }
            if (!string.IsNullOrEmpty(args.Get("screenshot", null)))
            {
                _shotPath = args.Get("screenshot", null);
                // Takes a comma-separated list of times, defaulting to one shot at 5 s. With
                // several entries each file gets a suffix, so "out/shot.png" with "5,10" gives
                // out/shot_5.png and out/shot_10.png. Unparsable entries are skipped but still
                // count toward the length, so "5,x" still uses suffixed names.
                string[] at = (args.Get("screenshot-at", null) ?? "5").Split(',');
                foreach (string s in at)
                {
                    if (!float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float sec)) continue;
                    string p = at.Length == 1 ? _shotPath : Path.Combine(Path.GetDirectoryName(_shotPath) ?? "", Path.GetFileNameWithoutExtension(_shotPath) + "_" + s.Trim() + ".png");
                    StartCoroutine(ShotAt(sec, p));
                }
            }
        }

        private static void StartTrainingFromArgs(AppArgs args)
        {
            TrainingService svc = TrainingService.Instance;
            // Refuses to start a second run when the service is in any state other than Idle.
            if (svc.State != TrainingState.Idle) { Debug.LogWarning("[SF2AI] -train: a training run is already active (reconnected), not starting another"); return; }
            try
            {
                TrainingPreset preset = TrainingPreset.Load(args.Get("train", null));
                // The comma list replaces the preset's characters, and -train-run-id overrides its
                // RunId.
                if (!string.IsNullOrEmpty(args.Get("train-char", null)))
                    preset.Characters = new System.Collections.Generic.List<string>(args.Get("train-char", null).Split(','));
                if (!string.IsNullOrEmpty(args.Get("train-run-id", null))) preset.RunId = args.Get("train-run-id", null);
                // Start returns null on success or an error message on failure; a stop time is
                // applied only after a successful start.
                string err = svc.Start(preset);
                if (err != null) Debug.LogError("[SF2AI] -train failed: " + err);
                else
                {
                    System.DateTime? until = ParseUntil(args.Get("train-until", null), System.DateTime.Now);
                    if (until.HasValue) svc.SetStopAt(until.Value);
                }
            }
            catch (System.Exception e) { Debug.LogError("[SF2AI] -train failed: " + e); }
        }

        /// <summary>Parse a <c>-train-until</c> value: "HH:mm" (today, or tomorrow if already past) or a full date/time.</summary>
        public static System.DateTime? ParseUntil(string s, System.DateTime now)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // Accepts both one- and two-digit hours. With now at 22:00, "06:30" gives tomorrow
            // 06:30 and "23:15" gives today 23:15. A time equal to now rolls to tomorrow because
            // the comparison is strict.
            if (System.TimeSpan.TryParseExact(s, new[] { "hh\\:mm", "h\\:mm" }, ci, out System.TimeSpan tod))
            {
                System.DateTime today = now.Date + tod;
                return today > now ? today : today.AddDays(1);
            }
            // Any other text is parsed as a full date and time, taken as local time; text that
            // does not parse yields null, so no stop time is set.
            return System.DateTime.TryParse(s, ci, System.Globalization.DateTimeStyles.AssumeLocal, out System.DateTime d) ? d : (System.DateTime?)null;
        }

        /// <summary>Load an ONNX brain and run one inference on a probe state. Returns 0 when the chosen action is in range,
        /// 2 when it is out of range, 1 when loading or running the model failed.</summary>
        private static int CheckModel(string path)
        {
            try
            {
                // The character comes from the model file's grandparent folder: for
                // models/ryu/v3/brain.onnx the folder is v3, and its parent gives "ryu".
                string character = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))).Parent?.Name;
                using var policy = new SentisPolicy(path, Unity.InferenceEngine.BackendType.GPUCompute, character);
                // A fixed synthetic fight frame with both players at full health, so every model
                // sees the same input.
                var probe = new GameState
                {
                    RoundTimer = 99, MaxHealth = 144, Phase = GamePhase.Fight, Valid = GameStateFields.BattleStats,
                    P1 = new PlayerState { Health = 144, X = 300, Y = 40 },
                    P2 = new PlayerState { Health = 144, X = 500, Y = 40, CharId = 1 },
                };
                if (policy.Mode == ActionMode.Tasks)
                {
                    // super-observation model: fill the optional fields so the probe exercises every input the graph declares
                    probe.Valid |= GameStateFields.FightGeometry | GameStateFields.AttackIds;
                    probe.P1.FacingRight = true; probe.StageLeft = 294; probe.StageRight = 987;
                    // The brain observes the probe before DecideTask, so the task decision sees
                    // behaviour-tree state built from the same frame.
                    var bt = new FighterBrain(0);
                    bt.Observe(ref probe);
                    var choice = policy.DecideTask(bt, ref probe, 0, true);
                    Debug.Log($"[SF2AI] check-model OK {path}: BT task model, inputs [{string.Join(", ", policy.Model.inputs.ConvertAll(i => i.name))}] choice {choice.Task} {choice.Button} ({choice})");
                    // 0 when the task index is within FightTasks.Count, 2 when it is out of range.
                    return (int)choice.Task >= 0 && (int)choice.Task < FightTasks.Count ? 0 : 2;
                }
                // Buttons models are checked through both the index decision and the button output
                // on the same probe. Out-of-range indices return 2 rather than throwing.
                var (move, attack) = policy.Decide(ref probe, 0, true);
                var buttons = policy.Act(ref probe, 0, true);
                Debug.Log($"[SF2AI] check-model OK {path}: buttons model, inputs [{string.Join(", ", policy.Model.inputs.ConvertAll(i => i.name))}] " +
                          $"action move {move} attack {attack} -> {buttons.ToShortString()}");
                return (move >= 0 && move < ActionDecoder.MoveCount && attack >= 0 && attack < ActionDecoder.AttackCount) ? 0 : 2;
            }
            catch (System.Exception e)
            {
                Debug.LogError("[SF2AI] check-model FAILED: " + e);
                return 1;
            }
        }

        private IEnumerator ShotAt(float seconds, string path)
        {
            // Waits in realtime, so a changed timeScale does not shift the capture moment.
            yield return new WaitForSecondsRealtime(seconds);
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log("[SF2AI] screenshot " + path);
        }

        /// <summary>Build the TrainEnv world: input devices and vsync off, no UI.</summary>
        private void StartTrainEnv()
        {
            // nothing in this process listens to human input, so switch the input devices off
            foreach (UnityEngine.InputSystem.InputDevice dev in UnityEngine.InputSystem.InputSystem.devices)
                UnityEngine.InputSystem.InputSystem.DisableDevice(dev);
            // With vSync on, Unity ignores targetFrameRate, so it must be off for the unlimited
            // rate below to apply.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;           // run as fast as the CPU allows
            // The host's Start builds the training options from the arguments and begins the
            // environment.
            gameObject.AddComponent<TrainEnvHost>();
            // The logged count shows how many devices are still enabled after the disable loop.
            Debug.Log($"[SF2AI] train-env: ui=off inputDevicesEnabled={CountEnabledDevices()}");
        }
        private static int CountEnabledDevices()
        {
            int n = 0;
            foreach (var d in UnityEngine.InputSystem.InputSystem.devices) if (d.enabled) n++;
            return n;
        }

        /// <summary>
        /// In the editor Application.Quit has no effect, so exit codes matter only in a built
        /// player.
        /// </summary>
        private static void QuitWith(int code) => Application.Quit(code);

        private void QuitNow()
        {
            Debug.Log("[SF2AI] quit-after reached");
            Application.Quit();
        }

        public static string ModeName(RunMode m) => m switch { RunMode.TrainEnv => "train-env", RunMode.AiPlay => "ai-play", RunMode.Play => "play", _ => "launcher" };
    }

    /// <summary>
    /// Screen recorder: at the end of each frame reads the screen back into a texture and pipes the raw RGB data into ffmpeg.
    /// Frames are timed from realtime since recording start and duplicated to hold the target rate.
    /// </summary>
    public sealed class ScreenRecorder : MonoBehaviour
    {
        private Process _ffmpeg;
        private Stream _pipe;
        private string _out;
        private float _seconds;
        private float _fps;
        private float _start;
        private float _next;
        private int _width, _height, _frames;
        private Texture2D _tex;

        /// <summary>
        /// Searches only the imageio_ffmpeg binaries folder in the tools venv and takes the name
        /// that sorts last. Returns null when the folder or any matching file is missing.
        /// </summary>
        public static string FindFfmpeg()
        {
            string dir = System.IO.Path.Combine(SF2AI.Core.ProjectPaths.Tools, "venv", "Lib", "site-packages", "imageio_ffmpeg", "binaries");
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir, "ffmpeg*.exe").OrderBy(f => f).LastOrDefault();
        }

        public void Begin(string output, float seconds, float fps)
        {
            _out = Path.GetFullPath(output);
            _seconds = seconds;
            // Rates outside 5–60 are clamped; a request for 120 fps records at 60.
            _fps = Mathf.Clamp(fps, 5f, 60f);
            StartCoroutine(Record());
        }

        private IEnumerator Record()
        {
            // The first capture and ffmpeg start happen only after a frame has finished rendering.
            yield return new WaitForEndOfFrame();
            string ff = FindFfmpeg();
            if (ff == null) { Debug.LogError("[SF2AI] record: ffmpeg not found (pip install imageio-ffmpeg into tools/venv)"); yield break; }
            // even dimensions for libx264
            _width = UnityEngine.Screen.width & ~1;
            _height = UnityEngine.Screen.height & ~1;
            Directory.CreateDirectory(Path.GetDirectoryName(_out));
            // ffmpeg reads raw rgb24 frames of the given size from stdin. vflip is needed because
            // ReadPixels rows start at the bottom. Quotes in the output path are escaped.
            var psi = new ProcessStartInfo(ff,
                $"-y -loglevel error -f rawvideo -pix_fmt rgb24 -s {_width}x{_height} -r {_fps:0} -i - -vf vflip " +
                "-c:v libx264 -pix_fmt yuv420p -preset veryfast -crf 23 \"" + _out.Replace("\"", "\\\"") + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
            _ffmpeg = Process.Start(psi);
            _pipe = _ffmpeg.StandardInput.BaseStream;
            _tex = new Texture2D(_width, _height, TextureFormat.RGB24, false);
            _start = Time.realtimeSinceStartup;
            _next = _start;
            Debug.Log($"[SF2AI] record start {_out} {_width}x{_height} @{_fps:0}fps for {_seconds:0}s");
            while (Time.realtimeSinceStartup - _start < _seconds)
            {
                yield return new WaitForEndOfFrame();
                float now = Time.realtimeSinceStartup;
                // When rendering runs faster than the target rate, the frame is dropped.
                if (now < _next) continue;
                _tex.ReadPixels(new Rect(0, 0, _width, _height), 0, 0, false);
                var px = _tex.GetRawTextureData();
                int n = 0;
                // Catch-up writes the same frame again, up to 4 copies. At 30 fps, reaching this
                // point 0.05 s after _next writes 2 copies (at _next and _next+0.033), then stops
                // because _next is now 0.067 s past the old mark.
                while (_next <= now && n < 4)
                {
                    _pipe.Write(px, 0, px.Length);
                    _frames++;
                    _next += 1f / _fps;
                    n++;
                }
                // If still behind after 4 copies, the schedule jumps ahead instead of writing a
                // burst of duplicates.
                if (_next <= now) _next = now + (1f / _fps);    // behind (encoder backpressure): resync instead of bursting
            }
            Stop();
        }

        private void Stop()
        {
            // Makes repeat calls harmless: Record calls Stop and OnDestroy calls it again, and it
            // also covers the case where ffmpeg never started.
            if (_ffmpeg == null) return;
            try
            {
                // Closing stdin tells ffmpeg the input has ended so it can finish the file; the
                // wait is capped at 30 s.
                _pipe.Flush(); _pipe.Close(); _ffmpeg.WaitForExit(30000);
                Debug.Log($"[SF2AI] record done {_out}: {_frames} frames, exit {_ffmpeg.ExitCode}, {(File.Exists(_out) ? new FileInfo(_out).Length : 0)} bytes");
            }
            catch (System.Exception e) { Debug.LogError("[SF2AI] record stop: " + e.Message); }
            // Cleared even after an exception, so a later call does not retry.
            _ffmpeg = null;
        }

        /// <summary>
        /// Finalizes the encoder if the object is destroyed while recording.
        /// </summary>
        private void OnDestroy() => Stop();
    }

    /// <summary>Host object whose only job is to start the training environment on its game object.</summary>
    public sealed class TrainEnvHost : MonoBehaviour
    {
        private void Start()
        {
            try
            {
                // A failure while reading the options or beginning the environment quits with exit
                // code 1.
                TrainingOptions options = TrainingOptions.FromArgs(AppArgs.Current);
                gameObject.AddComponent<TrainingEnvironment>().Begin(options);
            }
            catch (System.Exception e)
            {
                Debug.LogError("[SF2AI] train-env failed to start: " + e);
                Application.Quit(1);
            }
        }
    }
}
