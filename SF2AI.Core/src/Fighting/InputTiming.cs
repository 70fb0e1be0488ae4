using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SF2AI.Core.Fighting;

/// <summary>
/// How many frames the task inputs are held in the game. Loaded from the
/// shipped config, with defaults for every missing value.
/// </summary>
public sealed class InputTiming
{
    public int MoveFrames = 4;
    public int WalkTargetDistance = 32;
    public int WalkDecisionFrames = 4;
    /// <summary>
    /// false: per-frame MoveFrames cadence. true: "target walking" toward
    /// <see cref="WalkTargetDistance"/>.
    /// </summary>
    public bool TargetWalking = false;
    public int AttackFrames = 1;
    public int CommandFrames = 5;
    /// <summary>
    /// Parse never sets this, so a loaded timing keeps 0.
    /// </summary>
    [NonSerialized]
    public int AirIdleFrames = 0;

    public static string DefaultPath =>
        Path.Combine(ProjectPaths.Config, "fighting", "input_timing.json");

    /// <summary>
    /// The shipped timing, or the defaults when the file is missing.
    /// </summary>
    public static InputTiming LoadDefault() =>
        File.Exists(DefaultPath) ? Parse(File.ReadAllText(DefaultPath)) : new();

    public static InputTiming Parse(string json)
    {
        var timing = new InputTiming();
        var o = JObject.Parse(json);
        timing.MoveFrames = Value(o, "move_frames", timing.MoveFrames);
        // A missing or null key leaves target walking off.
        timing.TargetWalking = (bool?)o["target_walking"] == true;
        timing.WalkTargetDistance = Value(o, "walk_target_distance", timing.WalkTargetDistance);
        timing.WalkDecisionFrames = Value(o, "walk_decision_frames", timing.WalkDecisionFrames);
        timing.AttackFrames = Value(o, "attack_frames", timing.AttackFrames);
        timing.CommandFrames = Value(o, "command_frames", timing.CommandFrames);
        return timing;
    }

    private static int Value(JObject o, string key, int fallback)
    {
        var token = o[key];
        if (token is null)
            return fallback;
        // A value may be plain or nested, as in {"value": 6}.
        var value = token is JObject nested ? nested["value"] : token;
        // Non-integer tokens fall back to the default. Integers are raised to at least 1, so 0
        // reads as 1.
        return value is { Type: JTokenType.Integer } ? Math.Max(1, (int)value) : fallback;
    }
}
