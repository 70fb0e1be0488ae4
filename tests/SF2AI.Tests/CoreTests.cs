/*
 * Unit tests for the core library that need no emulator: argument parsing, RAM-map parsing, state
 * reading, round-start detection, reward steps, combat events, the model registry and training
 * presets. The state tests parse the inline map, write bytes into a fake memory, then read a
 * GameState through that map. Each test builds its own objects, so none depends on another.
 */
using System;
using System.IO;
using System.Linq;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Core.Training;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>68000 work RAM for the reader: big-endian words.</summary>
    sealed class Ram : IMemoryReader
    {
        /// <summary>
        /// Covers the window 0xFF0000 to 0xFFFFFF; any address outside it makes the index fall
        /// outside the array and throws IndexOutOfRangeException.
        /// </summary>
        public readonly byte[] Bytes = new byte[0x10000];
        public byte Read8(uint a) => Bytes[a - 0xFF0000];
        /// <summary>
        /// High byte first: bytes FF FF at 0xFF0012 give 0xFFFF, which the signed p2_health field
        /// reads as -1.
        /// </summary>
        public ushort Read16(uint a) => (ushort)(Bytes[a - 0xFF0000] << 8 | Bytes[a - 0xFF0000 + 1]);
        public void Set(uint a, int v) => Bytes[a - 0xFF0000] = (byte)v;
    }

    public class CoreTests
    {
        /// <summary>
        /// p1_x has a null address, so parsing warns about it and reading leaves it unset;
        /// round_timer is BCD, so byte 0x99 reads as 99.
        /// </summary>
        const string Map = @"{ ""game"": ""test"", ""fields"": {
            ""p1_health"": { ""addr"": ""0xFF0010"", ""size"": 2, ""max"": 144, ""signed"": true },
            ""p2_health"": { ""addr"": ""0xFF0012"", ""size"": 2, ""signed"": true },
            ""round_timer"": { ""addr"": ""0xFF0020"", ""encoding"": ""bcd"" },
            ""round_state"": { ""addr"": ""0xFF0021"" },
            ""continue_count"": { ""addr"": ""0xFF0022"" },
            ""p1_x"": { ""addr"": null },
            ""game_phase"": { ""addr"": null, ""rule"": ""fight when round_state == 0x0A"" } },
            ""char_ids"": { ""ryu"": 0, ""ken"": 4 } }";

        /// <summary>
        /// Each call builds a new reader over the same map, so bytes set on ram since the last call
        /// show up in the next read.
        /// </summary>
        static GameState Read(Ram ram, RamMap map) => new GameStateReader(map).Read(ram, 1);

        [Fact]
        public void AppArgsParsesKeysAndFallsBackToLauncherOnABadMode()
        {
            // Shows keys match regardless of case or dash count, a bare flag reads as an empty
            // string and a negative quit-after becomes 0.
            var a = AppArgs.Parse(new[] { "SF2AI", "--MODE", "train-env", "-batchmode", "-quit-after", "-5", "-root", "/x" });
            Assert.Equal(RunMode.TrainEnv, a.Mode);
            Assert.Equal("", a.Get("batchmode"));
            Assert.Equal(0f, a.QuitAfterSeconds);
            Assert.Equal("/x", a.Get("Root"));
            // An unknown mode falls back to Launcher and records exactly one error.
            var bad = AppArgs.Parse(new[] { "-mode", "arcade" });
            Assert.Equal(RunMode.Launcher, bad.Mode);
            Assert.Single(bad.Errors);
        }

        [Fact]
        public void ReaderDerivesFieldsAndPhaseFromMemory()
        {
            var map = RamMap.Parse(Map);
            Assert.Contains(map.Warnings, w => w.Contains("p1_x"));
            Assert.Equal(4, map.CharIds["ken"]);
            var ram = new Ram();
            // Writing only the low byte 0xFF0011 gives P1 144, because the high byte at 0xFF0010
            // stays zero.
            ram.Set(0xFF0011, 144); ram.Set(0xFF0012, 0xFF); ram.Set(0xFF0013, 0xFF);   // P2 at -1 (KO)
            ram.Set(0xFF0020, 0x99); ram.Set(0xFF0021, 0x0A);
            var s = Read(ram, map);
            Assert.Equal(99, s.RoundTimer);
            Assert.Equal(-1, s.P2.Health);
            Assert.False(s.Has(GameStateFields.P1X));
            Assert.Equal(GamePhase.Other, s.Phase);              // a KO'd side is out of range
            // P2 becomes 0x0064 = 100, inside the range, and round_state 0x0A gives Fight.
            ram.Set(0xFF0012, 0); ram.Set(0xFF0013, 100);
            Assert.Equal(GamePhase.Fight, Read(ram, map).Phase);
            ram.Set(0xFF0021, 0x08);
            Assert.Equal(GamePhase.Other, Read(ram, map).Phase);
            // A nonzero continue_count gives Continue even though round_state is no longer 0x0A.
            ram.Set(0xFF0022, 5);
            Assert.Equal(GamePhase.Continue, Read(ram, map).Phase);
        }

        [Fact]
        public void RoundStartNeedsTimer99AndBothHealthsFull()
        {
            var map = RamMap.Parse(Map);
            var ram = new Ram();
            ram.Set(0xFF0011, 144); ram.Set(0xFF0013, 144); ram.Set(0xFF0020, 0x99);
            Assert.True(StageStartMaker.IsRoundStart(Read(ram, map)));
            ram.Set(0xFF0020, 0x98);
            Assert.False(StageStartMaker.IsRoundStart(Read(ram, map)));
            // Only one point short of full health is enough to fail.
            ram.Set(0xFF0020, 0x99); ram.Set(0xFF0013, 143);
            Assert.False(StageStartMaker.IsRoundStart(Read(ram, map)));
        }

        [Fact]
        public void RewardPaysDamageDealtAndChargesDamageTaken()
        {
            var cfg = new RewardConfig { TimePenalty = 0f, BigHit = 1f, BigHitMin = 15f };
            var prev = new GameState { Phase = GamePhase.Fight, MaxHealth = 144 };
            prev.P1.Health = 144; prev.P2.Health = 144;
            // The expected 36 of damage holds only if cur is a separate copy, leaving prev at 144.
            var cur = prev;
            cur.P2.Health = 144 - 36;
            var mem = new RewardMemory();
            var r = cfg.Step(prev, cur, 0, out _, mem);
            // Dealt is 36/144 = 0.25; the hit exceeds BigHitMin by 21, so the bonus is 21/144 ≈
            // 0.146 at weight 1, about 0.396 in all.
            Assert.Equal(36f / 144f + 21f / 144f, r, 4);
            Assert.Equal(36f / 144f, mem.Terms[RewardTerms.Dealt], 4);
            Assert.Equal(21f / 144f, mem.Terms[RewardTerms.BigHit], 4);
            // Scored for side 1, the same 36 is damage taken, giving -0.25 with no big-hit bonus.
            Assert.Equal(-36f / 144f, cfg.Step(prev, cur, 1, out _), 4);
        }

        [Fact]
        public void ANormalThatHitAndIsCancelledIntoASpecialIsNoWhiffButTheSpecialCanWhiff()
        {
            var bus = new BTTraceBus();
            var detector = new CombatEventDetector(bus);
            var s = new GameState { Phase = GamePhase.Fight, Valid = GameStateFields.P1Health | GameStateFields.P2Health };
            s.P1.Health = s.P2.Health = 144;
            // The normal lands (P2 drops 144 to 130) and is cancelled into a special that deals
            // nothing before stance returns.
            foreach (var (state, health) in new[] { (PlayerStates.Stance, 144), (PlayerStates.Attack, 144),
                         (PlayerStates.Attack, 130), (PlayerStates.Special, 130), (PlayerStates.Stance, 130) })
            {
                s.Frame++; s.P1.State = state; s.P2.Health = health;
                detector.Update(s);
            }
            Assert.Equal(new[] { "hit A", "whiff A special" },
                bus.Snapshot().Select(e => $"{e.Kind} {e.Fighter}" + (e.Kind == "whiff" ? " " + e.Detail : "")));
        }

        [Fact]
        public void RegistryIndexesARegisteredModelFolder()
        {
            var root = Directory.CreateTempSubdirectory("sf2ai-reg").FullName;
            var onnx = Path.Combine(root, "SF2-5000.onnx");
            File.WriteAllBytes(onnx, new byte[] { 1, 2, 3 });
            // The id joins the run id with the step taken from the file name; the stored file name
            // adds the character and "unknown".
            var e = new ModelRegistry(root).Register("run1", "ken", onnx, convert: false);
            Assert.Equal("run1_5000", e.Id);
            Assert.Equal("SF2-ken-unknown-5000.onnx", e.Onnx);
            // A second registry on the same root must find the entry, so it is read back from
            // disk.
            var again = new ModelRegistry(root);
            var listed = Assert.Single(again.List("ken"));
            Assert.Equal(5000, listed.Step);
            Assert.True(File.Exists(again.OnnxPath(listed)));
            // Registering the same model again returns the existing entry rather than adding one.
            Assert.Same(listed, again.Register("run1", "ken", onnx, convert: false));
        }

        [Fact]
        public void PresetLoadsOverDefaultsAndValidates()
        {
            // Keys not in the JSON keep their defaults; a gamma of 1.0 fails validation.
            var p = TrainingPreset.FromJson(@"{ ""Characters"": [""ken""], ""Gamma"": 1.0 }");
            Assert.Equal(new[] { "ken" }, p.Characters);
            Assert.Contains("gamma는 0과 1 사이", p.Validate());
            p.Gamma = 0.99f;
            p.Characters.Clear();
            Assert.Contains("학습할 캐릭터를 하나 이상 고르세요", p.Validate());
            // The space and the dot each become an underscore.
            Assert.Equal("my_run_v2", TrainingPreset.Sanitize("my run.v2"));
        }
    }
}
