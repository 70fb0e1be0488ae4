using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SF2AI.Core.Fighting {
    /// One move's entry of the skill reward.
    public sealed class SkillRewardEntry {
        public float CastValue;
        public int FromNth = 1, FullDamageCasts;
        public bool ExcludeCombo = true, IgnoreChip;
        public int PerRound;
        public float AfterDamageMultiplier = 1f, DamageMultiplier = 1f;
        /// <summary>
        /// The after-damage multiplier only matters while FullDamageCasts is positive. An entry
        /// with all defaults has no effect.
        /// </summary>
        public bool HasEffect =>
            CastValue != 0f || (FullDamageCasts > 0 && AfterDamageMultiplier != 1f) ||
            DamageMultiplier != 1f || IgnoreChip;

        /// The legacy blind-cast escalation as an entry.
        public static SkillRewardEntry Legacy(float penalty) => new SkillRewardEntry {
            CastValue = -penalty, FromNth = 3, ExcludeCombo = true,
            FullDamageCasts = 1, AfterDamageMultiplier = 0f,
        };
    }

    /// A move a character can cast, resolved from ``fighting/moves.json``.
    /// ``SpecialId`` is the verified special id, or -1 where none is known.
    public sealed class SkillMove {
        public string Id;
        public string Name;
        public FightTask Task;
        public bool? Kick;
        /// <summary>
        /// Stays -1 unless SkillCatalog finds an integer verified id for a character in its RamIds
        /// set.
        /// </summary>
        public int SpecialId = -1;
    }

}
