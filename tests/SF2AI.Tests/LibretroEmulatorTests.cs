using System;
using System.IO;
using SF2AI.Core;
using SF2AI.Emulation.Libretro;
using UnityEngine;
using Xunit;

namespace SF2AI.Tests
{
    // The stand-in game as a libretro core (laid out by stubs/build.sh). One core at a time, so
    // every test that loads one belongs to this collection and they run in turn.
    [Collection("libretro core")]
    public class LibretroEmulatorTests
    {
        static LibretroEmulator Open(string dir) => new LibretroEmulator(
            Path.Combine(ProjectPaths.Cores, "mame2003_plus_libretro.dll"),
            Path.Combine(ProjectPaths.Roms, "sf2ce.zip"), RamMap.LoadDefault(), dir);

        static string TempDir() => Directory.CreateTempSubdirectory("sf2ai_libretro_").FullName;

        [Fact]
        public void StageStartMakerReachesRoundStartAndStateLoadsBack()
        {
            var dir = TempDir();
            try
            {
                using var emu = Open(dir);
                var path = Path.Combine(dir, "ken", "stage01.libretro.state");
                var (ok, message) = StageStartMaker.Make(emu, emu.Reset, "ken", 4, path);
                Assert.True(ok, message);
                emu.RunFrames(300);
                Assert.False(StageStartMaker.IsRoundStart(emu.Read()));
                emu.LoadState(path);
                var s = emu.Read();
                Assert.True(StageStartMaker.IsRoundStart(s));
                Assert.Equal(4, s.P1.CharId);
                Assert.Equal(0, s.Stage);
                Assert.NotNull(emu.Frame.EncodeToPNG());
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FreshArcadeStartGivesStageOneAfterEitherIdle()
        {
            var dir = TempDir();
            try
            {
                using var emu = Open(dir);
                var a = FreshArcadeStart.Make(emu, emu.Reset, 3, 0);
                var b = FreshArcadeStart.Make(emu, emu.Reset, 3, 1234);
                Assert.Equal((0, 3), (a.Stage, a.P1.CharId));
                Assert.Equal((0, 3), (b.Stage, b.P1.CharId));
                Assert.NotEqual(a.P2.CharId, b.P2.CharId);
                emu.RunFrames(240);
                Assert.Equal(GamePhase.Fight, emu.Read().Phase);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
