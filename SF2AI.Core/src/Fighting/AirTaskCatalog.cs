/*
 * Builds, from config/fighting/air_tasks.json, a table of per-character rules keyed by the numeric
 * character id from RamMap's CharIds, and answers whether a task may be picked while a player is
 * airborne. Default loads the file on first access and keeps that instance. An unknown character
 * or task name in the file throws InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SF2AI.Core.Fighting
{
    /// <summary>
    /// 점프 중 태스크 허용 목록 (config/fighting/air_tasks.json).
    /// 공중에서는 노멀과 캐릭터별 추가 태스크만 허용한다.
    /// 목록에 없는 캐릭터는 제한하지 않는다.
    /// </summary>
    public sealed class AirTaskCatalog
    {
        /// <summary>
        /// Only this State value counts as airborne. Any other state skips every restriction in
        /// IsAllowed.
        /// </summary>
        const int AirborneState = 4;

        sealed class Rule
        {
            /// <summary>
            /// When false, an air normal is allowed only while the player's AttackFlag is clear.
            /// When true, it is also allowed as a follow-up during an attack.
            /// </summary>
            public bool FollowUpNormals;
            public readonly HashSet<FightTask> Extra = new HashSet<FightTask>();
        }

        static AirTaskCatalog _default;

        public static AirTaskCatalog Default => _default ?? (_default = LoadDefault());

        public static AirTaskCatalog LoadDefault()
        {
            var c = new AirTaskCatalog();
            var ids = RamMap.LoadDefault().CharIds;
            var root = JObject.Parse(File.ReadAllText(Path.Combine(ProjectPaths.Config, "fighting", "air_tasks.json")));
            var chars = (JObject)root["characters"];
            foreach (var p in chars.Properties())
            {
                if (!ids.TryGetValue(p.Name, out var id))
                    throw new InvalidDataException($"Unknown air character: {p.Name}");
                var r = new Rule
                {
                    FollowUpNormals = (bool?)p.Value["follow_up_normals"] ?? false,
                };
                foreach (var e in (JArray)p.Value["extra_tasks"])
                {
                    if (!System.Enum.TryParse((string)e, out FightTask t))
                        throw new InvalidDataException($"Unknown air task: {e}");
                    r.Extra.Add(t);
                }
                // Dictionary.Add throws if two names in the file map to the same character id.
                c._rules.Add(id, r);
            }
            return c;
        }

        readonly Dictionary<int, Rule> _rules = new Dictionary<int, Rule>();

        /// <summary>idle는 항상 허용. Airborne이 아니면 항상 허용.</summary>
        public bool IsAllowed(PlayerState me, FightTask task)
        {
            // For example, an airborne player whose character has no rule, or any player picking
            // Idle, gets true here without further checks.
            if (me.State != AirborneState || task == FightTask.Idle) return true;
            if (!_rules.TryGetValue(me.CharId, out var r)) return true;
            if (r.Extra.Contains(task)) return true;
            // 공중 노멀은 허용. 공격 중의 후속 노멀은 FollowUpNormals일 때만.
            if (task >= FightTask.Attack && task <= FightTask.BackAttack
                && (!me.AttackFlag || r.FollowUpNormals))
                return true;
            // Reached for airborne characters that have a rule when the task is neither in Extra
            // nor an allowed normal in the Attack..BackAttack enum range. An example is a normal
            // while AttackFlag is set and FollowUpNormals is false.
            return false;
        }
    }
}
