using System.IO;
using SF2AI.Core;
using SF2AI.Emulation.Libretro;
using Xunit;

namespace SF2AI.Tests
{
    // The stand-in game as a libretro core (laid out by stubs/build.sh). One core at a time, so
    // every test that loads one belongs to this collection and they run in turn.
    [Collection("libretro core")]
    public class LibretroEmulatorTests
    {
        [Fact]
        public void FreshArcadeStartGivesStageOneAfterEitherIdle()
        {
            var dir = Directory.CreateTempSubdirectory("sf2ai_libretro_").FullName;
            try
            {
                using var emu = new LibretroEmulator(Path.Combine(ProjectPaths.Cores, "mame2003_plus_libretro.dll"),
                    Path.Combine(ProjectPaths.Roms, "sf2ce.zip"), RamMap.LoadDefault(), dir);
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
