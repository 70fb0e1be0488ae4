/*
 * Loads a per-character lesson action set from JSON and answers per-profile questions that limit
 * which tasks the AI may pick during basic lessons. Load reads the file twice: once with Unity's
 * JsonUtility into the File and Lesson classes, and once with Json.NET for the ExpectedDamageHP
 * object. It then spreads each lesson's settings over parallel dictionaries keyed by profile name.
 * The static Default instance is built lazily from PathFor(Character) and is dropped by
 * UseCharacter, so the next read of Default reloads the file for the new character and
 * extended-task setting. The query methods return a neutral value (true, false, null, -1 or 0) for
 * a null or unconfigured profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SF2AI.Core.Fighting
{
    /// <summary>
    /// Action set of basic lessons per character (Config/fighting/basic_lesson_actions.json or
    /// Config/fighting/lessons/&lt;character&gt;.json). <see cref="UseCharacter"/> selects another character and reloads the file.
    /// </summary>
    public sealed class BasicLessonActions
    {
        /// <summary>
        /// Task sets per profile: Tasks lists every allowed decision task, and Air marks those
        /// among them that are allowed only while airborne (see IsAllowed). Only lessons with a
        /// Tasks array get an entry, and that entry is what Restricts tests.
        /// </summary>
        private readonly Dictionary<string, (HashSet<int> Tasks, HashSet<int> Air)> _map = new Dictionary<string, (HashSet<int>, HashSet<int>)>();
        /// <summary>
        /// Holds the forced task and the number of ground decisions after which ForcedTask starts
        /// returning it. It is only filled when ForceTask &gt;= 0 and ForceAfter &gt; 0.
        /// </summary>
        private readonly Dictionary<string, (int Task, int After)> _force = new Dictionary<string, (int, int)>();
        private readonly Dictionary<string, float[]> _opp = new Dictionary<string, float[]>();
        /// <summary>
        /// Distance range from JumpRange, inclusive at both ends; it gates the forced task and the
        /// combo jump task through InRange.
        /// </summary>
        private readonly Dictionary<string, (int Near, int Far)> _range = new Dictionary<string, (int, int)>();
        /// <summary>
        /// Combo profiles, whose names start with combo_: First and Second are two-element (task,
        /// button) pairs compared by IsFirstMove and IsSecondMove.
        /// </summary>
        private readonly Dictionary<string, (int[] First, int[] Second, string Label)> _combo = new Dictionary<string, (int[], int[], string)>();
        private readonly Dictionary<string, int[]> _third = new Dictionary<string, int[]>();
        private readonly HashSet<string> _optional = new HashSet<string>();
        private readonly Dictionary<string, int> _airForce = new Dictionary<string, int>();
        private readonly List<string> _comboOrder = new List<string>();
        /// <summary>
        /// Holds +1 for a rising air phase and -1 for falling; PhaseOk compares it with the sign of
        /// the vertical speed.
        /// </summary>
        private readonly Dictionary<string, int> _phase = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _comboJump = new Dictionary<string, int>();
        /// <summary>
        /// Attack window in air frames from AttackFrames, inclusive at both ends.
        /// </summary>
        private readonly Dictionary<string, (int Start, int End)> _window = new Dictionary<string, (int, int)>();
        /// <summary>
        /// Air decision frames returned by AirIdleFramesAt, which starts counting 5 frames before
        /// the attack window; e.g. window (10, 20) yields the value for air frames 5 to 20 and 0
        /// elsewhere.
        /// </summary>
        private readonly Dictionary<string, int> _airIdle = new Dictionary<string, int>();
        private readonly Dictionary<string, (int Near, int Far)> _cancel = new Dictionary<string, (int, int)>();
        private readonly Dictionary<string, int> _forceSecond = new Dictionary<string, int>();
        private readonly Dictionary<string, (float[] Modes, int[] Good, int[] Wait)> _drill = new Dictionary<string, (float[], int[], int[])>();
        private readonly Dictionary<string, float> _failPenalty = new Dictionary<string, float>();
        private readonly HashSet<string> _skip = new HashSet<string>();
        private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();
        /// <summary>
        /// Special ids matched by SpecialType when specials are not typed by lesson; Load replaces
        /// them with the file's UppercutId and OtherSpecialId.
        /// </summary>
        private int _uppercutId = 4, _otherId = 2;
        /// <summary>
        /// Stays -1 unless the file has an ExpectedDamageHP object; it then takes the file's
        /// FallbackExpectedHP, or -1 when that key is absent.
        /// </summary>
        public float FallbackExpectedHP { get; private set; } = -1f;

        public BasicLessonActions() { }

        public static string Character { get; private set; } = "ryu";

        /// <summary>The action-set file of a character (falls back to the generic file).</summary>
        public static string PathFor(string character) => string.IsNullOrEmpty(character) || character == "ryu"
            ? Path.Combine(ProjectPaths.Root, "Config", "fighting", "basic_lesson_actions.json")
            : Path.Combine(ProjectPaths.Root, "Config", "fighting", "lessons", character + ".json");

        /// <summary>True when lessons marked as extended are loaded (otherwise they are skipped).</summary>
        public static bool ExtendedTasks { get; private set; } = false;

        /// <summary>Selects the character and reloads its action set (only when it changes).</summary>
        public static void UseCharacter(string character, bool extendedTasks = false)
        {
            if (string.IsNullOrEmpty(character)) character = "ryu";
            // Characters whose action set is not the base set always load extended lessons,
            // whatever the caller passed.
            extendedTasks = extendedTasks || !ActionSet.ForCharacter(character).IsBase;
            // The set is reloaded only when the character or extended flag changes, or when
            // nothing has been loaded yet; repeated calls with the same arguments do nothing.
            if (character == Character && extendedTasks == ExtendedTasks && _default != null) return;
            Character = character;
            ExtendedTasks = extendedTasks;
            // Clearing the cached instance makes the next Default access load PathFor(Character).
            // ExtendedTasks must already be set at that point, because Load reads it while
            // filtering lessons. The practice progress catalog is reset alongside.
            _default = null;
            BasicPracticeProgress.ResetCatalog();
        }

        private static BasicLessonActions _default;
        /// <summary>
        /// Loaded lazily on first access after start-up or UseCharacter; a missing or unreadable
        /// file still yields an instance, so Default is not null once read.
        /// </summary>
        public static BasicLessonActions Default => _default ?? (_default = Load(PathFor(Character)));
        private int _projectileId = 0;
        private bool _byLesson;

        /// <summary>
        /// JsonUtility fills this shape by matching public field names to JSON keys, so renaming a
        /// field stops it from being read.
        /// </summary>
        [Serializable]
        private sealed class File
        {
            public string note;
            public Lesson[] Lessons;
            public string[] Skip;
            public int ProjectileId;
            public bool SpecialByLesson;
            public int UppercutId = 4;
            public int OtherSpecialId = 2;
        }

        /// <summary>
        /// The -1 defaults on ForceTask, Jump, ForceAttackAfter, ForceSecondAfter and
        /// FailurePenalty mark a setting as absent. Load only records values &gt;= 0, and ForceTask
        /// also needs ForceAfter &gt; 0.
        /// </summary>
        [Serializable]
        public sealed class Lesson
        {
            public string Profile;
            public int[] Tasks;
            public int[] AirOnly;
            public int ForceTask = -1;
            public int ForceAfter;
            public float[] OpponentMoves;
            public int[] JumpRange;
            public string Label;
            public int[] First;
            public int[] Second;
            public string AirPhase;
            public int[] Third;
            public bool Optional;
            public int[] AttackFrames;
            public int AirDecisionFrames;
            public int Jump = -1;
            public int ForceAttackAfter = -1;
            public int[] CancelFrames;
            public int ForceSecondAfter = -1;
            public float[] DrillModes;
            public int[] DrillGood;
            public int[] DrillWait;
            public float FailurePenalty = -1f;
            public bool Extended;
        }

        public static BasicLessonActions Load(string path)
        {
            // The instance is returned in every case: empty when the file is missing, and partly
            // filled if parsing throws midway, since the catch only logs.
            var a = new BasicLessonActions();
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    Debug.LogWarning("[SF2AI] basic lesson actions missing: " + path);
                    return a;
                }
                var text = System.IO.File.ReadAllText(path);
                // JsonUtility fills the typed lesson list. The same text is parsed again as a
                // JObject because ExpectedDamageHP is a name-to-value map, which JsonUtility does
                // not deserialize.
                var file = JsonUtility.FromJson<File>(text);
                var root = JObject.Parse(text);
                if (root["ExpectedDamageHP"] is JObject expected)
                {
                    // Every property of the object becomes a name-to-HP entry; a value that cannot
                    // convert to float throws and ends up in the catch.
                    a.ExpectedDamageHP = expected.Properties().ToDictionary(p => p.Name, p => (float)p.Value);
                    a.FallbackExpectedHP = root["FallbackExpectedHP"] != null ? (float)root["FallbackExpectedHP"] : -1f;
                }
                if (file != null)
                {
                    // Skip names from the file come first; extended lessons skipped further down
                    // are added to the same set.
                    foreach (var p in file.Skip ?? Array.Empty<string>()) a._skip.Add(p);
                    a._projectileId = file.ProjectileId;
                    a._uppercutId = file.UppercutId;
                    a._otherId = file.OtherSpecialId;
                    a._byLesson = file.SpecialByLesson;
                    // Labels are gathered before extended filtering, so a skipped extended lesson
                    // still has a LessonLabel. Combo labels are kept in _combo instead and read
                    // through LabelOf.
                    foreach (var l in file.Lessons ?? Array.Empty<Lesson>())
                        if (!string.IsNullOrEmpty(l.Profile) && !string.IsNullOrEmpty(l.Label) && !l.Profile.StartsWith("combo_"))
                            a._labels[l.Profile] = l.Label;
                }
                foreach (var l in file?.Lessons ?? Array.Empty<Lesson>())
                {
                    // With extended tasks off, an extended lesson registers nothing and, unless it
                    // is a combo, is marked skipped; extended combos simply do not appear in
                    // ComboProfiles.
                    if (l.Extended && !ExtendedTasks)
                    {
                        if (!string.IsNullOrEmpty(l.Profile) && !l.Profile.StartsWith("combo_")) a._skip.Add(l.Profile);
                        continue;
                    }
                    if (string.IsNullOrEmpty(l.Profile)) continue;
                    // A lesson with neither Tasks nor First contributes only its label. One with
                    // First but no Tasks can still be a combo and carry the settings below, but
                    // Restricts and IsAllowed ignore it.
                    if (l.Tasks != null || l.First != null)
                    {
                        if (l.Tasks != null)
                            a._map[l.Profile] = (new HashSet<int>(l.Tasks), new HashSet<int>(l.AirOnly ?? Array.Empty<int>()));
                        if (l.ForceTask >= 0 && l.ForceAfter > 0) a._force[l.Profile] = (l.ForceTask, l.ForceAfter);
                        // A combo needs the combo_ prefix and exactly two entries in both First
                        // and Second; otherwise its Third and combo Optional are not recorded.
                        // _comboOrder keeps file order for ComboProfiles, and a repeated profile
                        // is appended again.
                        if (l.First != null && l.First.Length == 2 && l.Second != null && l.Second.Length == 2 && l.Profile.StartsWith("combo_"))
                        {
                            a._combo[l.Profile] = (l.First, l.Second, l.Label);
                            a._comboOrder.Add(l.Profile);
                            if (l.Third != null && l.Third.Length == 2) a._third[l.Profile] = l.Third;
                            if (l.Optional) a._optional.Add(l.Profile);
                        }
                        // Non-combo lessons can be optional too; a combo_ lesson without valid
                        // moves is never marked optional.
                        if (l.Optional && !l.Profile.StartsWith("combo_")) a._optional.Add(l.Profile);
                        if (l.ForceAttackAfter >= 0) a._airForce[l.Profile] = l.ForceAttackAfter;
                        if (l.AttackFrames != null && l.AttackFrames.Length == 2) a._window[l.Profile] = (l.AttackFrames[0], l.AttackFrames[1]);
                        if (l.AirDecisionFrames > 0) a._airIdle[l.Profile] = l.AirDecisionFrames;
                        if (l.CancelFrames != null && l.CancelFrames.Length == 2) a._cancel[l.Profile] = (l.CancelFrames[0], l.CancelFrames[1]);
                        if (l.ForceSecondAfter >= 0) a._forceSecond[l.Profile] = l.ForceSecondAfter;
                        // A drill needs three mode weights with a positive sum, plus two-element
                        // good and wait ranges; if any of these is missing, the whole drill is
                        // dropped for that profile.
                        if (l.DrillModes != null && l.DrillModes.Length == 3 && l.DrillModes.Sum() > 0 && l.DrillGood != null && l.DrillGood.Length == 2 && l.DrillWait != null && l.DrillWait.Length == 2)
                            a._drill[l.Profile] = (l.DrillModes, l.DrillGood, l.DrillWait);
                        if (l.FailurePenalty >= 0f) a._failPenalty[l.Profile] = l.FailurePenalty;
                        // Any other AirPhase value leaves the profile without a phase rule, so
                        // PhaseOk accepts every vertical speed.
                        if (l.AirPhase == "rising" || l.AirPhase == "falling") a._phase[l.Profile] = l.AirPhase == "rising" ? 1 : -1;
                        // A jump task is only recorded for lessons with First, and ComboAllows
                        // only consults it when the profile is also a valid combo.
                        if (l.Jump >= 0 && l.First != null) a._comboJump[l.Profile] = l.Jump;
                        if (l.JumpRange != null && l.JumpRange.Length == 2) a._range[l.Profile] = (l.JumpRange[0], l.JumpRange[1]);
                        // Five weights are required, in OpponentMoves order; a wrongly sized array
                        // or a non-positive sum leaves the profile without an opponent
                        // distribution.
                        if (l.OpponentMoves != null && l.OpponentMoves.Length == 5 && l.OpponentMoves.Sum() > 0) a._opp[l.Profile] = l.OpponentMoves;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[SF2AI] basic lesson actions unreadable: " + e.Message); }
            return a;
        }

        /// <summary>True when a lesson action set restricts the AI choices of this profile.</summary>
        public bool Restricts(string profile) => profile != null && _map.ContainsKey(profile);

        /// <summary>Task imposed by the lesson once the first task has run the configured time (-1 if none).</summary>
        public int ForcedTask(string profile, int groundDecisionsWithout, int distance = -1)
        {
            // Returns -1 until the count of ground decisions reaches After; e.g. with After 90, a
            // count of 89 gives -1 and a count of 90 gives the task.
            if (profile == null || !_force.TryGetValue(profile, out var f) || groundDecisionsWithout < f.After) return -1;
            // InRange passes when the distance is negative, when no JumpRange exists, or when Near
            // <= distance <= Far.
            if (InRange(profile, distance)) return f.Task;
            // Reaching this line means a range exists and the distance is known but outside it, so
            // the lookup cannot miss.
            var r = _range[profile];
            // Out of range, the forced task is replaced by task 2 when the distance is below Near
            // and by task 1 beyond Far. With range (40, 120), distance 30 gives 2, 150 gives 1 and
            // 80 gives the forced task.
            return distance <= r.Far ? 2 : 1;
        }

        /// <summary>True when the distance lies in the configured range (or no range is configured).</summary>
        private bool InRange(string profile, int distance)
            => distance < 0 || !_range.TryGetValue(profile, out var r) || distance >= r.Near && distance <= r.Far;

        /// <summary>Task forced by the lesson (-1 if none).</summary>
        public int ForceTaskOf(string profile)
            => profile != null && _force.TryGetValue(profile, out var f) ? f.Task : -1;

        /// <summary>True when the decision task is part of the lesson action set (absent profiles are allowed).</summary>
        public bool IsAllowed(string profile, int task, bool airborne, int distance = -1, int vy = 0, int airFrame = -1)
        {
            // Profiles without a Tasks list are not restricted at all.
            if (profile == null || !_map.TryGetValue(profile, out var m)) return true;
            if (!m.Tasks.Contains(task)) return false;
            // The forced task is also refused whenever the known distance falls outside JumpRange,
            // matching the substitution in ForcedTask.
            if (_force.TryGetValue(profile, out var f) && task == f.Task && !InRange(profile, distance)) return false;
            // When a forced air attack is configured, an airborne decision may only be task 0 or
            // an air-only task.
            if (airborne && _airForce.ContainsKey(profile) && task != 0 && !m.Air.Contains(task)) return false;
            // Ground tasks pass here in any state. An air-only task also needs to be airborne, in
            // the configured phase and inside the attack window. E.g. window (10, 20) rejects air
            // frame 25 but accepts 15, and it accepts -1 because a negative frame skips the window
            // check.
            return !m.Air.Contains(task) || airborne && PhaseOk(profile, vy) && InWindow(profile, airFrame);
        }

        private bool PhaseOk(string profile, int vy)
        {
            if (!_phase.TryGetValue(profile, out var p)) return true;
            // A vy of zero fails both phases, so a frame with no vertical speed never satisfies a
            // phase rule.
            return p > 0 ? vy > 0 : vy < 0;
        }

        /// <summary>Drill modes, good and wait ranges of a profile (or null).</summary>
        public (float[] Modes, int[] Good, int[] Wait)? DrillOf(string profile)
            => profile != null && _drill.TryGetValue(profile, out var d) ? d : ((float[], int[], int[])?)null;

        /// <summary>Failure penalty of a drill (-1 if none).</summary>
        public float FailurePenaltyOf(string profile)
            => profile != null && _failPenalty.TryGetValue(profile, out var p) ? p : -1f;

        /// <summary>Window in which a normal hit may cancel into the special (null: no cancel).</summary>
        public (int Near, int Far)? CancelWindowOf(string profile)
            => profile != null && _cancel.TryGetValue(profile, out var w) ? w : ((int, int)?)null;

        /// <summary>Frames after which the second move is forced (-1 if none).</summary>
        public int ForceSecondAfter(string profile)
            => profile != null && _forceSecond.TryGetValue(profile, out var f) ? f : -1;

        /// <summary>
        /// Frames after which an air attack is forced, or -1 if none; having this entry also
        /// narrows airborne tasks in IsAllowed.
        /// </summary>
        public int AirForceAfter(string profile)
            => profile != null && _airForce.TryGetValue(profile, out var a) ? a : -1;
        public bool HasThird(string profile) => profile != null && _third.ContainsKey(profile);
        public bool IsOptional(string profile) => profile != null && _optional.Contains(profile);

        /// <summary>First move buttons of a combo profile (or null).</summary>
        public int[] FirstOf(string profile)
            => profile != null && _combo.TryGetValue(profile, out var c) ? c.First : null;

        /// <summary>Second move buttons of a combo profile (or null).</summary>
        public int[] SecondOf(string profile)
            => profile != null && _combo.TryGetValue(profile, out var c) ? c.Second : null;

        public bool IsJumpInCombo(string profile) => profile != null && _comboJump.ContainsKey(profile);

        /// <summary>
        /// Both entries of the two-element First are compared, task then button; IsSecondMove does
        /// the same with Second.
        /// </summary>
        public bool IsFirstMove(string profile, int task, int button)
            => profile != null && _combo.TryGetValue(profile, out var c) && c.First[0] == task && c.First[1] == button;

        public bool IsSecondMove(string profile, int task, int button)
            => profile != null && _combo.TryGetValue(profile, out var c) && c.Second[0] == task && c.Second[1] == button;

        /// <summary>Air decision frames of a profile at an air frame (0 outside the attack window or when not configured).</summary>
        public int AirIdleFramesAt(string profile, int airFrame)
            => profile != null && airFrame >= 0 && _airIdle.TryGetValue(profile, out var n)
               && (!_window.TryGetValue(profile, out var w) || airFrame >= w.Start - 5 && airFrame <= w.End)
                ? n : 0;
        public (int Near, int Far)? JumpRangeOf(string profile) => profile != null && _range.TryGetValue(profile, out var r) ? r : ((int, int)?)null;
        public bool HasAttackWindow(string profile) => profile != null && _window.ContainsKey(profile);

        /// <summary>True when the air frame lies in the configured attack window (or no window is configured).</summary>
        private bool InWindow(string profile, int airFrame)
            => airFrame < 0 || !_window.TryGetValue(profile, out var w) || airFrame >= w.Start && airFrame <= w.End;

        /// <summary>True when the profile is skipped.</summary>
        public bool IsSkipped(string profile) => profile != null && _skip.Contains(profile);
        /// <summary>
        /// Holds labels of non-combo lessons only; combo names come from LabelOf, which falls back
        /// to the profile name itself.
        /// </summary>
        public string LessonLabel(string profile) => profile != null && _labels.TryGetValue(profile, out var l) ? l : null;
        /// <summary>The combo profiles, in file order.</summary>
        public IReadOnlyList<string> ComboProfiles => _comboOrder;

        /// <summary>Player-facing name of a combo profile.</summary>
        public string LabelOf(string profile)
            => profile != null && _combo.TryGetValue(profile, out var c) && !string.IsNullOrEmpty(c.Label) ? c.Label : profile;

        /// <summary>Combo enforcement for the current decision (null: no combo profile or not enforced).</summary>
        public bool? ComboAllows(string profile, int task, int button, bool stun, bool airborne = false, int vy = 0,
            int distance = -1, bool secondLanded = false, bool window = false, bool forceSecond = false, int airFrame = -1)
        {
            if (profile == null || !_combo.TryGetValue(profile, out var c)) return null;
            // When window or stun is set, the combo leaves the decision unconstrained by returning
            // null.
            if (window || stun) return null;
            if (_comboJump.TryGetValue(profile, out var j))
            {
                // For combos with a jump task, only task 0 or the exact first move (task and
                // button) is allowed in the air.
                if (airborne) return task == 0 || task == c.First[0] && button == c.First[1];
                // On the ground, tasks 0, 1 and 2 stay open, and the jump task only inside
                // JumpRange; e.g. range (100, 130) allows it at distance 115 but not at 140.
                return task == 0 || task == 1 || task == 2 || task == j && InRange(profile, distance);
            }
            // Other combos allow tasks 0, 1, 2 or the exact first move; every other choice returns
            // false.
            return task == 0 || task == 1 || task == 2 || task == c.First[0] && button == c.First[1];
        }

        /// <summary>Opponent distribution (OpponentMoves order) while the lesson is active, or null.</summary>
        public float[] OpponentMoves(string profile)
            => profile != null && _opp.TryGetValue(profile, out var n) ? n : null;

        /// <summary>True when the special type follows the current lesson.</summary>
        public bool SpecialByLesson => _byLesson;
        /// <summary>
        /// Null when the action-set file has no ExpectedDamageHP object.
        /// </summary>
        public Dictionary<string, float> ExpectedDamageHP { get; private set; }

        /// <summary>Type of a special move: from the current lesson or from the special id.</summary>
        public string SpecialType(int specialId, string currentLesson)
        {
            // When typing by lesson, the special id is ignored and any lesson other than the three
            // attack lessons maps to "other".
            if (_byLesson)
                return currentLesson == "attack_projectile" ? "attack_projectile"
                    : currentLesson == "attack_uppercut" ? "attack_uppercut"
                    : currentLesson == "attack_tatsumaki" ? "attack_tatsumaki" : "other";
            // Ids are tested in the order projectile, uppercut, other, so if two configured ids
            // are equal the earlier type wins. With the initial ids 0, 4 and 2, id 4 yields
            // attack_uppercut.
            return specialId == _projectileId ? "attack_projectile"
                : specialId == _uppercutId ? "attack_uppercut" : specialId == _otherId ? "attack_tatsumaki" : "other";
        }
    }
}
