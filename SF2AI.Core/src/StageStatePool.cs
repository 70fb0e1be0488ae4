using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SF2AI.Core
{
    // A fighter's staircase saved as it climbs.
    //
    // Each entry is a saved round start for one stage against one opponent, kept in the
    // character's state directory and listed in pool.json.
    public sealed class StageStatePool
    {
        public string Character { get; }
        public string Directory => _dir;
        public IReadOnlyList<Entry> Entries => _entries;

        readonly string _dir;
        readonly IReadOnlyDictionary<string, int> _ids;
        readonly List<Entry> _entries = new();

        public StageStatePool(string character, IReadOnlyDictionary<string, int> charIds,
                              string statesRoot = null)
        {
            Character = character;
            _ids      = charIds;
            _dir      = Path.Combine(statesRoot ?? ProjectPaths.States, character);
            Load();
        }

        string IndexPath => Path.Combine(_dir, "pool.json");

        /// <summary>
        /// This maps an id back to its name. An id with no name falls back to its number as text,
        /// for example "7".
        /// </summary>
        public string OpponentName(int id)
            => _ids.FirstOrDefault(kv => kv.Value == id).Key ?? id.ToString();

        /// <summary>
        /// Stage 1 has no opponent in its file name. Stage 3 against "ken" gives stage03_ken.state.
        /// </summary>
        public static string FileName(int stage, string opponent)
            => stage == 1 ? "stage01.state" : $"stage{stage:D2}_{opponent}.state";

        public bool Has(int stage, string opponent)
            => _entries.Any(e => e.Stage == stage && e.Opponent == opponent);

        public string PathOf(Entry e) => Path.Combine(_dir, e.File);

        void Load()
        {
            if (File.Exists(IndexPath))
            {
                var list = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(IndexPath));
                // Entries whose state file is gone are dropped in memory. pool.json keeps them
                // until the next Save.
                if (list != null) _entries.AddRange(list.Where(e => File.Exists(Path.Combine(_dir, e.File))));
            }

            // Before the index existed this was all there was.
            if (!File.Exists(IndexPath) && !_entries.Any(e => e.Stage == 1)
                && File.Exists(Path.Combine(_dir, "stage01.state")))
                _entries.Add(new Entry { Stage = 1, Opponent = "?", File = "stage01.state",
                                         Source = "make_states", Created = "" });
        }

        void Save()
        {
            System.IO.Directory.CreateDirectory(_dir);
            // Entries are written sorted by stage. In memory they stay in insertion order.
            File.WriteAllText(IndexPath,
                JsonConvert.SerializeObject(_entries.OrderBy(e => e.Stage).ToList(),
                    Newtonsoft.Json.Formatting.Indented));
        }

        // Only a real round's start, with no round won yet on either side, is saved as the
        // next level, once per stage and opponent.
        public Entry TryAdd(IEmulator emu, GameState s, string source)
        {
            if (!StageStartMaker.IsRoundStart(s)) return null;
            // Any round already won means this is not the first round of a match.
            if (s.P1.RoundWins != 0 || s.P2.RoundWins != 0) return null;
            if (!s.Has(GameStateFields.Stage) || !s.Has(GameStateFields.P2CharId)) return null;

            // A round start seen in game stage n is filed as level n + 1. Level 1 is the
            // StageStartMaker file, so a stage 0 reading is skipped.
            int next = s.Stage + 1;
            string opp = OpponentName(s.P2.CharId);
            // A stage and opponent already in the pool keeps its existing file. It is not
            // overwritten.
            if (next == 1 || Has(next, opp)) return null;

            var e = new Entry
            {
                Stage    = next,
                Opponent = opp,
                File     = FileName(next, opp),
                Source   = source,
                Created  = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            };
            System.IO.Directory.CreateDirectory(_dir);
            // The state file is written before the entry goes into the index.
            emu.SaveState(PathOf(e));
            _entries.Add(e);
            Save();
            return e;
        }

        public int MaxStage => _entries.Count == 0 ? 0 : _entries.Max(e => e.Stage);

        // fields get filled in by Newtonsoft, which the compiler cannot see writes for
        #pragma warning disable 649
        [Serializable]
        public sealed class Entry
        {
            public int    Stage;
            public string Opponent;
            public string File;
            public string Source;
            public string Created;
        }
        #pragma warning restore 649
    }
}
