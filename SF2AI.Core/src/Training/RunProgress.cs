using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace SF2AI.Core.Training
{
    /// <summary>
    /// A run's record: how long the model has trained, what it has learned, and where it
    /// stands. It holds one <see cref="Block"/> for the whole run and one for the window
    /// since the previous version was saved. Every figure comes from the per-run CSVs
    /// (matches.csv, sf2_stats.csv).
    /// </summary>
    public sealed class RunProgress
    {
        public string RunId;
        public string Character;
        public string VersionId;
        public long Step;
        /// <summary>Wall-clock time the record was written, local, minute resolution.</summary>
        public string SavedAt;
        /// <summary>Training time from the start of the run, in minutes.</summary>
        public double TrainingMinutes;
        /// <summary>The trainer's last mean episode reward, when there has been one.
        /// A reward earned through a curriculum's shaping terms is not a benchmark score.</summary>
        public float? LastMeanReward;
        /// <summary>Start of what the window block covers: matches on or after this moment
        /// are counted there.</summary>
        public string Since;

        public Block Total = new Block();
        public Block Window = new Block();

        public sealed class StageRow
        {
            public int Stage;
            public int Matches;
            public int Wins;
            public float ClearRate => Matches == 0 ? 0f : (float)Wins / Matches;
        }

        public sealed class Block
        {
            public int Matches;
            public int Wins;
            public int Episodes;
            public int Endings;
            public int BestStage;
            public float AvgStageReached;
            /// <summary>How long the matches among these results took, in minutes, at the
            /// game's 60 frames a second.</summary>
            public double GameMinutes;
            public List<StageRow> Stages = new List<StageRow>();
            public Dictionary<string, string> Opponents = new Dictionary<string, string>();
        }

        /// <summary>
        /// Times without an offset are taken as local and converted, so every comparison against
        /// windowStartUtc is made in UTC.
        /// </summary>
        private static DateTime T(string s) =>
            DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

        public static RunProgress Build(string resultsRunDir, string runId, string character,
                                        string versionId, long step, DateTime runStartUtc,
                                        DateTime windowStartUtc, float? lastMeanReward)
        {
            var progress = new RunProgress
            {
                RunId = runId, Character = character, VersionId = versionId, Step = step,
                SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                TrainingMinutes = Math.Round((DateTime.UtcNow - runStartUtc).TotalMinutes, 1),
                LastMeanReward = lastMeanReward,
                Since = windowStartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            };

            // Only arcade-mode matches are counted; a row without a mode cell is dropped.
            var matches = ReadCsv(Path.Combine(resultsRunDir, "matches.csv"))
                .Where(r => r.TryGetValue("mode", out var mode) && mode == "arcade").ToList();
            var stats = ReadCsv(Path.Combine(resultsRunDir, "sf2_stats.csv"));

            Fill(progress.Total, matches, stats);
            // The window is cut from the same rows by time (on or after windowStartUtc), so its
            // counts never exceed the totals.
            Fill(progress.Window,
                matches.Where(r => T(r["time"]) >= windowStartUtc).ToList(),
                stats.Where(r => T(r["time"]) >= windowStartUtc).ToList());
            return progress;
        }

        private static void Fill(Block b, List<Dictionary<string, string>> matches, List<Dictionary<string, string>> stats)
        {
            b.Matches = matches.Count;
            b.Wins = matches.Count(r => r["result"] == "win");
            // Frames are divided by 60 for seconds and by 60 again for minutes, e.g. 216000 frames
            // give 60.0 minutes. A frames cell that does not parse adds zero.
            b.GameMinutes = Math.Round(matches.Sum(r =>
                double.TryParse(r["frames"], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0) / 60.0 / 60.0, 1);

            // A stage of 0, or one that does not parse, is left out of the table. The remaining
            // rows are sorted by stage.
            b.Stages = matches.GroupBy(r => int.TryParse(r["stage"], out var i) ? i : 0)
                              .Where(g => g.Key > 0).OrderBy(g => g.Key)
                              .Select(g => new StageRow { Stage = g.Key, Matches = g.Count(), Wins = g.Count(r => r["result"] == "win") })
                              .ToList();

            // Every group has at least one match, so the win rate never divides by zero.
            foreach (var group in matches.GroupBy(r => r["opponent"]).OrderByDescending(g => g.Count()))
            {
                var wins = group.Count(r => r["result"] == "win");
                // For example, 3 wins in 4 matches gives "3/4 (75%)". The percent uses the current
                // culture's format.
                b.Opponents[group.Key] = $"{wins}/{group.Count()} ({(double)wins / group.Count():P0})";
            }

            // Each StageReached row is one episode, so the row count is the episode count. A value
            // that does not parse throws here.
            var reached = stats.Where(r => r["key"] == "SF2/StageReached")
                               .Select(r => float.Parse(r["value"], CultureInfo.InvariantCulture)).ToList();
            b.Episodes = reached.Count;
            b.AvgStageReached = reached.Count == 0 ? 0f : (float)Math.Round(reached.Average(), 2);
            // The cast truncates toward zero, so a best of 3.9 is recorded as stage 3.
            b.BestStage = reached.Count == 0 ? 0 : (int)reached.Max();
            // An episode counts as an ending only when its value is above zero.
            b.Endings = stats.Count(r => r["key"] == "SF2/Ending" && float.Parse(r["value"], CultureInfo.InvariantCulture) > 0f);
        }

        public void Write(string dir)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "progress.json"), JsonConvert.SerializeObject(this, Formatting.Indented));
            // The Markdown is written as UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(dir, "progress.md"), ToMarkdown(), new UTF8Encoding(false));
        }

        public string ToMarkdown()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"# 학습 진행 기록: {VersionId}");
            sb.AppendLine();
            sb.AppendLine("| 항목 | 값 |");
            sb.AppendLine("| --- | --- |");
            sb.AppendLine($"| 실행 / 캐릭터 | {RunId} / {Character} |");
            sb.AppendLine($"| 학습 스텝 | {Step:N0} |");
            sb.AppendLine($"| 저장 시각 | {SavedAt} |");
            // Minutes are shown both as hours and as minutes, e.g. 150 gives "2.5시간 (150분)".
            sb.AppendLine($"| 학습 시간 (시작부터) | {TrainingMinutes / 60:0.0}시간 ({TrainingMinutes:0}분) |");
            sb.AppendLine($"| 평균 보상 (마지막 기록) | {(LastMeanReward.HasValue ? LastMeanReward.Value.ToString("0.00", CultureInfo.InvariantCulture) : "-")} |");
            sb.AppendLine();
            Section(sb, "누적 (학습 시작부터)", Total);
            Section(sb, $"구간 (직전 버전 이후, {Since}부터)", Window);
            return sb.ToString();
        }

        private static void Section(StringBuilder sb, string title, Block b)
        {
            sb.AppendLine($"## {title}");
            sb.AppendLine();
            // With no matches the rate prints as 0 instead of dividing by zero.
            sb.AppendLine($"- 매치 {b.Matches}판, 승 {b.Wins} ({(b.Matches == 0 ? 0 : (double)b.Wins / b.Matches):P0}), 게임 시간 {b.GameMinutes:0.0}분");
            sb.AppendLine($"- 에피소드(게임 오버까지) {b.Episodes}개, 평균 도달 스테이지 {b.AvgStageReached:0.00}, 최고 {b.BestStage}, 엔딩 {b.Endings}회");
            sb.AppendLine();
            if (b.Stages.Count > 0)
            {
                sb.AppendLine("| 스테이지 | 매치 | 승 | 클리어율 |");
                sb.AppendLine("| ---: | ---: | ---: | ---: |");
                foreach (var s in b.Stages)
                    sb.AppendLine($"| {s.Stage} | {s.Matches} | {s.Wins} | {s.ClearRate:P0} |");
                sb.AppendLine();
            }
            if (b.Opponents.Count > 0)
            {
                sb.AppendLine("| 상대 | 승/매치 (승률) |");
                sb.AppendLine("| --- | --- |");
                foreach (var kv in b.Opponents)
                    sb.AppendLine($"| {kv.Key} | {kv.Value} |");
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Reads a results CSV through a shared stream, so the file can still be written
        /// while it is read. A missing file gives no rows; short, repeated-header and
        /// half-written rows are skipped.
        /// </summary>
        public static List<Dictionary<string, string>> ReadCsv(string path)
        {
            var rows = new List<Dictionary<string, string>>();
            if (!File.Exists(path)) return rows;

            string[] header = null;
            // The shared stream lets the trainer keep appending, so the last line can be
            // incomplete; the checks below drop it.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var cells = line.Split(',');
                    // The first line read is always the header.
                    if (header == null) { header = cells; continue; }
                    // A row whose first cell equals the header's first name is a repeated header.
                    if (cells.Length < header.Length || cells[0] == header[0]) continue;
                    // When `time` leads the file, a row whose first cell is not a time
                    // is a half-written line.
                    if (header[0] == "time" && !DateTime.TryParse(cells[0], CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out _)) continue;
                    var row = new Dictionary<string, string>(header.Length);
                    // Cells beyond the header's length are ignored.
                    for (int i = 0; i < header.Length; i++) row[header[i]] = cells[i];
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
