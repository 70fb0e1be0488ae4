/*
 * Emulator contract: frames, input, state reads, frame stepping, save-state files.
 */
namespace SF2AI.Core
{
    public interface IEmulator : IFrameSource, IInputSink, IGameStateSource
    {
        void RunFrames(int n);
        void SaveState(string path);
        void LoadState(string path);
    }
}
