using System.IO;
using SF2AI.Core;
using SF2AI.Emulation.MameBridge;
using Xunit;

namespace SF2AI.Tests
{
    // The stand-in MAME (tools/mame/mame, laid out by stubs/build.sh) behind the bridge protocol.
    public class MameBridgeTests
    {
        [Fact]
        public void VersusStartMakerWritesAStateThatLoadsBack()
        {
            var map = RamMap.LoadDefault();
            var path = Path.Combine(ProjectPaths.States, "vs", "ryu_vs_ken.state");
            using (var emu = new MameBridgeEmulator(map))
            {
                var (ok, message) = VersusStartMaker.Make(emu, () => { }, p => emu.SetButtons(1, p),
                    map.CharIds["ryu"], map.CharIds["ken"], path);
                Assert.True(ok, message);
            }
            using (var emu = new MameBridgeEmulator(map))
            {
                emu.LoadState(path);
                var s = emu.Read();
                Assert.True(StageStartMaker.IsRoundStart(s));
                Assert.Equal((0, 4), (s.P1.CharId, s.P2.CharId));
                s = emu.Step(PadButtons.None, PadButtons.None, 200);
                Assert.Equal(GamePhase.Fight, s.Phase);
                Assert.Equal(200, emu.FrameNumber);
            }
        }

        [Fact]
        public void BeginArcadeStartsStageOneAsTheCharacter()
        {
            using var emu = new MameBridgeEmulator(RamMap.LoadDefault());
            emu.PrepareArcade();
            var s = emu.BeginArcade("guile", 600);
            Assert.True(StageStartMaker.IsRoundStart(s));
            Assert.Equal((0, 3), (s.Stage, s.P1.CharId));
            s = emu.RestorePracticeVitals();
            Assert.Equal(99, s.RoundTimer);
        }
    }
}
