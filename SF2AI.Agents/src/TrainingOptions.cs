using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.Agents;

/// <summary>
/// One front door for the training loop: trainer.exe (headless batch) and
/// SF2AI.Unity (visible, inference-in-the-loop) build this from the same
/// -key=value argument names so the two cannot drift apart. Adding a lever
/// means adding it here once.
/// </summary>
public sealed class TrainingOptions
{
    public string Character = "ryu";
    public bool Arcade;

    // Basic lessons: each is a small self-contained fighting game (one move at
    // a target).
    public string PracticeMode = "";
    public bool Practice => PracticeMode == "attack" || PracticeMode == "guard";
    public string PracticeConfigFile;
    public string PracticeProgressFile;
    public string PracticeStopFile;
    public string DemoDir;      // -demo-dir= show live lesson runs here too
    public int DemoSteps;       // advisor steps logged per snapshot
    public string[] DemoLessons; // -demo-lessons= lesson files to demo, comma-separated

    // Ladder mode: after the primer lessons, an untouched ryu
    // adapts online against one kickboxer per round — HP, clock and round
    // count exactly as in story play, but a win afterwards is NOT a player
    // defeat and grants nothing. A lost round ends the match (player rules).
    public bool Ladder;
    public string LadderProgressFile;
    public string LadderPracticeConfig;   // solo lesson feed for lesson envs (primers only, no modulation)
    public string LadderPracticeProgress;
    public int LadderLessonEnvs = -1;     // -1 = auto: ladder-fixed-starts keeps all 10 match envs on the ladder.
    public bool LadderFixedStarts;        // 8 start opponents + 2 rotating slots
    public bool LadderReadOnly;           // match setup: frozen policy, no weight updates

    /// <summary>
    /// This is a shallow copy. Rewards, PoolModels, Skills, Situations and any already cached
    /// EffectiveSkills table stay shared with the original.
    /// </summary>
    public TrainingOptions Clone() => (TrainingOptions)MemberwiseClone();
    /// <summary>
    /// Arcade, fixed opponents, practice and ladder all count as modern rewards. Several later
    /// checks in FromArgs allow an option only when this is true.
    /// </summary>
    public bool ModernRewards => Arcade || FixedOpponents || Practice || Ladder;
    public string FrameLogFile; // per-frame match trajectory (states.tsv schema) for replay.py

    public bool FixedOpponents;
    /// <summary>Penalty for a whiffed non-projectile special (ryu and ken only).</summary>
    public float NonProjectileWhiffPenalty;
    public float TatsumakiDamageMultiplier = 1f;
    public bool IgnoreTatsumakiChip;
    /// <summary>Bonuses for approach contact; a hit is worth at least as much as a block.</summary>
    public float ApproachHitBonus, ApproachGuardBonus;
    /// <summary>Opt-in sized contact metric: heavy and close-normal quality by exact improvement.</summary>
    public bool SizedContactBonuses;
    public float OwnGuardBonus;
    public bool RoundRewardDecay, TimeoutNoWin;
    /// <summary>Write per-episode technique diagnostics; never changes reward.</summary>
    public bool TechniqueRewardLog;
    /// <summary>Arcade command-usage shaping: penalty per accepted over-budget
    /// (special ∪ super) command, charged as a damage debit. 0 = off (default).</summary>
    public float NonFormalCommandPenalty;
    /// <summary>Arcade elapsed-control-time shaping: reward debit per second of
    /// real control time used — the clock only runs while the agent decides outside a
    /// committed move, so navigation/delay costs, moves never. 0 = off (default).</summary>
    public float ElapsedTimerPenalty;
    /// <summary>True formal move list, idle-outside-move, multi-frame buffer, arcade names.</summary>
    public bool FormalCommandMask, RefundTimerOnWin;
    public bool RoundEndVitals;
    public bool WaitForActionable, FrameDiscount;
    /// <summary>Ladder-v2 guard safeguard: subtract 0.9^guardblock every rewarded own damage.</summary>
    public float GuardDecayRatio = 0.9f;
    /// <summary>Reward exponential factor for each Tatsumaki damage tick.</summary>
    public float TatsumakiDecayRatio = 0.3f;
    /// <summary>A control change can extend an already-active special by two frames.</summary>
    public int SpecialDamageGraceFrames = 2;

    public static ActionMode ParseMode(string s)
    {
        // A null mode means buttons. "bt" or any value starting with "task" or "tac" (for example
        // "tactical") selects tasks, and every other value falls back to buttons without an error.
        s = (s ?? "buttons").Trim().ToLowerInvariant();
        return s == "bt" || s.StartsWith("task") || s.StartsWith("tac") ? ActionMode.Tasks : ActionMode.Buttons;
    }

    public static TrainingOptions FromArgs(AppArgs a)
    {
        var o = new TrainingOptions();
        o.Character = a.Get("character", o.Character);
        o.PracticeMode = a.Get("practice-mode", "");
        o.PracticeConfigFile = a.Get("practice-config", null);
        o.PracticeProgressFile = a.Get("practice-progress", null);
        o.PracticeStopFile = a.Get("practice-stop-file", null);
        o.DemoDir = a.Get("demo-dir", null);
        o.DemoSteps = Int(a, "demo-steps", 0);
        var demoLessons = a.Get("demo-lessons", null);
        o.DemoLessons = string.IsNullOrEmpty(demoLessons)
            ? null
            : demoLessons.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        // PracticeMode must be read before this check. An empty value means no lesson, and
        // anything other than "attack" or "guard" is rejected.
        if (o.PracticeMode != "" && !o.Practice) throw new ArgumentException("Unknown practice lesson");
        // Ryu needs no lesson file. Every other character needs its lesson file on disk before
        // training starts.
        if (o.Practice && o.Character != "ryu" && !File.Exists(BasicLessonActions.PathFor(o.Character)))
            throw new ArgumentException("No lesson file for " + o.Character + ": " + BasicLessonActions.PathFor(o.Character));

        var episodeMode = a.Get("episode-mode", "stage-pool");
        if (episodeMode != "stage-pool" && episodeMode != "arcade" && episodeMode != "ladder")
            throw new ArgumentException("unknown episode-mode: " + episodeMode);
        o.Ladder = episodeMode == "ladder";
        o.LadderProgressFile = a.Get("ladder-progress", null);
        o.LadderPracticeConfig = a.Get("ladder-practice-config", null);
        o.LadderPracticeProgress = a.Get("ladder-practice-progress", null);
        o.LadderReadOnly = a.Get("ladder-readonly", "false") == "true";
        o.LadderFixedStarts = a.Get("ladder-fixed-starts", "false") == "true";
        o.LadderLessonEnvs = Int(a, "ladder-lesson-envs", -1);
        o.FrameLogFile = a.Get("frame-log", null);
        // Ladder is set a few lines above and Practice comes from PracticeMode, so both must be
        // parsed before this check.
        if (o.Ladder && o.Practice) throw new ArgumentException("ladder: the lesson env uses -ladder-practice-config, not -practice-mode");
        o.FixedOpponents = a.Get("fixed-opponents", "false") == "true";
        o.Arcade = episodeMode == "arcade";
        if (o.FixedOpponents && o.Arcade) throw new ArgumentException("fixed opponents require the existing stage-pool mode");

        o.NonProjectileWhiffPenalty = Float(a, "r-nonprojectile-whiff", 0f);
        o.TatsumakiDamageMultiplier = Float(a, "r-tatsumaki-damage-multiplier", 1f);
        o.IgnoreTatsumakiChip = a.Get("ignore-tatsumaki-chip", "false") == "true";
        o.ApproachHitBonus = Float(a, "r-approach-contact-hit", 0f);
        o.ApproachGuardBonus = Float(a, "r-approach-contact-guard", 0f);
        o.SizedContactBonuses = a.Get("sized-contact-bonuses", "false") == "true";
        o.OwnGuardBonus = Float(a, "r-own-guard", 0f);
        o.RoundRewardDecay = a.Get("round-reward-decay", "false") == "true";
        o.NonFormalCommandPenalty = Float(a, "nonformal-command-penalty", 0f);
        o.FormalCommandMask = a.Get("formal-command-mask", "false") == "true";
        // With the mask on, the over-budget command penalty is forced to zero whatever value was
        // passed.
        if (o.FormalCommandMask) o.NonFormalCommandPenalty = 0f;
        o.ElapsedTimerPenalty = Float(a, "elapsed-timer-penalty", 0f);
        o.RefundTimerOnWin = a.Get("refund-timer-on-win", "false") == "true";
        if (o.NonFormalCommandPenalty < 0f || o.ElapsedTimerPenalty < 0f)
            throw new ArgumentException("Command/timer penalties must be nonnegative");
        o.GuardDecayRatio = Float(a, "guard-decay-ratio", 0.9f);
        o.TatsumakiDecayRatio = Float(a, "tatsumaki-decay-ratio", 0.3f);
        o.TimeoutNoWin = a.Get("timeout-no-win", "false") == "true";
        o.TechniqueRewardLog = a.Get("technique-reward-log", "false") == "true";
        // Both decay ratios act as per-event factors, so each must lie in 0..1. For example, 0.9
        // after three guards gives 0.9^3 = 0.729.
        if (o.GuardDecayRatio < 0f || o.GuardDecayRatio > 1f || o.TatsumakiDecayRatio < 0f || o.TatsumakiDecayRatio > 1f)
            throw new ArgumentException("Reward decay ratio must be 0..1");
        // Ladder uses the table's native Special cap. Arcade's AI-only close-Tatsumaki
        // chip ignore and lower-than-native multiplier remain arcade/debug facilities.
        if (o.TatsumakiDamageMultiplier is < 0f or > 1f ||
            ((o.TatsumakiDamageMultiplier != 1f || o.IgnoreTatsumakiChip) &&
                (!o.ModernRewards || o.Character is not ("ryu" or "ken"))))
            throw new ArgumentException("invalid tatsumaki reward configuration");
        o.SpecialDamageGraceFrames = Int(a, "special-damage-grace-frames", 2);
        // The && binds tighter than the ||s. A whiff penalty above zero is rejected only for
        // characters other than ryu and ken, and the grace window must be 1..10 frames.
        if (o.NonProjectileWhiffPenalty < 0f ||
            o.SpecialDamageGraceFrames < 1 || o.SpecialDamageGraceFrames > 10 ||
            o.NonProjectileWhiffPenalty > 0f && o.Character is not ("ryu" or "ken")) throw new ArgumentException("invalid non-projectile special penalty configuration");

        var readiness = a.Get("decision-readiness", "legacy");
        if (readiness != "legacy" && readiness != "actionable")
            throw new ArgumentException("unknown decision-readiness: " + readiness);
        o.WaitForActionable = readiness == "actionable";
        o.FrameDiscount = a.Get("frame-discount", "false") == "true";
        // Unlike the Int and Float helpers, a malformed gamma throws here instead of falling back
        // to the default.
        o.DiscountGamma = double.Parse(a.Get("discount-gamma", "0.995"), CultureInfo.InvariantCulture);
        // Passing the field's current value as the fallback keeps the field initializer (4) when
        // the key is missing or unparsable.
        o.DiscountUnitFrames = Int(a, "discount-unit-frames", o.DiscountUnitFrames);
        // Frame discounting needs modern rewards, actionable timing, a gamma strictly between 0
        // and 1, and a unit of at least one frame.
        if (o.FrameDiscount && (!o.ModernRewards || !o.WaitForActionable ||
                o.DiscountGamma <= 0 || o.DiscountGamma >= 1 || o.DiscountUnitFrames < 1))
            throw new ArgumentException("invalid frame discount configuration");
        if (o.WaitForActionable && !o.ModernRewards)
            throw new ArgumentException("actionable decision timing requires arcade mode");

        o.ArcadeStartDelayMax = Int(a, "arcade-start-delay-max", o.ArcadeStartDelayMax);
        if (o.ArcadeStartDelayMax < 0 || o.ArcadeStartDelayMax > 36000)
            throw new ArgumentException("arcade-start-delay-max must be 0..36000");
        o.BonusProgressReward = Float(a, "r-bonus-progress", o.BonusProgressReward);
        o.ArcadeMatchWinAfterLoss = Float(a, "r-match-win-after-loss", o.ArcadeMatchWinAfterLoss);
        o.ArcadeWinHealthMax = Float(a, "r-win-health-max", o.ArcadeWinHealthMax);
        o.ArcadeWinTimeMax = Float(a, "r-win-time-max", o.ArcadeWinTimeMax);
        o.RoundEndVitals = a.Get("round-end-vitals", "false") == "true";
        o.ArcadeMoveDamageMultiplier = Float(a, "r-move-damage-multiplier", o.ArcadeMoveDamageMultiplier);
        o.ArcadeSpecialTakenMultiplier = Float(a, "r-own-special-taken-multiplier", o.ArcadeSpecialTakenMultiplier);
        o.ArcadeMoveCreditFrames = Int(a, "move-credit-frames", o.ArcadeMoveCreditFrames);
        o.ArcadeMoveMinPixels = Int(a, "move-credit-min-pixels", o.ArcadeMoveMinPixels);
        // The multipliers are floors at 1, so they can only raise the damage credit. The credit
        // window and pixel threshold must also be at least 1.
        if (o.ArcadeMoveDamageMultiplier < 1f || o.ArcadeSpecialTakenMultiplier < 1f ||
            o.ArcadeMoveCreditFrames < 1 || o.ArcadeMoveMinPixels < 1)
            throw new ArgumentException("invalid movement/special damage settings");

        // Envs must be read before the fixed-opponent and ladder checks, because both size their
        // env split from it.
        o.Envs = Int(a, "envs", o.Envs);
        if (o.FixedOpponents && o.Envs != 12)
            throw new ArgumentException("fixed-opponents requires 12 environments");
        if (o.Ladder && o.FixedOpponents)
            throw new ArgumentException("ladder and fixed-opponents are separate modes");
        if (o.Ladder)
        {
            // Auto split: no lesson feed gives 0 lesson envs, fixed starts give Envs - 10, and
            // otherwise 2. With Envs = 12 and fixed starts, that is 2 lesson envs and 10 match
            // envs.
            if (o.LadderLessonEnvs < 0)
                o.LadderLessonEnvs = string.IsNullOrEmpty(o.LadderPracticeConfig) ? 0
                    : o.LadderFixedStarts ? o.Envs - 10 : 2;
            if (o.LadderLessonEnvs > 2)
                throw new ArgumentException("ladder: at most 2 lesson envs");
            if (o.LadderLessonEnvs > 0 && string.IsNullOrEmpty(o.LadderPracticeConfig))
                throw new ArgumentException("ladder: lesson envs need -ladder-practice-config");
            // Fixed starts need exactly 10 match envs, which are the 8 start opponents plus 2
            // rotating slots.
            if (o.LadderFixedStarts && o.Envs - o.LadderLessonEnvs != 10)
                throw new ArgumentException("ladder-fixed-starts requires 10 match environments (8 start opponents + 2 rotating slots)");
            if (o.Envs - o.LadderLessonEnvs < 1)
                throw new ArgumentException("ladder: at least one match environment");
        }
        // A decision interval of zero or less is raised to 1 frame.
        o.DecisionFrames = Math.Max(1, Int(a, "decision", o.DecisionFrames));
        // Any value starting with "uni", in any case, selects uniform sampling. A missing value or
        // anything else selects weak-weighted sampling.
        o.Sampling = (a.Get("curriculum", null) ?? "weighted").StartsWith("uni", StringComparison.OrdinalIgnoreCase)
            ? SamplingMode.Uniform
            : SamplingMode.WeakWeighted;
        o.WeakStrength = Float(a, "curriculum-strength", o.WeakStrength);
        o.MaxEpisodeFrames = Int(a, "max-episode-frames", o.MaxEpisodeFrames);
        o.StatsFile = a.Get("stats-file", null);
        // Only the presence of -sequential matters here; its value is never inspected.
        o.Sequential = a.Get("sequential", null) != null;
        o.BenchSeconds = Float(a, "bench-seconds", 0f);
        o.StopRounds = Int(a, "stop-rounds", 0);
        // Only the exact value "selfplay" enables self-play. Any other value plays the CPU.
        o.SelfPlay = (a.Get("opponent", null) ?? "cpu") == "selfplay";
        o.PoolRatio = Float(a, "pool-ratio", 0f);
        var poolModels = a.Get("pool-models", null);
        // Model ids may be separated by ';' or ','. Empty pieces, such as one left by a trailing
        // separator, are dropped.
        if (!string.IsNullOrWhiteSpace(poolModels))
            o.PoolModels.AddRange(poolModels.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
        // The action mode must be parsed before the checks below, which all depend on it.
        o.ActionMode = ParseMode(a.Get("action-mode", null));

        if (o.FormalCommandMask && (o.ActionMode != ActionMode.Tasks || o.SelfPlay || o.PoolRatio > 0f))
            throw new ArgumentException("Formal command mask requires CPU BT-task training");
        if (o.FrameDiscount && o.ActionMode != ActionMode.Tasks)
            throw new ArgumentException("frame discount requires BT tasks");
        // Sized contact bonuses replace the other contact rewards. They need the movement
        // multiplier left at 1 and both approach bonuses at 0, so no contact is paid twice.
        if (o.OwnGuardBonus < 0f ||
            o.SizedContactBonuses && (!o.ModernRewards || o.ActionMode != ActionMode.Tasks ||
                o.ArcadeMoveDamageMultiplier != 1f || o.ApproachHitBonus != 0f || o.ApproachGuardBonus != 0f))
            throw new ArgumentException("invalid sized contact settings or duplicate contact rewards");
        // The rule is hit >= guard >= 0. For example, hit 0.02 with guard 0.05 is rejected.
        if (o.ApproachGuardBonus < 0f || o.ApproachHitBonus < o.ApproachGuardBonus ||
            ((o.ApproachHitBonus > 0f || o.ApproachGuardBonus > 0f) &&
                (!o.ModernRewards || o.ActionMode != ActionMode.Tasks || o.ArcadeMoveDamageMultiplier != 1f)))
            throw new ArgumentException("approach contact bonuses require BT tasks, modern rewards and no duplicate movement multiplier");
        // Modern rewards are only measured against CPU opponents, so self-play and a version pool
        // are both refused.
        if (o.ModernRewards && (o.SelfPlay || o.PoolRatio > 0f))
            throw new ArgumentException("arcade mode requires CPU opponents without a version pool");

        var r = o.Rewards;
        r.DamageDealt = Float(a, "r-dealt", r.DamageDealt);
        r.DamageTaken = Float(a, "r-taken", r.DamageTaken);
        r.RoundWin = Float(a, "r-round-win", r.RoundWin); r.RoundLoss = Float(a, "r-round-loss", r.RoundLoss);

        r.MatchWin = Float(a, "r-match-win", r.MatchWin);
        r.NewStage = Float(a, "r-new-stage", r.NewStage);
        r.Ending = Float(a, "r-ending", r.Ending);
        r.GameOver = Float(a, "r-game-over", r.GameOver);
        r.TimePenalty = Float(a, "r-time", r.TimePenalty);
        r.SpecialHit = Float(a, "r-special-hit", r.SpecialHit);
        r.ThrowLanded = Float(a, "r-throw", r.ThrowLanded);
        r.Thrown = Float(a, "r-thrown", r.Thrown);
        r.BigHit = Float(a, "r-big-hit", r.BigHit);
        r.BigHitMin = Float(a, "r-big-hit-min", r.BigHitMin);
        r.TradeFrames = Int(a, "r-trade-frames", r.TradeFrames);
        r.SpecialTaken = Float(a, "r-special-taken", r.SpecialTaken);
        r.SpecialDodge = Float(a, "r-special-dodge", r.SpecialDodge);
        r.DodgeMoveRange = Int(a, "r-dodge-move-range", r.DodgeMoveRange);
        r.DodgeProjectileRange = Int(a, "r-dodge-proj-range", r.DodgeProjectileRange);
        r.Whiff = Float(a, "r-whiff", r.Whiff);
        r.WhiffSpecial = Float(a, "r-whiff-special", r.WhiffSpecial);
        r.WhiffSpecialFixed = Float(a, "r-whiff-special-fixed", r.WhiffSpecialFixed);
        r.WhiffFixed = Float(a, "r-whiff-fixed", r.WhiffFixed);
        r.WhiffJumpFixed = Float(a, "r-whiff-jump-fixed", r.WhiffJumpFixed);
        r.WhiffAsHit = Float(a, "r-whiff-as-hit", r.WhiffAsHit);
        r.HitBonus = Float(a, "r-hit-bonus", r.HitBonus);
        r.TimeOver = Float(a, "r-time-over", r.TimeOver);
        r.ApproachMin = Int(a, "r-approach-min", r.ApproachMin);
        r.WhiffDist = Float(a, "r-whiff-dist", r.WhiffDist);
        r.ApproachReward = Float(a, "r-approach", r.ApproachReward);
        r.ApproachRewardStart = Int(a, "r-approach-start", r.ApproachRewardStart);
        r.WhiffDistStart = Int(a, "r-whiff-dist-start", r.WhiffDistStart);
        r.MoveHit = Float(a, "r-move-hit", r.MoveHit);
        r.MoveHitFrames = Int(a, "r-move-hit-frames", r.MoveHitFrames);
        r.MoveHitJump = Float(a, "r-move-hit-jump", r.MoveHitJump);
        // Ladder reward, shared by trainer and SF2AI.Unity (single source).
        o.LadderHadokenMultiplier = Float(a, "ladder-hadoken-mult", o.LadderHadokenMultiplier);
        o.LadderTakenMultiplier = Float(a, "ladder-taken-mult", o.LadderTakenMultiplier);
        o.LadderComboGapFrames = Int(a, "ladder-combo-gap", o.LadderComboGapFrames);
        o.LadderTatsumakiPenalty = Float(a, "ladder-tatsu-penalty", o.LadderTatsumakiPenalty);
        o.LadderDodgeReward = Float(a, "ladder-dodge-reward", o.LadderDodgeReward);
        o.LadderDodgeRewardsPerRound = Int(a, "ladder-dodge-per-round", o.LadderDodgeRewardsPerRound);
        o.LadderFallingMultiplier = Float(a, "ladder-falling-mult", o.LadderFallingMultiplier);
        o.LadderBonusScale = Float(a, "ladder-bonus-scale", o.LadderBonusScale);
        // Ryu and ken default to the tatsumaki (2), and every other character defaults to -1. The
        // field initializer of 2 only applies to objects not built by FromArgs.
        o.LadderRepeatSpecialId = Int(a, "ladder-repeat-special",
            o.Character is "ryu" or "ken" ? 2 : -1);
        if (o.LadderComboGapFrames < 1 || o.LadderDodgeRewardsPerRound < 0)
            throw new ArgumentException("invalid ladder reward values");
        o.Situations = SituationRewardConfig.Parse(
            a.Get("situation-rewards", ""), a.Get("reward-mult", ""), a.Get("situation-log", "false") == "true");
        o.SituationReclaim = a.Get("situation-reclaim", "false") == "true";
        o.ExtendedTasks = a.Get("extended-tasks", "false") == "true";
        o.AirDecisionFrames = Int(a, "air-decision-frames", 0);
        if (o.AirDecisionFrames is < 0 or > 8)
            throw new ArgumentException("air-decision-frames must be 0..8");
        if (o.Situations.Active && o.Practice)
            throw new ArgumentException("situational rewards are for match training, not the basic lessons");
        o.Skills = SkillRewardConfig.Parse(a.Get("skill-rewards", ""), o.Character);
        var skillErrors = SkillRewardConfig.Validate(o.Skills.Items, o.Character);
        // All validation errors are reported together in one message, joined by "; ".
        if (skillErrors.Count > 0) throw new ArgumentException(string.Join("; ", skillErrors));
        // One reward row decides the effect. Keep only explicitly requested
        // arcade debug controls; an unweighted row remains native rules.
        if (!o.Ladder && o.Skills.Items.TryGetValue("tatsumaki", out var tatsuSkill) &&
            (tatsuSkill.DamageMultiplier != 1f || tatsuSkill.IgnoreChip))
        {
            if (tatsuSkill.DamageMultiplier > 1f)
                throw new ArgumentException("arcade tatsumaki damage multiplier must be 0..1");
            o.TatsumakiDamageMultiplier = tatsuSkill.DamageMultiplier;
            o.IgnoreTatsumakiChip = tatsuSkill.IgnoreChip;
        }
        return o;
    }

    /// <summary>
    /// A missing or non-integer value silently yields the fallback instead of throwing.
    /// </summary>
    static int Int(AppArgs a, string key, int fallback) =>
        int.TryParse(a.Get(key, null), out var v) ? v : fallback;

    /// <summary>
    /// Invariant culture makes "0.5" parse the same on every machine locale. A value like "0,5"
    /// does not parse and falls back silently.
    /// </summary>
    static float Float(AppArgs a, string key, float fallback) =>
        float.TryParse(a.Get(key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>The skill table in effect (-skill-rewards plus the fixed tatsumaki
    /// penalty merged IN when the repeat special is the tatsumaki). Asking twice
    /// must not merge twice.</summary>
    Dictionary<string, SkillRewardEntry> _effectiveSkills;
    public Dictionary<string, SkillRewardEntry> EffectiveSkills
    {
        get
        {
            // The table is built once and cached. Later changes to Skills, Character or
            // LadderRepeatSpecialId are not reflected, and a Clone shares whatever was cached.
            if (_effectiveSkills != null) return _effectiveSkills;
            // The table is copied so the merged penalty never lands in Skills.Items itself.
            var skills = new Dictionary<string, SkillRewardEntry>(Skills.Items);
            // An explicit tatsumaki row from -skill-rewards always wins over the merged ladder
            // penalty.
            if (LadderRepeatSpecialId == 2 && SkillCatalog.UsesRamId(Character) && !skills.ContainsKey("tatsumaki"))
                skills["tatsumaki"] = SkillRewardEntry.Legacy(LadderTatsumakiPenalty);
            return _effectiveSkills = skills;
        }
    }
    /// <summary>Decay positions that have already paid, previously permanent after one press.</summary>
    public bool SituationReclaim;
    /// <summary>Expose crouch/block and directional/cross-up designed instructions without editing A0007.</summary>
    public bool ExtendedTasks;
    /// <summary>First actionable frames while airborne (0..8).</summary>
    public int AirDecisionFrames;
    public int ArcadeStartDelayMax = 3600;
    public float BonusProgressReward = 0.01f;
    public float ArcadeMatchWinAfterLoss = 2f;
    public float ArcadeWinHealthMax = 1f;
    public float ArcadeWinTimeMax = 1f;
    public float ArcadeMoveDamageMultiplier = 1f;
    public float ArcadeSpecialTakenMultiplier = 1f;
    public int ArcadeMoveCreditFrames = 60;
    public int ArcadeMoveMinPixels = 1;
    public double DiscountGamma = 0.995;
    public int DiscountUnitFrames = 4;

    public int Envs = 1;
    public int DecisionFrames = 4;
    public SamplingMode Sampling = SamplingMode.WeakWeighted;
    public float WeakStrength = 2f;
    public int MaxEpisodeFrames = 108_000;
    public RewardConfig Rewards = new();
    public string StatsFile;
    public bool Sequential;
    public float BenchSeconds;
    public int StopRounds;
    public ActionMode ActionMode;

    // ---- population modes ----
    /// <summary>"cpu" (default) or "selfplay": one learner drives both P1 and P2.</summary>
    public bool SelfPlay;
    /// <summary>Fraction of episodes played against an older versions/&lt;id&gt;/actor.onnx.</summary>
    public float PoolRatio;
    /// <summary>Content ids for the Unity opponent pool (filled from -pool-models=).</summary>
    public List<string> PoolModels = [];

    // ---- ladder mode: modulation of the chip rules ----
    public float LadderHadokenMultiplier = 1.5f;
    public float LadderTakenMultiplier = 1f;
    public int LadderComboGapFrames = 40;
    public float LadderTatsumakiPenalty = 0.05f;
    public float LadderDodgeReward = 0.05f;
    public int LadderDodgeRewardsPerRound = 5;
    public float LadderFallingMultiplier = 1.5f;
    public float LadderBonusScale = 1.0f / 10_000f;
    public int LadderRepeatSpecialId = 2; // 0 off, 1 fireball, 2 tatsumaki
                                          // (-1 is the default for characters other than ryu and ken.)
    public SkillRewardConfig Skills = new();
    /// <summary>Situation-transition rewards over the arcade reward.</summary>
    public SituationRewardConfig Situations = new();
}
