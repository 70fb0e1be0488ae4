/*
 * Reads the current game state as a GameState value.
 */
namespace SF2AI.Core
{
    public interface IGameStateSource
    {
        GameState Read();
    }
}
