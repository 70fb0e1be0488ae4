/*
 * Plays arcade mode on the MAME bridge emulator for each chosen character and adds every new
 * stage-start state it sees to that character's StageStatePool. Run resolves the characters, skips
 * any without a stage01.state, and makes the requested number of attempts, each starting from that
 * file after a different idle delay. Attempt uses a behavior-tree player during fights and taps LP
 * at other times. It returns the highest stage reached, which is only logged. Run always returns
 * 0.
 */
using System;
using System.IO;
using System.Linq;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Emulation.MameBridge;
using UnityEngine;

namespace SF2AI.UI
{
    /// <summary>
    /// BT 플레이어로 아케이드를 진행시키며 새 스테이지 시작 상태를 캐릭별 풀에 모은다.
    /// </summary>
    public static class StageCollector
    {
        public static int Run(string characters, int attempts, int maxFrames)
        {
            var map = RamMap.LoadDefault();
            // Names may be separated by commas or spaces; blank input means every character in
            // CharIds.
            string[] targets = string.IsNullOrWhiteSpace(characters)
                ? map.CharIds.Keys.ToArray()
                : characters.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // One emulator is shared by every character and attempt and is disposed at the end.
            using (var emu = new MameBridgeEmulator(map))
            {
                foreach (string c in targets)
                {
                    var pool = new StageStatePool(c, map.CharIds, null);
                    string start = Path.Combine(pool.Directory, "stage01.state");
                    if (!File.Exists(start))
                    {
                        Debug.LogWarning($"[SF2AI] collect-stages {c}: {start} missing (run scripts/make_states.py)");
                        continue;
                    }

                    int before = pool.Entries.Count;
                    for (int i = 0; i < attempts; i++)
                    {
                        // The idle delay grows by 37 frames per attempt: attempt 0 starts at once,
                        // and attempt 2 waits 74 frames, run as 18 steps of 4 frames (72 frames).
                        int reached = Attempt(emu, pool, c, start, i * 37, maxFrames);
                        Debug.Log($"[SF2AI] collect-stages {c} attempt {i + 1}/{attempts}: reached stage {reached}, pool {pool.Entries.Count} (max stage {pool.MaxStage})");
                    }
                    Debug.Log($"[SF2AI] collect-stages {c}: +{pool.Entries.Count - before} states, stages "
                        + string.Join(", ", pool.Entries.OrderBy(e => e.Stage).Select(e => $"{e.Stage}:{e.Opponent}")));
                }
            }
            return 0;
        }

        private static int Attempt(MameBridgeEmulator emu, StageStatePool pool, string character, string start,
            int idle, int maxFrames)
        {
            emu.LoadState(start);
            // A fresh runner for each attempt, so tree state doesn't carry over from the previous
            // run.
            var runner = new BTRunner(PlayerTrees.Build(character), 2, 0);
            GameState state = emu.Read();
            // Starts at 1 because the start state is stage 1.
            int reached = 1;
            for (int i = 0; i < idle / 4; i++)
            {
                state = emu.Step(PadButtons.None, PadButtons.None, 4);
            }
            // Each step advances 4 frames, so maxFrames counts emulated frames; the loop stops
            // early at the Continue screen.
            for (int frame = 0; frame < maxFrames; frame += 4)
            {
                if (state.Phase == GamePhase.Continue) { break; }
                // The tree drives P1 only in the Fight phase while P1.Y is positive; otherwise LP
                // is pressed on every fifth step (frames 0, 20, 40, ...) and nothing in between.
                PadButtons p1 = state.Phase == GamePhase.Fight && state.P1.Y > 0
                    ? runner.Step(ref state, emu.FrameNumber, emu.FrameNumber / 60d).Buttons
                    : frame / 4 % 5 == 0 ? PadButtons.LP : PadButtons.None;
                state = emu.Step(p1, PadButtons.None, 4);
                // Non-null only when the pool accepted a new entry.
                var entry = pool.TryAdd(emu, state, "bt");
                if (entry != null)
                {
                    Debug.Log($"[SF2AI] collect-stages {character}: new stage {entry.Stage} vs {entry.Opponent} -> {entry.File}");
                }
                // Stage is stored plus one so it compares with the 1-based start value.
                if (state.Has(GameStateFields.Stage)) { reached = Math.Max(reached, state.Stage + 1); }
            }
            return reached;
        }
    }
}
