/*
 * Validates proposed tuning values against limits. Load indexes the "items" array of the ranges
 * file by each entry's "id", and a later duplicate id overwrites an earlier one. Check returns a
 * reason string or null. SkillRewards ids are checked against a fixed table keyed by their third
 * segment. Three-part SituationRewards ids drop their middle segment before the file lookup, and
 * all other ids are looked up as given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using SF2AI.Core;

namespace SF2AI.UI.AgentUI
{
    /// <summary>조정 항목이 가질 수 있는 값의 최소·최대(Config/agent/tuning_ranges.json).</summary>
    public sealed class TuningRanges
    {
        private readonly Dictionary<string, JObject> _items = new Dictionary<string, JObject>();

        public static TuningRanges Load()
        {
            var o = new TuningRanges();
            var path = Path.Combine(ProjectPaths.Config, "agent", "tuning_ranges.json");
            if (!File.Exists(path)) return o;
            foreach (var it in (JArray)JObject.Parse(File.ReadAllText(path))["items"])
                o._items[(string)it["id"]] = (JObject)it;
            return o;
        }

        /// <summary>값 한 줄을 검사한다. 맞지 않으면 사유를, 맞으면 null을 돌려준다.</summary>
        public string Check(string id, string value)
        {
            var p = id.Split('.');
            // For example, "SituationRewards.a.Weight" is looked up as "SituationRewards.Weight",
            // so one range entry covers every middle segment.
            var skill = p[0] == "SituationRewards" && p.Length == 3 ? "SituationRewards." + p[2] : id;
            if (p[0] == "SkillRewards")
            {
                // A two-part SkillRewards id gives an empty field, which matches no case and is
                // reported as a missing skill reward field.
                var field = p.Length > 2 ? p[2] : "";
                // Only lowercase true/false are accepted here, while bool items from the file also
                // accept True/False.
                if (field == "ExcludeCombo" || field == "IgnoreChip")
                    return value == "true" || value == "false" ? null : "켬/끔 값이어야 함";
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var dv)) return "숫자가 아님";
                // For example, field "CastValue" with value "1.5" gives the bounds (-1, 1) and is
                // reported as out of range. Unknown fields map to NaN.
                var (lo, hi) = field switch
                {
                    "CastValue" => (-1, 1),
                    "FromNth" => (1, 100),
                    "FullDamageCasts" or "PerRound" => (0, 100),
                    "AfterDamageMultiplier" or "DamageMultiplier" => (0, 5),
                    _ => (double.NaN, double.NaN)
                };
                if (double.IsNaN(lo)) return "없는 기술 보상 칸";
                return dv < lo || dv > hi ? $"범위 밖({lo}~{hi})" : null;
            }
            if (!_items.TryGetValue(skill, out var it)) return "조정할 수 없는 항목";
            if ((string)it["type"] == "bool")
                return value == "true" || value == "false" || value == "True" || value == "False" ? null : "켬/끔 값이어야 함";
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return "숫자가 아님";
            // Both bounds are inclusive: with min 0 and max 1, the value "1" passes and "1.01"
            // fails.
            double min = (double)it["min"], max = (double)it["max"];
            return v < min || v > max ? $"범위 밖({min}~{max})" : null;
        }
    }
}
