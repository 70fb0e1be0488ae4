using System;
using System.Collections.Generic;

namespace SF2AI.Core.Fighting;

/// <summary>
/// The tasks used by the training UI. <see cref="Frames"/> expands a task
/// into the exact frame-by-frame pad state, including directionals for
/// command moves.
/// </summary>
public static class FightTasks
{
    /// <summary>
    /// Task ordinals matter: UsesButton, IsMove and IsCommand compare enum values, so the tasks
    /// must stay in their current order. The first 20 run from Idle through ThreeButtons.
    /// </summary>
    public const int Count = 20;

    /// <summary>Base tasks plus mash, crouching back attack and the up-charge punch.</summary>
    public const int ExtendedCount = 23;

    /// <summary>Strength order: jab, strong, fierce, short, forward, roundhouse.</summary>
    public const int ButtonCount = 6;

    /// <summary>
    /// A task as the observer reads it: variants whose frames look like a
    /// base task are merged into that task. The label keeps the full task.
    /// </summary>
    public static FightTask Observed(FightTask t)
    {
        return t switch
        {
            FightTask.ChargeUpPunch => FightTask.ChargeUp,
            FightTask.CrouchBackAttack => FightTask.CrouchAttack,
            FightTask.Mash => FightTask.Attack,
            _ => t
        };
    }

    /// <summary>
    /// Indexed by FightTask ordinal, so it must list ExtendedCount entries in enum order.
    /// </summary>
    private static readonly string[] Labels =
    {
        "대기", "앞 걷기", "뒤 걷기", "앉기", "뒤 앉기", "수직 점프", "앞 점프",
        "뒤 점프", "공격", "앉아 공격", "앞+공격", "뒤+공격", "↓↘→", "→↓↘",
        "↓↙←", "←↙↓↘→", "한 바퀴", "앞 해제(차지)", "위 해제(차지)", "세 버튼",
        "연타", "뒤 앉아 공격", "위 해제+공중 펀치"
    };

    private static readonly string[] ButtonLabels = { "약P", "중P", "강P", "약K", "중K", "강K" };

    /// <summary>
    /// Every task from Attack onward takes a button, including the three extended tasks after
    /// ThreeButtons.
    /// </summary>
    public static bool UsesButton(FightTask t) => (int)t >= (int)FightTask.Attack;

    /// <summary>
    /// Idle counts as movement, so IsAttack is false for it.
    /// </summary>
    public static bool IsMove(FightTask t) => (int)t <= (int)FightTask.JumpBack;

    /// <summary>
    /// ThreeButtons lies after ChargeUp and is not a command. ChargeUpPunch lies outside the range
    /// and is added on its own.
    /// </summary>
    public static bool IsCommand(FightTask t) =>
        (int)t >= (int)FightTask.Qcf && (int)t <= (int)FightTask.ChargeUp
        || t == FightTask.ChargeUpPunch;

    public static string Label(FightTask t) =>
        (int)t < 0 || (int)t >= ExtendedCount ? "?" : Labels[(int)t];

    public static string ButtonLabel(TaskButton b) =>
        (int)b < 0 || (int)b >= ButtonCount ? "?" : ButtonLabels[(int)b];

    public static string Label(FightTask t, TaskButton b) =>
        UsesButton(t) ? Label(t) + " " + ButtonLabel(b) : Label(t);

    /// <summary>
    /// No range check here: an out-of-range button throws, unlike ButtonLabel.
    /// </summary>
    public static PadButtons Pad(TaskButton b) => PadButtonsExtensions.Attacks[(int)b];

    // Numpad directionals.
    private static PadButtons N(int numpad) => PadButtonsExtensions.FromNumpad(numpad);

    /// <summary>Tasks that move the fighter: walking and jumping.</summary>
    public static bool IsLocomotion(FightTask t) =>
        t == FightTask.Forward || t == FightTask.Back || t == FightTask.JumpUp
        || t == FightTask.JumpForward || t == FightTask.JumpBack;

    public static bool IsJump(FightTask t) =>
        t == FightTask.JumpUp || t == FightTask.JumpForward
        || t == FightTask.JumpBack;

    /// <summary>Every task that is not plain movement.</summary>
    public static bool IsAttack(FightTask t) => !IsMove(t);

    /// <summary>The pad frames for one task press.</summary>
    public static List<PadButtons> Frames(FightTask t, TaskButton b, InputTiming timing)
    {
        var f = new List<PadButtons>();
        var btn = Pad(b);
        switch (t)
        {
            case FightTask.Idle: Hold(f, N(5), timing.MoveFrames); break;
            case FightTask.Forward: Hold(f, N(6), timing.MoveFrames); break;
            case FightTask.Back: Hold(f, N(4), timing.MoveFrames); break;
            case FightTask.Crouch: Hold(f, N(2), timing.MoveFrames); break;
            case FightTask.CrouchBack: Hold(f, N(1), timing.MoveFrames); break;
            case FightTask.JumpUp: Hold(f, N(8), timing.MoveFrames); break;
            case FightTask.JumpForward: Hold(f, N(9), timing.MoveFrames); break;
            case FightTask.JumpBack: Hold(f, N(7), timing.MoveFrames); break;
            case FightTask.Attack:
                Hold(f, btn, timing.AttackFrames);
                break;
            case FightTask.CrouchAttack:
                Hold(f, N(2) | btn, timing.AttackFrames);
                break;
            case FightTask.ForwardAttack:
                Hold(f, N(6) | btn, timing.AttackFrames);
                break;
            case FightTask.BackAttack:
                Hold(f, N(4) | btn, timing.AttackFrames);
                break;
            case FightTask.ThreeButtons:
                // Three punches or three kicks, depending on the group.
                Hold(f, (btn & PadButtons.PunchMask) != 0
                        ? PadButtons.PunchMask : PadButtons.KickMask,
                    timing.AttackFrames);
                break;
            case FightTask.Qcf:
                // Each direction takes one frame, with the button only on the last, then neutral
                // up to CommandFrames. With the default 5 this gives 2, 3, 6+button, 0, 0.
                Command(f, btn, timing, 2, 3, 6);
                break;
            case FightTask.Dp:
                Command(f, btn, timing, 6, 2, 3);
                break;
            case FightTask.Qcb:
                Command(f, btn, timing, 2, 1, 4);
                break;
            case FightTask.HalfCircleForward:
                // Five directions already fill the default CommandFrames, so nothing is padded.
                Command(f, btn, timing, 4, 1, 2, 3, 6);
                break;
            case FightTask.FullCircle:
                Command(f, btn, timing, 6, 2, 4, 8);
                break;
            case FightTask.ChargeForward:
                // Forward, then forward with the button.
                f.Add(N(6));
                // With the default CommandFrames this is 6, 6+button, 0, 0, 0.
                f.Add(N(6) | btn);
                Pad(f, timing.CommandFrames);
                break;
            case FightTask.ChargeUp:
                // Up, then up with the button.
                f.Add(N(8));
                f.Add(N(8) | btn);
                Pad(f, timing.CommandFrames);
                break;
            case FightTask.Mash:
                // Rapid just-press pulses, neutral between.
                for (int i = 0; i < 12; i++)
                {
                    f.Add(btn);
                    f.Add(0);
                }
                break;
            case FightTask.CrouchBackAttack:
                Hold(f, N(1) | btn, timing.AttackFrames);
                break;
            case FightTask.ChargeUpPunch:
                // Up, then up with the follow-up button.
                f.Add(N(8));
                // The button comes from FollowUpPunch.Kick(b), not from Pad(b).
                f.Add(N(8) | FollowUpPunch.Kick(b));
                Pad(f, timing.CommandFrames);
                break;
        }
        // A task with no case here yields an empty list.
        return f;
    }

    private static void Hold(List<PadButtons> f, PadButtons p, int frames)
    {
        // At least one frame, even when the configured count is zero or negative.
        for (int i = 0; i < Math.Max(1, frames); i++)
            f.Add(p);
    }

    private static void Command(List<PadButtons> f, PadButtons btn, InputTiming timing,
        params int[] dirs)
    {
        for (int i = 0; i < dirs.Length; i++)
            f.Add(N(dirs[i]) | (i == dirs.Length - 1 ? btn : PadButtons.None));
        // Pad only appends, so a motion longer than CommandFrames is not cut short.
        Pad(f, timing.CommandFrames);
    }

    private static void Pad(List<PadButtons> f, int length)
    {
        while (f.Count < length)
            f.Add(0);
    }
}
