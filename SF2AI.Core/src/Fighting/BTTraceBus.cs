/*
 * Holds behaviour-tree trace records in a bounded in-memory queue that producers feed and
 * subscribers and exporters read. Publish appends under a lock, drops the oldest events beyond
 * Capacity, counts the event, then raises Published outside the lock. Snapshot copies the queue
 * under the lock, so both exports iterate a private list while publishing continues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SF2AI.Core.Fighting
{
    /// <summary>
    /// One behaviour-tree observation: a fire (an action was selected), a move, an
    /// approach decision, a reward, or a combat event.
    /// </summary>
    [Serializable]
    public sealed class TraceEvent
    {
        [JsonProperty("frame")] public long Frame;
        [JsonProperty("fighter")] public string Fighter;
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("state")] public string State;
        /// <summary>
        /// Defaults to -1 when no action is attached.
        /// </summary>
        [JsonProperty("action_id")] public int ActionId = -1;
        [JsonProperty("action_name")] public string ActionName;
        [JsonProperty("bt_path")] public string BtPath;
        [JsonProperty("node_status")] public string NodeStatus;
        [JsonProperty("result")] public string Result;
        [JsonProperty("masked_count")] public int MaskedCount;
        [JsonProperty("reward_delta")] public float RewardDelta;
        [JsonProperty("hp_a")] public int HpA;
        [JsonProperty("hp_b")] public int HpB;
        [JsonProperty("detail")] public string Detail;

        /// <summary>
        /// Short human-readable form; optional parts appear only when set, for example "120 A hit →
        /// hit (12 damage)".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Frame).Append(' ').Append(Fighter).Append(' ').Append(Kind);
            if (ActionName != null) sb.Append(' ').Append(ActionName);
            if (Result != null) sb.Append(" → ").Append(Result);
            if (Detail != null) sb.Append(" (").Append(Detail).Append(')');
            return sb.ToString();
        }
    }

    /// <summary>
    /// Bounded, thread-safe stream of trace events. Subscribers are notified of each
    /// published event, and the retained events can be exported to disk.
    /// </summary>
    public sealed class BTTraceBus
    {
        readonly Queue<TraceEvent> _events = new Queue<TraceEvent>();
        readonly object _lock = new object();

        /// <summary>
        /// The constructor raises the capacity to at least 10, but the Capacity setter applies no
        /// minimum.
        /// </summary>
        public BTTraceBus(int capacity = 1000)
        {
            Capacity = Math.Max(10, capacity);
        }

        /// <summary>
        /// A new value is applied at the next Publish, which trims the queue down to it.
        /// </summary>
        public int Capacity { get; set; }
        /// <summary>Monotonic count of events ever published (not bounded).</summary>
        public long Total { get; private set; }

        /// <summary>
        /// Raised on the publishing thread after the lock is released.
        /// </summary>
        public event Action<TraceEvent> Published;

        public void Publish(TraceEvent e)
        {
            lock (_lock)
            {
                _events.Enqueue(e);
                while (_events.Count > Capacity) _events.Dequeue();
                Total++;
            }
            // Handlers run outside the lock, so a slow handler does not block other publishers'
            // enqueueing.
            Published?.Invoke(e);
        }

        public List<TraceEvent> Snapshot()
        {
            lock (_lock) return new List<TraceEvent>(_events);
        }

        public void Clear()
        {
            // Total is not reset by Clear.
            lock (_lock) _events.Clear();
        }

        /// <summary>JSON Lines — one event object per line.</summary>
        public void ExportJsonl(string path)
        {
            // Creates the target directory; the full path gives a bare file name a directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Overwrites the file and writes UTF-8 without a byte-order mark.
            using (var w = new StreamWriter(path, false, new UTF8Encoding(false)))
                foreach (var e in Snapshot()) w.WriteLine(JsonConvert.SerializeObject(e));
        }

        /// <summary>CSV with a fixed header order.</summary>
        public void ExportCsv(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Writes UTF-8 with a byte-order mark.
            using (var w = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                // Header order matches the column order written below. Fighter and Kind are
                // written unquoted, while free-text fields go through Q.
                w.WriteLine("frame,fighter,kind,state,action_id,action_name,bt_path,node_status,result,masked_count,reward_delta,hp_a,hp_b,detail");
                foreach (var e in Snapshot())
                    w.WriteLine(string.Join(",",
                        e.Frame.ToString(CultureInfo.InvariantCulture), e.Fighter, e.Kind, Q(e.State),
                        e.ActionId.ToString(CultureInfo.InvariantCulture), Q(e.ActionName), Q(e.BtPath),
                        Q(e.NodeStatus), Q(e.Result), e.MaskedCount.ToString(CultureInfo.InvariantCulture),
                        e.RewardDelta.ToString(CultureInfo.InvariantCulture),
                        e.HpA.ToString(CultureInfo.InvariantCulture), e.HpB.ToString(CultureInfo.InvariantCulture), Q(e.Detail)));
            }
        }

        /// <summary>
        /// Null becomes an empty field; other text is wrapped in quotes with inner quotes doubled,
        /// so say "hi" becomes "say ""hi""".
        /// </summary>
        static string Q(string s) => s == null ? "" : "\"" + s.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Player 0 maps to "A"; every other value maps to "B".
        /// </summary>
        public static string FighterName(int player) => player == 0 ? "A" : "B";
    }
}
