using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SF2AI.Core.Fighting {
    /// <summary>
    /// 출력 공간.
    ///
    /// 기본 20태스크에, 캐릭터별로 설정 파일에 정의된 확장 태스크를 더한다.
    /// task_count는 행동 공간의 크기이지 입력 차원이 아니다.
    /// </summary>
    public sealed class ActionSet {
        /// <summary>공통의 기본 공간(태스크 20개).</summary>
        public static readonly ActionSet Base = new ActionSet(Enumerable.Range(0, FightTasks.Count).Select(i => (FightTask)i));

        /// <summary>확장 태스크까지 모두 포함한 공간(태스크 23개).</summary>
        public static readonly ActionSet Full = new ActionSet(Enumerable.Range(0, FightTasks.ExtendedCount).Select(i => (FightTask)i));

        public readonly FightTask[] Tasks;
        readonly Dictionary<FightTask, int> _index = new Dictionary<FightTask, int>();

        private ActionSet(IEnumerable<FightTask> tasks) {
            Tasks = tasks.ToArray();
            for (int i = 0; i < Tasks.Length; i++) _index[Tasks[i]] = i;
        }

        public int Count => Tasks.Length;
        /// <summary>
        /// An index out of range yields Idle instead of throwing.
        /// </summary>
        public FightTask Task(int index) => index >= 0 && index < Tasks.Length ? Tasks[index] : FightTask.Idle;
        public bool Has(FightTask t) => _index.ContainsKey(t);
        public int IndexOf(FightTask t) => _index.TryGetValue(t, out var i) ? i : -1;
        /// <summary>
        /// This compares only the count, not which tasks are present.
        /// </summary>
        public bool IsBase => Count == FightTasks.Count;
        public override string ToString() => IsBase
            ? "기본 20"
            : "기본 20 + " + string.Join(", ", Tasks.Skip(FightTasks.Count));

        // ---- 캐릭터별 공간 ----

        /// <summary>캐릭터별 확장 태스크 정의 파일.</summary>
        public static string ConfigPath => Path.Combine(ProjectPaths.Config, "fighting", "extended_actions.json");

        static Dictionary<string, FightTask[]> _table;
        /// <summary>
        /// The table is loaded on first use. Reload only drops it, and the next access rereads the
        /// file.
        /// </summary>
        public static void Reload() => _table = null;

        static Dictionary<string, FightTask[]> Table {
            get {
                if (_table != null) return _table;
                var t = new Dictionary<string, FightTask[]>();
                // With no file, the table is empty and every character gets Base.
                if (File.Exists(ConfigPath)) {
                    var root = JObject.Parse(File.ReadAllText(ConfigPath))["characters"] as JObject;
                    if (root != null)
                        foreach (var p in root.Properties())
                            t[p.Name] = p.Value.Select(v => (FightTask)Enum.Parse(typeof(FightTask), (string)v))
                                         .Where(x => (int)x >= FightTasks.Count && (int)x < FightTasks.ExtendedCount)
                                         .Distinct().OrderBy(x => x).ToArray();
                }
                return _table = t;
            }
        }

        /// <summary>캐릭터의 행동 공간. 미등록이면 기본 20.</summary>
        public static ActionSet ForCharacter(string character) {
            if (character != null && Table.TryGetValue(character, out var extra) && extra.Length > 0)
                return new ActionSet(Base.Tasks.Concat(extra));
            return Base;
        }

        /// <summary>
        /// legacyExtended면 전체 공간, 아니면 캐릭터별 공간.
        /// </summary>
        public static ActionSet For(string character, bool legacyExtended) {
            if (legacyExtended) return Full;
            return ForCharacter(character);
        }

        /// <summary>모델의 task_count와 캐릭터로 공간을 고른다.
        /// 캐릭터 공간의 크기가 맞으면 그것, 23이면 전체 공간, 맞는 공간이 없으면 null.</summary>
        public static ActionSet FromModel(int taskCount, string character) {
            // A count of 20 is always Base, whatever the character. Example: a character with two
            // extensions is matched at 22. A count of 23 falls back to Full when the character's
            // own set is smaller.
            if (taskCount == FightTasks.Count) return Base;
            var s = ForCharacter(character);
            if (s.Count == taskCount) return s;
            if (taskCount == FightTasks.ExtendedCount) return Full;   // 캐릭터 정의가 없는 전체 공간 체크포인트
            return null;                        // 맞는 공간 없음
        }
    }
}
