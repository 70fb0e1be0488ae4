using System;

namespace SF2AI.Core
{
    /// <summary>Drives a freshly started arcade run into the requested character's first fight.</summary>
    public static class FreshArcadeStart
    {
        public static GameState Make(IEmulator emu, Action reset, int characterId, int idleFrames)
        {
            // Accepts 0 to 36000. RunFrames gets idleFrames + 1, so 0 still advances one frame.
            if (idleFrames < 0 || idleFrames > 36000) throw new ArgumentOutOfRangeException(nameof(idleFrames));
            reset();
            // Idle after power-on, then let the maker press through the intro and character select.
            emu.SetButtons(PadButtons.None);
            emu.RunFrames(idleFrames + 1);
            var maker = new StageStartMaker(characterId, 6000);
            // Each step sees the state produced by the previous frame's input.
            var state = emu.Read();
            while (!maker.Finished)
            {
                emu.SetButtons(maker.Step(in state));
                emu.RunFrames(1);
                state = emu.Read();
            }
            emu.SetButtons(PadButtons.None);
            // Succeeds only when the maker reached Done, P1 is the requested character, and a
            // mapped stage reads 0.
            if (maker.Current != StageStartMaker.Phase.Done || state.P1.CharId != characterId
                || !state.Has(GameStateFields.Stage) || state.Stage != 0)
                throw new InvalidOperationException("fresh arcade start failed: " + maker.Error);
            return state;
        }
    }
}
