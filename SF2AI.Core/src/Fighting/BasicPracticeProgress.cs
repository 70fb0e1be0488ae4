/*
 * Tracks practice progress for a set of environments by reading CSV event lines in Accept: it adds
 * rewards, counts successes and failures, zeroes the running score on a failure, and marks a row
 * passed when its lesson's rule is met. In stage mode every row follows the attack profiles and
 * then the guard profiles, and Advance moves from one stage to the next once all rows pass. In
 * queue mode, built by CreateQueue, rows share one Lessons list, and ReassignCompleted or
 * AssignTrack gives passed or skipped rows their next lesson. LessonCatalog is a static cache that
 * stays in place until ResetCatalog clears it. Save writes JSON through a temp file, and Load
 * returns null on any failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

namespace SF2AI.Core.Fighting
{
    /// <summary>
    /// 12환경 공격·가드 데모 학습의 연속 점수와 통과 상태다.
    /// 성공으로 점수가 오르고 실패하면 0으로 끊긴다.
    /// </summary>
    public sealed class BasicPracticeProgress
    {
        /// <summary>
        /// Per-environment slot; Env must equal the row's index in Environments because Accept
        /// indexes the list with the CSV env field. Track null means ReassignCompleted picks the
        /// next lesson; a non-null Track routes the row through AssignTrack and allows skipping.
        /// </summary>
        public sealed class Row
        {
            public int Env;
            public string Profile;
            public float Score;
            public float Peak;
            public float Reward;
            public bool Passed;
            public int Streak;
            public string StreakProfile;
            public string Track;   // "basic" | "combo" | "all" | null
            public int Resets;
            public int Successes;
            public int Failures;
        }

        /// <summary>
        /// Accept indexes this list directly with CSV field 1, so an env value outside the list
        /// throws.
        /// </summary>
        public readonly List<Row> Environments = new();
        /// <summary>공격·가드를 한 번에 시작할 때 모든 환경이 공유하는 과제표 상태.</summary>
        public readonly List<Lesson> Lessons = new();
        /// <summary>
        /// Outside queue mode, Accept drops lines whose mode field differs from this; the flow is
        /// "attack" then "guard", while queue mode uses "mixed" and skips the check.
        /// </summary>
        public string Stage = "attack";
        public bool QueueMode;
        public string UpdatedUtc;
        /// <summary>
        /// Zero or less disables skipping; otherwise a tracked row gives up its lesson after this
        /// many successes plus failures since it was assigned.
        /// </summary>
        public int SkipAfter;
        public bool Complete;
        public string LastEvent = "공격 기본학습 시작";
        /// <summary>
        /// Score needed by lessons without a special rule, compared with a 0.00001 tolerance in
        /// Accept.
        /// </summary>
        public float Target = 2f;
        public int ComboTotal = 30;
        public int ComboStreak = 3;
        public int ComboStreakRuns = 2;   // 이 횟수만큼 연속 N회 구간 달성 (0이면 총합만)
        public int ThrowStreak = 20;
        public int FallingTotal = 1000;
        public int FallingEach = 50;
        public int ForwardAttempts = 1000;
        public int ForwardStreak = 5;
        public int ForwardHits = 100;
        /// <summary>
        /// The dodge rule needs a full window of this many attempts, with DodgeRate of them
        /// successful: 100 × 0.9 = 90 successes.
        /// </summary>
        public int DodgeWindow = 100;
        public float DodgeRate = 0.9f;
        public static readonly string[] Excluded = { "attack_combo", "attack_neutral_jump" };
        /// <summary>
        /// Catalog order decides AssignTrack order and ObservationCue values, so reordering entries
        /// changes both.
        /// </summary>
        static readonly string[] BaseCatalog = {
            "attack_standing", "attack_crouching", "attack_rising", "attack_falling",
            "attack_projectile", "attack_uppercut", "attack_tatsumaki", "attack_combo",
            "standing", "low", "jump_attack", "projectile",
            "attack_neutral_jump", "attack_back_rising", "attack_back_falling",
            "attack_neutral_rising", "attack_neutral_falling", "jump_crossup", "attack_throw",
            "dodge_projectile",
        };

        /// <summary>
        /// All three share the FallingTotal sum, but attack_falling is matched by its own branch
        /// first in Accept, so only its successes count toward the others' total.
        /// </summary>
        public static readonly string[] FallingLessons =
        {
            "attack_falling", "attack_neutral_falling", "attack_back_falling",
        };
        public const string DodgeLesson = "dodge_projectile";

        /// <summary>
        /// Static, so one cache serves every instance until ResetCatalog is called.
        /// </summary>
        static string[] _catalog; // BaseCatalog minus lessons the operator has skipped

        /// <summary>
        /// Leaves every list empty; Load's deserializer fills the public fields afterwards.
        /// </summary>
        public BasicPracticeProgress() { }

        /// <summary>
        /// With attack profiles the rows cycle through them, for example 12 rows and 3 profiles
        /// give rows 0, 3, 6 and 9 the first profile; otherwise Profile(stage, i) decides.
        /// </summary>
        public BasicPracticeProgress(string stage, float target, int count, string[] attackProfiles = null)
        {
            Stage = stage;
            Target = target;
            for (int i = 0; i < count; i++)
                Environments.Add(new Row
                {
                    Env = i,
                    Profile = stage == "attack" && attackProfiles != null && attackProfiles.Length != 0
                        ? attackProfiles[i % attackProfiles.Length]
                        : Profile(stage, i)
                });
        }

        /// <summary>
        /// Built lazily from BaseCatalog minus skipped lessons, with combo profiles appended, so
        /// combo lessons always come after the basic ones.
        /// </summary>
        public static string[] LessonCatalog => _catalog ??=
            BaseCatalog.Where(p => !BasicLessonActions.Default.IsSkipped(p))
                .Concat(BasicLessonActions.Default.ComboProfiles)
                .ToArray();

        public static void ResetCatalog()
        {
            _catalog = null;
        }
        /// <summary>
        /// Counts lessons in queue mode and rows otherwise, so the meaning of the number depends on
        /// QueueMode.
        /// </summary>
        public int PassedCount => QueueMode
            ? Lessons.Count(x => x.Passed)
            : Environments.Count(x => x.Passed);
        /// <summary>
        /// Profiles not listed here, such as dodge_projectile and jump_crossup, count as guard in
        /// Mode.
        /// </summary>
        public static bool IsAttackProfile(string profile)
        {
            return profile == "attack_standing" || profile == "attack_crouching"
                || profile == "attack_rising" || profile == "attack_falling"
                || profile == "attack_projectile" || profile == "attack_uppercut"
                || profile == "attack_tatsumaki" || profile == "attack_combo"
                || profile == "attack_neutral_jump" || profile == "attack_back_rising"
                || profile == "attack_back_falling" || profile == "attack_neutral_rising"
                || profile == "attack_neutral_falling" || profile == "attack_throw"
                || IsComboLesson(profile);
        }
        public static bool IsComboLesson(string profile) => profile != null && profile.StartsWith("combo_");
        public static string Mode(string profile) => IsAttackProfile(profile) ? "attack" : "guard";

        /// <summary>
        /// Catalog position plus one over 12: the first entry gives about 0.083, an unknown profile
        /// gives 0, and entries past the twelfth exceed 1.
        /// </summary>
        public static float ObservationCue(string profile) => (Array.IndexOf(LessonCatalog, profile) + 1) / 12f;

        /// <summary>
        /// Empty lists yield false, so nothing completes before rows or lessons exist; in queue
        /// mode, optional lessons need not pass.
        /// </summary>
        public bool AllPassed {
            get {
                if (!QueueMode)
                    return Environments.Count > 0 && Environments.All(x => x.Passed);
                return Lessons.Count > 0 && Lessons.All(x => x.Passed || BasicLessonActions.Default.IsOptional(x.Profile));
            }
        }

        /// <summary>
        /// Uses env mod 12. Attack takes groups of four: envs 0-3 stationary, 4-7 walker, 8-11
        /// walker_jumper. Guard takes groups of three: env 5 gives 5/3 = 1, which is "low".
        /// </summary>
        public static string Profile(string stage, int env)
        {
            var catalog = new[] { "standing", "low", "jump_attack", "projectile" };
            var sensors = new[] { "stationary", "walker", "walker_jumper" };
            return stage == "attack" ? sensors[(env % 12) / 4] : catalog[(env % 12) / 3];
        }
        /// <summary>공격·가드 학습을 한 큐로 시작한다. 중앙은 한 번만 학습하고 12환경은 지점별 재시도 상태를 유지한다.</summary>
        public static BasicPracticeProgress CreateQueue(float target, int count)
        {
            // One Lesson per catalog entry; rows cycle through the catalog, so with 12 rows only
            // the first 12 lessons start at once.
            var p = new BasicPracticeProgress { Stage = "mixed", QueueMode = true, Target = target, LastEvent = "공격·가드 미통과 과제를 12환경에 배정" };
            foreach (var c in LessonCatalog) p.Lessons.Add(new Lesson { Profile = c });
            for (int i = 0; i < count; i++) p.Environments.Add(new Row { Env = i, Profile = LessonCatalog[i % LessonCatalog.Length] });
            return p;
        }

        /// <summary>통과·넘김한 칸에 다음 미완 과제를 맡겨 12칸을 계속 채운다. 이번에 바뀐 칸 번호.</summary>
        public List<int> ReassignCompleted()
        {
            // A row is due when its lesson has passed, or has been skipped and the row has a
            // Track. Untracked rows get unpassed basic lessons while any basic lesson is unpassed,
            // and combo lessons after that. Ties keep catalog order because OrderBy is stable, so
            // the lesson held by the fewest unpassed rows wins.
            List<int> moved = new();
            foreach (var row in Environments)
            {
                if (!Lessons.Any(x => x.Profile == row.Profile && (x.Passed || (row.Track != null && x.Skipped)))) continue;
                if (row.Track != null) { AssignTrack(row); moved.Add(row.Env); continue; }
                var combo = Lessons.Any(x => !x.Passed && !IsComboLesson(x.Profile));
                var next = Lessons.Where(x => !x.Passed && IsComboLesson(x.Profile) != combo)
                    .OrderBy(x => Environments.Count(e => !e.Passed && e.Profile == x.Profile))
                    .FirstOrDefault();
                if (next != null && !combo && IsComboLesson(next.Profile)
                    && !Environments.Any(e => IsComboLesson(e.Profile))) LastEvent = "기본기 전부 통과 → 콤보 학습 시작";
                // Marking the row passed also makes Accept ignore its later lines.
                if (next == null) { row.Passed = true; continue; } // 과제가 없으면 큐 종료 판단은 이 칸을 제외
                // Streak is not cleared here; Accept clears it on the next line because
                // StreakProfile no longer matches.
                row.Profile = next.Profile; row.Score = row.Peak = row.Reward = 0; row.Successes = row.Failures = row.Resets = 0;
                row.Passed = false; moved.Add(row.Env);
                LastEvent = $"환경 {row.Env + 1:00} → {Label(row.Profile)} 자동 배정";
            }
            return moved;
        }

        /// <summary>칸의 트랙(기본/콤보/전부)에서 통과·넘김하지 않은 첫 과제를 배정한다.
        /// 남은 과제가 없으면 트랙의 과제를 모두 되돌려 처음부터 다시 시작한다.</summary>
        public void AssignTrack(Row row)
        {
            // Any track other than "combo" or "all" takes only basic lessons; "all" orders basic
            // lessons before combo lessons, and each group by catalog position.
            bool combo = row.Track == "combo", all = row.Track == "all";
            var catalog = Lessons.Where(x => all || IsComboLesson(x.Profile) == combo)
                .OrderBy(x => all && IsComboLesson(x.Profile) ? 1 : 0)
                .ThenBy(x => Array.IndexOf(LessonCatalog, x.Profile)).ToList();
            // With no matching lessons the row is left unchanged.
            if (catalog.Count == 0) return;
            var next = catalog.FirstOrDefault(x => !x.Passed && !x.Skipped);
            // When every lesson in the track has passed or been skipped, the Passed, Skipped and
            // Recent values are reset but cumulative counters such as Successes and StreakRuns are
            // kept. Count-based rules can therefore pass again on the next success.
            if (next == null)
            {
                bool hadSkipped = catalog.Any(x => x.Skipped);
                foreach (var x in catalog) { x.Passed = false; x.Skipped = false; x.Recent.Clear(); }
                next = catalog[0];
                LastEvent = $"환경 {row.Env + 1:00} {(all ? "기본기→콤보" : combo ? "콤보" : "기본")} 과제 한 바퀴 끝{(hadSkipped ? " (넘긴 과제 포함)" : "")} → 처음부터 다시";
            }
            else LastEvent = $"환경 {row.Env + 1:00} → {Label(next.Profile)}";
            // Unlike ReassignCompleted, this also clears Streak right away.
            row.Profile = next.Profile; row.Score = row.Peak = row.Reward = 0; row.Successes = row.Failures = row.Resets = 0;
            row.Passed = false; row.Streak = 0;
        }

        /// <summary>과제 프로필의 표시 이름.</summary>
        public static string Label(string profile)
        {
            // Non-combo profiles first try the labels from BasicLessonActions; combo profiles
            // always use LabelOf; unknown profiles fall to the default arm of the switch.
            if (!IsComboLesson(profile)) { var s = BasicLessonActions.Default.LessonLabel(profile); if (s != null) return s; }
            return IsComboLesson(profile) ? BasicLessonActions.Default.LabelOf(profile) : profile switch
            {
                "attack_standing" => "서서 기본기", "attack_crouching" => "앉아 기본기",
                "attack_neutral_jump" => "제자리 점프",
                "attack_neutral_rising" => "제자리 점프 상승",
                "attack_neutral_falling" => "제자리 점프 하강",
                "jump_crossup" => "크로스업 점프 공격",
                "attack_back_rising" => "뒤점프 상승", "attack_back_falling" => "뒤점프 하강",
                "attack_rising" => "앞점프 상승", "attack_falling" => "앞점프 하강",
                "attack_projectile" => "장풍 사용", DodgeLesson => "장풍 회피", "attack_uppercut" => "승룡권", "attack_tatsumaki" => "용권", "attack_combo" => "콤보", "attack_throw" => "잡기",
                "stationary" => "정지", "walker" => "이동", "walker_jumper" => "이동·점프",
                "standing" => "서서 공격", "low" => "낮은 공격", "jump_attack" => "점프 공격", _ => "장풍"
            };
        }

        /// <summary>
        /// CSV positions used: 0 timestamp, 1 env index, 4 mode, 5 profile, 7 event name, 21
        /// reward. Lines with fewer than 22 fields are dropped, and a malformed number, time or env
        /// index throws out of this method.
        /// </summary>
        public void Accept(string csv)
        {
            string[] f = csv.Split(',');
            if (f.Length < 22 || (!QueueMode && f[4] != Stage)) return;
            int env = int.Parse(f[1], CultureInfo.InvariantCulture);
            Row row = Environments[env];
            // A passed row takes no more lines until a reassignment or Advance clears Passed.
            if (row.Passed) return;
            Lesson lesson = QueueMode
                ? Lessons.FirstOrDefault(x => x.Profile == row.Profile)
                : null;
            if (QueueMode && (f[5] != row.Profile || lesson == null || lesson.Passed
                || (row.Track != null && lesson.Skipped)))
                return; // 다른 과제가 쓰던 늦게 도착한 줄은 현재 칸·과제에 누적하지 않는다.
            // A streak belongs to one profile, so a profile change starts it again from 0.
            if (row.StreakProfile != row.Profile) { row.Streak = 0; row.StreakProfile = row.Profile; }
            string ev = f[7];
            float reward = float.Parse(f[21], CultureInfo.InvariantCulture);
            // Every line adds to Reward, while Score rises only on damage lines in attack mode or
            // guard_success lines in guard mode.
            row.Reward += reward;
            // 공격 모델은 공격 피해만, 가드 모델은 가드 성공만 점수에 누적한다.
            if (ev == "damage" && f[4] == "attack") row.Score += reward;
            if (ev == "guard_success" && f[4] == "guard") row.Score += reward;
            if (ev == "attack_success" || ev == "guard_success") row.Successes++;
            if (ev == "attack_failure" || ev == "opportunity_failure" || ev == "guard_failure")
            {
                // Peak keeps the best score from before the reset.
                row.Score = 0; row.Streak = 0; row.Resets++; row.Failures++;
                LastEvent = $"환경 {env + 1:00} {Label(row.Profile)} 실패 → 연속 점수 0";
            }
            row.Peak = Math.Max(row.Peak, row.Score);
            if (lesson != null)
            {
                lesson.Peak = Math.Max(lesson.Peak, row.Peak);
                lesson.Reward += reward;
                bool success = ev == "attack_success" || ev == "guard_success";
                bool miss = ev == "attack_failure" || ev == "guard_failure" || ev == "opportunity_failure";
                if (success || miss)
                {
                    if (success) lesson.Successes++; else lesson.Failures++;
                    if (success)
                    {
                        row.Streak++;
                        // Counts a run only when the streak equals ComboStreak. With ComboStreak
                        // 3, a streak of 1, 2, 3, 4, 5 adds one run, and a new run needs a failure
                        // first.
                        if (row.Streak == ComboStreak) lesson.StreakRuns++;
                        lesson.BestStreak = Math.Max(lesson.BestStreak, row.Streak);
                    }
                    lesson.Recent.Add(success);
                    // Recent keeps at most max(DodgeWindow, 200) entries, so 200 with the
                    // defaults; the oldest result is dropped first.
                    if (lesson.Recent.Count > Math.Max(DodgeWindow, 200)) lesson.Recent.RemoveAt(0);
                    // Minute bucket from Unix seconds / 60. Only the last RatePoint is compared,
                    // so a late line for an earlier minute starts a new point instead of merging.
                    long bucket = DateTimeOffset.Parse(f[0], CultureInfo.InvariantCulture).ToUnixTimeSeconds() / 60;
                    var point = lesson.Rates.LastOrDefault();
                    if (point == null || point.Minute != bucket) { point = new RatePoint { Minute = bucket }; lesson.Rates.Add(point); }
                    if (success) point.Successes++; else point.Failures++;
                }
            }

            if (IsComboLesson(row.Profile))
            {
                // 총 적중 수와 연속 구간 달성 횟수를 모두 채우면 통과.
                if (ev == "attack_success" && lesson is not null && lesson.Successes >= ComboTotal
                    && (ComboStreakRuns <= 0 || lesson.StreakRuns >= ComboStreakRuns))
                {
                    row.Passed = true;
                    LastEvent = $"환경 {env + 1:00} {Label(row.Profile)} 총 {lesson.Successes}회·연속 {ComboStreak}회 {lesson.StreakRuns}번 통과";
                }
            }
            else if (row.Profile == DodgeLesson)
            {
                // 장풍 회피: 최근 100번 시도 중 90번 회피.
                if (lesson is not null && (ev == "guard_success" || ev == "guard_failure"))
                {
                    // Takes the newest DodgeWindow results; the small tolerance keeps the float
                    // product 0.9 × 100 from requiring 91.
                    var window = lesson.Recent.Skip(Math.Max(0, lesson.Recent.Count - DodgeWindow)).ToList();
                    // 시도가 100번 찬 뒤부터 — 아직 쌓이는 중인 표본은 비율이 들쭉날쭉하다.
                    if (window.Count >= DodgeWindow
                        && window.Count(x => x) >= DodgeRate * DodgeWindow - 0.0001f)
                    {
                        row.Passed = true;
                        LastEvent = $"환경 {env + 1:00} 장풍 회피 최근 {DodgeWindow}번 중 {window.Count(x => x)}번 성공 → 통과";
                    }
                }
            }
            else if (row.Profile == "attack_throw")
            {
                // 연속 20회 성공.
                if (ev == "attack_success" && row.Streak >= ThrowStreak)
                {
                    row.Passed = true;
                    LastEvent = $"환경 {env + 1:00} 잡기 연속 {ThrowStreak}회 통과";
                }
            }
            else if (row.Profile == "attack_falling")
            {
                // 앞점프 하강: 시도 1000회·연속 5회·적중 100회 이상.
                if (ev == "attack_success" && lesson is not null
                    && lesson.Successes + lesson.Failures >= ForwardAttempts
                    && lesson.BestStreak >= ForwardStreak && lesson.Successes >= ForwardHits)
                {
                    row.Passed = true;
                    LastEvent = $"환경 {env + 1:00} 앞점프 하강 시도 {lesson.Successes + lesson.Failures}·연속 {lesson.BestStreak}·적중 {lesson.Successes} 통과";
                }
            }
            else if (Array.IndexOf(FallingLessons, row.Profile) >= 0)
            {
                // 하강류 합계 1000회 + 개별 50회.
                int total = Lessons.Where(x => Array.IndexOf(FallingLessons, x.Profile) >= 0).Sum(x => x.Successes);
                if (ev == "attack_success" && lesson is not null && lesson.Successes >= FallingEach && total >= FallingTotal)
                {
                    row.Passed = true;
                    LastEvent = $"환경 {env + 1:00} {Label(row.Profile)} {lesson.Successes}회 · 하강 합계 {total}회 통과";
                }
            }
            else if (row.Score + 0.00001f >= Target) { if (ev == "attack_success" || ev == "guard_success") { row.Passed = true; LastEvent = $"환경 {env + 1:00} {Label(row.Profile)} 연속 {Target:0.0}점 통과"; } }
            // A pass on this line copies to the shared lesson; otherwise a tracked row with
            // SkipAfter = 500 skips the lesson once its own successes and failures reach 500.
            if (row.Passed && lesson != null) lesson.Passed = true;
            else if (row.Track != null && SkipAfter > 0 && lesson is not null && row.Successes + row.Failures >= SkipAfter)
            {
                // 오래 도전해도 통과 못 한 과제는 넘겨두고 나중에 다시 배정한다.
                lesson.Skipped = true; lesson.Skips++;
                LastEvent = $"환경 {env + 1:00} {Label(row.Profile)} {SkipAfter}번 안에 통과 못함 → 넘김 (나중에 다시)";
            }
            UpdatedUtc = DateTime.UtcNow.ToString("o");
        }

        /// <summary>
        /// Does nothing until every row or lesson has passed. Stage mode goes attack → guard →
        /// Complete; the guard switch gives rows new profiles and counters but keeps Streak.
        /// </summary>
        public void Advance()
        {
            if (!AllPassed) return;
            if (QueueMode) { Complete = true; LastEvent = "공격·가드 모든 과제 통과 — 모델 저장 종료"; return; }
            if (Stage == "guard") { Complete = true; LastEvent = "공격·가드 기본학습 완료 — 모델 저장 종료"; return; }
            Stage = "guard"; LastEvent = "공격 12환경 통과 → 같은 모델로 가드 학습 시작";
            foreach (var row in Environments)
            {
                row.Profile = Profile(Stage, row.Env);
                row.Score = row.Peak = row.Reward = 0; row.Passed = false;
                row.Resets = row.Successes = row.Failures = 0;
            }
        }

        /// <summary>
        /// Success and failure counts for one minute bucket; Max(1, …) makes an empty point read 0
        /// percent instead of dividing by zero.
        /// </summary>
        public sealed class RatePoint
        {
            public long Minute;
            public int Successes;
            public int Failures;
            public float Percent => 100f * Successes / Math.Max(1, Successes + Failures);
        }
        /// <summary>
        /// Shared by every row on the same profile, so several rows add to one lesson's counts and
        /// one pass covers them all.
        /// </summary>
        public sealed class Lesson
        {
            public string Profile;
            public bool Passed;
            public bool Skipped;
            public int Skips;
            public float Peak;
            public float Reward;
            public int Successes;
            public int Failures;
            public float Percent => 100f * Successes / Math.Max(1, Successes + Failures);
            public int StreakRuns;
            public int BestStreak;
            public List<bool> Recent = new();
            public readonly List<RatePoint> Rates = new();
        }
        /// <summary>
        /// Does nothing for an empty path. Writes to path.tmp, then replaces or moves it into place
        /// with up to 5 tries 20 ms apart. If all tries fail, the temp file stays and only a
        /// warning is logged.
        /// </summary>
        public void Save(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            UpdatedUtc = DateTime.UtcNow.ToString("o");
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.Indented));
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                    return;
                }
                catch (IOException)
                {
                    Thread.Sleep(20); // 빌드/스캐너가 잠깐 점유함
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(20);
                }
            }
            Debug.LogWarning("[SF2AI] basic progress save skipped (file busy), retry next save: " + path);
        }
        /// <summary>
        /// Returns null for a missing, unreadable or malformed file; FileShare ReadWrite|Delete
        /// lets the read share the file with a concurrent writer.
        /// </summary>
        public static BasicPracticeProgress Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                    return JsonConvert.DeserializeObject<BasicPracticeProgress>(reader.ReadToEnd());
            }
            catch { return null; }
        }
    }
}
