using System;

namespace SF2AI.Core.Fighting;

/// <summary>
/// Accumulates rewards discounted by gamma once per <see cref="UnitFrames"/>
/// frames of elapsed time.
/// </summary>
public sealed class FrameRewardAccumulator
{
    public const int ObservationSize = 104;

    public double Gamma = 0.995;
    public int UnitFrames = 4;
    public int Frames { get; private set; }
    public double Reward { get; private set; }

    public void Reset()
    {
        Frames = 0;
        Reward = 0;
    }

    /// <summary>
    /// Adds one reward at the current time without advancing it.
    /// </summary>
    public void AddAtCurrentTime(float reward)
    {
        // The exponent may be fractional: Frames 6 with UnitFrames 4 discounts by gamma^1.5.
        Reward += reward * Math.Pow(Gamma, (double)Frames / UnitFrames);
    }

    public void Add(float reward, int frames)
    {
        if (frames < 1) throw new ArgumentOutOfRangeException(nameof(frames));
        // Discounted at the span's last frame: from Frames 0, a 4-frame add uses gamma^0.75, then
        // time moves to 4.
        Reward += reward * Math.Pow(Gamma,
            (Frames + frames - 1.0) / UnitFrames);
        Frames += frames;
    }
}
