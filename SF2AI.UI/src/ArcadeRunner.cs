/*
 * Plays a whole arcade run on a libretro emulator with a behavior tree as player 1, starting from
 * a stage-1 save state that is created when missing. Run advances one frame at a time. On fight
 * frames where P1.Y is above zero the tree chooses the pad; otherwise Start is tapped to move
 * through the screens between rounds. Each new state is compared with the previous one to count
 * health lost, round wins, stage changes and the continue screen. The loop stops at maxFrames or
 * game over. Given an output prefix, it writes periodic RAM dumps with an index file and PNG
 * snapshots at events, and Dispose writes the text log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Emulation.Libretro;
using UnityEngine;

namespace SF2AI.UI
{
    /// <summary>행동트리로 아케이드 전체를 처음부터 끝까지 돌린다.</summary>
    public sealed class ArcadeRunner : IDisposable
    {
        /// <summary>
        /// A RAM dump is written every 30 loop iterations.
        /// </summary>
        public const int DumpEvery = 30;

        readonly LibretroEmulator _emu;
        readonly string _char;
        readonly string _out;
        readonly BTRunner _bt;
        readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Holds one dump of the 64 KiB region starting at 0xFF0000.
        /// </summary>
        readonly byte[] _block = new byte[65536];
        /// <summary>
        /// Keyed by the tree's action text: frames it was chosen, damage it dealt to P2 and damage
        /// P1 took while it was the last action.
        /// </summary>
        readonly Dictionary<string, (int frames, int dealt, int taken)> _stats = new Dictionary<string, (int, int, int)>();
        FileStream _ram;
        StreamWriter _idx;
        string _lastAction = "-";

        public int StagesCleared { get; private set; }
        public int MatchesLost { get; private set; }
        public int RoundsWon { get; private set; }
        public int RoundsLost { get; private set; }
        public bool GameOver { get; private set; }
        public string Log => _log.ToString();

        /// <summary>
        /// A null outPrefix turns off every file output: dumps, index, snapshots and the log file.
        /// </summary>
        public ArcadeRunner(string character, string outPrefix)
        {
            _char = character;
            _out = outPrefix;
            RamMap map = RamMap.LoadDefault();
            _emu = new LibretroEmulator(EmulatorDriver.CorePath, EmulatorDriver.RomPath, map,
                                        Path.Combine(Application.persistentDataPath, "libretro"), autoSkipIntro: true);
            _bt = new BTRunner(PlayerTrees.Build(character));
        }

        public void Run(long maxFrames)
        {
            if (_out != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_out)));
                _ram = new FileStream(_out + ".ram", FileMode.Create);
                _idx = new StreamWriter(_out + ".idx");
                _idx.WriteLine("# frame dumped buttons | markers  (bt-arcade " + _char + ")");
            }
            RamMap map = _emu.Map;
            // A per-character stage-1 state; the first run builds it with StageStartMaker and
            // later runs reuse it.
            string stage = StateTool.Stage01Path(_char);
            if (!File.Exists(stage))
            {
                var (ok, msg) = StageStartMaker.Make(_emu, _emu.Reset, _char, map.CharIds[_char], stage);
                if (!ok) throw new Exception("stage-1 state: " + msg);
            }
            _emu.LoadState(stage);
            var s = _emu.Read();
            var prev = s;
            int opponent = s.P2.CharId;
            // loseAt is the frame where P2 first reached two round wins (-1 until then); lastHit
            // is the last frame the tree was stepped.
            long loseAt = -1, lastHit = 0;
            Event(_emu.FrameNumber, $"start {_char} vs {opponent}", s);

            for (long f = 0; f < maxFrames; f++)
            {
                long n = _emu.FrameNumber;
                PadButtons pad;
                if (s.Phase == GamePhase.Fight && s.P1.Y > 0)
                {
                    // The tree's clock is the frame number divided by 60, so it follows emulated
                    // time rather than wall time.
                    var (p, why) = _bt.Step(in s, n, n / 60.0);
                    pad = p;
                    lastHit = n;
                    _lastAction = why;
                    // For an action not seen before, TryGetValue leaves cur as (0,0,0).
                    _stats.TryGetValue(why, out var cur);
                    _stats[why] = (cur.frames + 1, cur.dealt, cur.taken);
                }
                else
                {   // 라운드 사이 화면 — 인트로·승리 포즈·라운드 시작·패배 — 은 행동트리의 판단 윈도가 아니다.
                    // Start is pressed on 2 of every 20 frames (n = 40 and 41 pressed, 42–59
                    // released), so it is tapped rather than held.
                    pad = (n % 20 < 2) ? PadButtons.Start : PadButtons.None;
                }
                _emu.SetButtons(0, pad);
                _emu.RunFrames(1);
                prev = s;
                s = _emu.Read();
                // The dump is taken after the frame ran, so it is labelled n + 1 with the pad that
                // produced it.
                if (f % DumpEvery == 0) Dump(n + 1, pad);

                // The frame that leaves Fight is included so that a knockout blow still counts.
                if (s.Phase == GamePhase.Fight || prev.Phase == GamePhase.Fight)
                {
                    // taken is P2's health loss and dealt is P1's. Negative health counts only
                    // down to zero: 20 falling to -5 counts 20.
                    int taken = prev.P2.Health > 0 && s.P2.Health < prev.P2.Health ? prev.P2.Health - Math.Max(0, s.P2.Health) : 0;
                    int dealt = prev.P1.Health > 0 && s.P1.Health < prev.P1.Health ? prev.P1.Health - Math.Max(0, s.P1.Health) : 0;
                    // Each hit on P1 is logged with the states from before the hit and the pad
                    // just sent.
                    if (dealt > 0)
                        _log.AppendLine($"hit f{n + 1} -{dealt} during {_lastAction}: me st {prev.P1.State} y {prev.P1.Y} | op st {prev.P2.State} y {prev.P2.Y} | dist {prev.Distance} | pad {pad.ToShortString()}");
                    if (taken > 0 || dealt > 0)
                    {
                        _stats.TryGetValue(_lastAction, out var st);
                        // The stats add P2's loss as damage dealt and P1's loss as damage taken,
                        // charged to the last tree action even when the hit lands between tree
                        // frames.
                        _stats[_lastAction] = (st.frames, st.dealt + taken, st.taken + dealt);
                    }
                }

                // 라운드 승패
                if (s.P1.RoundWins > prev.P1.RoundWins)
                { RoundsWon++; Event(n + 1, $"P1 wins round ({s.P1.RoundWins}-{s.P2.RoundWins})", s); }
                if (s.P2.RoundWins > prev.P2.RoundWins)
                {
                    RoundsLost++;
                    Event(n + 1, $"P2 wins round ({s.P1.RoundWins}-{s.P2.RoundWins})", s);
                    // Counts the match loss only once; loseAt stays set, so later opponent changes
                    // are not counted as cleared stages.
                    if (s.P2.RoundWins >= 2 && loseAt < 0)
                    { MatchesLost++; loseAt = n + 1; Event(n + 1, "match lost", s); }
                }
                // 다음 상대
                if (StageStartMaker.IsRoundStart(in s) && !StageStartMaker.IsRoundStart(in prev))
                {
                    Event(n + 1, $"round start vs {s.P2.CharId}", s);
                    // A different P2 character with no loss recorded counts as a cleared stage; a
                    // round start against the same opponent does not.
                    if (s.P2.CharId != opponent && loseAt < 0)
                    {
                        StagesCleared++;
                        Event(n + 1, $"stage {StagesCleared + 1} opponent {opponent} -> {s.P2.CharId}", s);
                        opponent = s.P2.CharId;
                    }
                }
                if (s.Phase == GamePhase.Continue)
                {
                    GameOver = true;
                    Event(n + 1, "continue screen = game over", s);
                    _emu.SetButtons(0, PadButtons.None);
                    // 90 idle frames let the continue screen settle before it is captured with its
                    // count.
                    _emu.RunFrames(90);
                    Snapshot(_emu.FrameNumber, "continue screen count " + _emu.Read().ContinueCount);
                    break;
                }
                // After a lost match, the run ends once more than 1800 frames have passed since
                // the loss and more than 1500 since the tree last acted (30 and 25 seconds at 60
                // frames per second).
                if (loseAt >= 0 && n - loseAt > 1800 && n - lastHit > 1500)
                { GameOver = true; Event(n + 1, "game over", s); break; }
                // A periodic snapshot is taken every 3600 iterations, skipping the first.
                if (f % 3600 == 0 && f > 0) Snapshot(n + 1, "periodic");
            }
            Event(_emu.FrameNumber, $"end: stages cleared {StagesCleared}, rounds {RoundsWon}-{RoundsLost}", s);
            foreach (var kv in _stats)
                _log.AppendLine($"action {kv.Key}: frames {kv.Value.frames} dealt {kv.Value.dealt} taken {kv.Value.taken}");
            foreach (var kv in _stats)
                Debug.Log($"[SF2AI] bt-arcade stat {kv.Key}: frames {kv.Value.frames} dealt {kv.Value.dealt} taken {kv.Value.taken}");
        }

        void Event(long frame, string what, GameState s)
        {
            string line = $"f{frame} {what} | {s}";
            _log.AppendLine(line);
            Debug.Log("[SF2AI] bt-arcade " + line);
            // In the index marker, spaces become underscores and "->" becomes "to", so the text
            // stays one token.
            _idx?.WriteLine($"{frame} mark {what.Replace(' ', '_').Replace("->", "to")}");
            Snapshot(frame, what);
        }

        void Snapshot(long frame, string what)
        {
            if (_out == null) return;
            byte[] png = _emu.Frame.EncodeToPNG();
            var sb = new StringBuilder();
            // Characters that are invalid in file names, and spaces, become '_'.
            foreach (char c in what) sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == ' ' ? '_' : c);
            // Seven-digit zero padding makes the snapshots sort by frame.
            File.WriteAllBytes($"{_out}_snap_{frame:D7}_{sb}.png", png);
        }

        void Dump(long frame, PadButtons pad)
        {
            if (_ram == null) return;
            IMemoryReader m = _emu.Memory;
            for (int i = 0; i < 0x10000; i++) _block[i] = m.Read8((uint)(0xFF0000 + i));
            _ram.Write(_block, 0, _block.Length);
            // Each index line gives the frame, the literal 1 and the pad for the block just
            // written.
            _idx.WriteLine($"{frame} 1 {pad.ToShortString()}");
        }

        public void Dispose()
        {
            _ram?.Dispose();
            _idx?.Dispose();
            // The log file is written only here, so it appears once the runner is disposed.
            if (_out != null) File.WriteAllText(_out + "_log.txt", _log.ToString());
            _emu.Dispose();
        }
    }
}
