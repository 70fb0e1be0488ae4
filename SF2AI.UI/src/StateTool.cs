/*
 * Creates emulator save states. It makes stage-1 starts for each character with the libretro core
 * through StageStartMaker, captures demo start states for each stage by playing through arcade
 * mode, and builds versus starts on the MAME bridge through VersusStartMaker. The batch methods
 * log a result for each item and return how many failed. MakeDemoStages reads its options from the
 * process command line.
 */
using System;
using System.IO;
using System.Linq;
using SF2AI.Core;
using SF2AI.Emulation.Libretro;
using UnityEngine;

namespace SF2AI.UI
{
    /// <summary>
    /// 에뮬레이터를 조종해 .state를 만드는 자동화.
    ///
    ///   캐릭별 스테이지 1 시작점, 시연용 스테이지별 시작점, MAME bridge로 만드는 대전 시작 상태.
    /// </summary>
    public static class StateTool
    {
        public const string LibretroSuffix = "libretro";
        public const string DemoStageExtension = ".libretro.state";

        public static string QuickStatePath =>
            Path.Combine(ProjectPaths.States, "quick.libretro.state");

        /// <summary>char id → 캐릭터 이름.</summary>
        public static string CharacterName(RamMap map, int id)
        {
            // For an id with no entry, FirstOrDefault yields a pair with a null Key, so the name
            // falls back to "ryu".
            return map.CharIds.FirstOrDefault(kv => kv.Value == id).Key ?? "ryu";
        }

        public static string Stage01Path(string character)
        {
            return StageStartMaker.StatePath(character, LibretroSuffix);
        }

        public static string DemoStageDirectory(string character)
        {
            return Path.Combine(ProjectPaths.States, character, "demo");
        }

        public static void MakeDemoStages()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Returns the token after the flag, or the fallback when the flag is absent or is the
            // last argument.
            string Arg(string name, string fallback)
            {
                int index = Array.IndexOf(args, name);
                return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
            }
            string character = Arg("-demo-char", "ryu");
            // int.Parse throws if the value is not a number.
            int target = int.Parse(Arg("-demo-target-stage", "12"));
            var map = RamMap.LoadDefault();
            using var libretro = new LibretroEmulator(EmulatorDriver.CorePath, EmulatorDriver.RomPath, map,
                Path.Combine(Application.temporaryCachePath, "demo_stage_capture"));
            // "all" captures every character in CharIds.
            string[] targets = character == "all" ? map.CharIds.Keys.ToArray() : new[] { character };
            foreach (string name in targets) { CaptureDemoStages(libretro, map, name, target); }
        }

        private static void CaptureDemoStages(LibretroEmulator emu, RamMap map, string character, int target)
        {
            int charId = map.CharIds[character];
            // Starts from the saved stage-1 state when it exists; otherwise it builds a fresh
            // arcade start.
            if (File.Exists(Stage01Path(character))) { emu.LoadState(Stage01Path(character)); }
            else { FreshArcadeStart.Make(emu, emu.Reset, charId, 0); }
            // Holds captured stage numbers; Add returns false for a repeat, so each stage is
            // captured once per run.
            var captured = new System.Collections.Generic.HashSet<int>();
            // Capped at 180,000 single frames; reaching the cap falls through to the exception
            // below.
            for (int frame = 0; frame < 180_000; frame++)
            {
                GameState state = emu.Read();
                // Ending or Continue also falls through to the exception, so the run succeeds only
                // by reaching the target.
                if (state.Phase == GamePhase.Ending || state.Phase == GamePhase.Continue) { break; }
                // Captures only when P1 is the requested character and neither side has a round
                // win, at a round start.
                if (state.Has(GameStateFields.Characters | GameStateFields.RoundWins | GameStateFields.Stage) && state.P1.CharId == charId
                    && state.P1.RoundWins == 0 && state.P2.RoundWins == 0
                    && StageStartMaker.IsRoundStart(ref state) && captured.Add(state.Stage + 1))
                {
                    string opponent = CharacterName(map, state.P2.CharId);
                    // Stage 3 gives a file named "03_<opponent>.libretro.state" in the character's
                    // demo folder.
                    string file = Path.Combine(DemoStageDirectory(character), $"{state.Stage + 1:D2}_{opponent}" + DemoStageExtension);
                    // An existing file is kept, not overwritten, though the log line still prints.
                    if (!File.Exists(file)) { emu.SaveState(file); }
                    Debug.Log($"[SF2AI] demo stage {state.Stage + 1} · {opponent} · {file}");
                    if (state.Stage + 1 >= target) { return; }
                }
                // During a fight, this is called on every frame while the opponent has health
                // left.
                if (state.Phase == GamePhase.Fight && state.P2.Health > 0) { emu.FinishOpponentRoundForCapture(); }
                // LP is pressed on every fifth frame and released otherwise.
                PadButtons p1 = frame % 5 == 0 ? PadButtons.LP : PadButtons.None;
                emu.SetButtons(0, p1);
                emu.SetButtons(1, PadButtons.None);
                emu.RunFrames(1);
            }
            // The message reports how many stages were captured against the target.
            throw new InvalidOperationException($"{character} 시연 시작 지점은 {captured.Count}개를 확보했습니다. 목표는 {target}스테이지입니다.");
        }

        public static int MakeAll(string characters)
        {
            var map = RamMap.LoadDefault();
            string[] targets = string.IsNullOrWhiteSpace(characters)
                ? map.CharIds.Keys.ToArray()
                : characters.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Counts unknown names and failed makes alike.
            int bad = 0;
            using var libretro = new LibretroEmulator(EmulatorDriver.CorePath, EmulatorDriver.RomPath, map,
                Path.Combine(Application.persistentDataPath, LibretroSuffix), forceType: true);
            foreach (string c in targets)
            {
                if (!map.CharIds.TryGetValue(c, out int charId))
                {
                    Debug.LogError($"[SF2AI] make-states: unknown character '{c}'");
                    bad++;
                    continue;
                }

                // libretro.Reset is passed as the reset callback.
                var (ok, status) = StageStartMaker.Make(libretro, libretro.Reset, c, charId, Stage01Path(c));
                if (ok) { Debug.Log($"[SF2AI] make-states OK {status} -> {Stage01Path(c)}"); }
                else
                {
                    Debug.LogError($"[SF2AI] make-states FAIL {status}");
                    bad++;
                }
            }
            Debug.Log($"[SF2AI] make-states done: {targets.Length - bad}/{targets.Length} ok");
            // 0 means every character succeeded.
            return bad;
        }

        /// <summary>
        /// 두 캐릭을 겨룸 상태로 MAME bridge 에뮬로 강제해 만든다. data/states/vs/&lt;A&gt;_vs_&lt;B&gt;.state.
        /// </summary>
        public static int MakeVersusMame(string pairs)
        {
            var map = RamMap.LoadDefault();
            int bad = 0;
            int total = 0;
            // Each item is a pair such as "ryu:chunli"; items are separated by commas or spaces.
            foreach (string pair in pairs.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                total++;
                string[] parts = pair.Split(':');
                // Needs exactly two names, and both must be known.
                if (parts.Length != 2 || !map.CharIds.TryGetValue(parts[0], out int p1)
                                      || !map.CharIds.TryGetValue(parts[1], out int p2))
                {
                    Debug.LogError($"[SF2AI] make-vs: bad pair '{pair}' (use ryu:chunli)");
                    bad++;
                    continue;
                }
                string path = Path.Combine(ProjectPaths.States, "vs", $"{parts[0]}_vs_{parts[1]}.state");
                // A new emulator for each pair, disposed at the end of that loop iteration.
                using var emu = new Emulation.MameBridge.MameBridgeEmulator(map);
                // Passes a no-op reset and a delegate that sets P2's pad.
                var (ok, status) = VersusStartMaker.Make(emu, () => { }, pad => emu.SetButtons(1, pad), p1, p2, path);
                if (ok) { Debug.Log($"[SF2AI] make-vs OK {status} -> {path}"); }
                else { Debug.LogError($"[SF2AI] make-vs FAIL {pair}: {status}"); bad++; }
            }
            // The total includes malformed pairs.
            Debug.Log($"[SF2AI] make-vs done: {total - bad}/{total} ok");
            return bad;
        }
    }
}
