/*
 * Holds the per-situation rewards and reward multipliers chosen in settings. Parse builds them
 * from two semicolon-separated strings, and FormatItems and FormatMultipliers write them back in
 * the same form. Parse throws on the first bad part. Readers then ask Value, PerRound, Param and
 * Param2 per situation, which give 0 or the catalog defaults for situations the settings leave
 * out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SF2AI.Core.Fighting
{
    // Situation-reward settings, parsed from strings:
    //   items        situation_id=value[/per_round[/param[/param2]]];...
    //   multipliers  group:key=value;...   group in opp/stage/round/hp
    public sealed class SituationRewardConfig
    {
        public bool Log;
        /// <summary>
        /// Keyed by situation id; a repeated id in the input keeps the last value.
        /// </summary>
        public readonly Dictionary<string, SituationRewardEntry> Items =
            new Dictionary<string, SituationRewardEntry>();
        public readonly Dictionary<string, float> Multipliers =
            new Dictionary<string, float>();

        public bool HasRewards
        {
            // An entry with Value 0 counts as off, matching FormatItems, which drops such entries.
            get { return Items.Values.Any(e => e.Value != 0f); }
        }

        public bool HasMultipliers
        {
            // 1 is the neutral multiplier, so only other values count.
            get { return Multipliers.Values.Any(m => m != 1f); }
        }

        // Logging is on, or any reward or multiplier is set.
        public bool Active
        {
            get { return Log || HasRewards || HasMultipliers; }
        }

        public static SituationRewardConfig Parse(string items, string multipliers, bool log)
        {
            SituationRewardConfig cfg = new SituationRewardConfig();
            cfg.Log = log;
            foreach (string part in Split(items))
            {
                int eq = part.IndexOf('=');
                // eq <= 0 rejects both a missing '=' (-1) and an empty id (0).
                if (eq <= 0) throw new ArgumentException("situation reward: expected id=value, got " + part);
                string id = part.Substring(0, eq).Trim();
                if (SituationCatalog.Get(id) == null)
                    throw new ArgumentException("unknown situation reward: " + id);
                // Slots after the value are positional and optional. big_hit=0.5//15 gives Value
                // 0.5, keeps the entry's default PerRound, sets Param to 15 and leaves Param2
                // unset, so the catalog default applies.
                string[] v = part.Substring(eq + 1).Split('/');
                SituationRewardEntry entry = new SituationRewardEntry {
                    Value = float.Parse(v[0], CI)
                };
                if (v.Length > 1 && v[1] != "") entry.PerRound = int.Parse(v[1], NumberStyles.Integer, CI);
                if (v.Length > 2 && v[2] != "") entry.Param = float.Parse(v[2], CI);
                if (v.Length > 3 && v[3] != "") entry.Param2 = float.Parse(v[3], CI);
                // Only the limit is range-checked; Value and the params may be any parsed number.
                if (entry.PerRound < 0)
                    throw new ArgumentException("situation reward limit must be >= 0: " + id);
                cfg.Items[id] = entry;
            }
            foreach (string part in Split(multipliers))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) throw new ArgumentException("reward multiplier: expected group:key=value, got " + part);
                string gk = part.Substring(0, eq).Trim();
                int colon = gk.IndexOf(':');
                // colon <= 0 rejects keys with no group text; the part after the colon is not
                // checked.
                if (colon <= 0 || Array.IndexOf(SituationCatalog.MultiplierGroups, gk.Substring(0, colon)) < 0)
                    throw new ArgumentException("reward multiplier group must be opp/stage/round/hp: " + gk);
                float m = float.Parse(part.Substring(eq + 1), CI);
                if (m < 0f) throw new ArgumentException("reward multiplier must be >= 0: " + gk);
                cfg.Multipliers[gk] = m;
            }
            return cfg;
        }

        private static IEnumerable<string> Split(string s)
        {
            // Whitespace-only segments survive RemoveEmptyEntries but trim to empty, hence the
            // extra filter.
            if (String.IsNullOrWhiteSpace(s)) return Enumerable.Empty<string>();
            return s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x != "");
        }

        /// <summary>
        /// Ordinal id order makes the output stable. All three slashes are always written, so Value
        /// 0.5, PerRound 3 and Param 15 become big_hit=0.5/3/15/, which Parse reads back with
        /// Param2 unset.
        /// </summary>
        public static string FormatItems(IDictionary<string, SituationRewardEntry> items)
        {
            if (items == null) return "";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, SituationRewardEntry>
                     kv in items.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                SituationRewardEntry e = kv.Value;
                if (e != null && e.Value != 0f)
                {
                    parts.Add(kv.Key + "=" +
                              e.Value.ToString("R", CI) + "/" +
                              (e.PerRound > 0 ? e.PerRound.ToString(CI) : "") + "/" +
                              (e.Param.HasValue ? e.Param.Value.ToString("R", CI) : "") + "/" +
                              (e.Param2.HasValue ? e.Param2.Value.ToString("R", CI) : ""));
                }
            }
            return String.Join(";", parts);
        }

        public static string FormatMultipliers(IDictionary<string, float> m)
        {
            if (m == null) return "";
            // Multipliers of 1 are left out, mirroring HasMultipliers.
            return String.Join(";", m.Where(kv => kv.Value != 1f)
                                     .OrderBy(k => k.Key, StringComparer.Ordinal)
                                     .Select(kv => kv.Key + "=" + kv.Value.ToString("R", CI)));
        }

        public float Value(string id)
        {
            SituationRewardEntry e;
            return Items.TryGetValue(id, out e) ? e.Value : 0f;
        }

        public int PerRound(string id)
        {
            SituationRewardEntry e;
            return Items.TryGetValue(id, out e) ? e.PerRound : 0;
        }

        /// <summary>
        /// Returns the setting's override when one was given, otherwise the catalog default; d must
        /// not be null.
        /// </summary>
        public float Param(SituationDef d)
        {
            SituationRewardEntry e;
            return Items.TryGetValue(d.Id, out e) && e.Param.HasValue ? e.Param.Value : d.Param;
        }

        public float Param2(SituationDef d)
        {
            SituationRewardEntry e;
            return Items.TryGetValue(d.Id, out e) && e.Param2.HasValue ? e.Param2.Value : d.Param2;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point in parsing and formatting, whatever the
        /// machine locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    }
}
