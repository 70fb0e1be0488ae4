/*
 * Holds the basic-practice settings and loads them with Json.NET, checking them before use. Fields
 * absent from the JSON keep the initial values given here. Load throws InvalidDataException at the
 * first broken rule and otherwise returns the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SF2AI.Core.Fighting
{
    /// <summary>Settings of the basic practice (Config/fighting/basic_practice.json).</summary>
    [Serializable]
    public sealed class BasicPracticeConfig
    {
        public bool ExpectedFailures = false;
        public bool InfiniteVitals = false;
        public bool AutomaticLessons = false;
        public bool DynamicLessons = false;
        public bool SkipBasicLessons = false;
        public bool IdlePenaltyTyped = false;
        public bool ExcludeCombos = false;
        public bool SequentialLessons = false;
        public int SkipAfter = 0;
        public float AttackFailure = 0.05f;
        public float GuardSuccess = 0.10f, GuardFailure = 0.10f;
        public int OpportunityFrames = 360;
        public int DamageGraceFrames = 3, WaitMin = 45, WaitMax = 100;
        public int MoveMin = 8, MoveMax = 24;
        public float CompletionTarget = 2.0f;
        public float FallbackExpectedHP = 16f;
        public int WindowFrames = 3600;
        public Dictionary<string, float> ExpectedDamageHP = new Dictionary<string, float>();
        public string[] AttackProfiles = Array.Empty<string>();
        public bool RepeatPassedOnRestart = true;
        public string[] SkipBasicExcept = Array.Empty<string>();
        public float ThrowSuccess = 0.15f;
        public int JumpInMin = 100, JumpInMax = 130;
        public int CrossupMin = 40, CrossupMax = 80;
        public float ComboThreeHitBonus = 0.10f;
        public int DodgeWindow = 100;
        public int ComboStreakRuns = -1;

        public static BasicPracticeConfig Load(string path = null)
        {
            // Without a path, the file is fighting/basic_practice.json under ProjectPaths.Config;
            // a missing file makes File.ReadAllText throw instead of falling back to defaults.
            var config = JsonConvert.DeserializeObject<BasicPracticeConfig>(File.ReadAllText(path ?? Path.Combine(ProjectPaths.Config, "fighting/basic_practice.json")));
            // Failure rates may be zero, but GuardSuccess must be positive and the wait and move
            // ranges must be ordered; e.g. WaitMin 45 with WaitMax 30 is rejected. A JSON null
            // document also fails here.
            if (config == null || config.AttackFailure < 0 || config.GuardFailure < 0 || config.GuardSuccess <= 0
                || config.OpportunityFrames < 60 || config.DamageGraceFrames < 2 || config.WaitMin < 1
                || config.WaitMax < config.WaitMin || config.MoveMin < 1 || config.MoveMax < config.MoveMin)
                throw new InvalidDataException("Invalid basic practice configuration");
            // An explicit null list is rejected. Otherwise the list holds zero or exactly twelve
            // names, and each must be a known attack practice type.
            if (config.AttackProfiles == null || config.AttackProfiles.Length != 0 && config.AttackProfiles.Length != 12)
                throw new InvalidDataException("AttackProfiles must be empty or contain 12 assignments");
            foreach (var profile in config.AttackProfiles)
                if (!BasicPracticeProgress.IsAttackProfile(profile))
                    throw new InvalidDataException("Unknown attack practice type: " + profile);
            if (config.ComboThreeHitBonus < 0) throw new InvalidDataException("Negative combo bonus");
            return config;
        }
    }
}
