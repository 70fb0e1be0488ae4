/*
 * Sums technique-event CSV rows into per-environment, per-character, per-technique and per-button
 * totals, then writes those totals as one CSV. Accept takes one row at a time and keeps open
 * casts, so later events of a cast add to the entry its start row opened. It drops an
 * environment's casts once that environment reports a new episode. Write prints one line per
 * totals entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SF2AI.Core.Training
{
    /// <summary>
    /// Aggregates already-written technique outcomes without another game read.
    /// </summary>
    public sealed class TechniqueLogSummary
    {
        /// <summary>
        /// Keyed "env:character:technique:button". Guard rows use button "-1", so they get their
        /// own entry.
        /// </summary>
        private readonly Dictionary<string, Totals> _totals = new Dictionary<string, Totals>();
        /// <summary>
        /// Keyed "env:episode:cast value". Each cast points at the Totals entry of the start row
        /// that opened it.
        /// </summary>
        private readonly Dictionary<string, Cast> _casts = new Dictionary<string, Cast>();
        /// <summary>
        /// Holds the last episode value seen for each env.
        /// </summary>
        private readonly Dictionary<string, string> _episodes = new Dictionary<string, string>();

        private sealed class Totals
        {
            public string Env, Character, Technique, Button;
            public int Uses, Successes, GuardedUses, HitContacts, GuardContacts, OwnGuards;
            public double Damage, Reward, JumpBonus, MoveBonus, GuardReward, CommandPenalty;
        }

        /// <summary>
        /// The Hit and Guard flags let each cast add at most one success and one guarded use.
        /// </summary>
        private sealed class Cast
        {
            public Totals Total;
            public bool Hit;
            public bool Guard;
        }

        public void Accept(string row)
        {
            var p = row.Split(',');
            double Number(int at)
            {
                return double.Parse(p[at], CultureInfo.InvariantCulture);
            }
            // Rows with fewer than 18 cells are ignored. Number parses with the invariant culture
            // and throws on a non-numeric cell.
            if (p.Length < 18) return;
            var env = p[1];
            var episode = p[2];
            var eventName = p[5];
            var castValue = p[6];
            var technique = p[8];
            // If env "3" moves from episode "7" to "8", every key starting "3:" is removed. The
            // colon keeps env "31" untouched.
            if (!_episodes.TryGetValue(env, out var knownEpisode) || knownEpisode != episode)
            {
                var stale = new List<string>();
                foreach (var key in _casts.Keys) if (key.StartsWith(env + ":", StringComparison.Ordinal)) stale.Add(key);
                foreach (var key in stale) _casts.Remove(key);
                _episodes[env] = episode;
            }
            var castKey = env + ":" + episode + ":" + castValue;
            _casts.TryGetValue(castKey, out var cast);
            // Cast value "0" still counts contacts, damage and bonuses, but never successes or
            // guarded uses.
            var tracked = castValue != "0";
            var guard = eventName == "guard";
            var totalKey = env + ":" + p[7] + ":" + technique + ":" + (guard ? "-1" : p[10]);
            if (!_totals.TryGetValue(totalKey, out var total))
                _totals[totalKey] = total = new Totals
                {
                    Env = env,
                    Character = p[7],
                    Technique = technique,
                    Button = guard ? "-1" : p[10]
                };
            if (eventName == "start")
            {
                total.Uses++;
                _casts[castKey] = cast = new Cast { Total = total };
            }
            // Named follow-up rows are credited to the start row's entry. The row's own key was
            // still created above, so Write may print an all-zero line for it.
            if (cast != null && !guard &&
                !technique.StartsWith("ambiguous", StringComparison.Ordinal) && technique != "unknown")
                total = cast.Total;
            // Cell 18, when present and "guard", marks a damage row as blocked rather than a hit.
            var guarded = p.Length > 18 && p[18] == "guard";
            // Unguarded damage also counts as a landed hit, not only a contact_hit report.
            var hit = eventName == "contact_hit" || (eventName == "damage" && Number(11) > 0 && !guarded);
            var blocked = eventName == "contact_guard" || (eventName == "damage" && guarded);
            if (eventName == "contact_hit") total.HitContacts++;
            if (eventName == "contact_guard") total.GuardContacts++;
            if (cast != null && tracked)
            {
                if (hit && !cast.Hit) { cast.Hit = true; total.Successes++; }
                if (blocked && !cast.Guard) { cast.Guard = true; total.GuardedUses++; }
            }
            // Cell 11 is damage in HP and cell 14 the reward for it.
            if (eventName == "damage")
            {
                total.Damage += Number(11);
                total.Reward += Number(14);
            }
            // Bonuses and the command penalty all read cell 15.
            if (eventName == "jump_bonus") total.JumpBonus += Number(15);
            if (eventName == "move_bonus") total.MoveBonus += Number(15);
            if (eventName == "nonformal_command") total.CommandPenalty += Number(15);
            // Guard rows skip the cast redirect, so they always land in the button "-1" entry.
            if (guard)
            {
                total.OwnGuards++;
                total.GuardReward += Number(15);
            }
        }

        /// <summary>
        /// Replaces any existing file, and a null path writes nothing. Values follow the header's
        /// column order.
        /// </summary>
        public void Write(string path)
        {
            if (path == null) return;
            using (var writer = new StreamWriter(path, false))
            {
                writer.WriteLine("env,character,technique,button,uses,successful_uses,guarded_uses,hit_contacts,guard_contacts,damage_hp,damage_reward,jump_bonus,move_bonus,own_guard_successes,own_guard_reward,command_penalty");
                foreach (var t in _totals.Values)
                    writer.WriteLine(string.Join(",", t.Env, t.Character, t.Technique, t.Button,
                        t.Uses, t.Successes, t.GuardedUses, t.HitContacts, t.GuardContacts,
                        F(t.Damage), F(t.Reward), F(t.JumpBonus), F(t.MoveBonus), t.OwnGuards,
                        F(t.GuardReward), F(t.CommandPenalty)));
            }
        }

        /// <summary>
        /// The "R" format keeps enough digits for the value to parse back to the same double.
        /// </summary>
        private static string F(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
