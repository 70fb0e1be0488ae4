/*
 * Prepares an arcade game over the MAME bridge, begins it as guile, and checks for a stage-one
 * round start. It then checks that restoring practice vitals leaves the round timer at 99.
 */
using SF2AI.Core;
using SF2AI.Emulation.MameBridge;
using Xunit;

namespace SF2AI.Tests
{
    // The stand-in MAME (tools/mame/mame, laid out by stubs/build.sh) behind the bridge protocol.
    public class MameBridgeTests
    {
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
