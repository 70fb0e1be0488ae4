using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SF2AI.Core.Training
{
    // Where the character's staircase has reached, per opponent.
    //
    // Every opponent starts on level 1, and a win takes that opponent one level up the same
    // staircase, up to MaxStage. Results are kept per stage, with a window of recent ones.
    public sealed class LadderProgress
    {
        public sealed class StageRecord
        {
            public int Stage;

            public int Matches;
            public int Wins;

            // which character each stage was actually played against.
            public string Opponent;

            // last results only, against recent form rather than the whole record
            [JsonIgnore] public int RecentWins => Recent.Count(x => x);
            public List<bool> Recent = new();
            /// <summary>
            /// With no results yet the rate is 0.
            /// </summary>
            [JsonIgnore] public float RecentRate => Recent.Count == 0 ? 0 : (float)RecentWins / Recent.Count;
        }

        public sealed class Opponent
        {
            public string Name;

            public int Best;

            public int Current;

            public StageRecord At(int stage)
            {
                var r = Stages.FirstOrDefault(x => x.Stage == stage);
                // A missing stage is created and the list stays sorted by stage. Adding 3 to
                // stages 1 and 5 gives 1, 3, 5.
                if (r == null) { r = new StageRecord { Stage = stage }; Stages.Add(r); Stages.Sort((a, b) => a.Stage.CompareTo(b.Stage)); }
                return r;
            }

            // 1 is the lowest, so a brand new opponent starts somewhere real
            public int Unlocked = 1;

            public List<StageRecord> Stages = new();
        }


        public List<Opponent> Opponents = new();
        /// <summary>
        /// Recent keeps only the last Window results.
        /// </summary>
        public int Window = 100;
        public float UnlockRate = .80f;
        public int MaxStage = 12;

        public int SlotEnvBase = 8;

        // what each environment slot is working on
        public string[] Slots = new string[2];

        public string LastEvent = "1스테이지부터 시작";

        public static readonly string[] Roster = { "honda", "blanka", "guile", "ken", "chunli",
                                                   "zangief", "dhalsim", "ryu" };

        public int NextSlot;

        /// <summary>
        /// Resizing keeps the slots that still fit and cuts off the rest.
        /// </summary>
        public void EnsureSlots(int n)
        { lock (_lock) { if (Slots == null) Slots = Array.Empty<string>(); if (Slots.Length != n) Array.Resize(ref Slots, n); } }

        public static LadderProgress Create()
        {
            var p = new LadderProgress();
            foreach (var n in Roster) p.Opponents.Add(new Opponent { Name = n });
            return p;
        }

        /// <summary>
        /// An unknown name throws from First. SetCurrent ignores unknown names instead.
        /// </summary>
        public Opponent Of(string name)
        { lock (_lock) return Opponents.First(x => x.Name == name); }

        public int UnlockedOf(string name)
        { lock (_lock) return Opponents.First(x => x.Name == name).Unlocked; }

        public void Record(string name, int stage, bool win, string met)
        {
            lock (_lock)
            {
                var o = Opponents.First(x => x.Name == name);
                var r = o.At(stage);
                r.Matches++;
                if (win) r.Wins++;
                // a loaded match can end up against a different character, so keep the
                // one actually met.
                if (!string.IsNullOrEmpty(met)) r.Opponent = met;

                r.Recent.Add(win);
                // The oldest results are dropped first. With Window 100, the 101st result removes
                // the first one.
                if (r.Recent.Count > Window) r.Recent.RemoveRange(0, r.Recent.Count - Window);

                // reaching a stage counts, and a win there counts as reaching the next one.
                if (stage > o.Best)
                {
                    o.Best = stage;
                    LastEvent = $"{name} 시작 {stage}스테이지 첫 도달 ({met}, {DateTime.Now:HH:mm})";
                }
                // With Best at 3, a win at stage 3 makes Best 4. A win at MaxStage 12 leaves Best
                // at 12.
                int reached = win ? stage + 1 : stage;
                if (win && reached > o.Best && reached <= MaxStage)
                {
                    o.Best = reached;
                    this.LastEvent = $"{name} 시작 {reached}스테이지 첫 도달 ({DateTime.Now:HH:mm})";
                }
            }
        }

        /// <summary>
        /// Opponents are handed out in Roster order across all slots, whatever the slot number. The
        /// slot text is "&lt;name&gt;|1".
        /// </summary>
        public string NextSlotOpponent(int slot)
        { lock (_lock) { var n = Roster[NextSlot % Roster.Length]; NextSlot = (NextSlot + 1) % Roster.Length; SetSlot(slot, n + "|1"); return n; } }

        // what an opponent is now headed for, set when a job is built.
        public void SetCurrent(string name, int stage)
        { lock (_lock) { var o = Opponents.FirstOrDefault(x => x.Name == name); if (o != null) o.Current = stage; } }

        public void SetSlot(int slot, string text)
        {
            lock (_lock)
            {
                if (slot < 0) return;
                if (Slots == null) Slots = Array.Empty<string>();
                // Slot 3 on a two-slot array grows it to four, and the new entries are null. A
                // negative slot is ignored.
                if (Slots.Length <= slot) Array.Resize(ref Slots, slot + 1);
                Slots[slot] = text;
            }
        }

        // Returns null when there is no readable ladder; opponents missing from the file
        // are added fresh.
        public static LadderProgress Load(string path)
        {
            try
            {
                // Any read or parse error is swallowed by the catch below and also gives null.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // shared read, write and delete: Save writes a .tmp and replaces this path.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs);
                var p = JsonConvert.DeserializeObject<LadderProgress>(sr.ReadToEnd());
                if (p == null) return null;
                // Opponents not in Roster are kept as loaded.
                foreach (var n in Roster)
                    if (!p.Opponents.Any(x => x.Name == n)) p.Opponents.Add(new Opponent { Name = n });
                return p;
            }
            catch { return null; }
        }

        public void Save(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string json;
            // Only serialization holds the lock. The file writes happen outside it.
            lock (_lock) { UpdatedUtc = DateTime.UtcNow.ToString("o"); json = JsonConvert.SerializeObject(this, Formatting.Indented); }
            var tmp = path + ".tmp";
            // Readers never see a half-written file, because the whole text goes to .tmp first and
            // then replaces the path.
            File.WriteAllText(tmp, json);
            // There are five tries, 20 ms apart. After that the method returns without error and
            // the .tmp file is left behind.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // File.Replace needs the destination to exist, so the first save moves the
                    // file instead.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return;
                }
                catch (IOException) { System.Threading.Thread.Sleep(20); }
                catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(20); }
            }
        }

        public string UpdatedUtc;

        private readonly object _lock = new object();
    }
}
