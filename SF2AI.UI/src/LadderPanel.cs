/*
 * Shows the ladder training state in a Unity UI Toolkit panel, using snapshots read from a
 * TrainingService. The constructor builds the fixed header and text labels once. Refresh can be
 * called every frame but does work at most every half second. It hides the panel when there is no
 * ladder progress. Otherwise it clears and rebuilds the _rows container: one row per roster
 * character with each stage's recent win rate, then one row per training slot showing cleared and
 * current stages, then the slot, lesson and last-event text lines. Slot entries are "start|stage"
 * strings that local helpers split and parse.
 */
using System;
using System.Linq;
using SF2AI.Core.Fighting;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    public sealed class LadderPanel : VisualElement
    {
        // Display names of the roster rows, in LadderProgress.Roster order.
        static readonly string[] Names = { "혼다", "블랑카", "가일", "켄", "춘리", "장기에프", "달심", "류" };

        // Map a character name to the display string. Falls back to the name
        // itself for any character we don't have a transliteration for.
        public static string Kor(string name) => name switch
        {
            "honda"   => "혼다",   "blanka" => "블랑카", "guile" => "가일",
            "ken"     => "켄",     "chunli" => "춘리",   "zangief" => "장기에프",
            "dhalsim" => "달심",   "ryu" => "류",        "balrog" => "발로그",
            "vega"    => "베가",   "sagat" => "사가트",  "bison" => "바이슨",
            _          => name ?? "",
        };

        /// <summary>
        /// Child order (title, table rows, slot line, lesson line, last event) follows the Add
        /// calls in the constructor, and only _rows is cleared and refilled on each refresh.
        /// </summary>
        readonly Label _title = new Label();
        readonly Label _slots = new Label();
        readonly Label _lesson = new Label();
        readonly Label _last = new Label();
        readonly VisualElement _rows = new VisualElement();
        /// <summary>
        /// Earliest Time.realtimeSinceStartup at which Refresh rebuilds again; it starts at 0, so
        /// the first call always runs.
        /// </summary>
        float _next;

        /// <summary>
        /// Changes only on refreshes that pass the throttle, so between them it keeps the last
        /// computed value.
        /// </summary>
        public bool Showing { get; private set; }
        /// <summary>
        /// Raised with the roster key, not the display name, when a character row is clicked; slot
        /// rows register no click handler.
        /// </summary>
        public event Action<string> OpponentClicked;

        public LadderPanel()
        {
            name = "LadderProgress";
            style.marginTop = 6;
            style.paddingLeft = 8;
            style.paddingRight = 8;
            style.paddingTop = 6;
            style.paddingBottom = 6;
            style.backgroundColor = new Color(0.06f, 0.08f, 0.12f);
            style.flexShrink = 0;
            // The chained assignment gives all four corners the same 8-pixel radius.
            style.borderTopLeftRadius = style.borderTopRightRadius =
                style.borderBottomLeftRadius = style.borderBottomRightRadius = 8;

            _title.style.fontSize = 16; _title.style.color = new Color(0.55f, 0.82f, 1f);
            _title.style.unityFontStyleAndWeight = FontStyle.Bold;
            _title.style.paddingBottom = 4;
            _title.style.borderBottomWidth = 1;
            _title.style.borderBottomColor = new Color(0.18f, 0.23f, 0.32f);
            Add(_title);
            // _rows sits between the title and the text labels, so the table shows under the
            // header.
            Add(_rows);

            // Wrap lines: the slot and lesson summaries no longer fit in the
            // flex width, so wrap instead of clipping.
            foreach (var l in new[] { _slots, _lesson })
            {
                l.style.fontSize = 14; l.style.marginTop = 4;
                l.style.color = new Color(0.85f, 0.9f, 1f);
                l.style.whiteSpace = WhiteSpace.Normal;
                Add(l);
            }
            _last.style.fontSize = 13; _last.style.marginTop = 2;
            _last.style.color = new Color(0.8f, 0.85f, 0.9f);
            _last.style.whiteSpace = WhiteSpace.Normal;
            Add(_last);
        }

        // width(%) is set by the caller, do not let the cell width eat the panel.
        static Label Text(string t, int size, Color c, bool bold = false)
        {
            // NoWrap with Overflow.Hidden clips long text inside a narrow cell instead of widening
            // it, and zeroed margins and padding keep the percent widths exact.
            var l = new Label(t);
            l.style.fontSize = size; l.style.color = c;
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.style.overflow = Overflow.Hidden;
            l.style.marginLeft = l.style.marginRight = l.style.marginTop = l.style.marginBottom = 0;
            l.style.paddingLeft = l.style.paddingRight = l.style.paddingTop = l.style.paddingBottom = 0;
            if (bold) l.style.unityFontStyleAndWeight = FontStyle.Bold;
            return l;
        }

        /// <summary>
        /// Applies one radius to all four corners; used for both rows and cells.
        /// </summary>
        static void Round(VisualElement e, float r)
        { e.style.borderTopLeftRadius = e.style.borderTopRightRadius =
            e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r; }

        public void Refresh(TrainingService service)
        {
            // Throttle: calls within 0.5 seconds of the last rebuild return without touching any
            // element.
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 0.5f;
            var p = service.LadderProgress;
            Showing = p != null;
            // A null LadderProgress collapses the whole panel through display None rather than
            // leaving an empty frame.
            style.display = Showing ? DisplayStyle.Flex : DisplayStyle.None;
            if (!Showing) return;

            // Grow the table past the floor of 12 when the ladder is longer,
            // so stages are not clipped off.
            int stages = Math.Max(12, p.MaxStage);
            // The empty check comes first because Max on an empty sequence throws; with no
            // opponents the header reports stage 0.
            int top = p.Opponents.Count == 0 ? 0 : p.Opponents.Max(o => o.Best);
            _title.text = string.Format("대전 학습 · 시작 상대 8명 · 최고 도달 {0}스테이지", top);

            // Rebuild the per-character x per-stage table. Empty cells stay
            // dark; played stages are tinted by their recent win rate, and the
            // best stage is bold so the dashboard reads at a glance.
            _rows.Clear();
            // Border colour that marks a stage currently being played.
            var blue = new Color(0.40f, 0.72f, 1f);

            // The stage a slot that started from this character is on, or -1.
            int StageUnlocked(string start)
            {
                if (p.Slots == null) return -1;
                foreach (var slot in p.Slots)
                {
                    if (string.IsNullOrEmpty(slot)) continue;
                    var parts = slot.Split('|');
                    // parts.Length is checked before parts[1] is read. For example "ken|3" with
                    // start "ken" returns 3, while "ken" alone or "ken|x" is skipped and the
                    // search goes on; the first matching slot wins.
                    if (parts[0] == start && parts.Length > 1 && int.TryParse(parts[1], out var stage))
                        return stage;
                }
                return -1;
            }

            // Rows follow roster order, and Names is indexed by the same i; roster characters
            // missing from Opponents get no row.
            for (int i = 0; i < LadderProgress.Roster.Length; i++)
            {
                string roster = LadderProgress.Roster[i];
                var opp = p.Opponents.FirstOrDefault(o => o.Name == roster);
                if (opp == null) continue;

                var rowEl = new VisualElement();
                rowEl.style.flexDirection = FlexDirection.Row;
                rowEl.style.alignItems = Align.Center;
                rowEl.style.height = 24;
                rowEl.style.marginTop = 2;
                rowEl.style.backgroundColor = new Color(0.10f, 0.13f, 0.19f);
                Round(rowEl, 4);
                // roster is a fresh local in each iteration, so each row's click reports its own
                // character.
                rowEl.RegisterCallback<ClickEvent>(_ => OpponentClicked?.Invoke(roster));

                var nm = Text(Names[i], 14, new Color(0.95f, 0.96f, 1f), bold: true);
                // The name column takes 8% and the stage cells share the remaining 92%.
                nm.style.width = Length.Percent(8);
                nm.style.unityTextAlign = TextAnchor.MiddleLeft;
                nm.style.paddingLeft = 4;
                rowEl.Add(nm);

                for (int s = 1; s <= stages; s++)
                {
                    // Stage records are matched by stage number, so gaps in opp.Stages simply
                    // leave dark empty cells.
                    var rec = opp.Stages.FirstOrDefault(x => x.Stage == s);
                    string txt = ""; var c = new Color(0.36f, 0.40f, 0.48f);
                    var bg = new Color(0.08f, 0.10f, 0.14f);
                    if (rec != null && rec.Recent.Count > 0)
                    {
                        // The Recent.Count check above avoids dividing by zero. For example 4 wins
                        // out of 5 gives 0.8, shown as "80%" in green; 0.5 up to 0.8 is yellow and
                        // anything below is red.
                        float r = (float)rec.RecentWins / rec.Recent.Count;
                        txt = string.Format("{0} {1:0}%", Kor(rec.Opponent), r * 100f);
                        c = r >= 0.8f ? new Color(0.50f, 0.96f, 0.60f)
                          : r >= 0.5f ? new Color(1.00f, 0.84f, 0.40f)
                          : new Color(1f, 0.55f, 0.50f);
                        bg = new Color(0.15f, 0.19f, 0.27f);
                    }
                    // A machine reaches a stage before it plays it, so the
                    // cells up to its best record are reached but unfought.
                    else if (s <= opp.Best) { txt = "—"; c = new Color(0.75f, 0.80f, 0.90f); bg = new Color(0.15f, 0.19f, 0.27f); }
                    // The best stage is bold even when it has no record and shows only the dash.
                    var cell = Text(txt, 12, c, bold: s == opp.Best);
                    // With 12 stages each cell gets 92/12 - 0.3 ≈ 7.37%, so 12 cells plus the 8%
                    // name column come to about 96.4% before the 2-pixel margins.
                    cell.style.width = Length.Percent(92f / stages - 0.3f);
                    cell.style.height = 20;
                    cell.style.marginLeft = 2;
                    cell.style.backgroundColor = bg;
                    Round(cell, 3);

                    // A cell is framed if it is the opponent's own current stage or the stage of a
                    // slot that started from this character. StageUnlocked rescans every slot for
                    // each cell.
                    bool current = s == opp.Current || s == StageUnlocked(roster);
                    if (current)
                    { cell.style.borderTopWidth = cell.style.borderBottomWidth =
                        cell.style.borderLeftWidth = cell.style.borderRightWidth = 1;
                      cell.style.borderTopColor = cell.style.borderBottomColor =
                        cell.style.borderLeftColor = cell.style.borderRightColor = blue; }
                    rowEl.Add(cell);
                }
                _rows.Add(rowEl);
            }

            // Per-slot overlay vs its own opponent.
            int n = p.Slots?.Length ?? 0;
            string Slot(int k)
            {
                var slot = p.Slots != null && p.Slots.Length > k ? p.Slots[k] : null;
                if (string.IsNullOrEmpty(slot))
                    return $"{p.SlotEnvBase + 1 + k}번: 대기";
                var parts = slot.Split('|');
                return $"{p.SlotEnvBase + 1 + k}번: {Kor(parts[0])} 시작 · {(parts.Length > 1 ? parts[1] : "1")}스테이지";
            }
            VisualElement SlotCell(int k)
            {
                var slot = p.Slots != null && p.Slots.Length > k ? p.Slots[k] : null;
                var start = string.IsNullOrEmpty(slot) ? null : slot.Split('|')[0];
                // The stage defaults to 1 when the entry has no second part or it does not parse.
                int on = slot != null && slot.Split('|').Length > 1 && int.TryParse(slot.Split('|')[1], out var sp) ? sp : 1;
                // opp is null for an empty slot or for a start name not among the opponents, and
                // then every cell in the row stays blank.
                var opp = start == null ? null : p.Opponents.FirstOrDefault(x => x.Name == start);

                var rowEl = new VisualElement();
                rowEl.style.flexDirection = FlexDirection.Row;
                rowEl.style.alignItems = Align.Center;
                rowEl.style.height = 24;
                // The first slot row gets a larger top margin to set it apart from the character
                // rows above.
                rowEl.style.marginTop = k == 0 ? 6 : 2;
                rowEl.style.backgroundColor = new Color(0.12f, 0.12f, 0.20f);
                Round(rowEl, 4);

                var lab = Text($"{p.SlotEnvBase + 1 + k}번 {(start == null ? "대기" : Kor(start))}", 13, new Color(0.85f, 0.88f, 1f), bold: true);
                lab.style.width = Length.Percent(8);
                lab.style.unityTextAlign = TextAnchor.MiddleLeft;
                lab.style.paddingLeft = 4;
                rowEl.Add(lab);

                for (int s = 1; s <= stages; s++)
                {
                    var rec = opp == null ? null : opp.Stages.FirstOrDefault(x => x.Stage == s);
                    var name = rec == null ? null : rec.Opponent;
                    string txt = ""; var c = new Color(0.36f, 0.40f, 0.48f);
                    var bg = new Color(0.08f, 0.10f, 0.14f);
                    // Stages before the slot's current one are shown green as won, named after
                    // that stage record's opponent. The current stage says it is being fought, and
                    // later stages stay blank.
                    if (opp != null && s < on) { c = new Color(0.50f, 0.96f, 0.60f); bg = new Color(0.15f, 0.19f, 0.27f); txt = Kor(name ?? "") + " 승"; }
                    else if (opp != null && s == on) { txt = string.IsNullOrEmpty(name) ? "대전 중" : $"{Kor(name)} 대전 중"; c = new Color(0.95f, 0.96f, 1f); bg = new Color(0.18f, 0.24f, 0.36f); }
                    var cell = Text(txt, 12, c, bold: s == on);
                    cell.style.width = Length.Percent(92f / stages - 0.3f);
                    cell.style.height = 20;
                    cell.style.marginLeft = 2;
                    cell.style.backgroundColor = bg;
                    Round(cell, 3);
                    // Only the slot's current stage gets the blue frame.
                    if (opp != null && s == on)
                    { cell.style.borderTopWidth = cell.style.borderBottomWidth =
                        cell.style.borderLeftWidth = cell.style.borderRightWidth = 1;
                      cell.style.borderTopColor = cell.style.borderBottomColor =
                        cell.style.borderLeftColor = cell.style.borderRightColor = blue; }
                    rowEl.Add(cell);
                }
                return rowEl;
            }
            // Slot rows go into the same _rows container after the character rows, so they are
            // cleared with them.
            for (int k = 0; k < n; k++) _rows.Add(SlotCell(k));

            // NextSlot wraps over the roster with modulo; for example 9 with an 8-name roster
            // picks index 1.
            _slots.text = string.Join("   ", Enumerable.Range(0, n).Select(k => "● " + Slot(k)))
                + "   · 다음 차례 " + Kor(LadderProgress.Roster[p.NextSlot % LadderProgress.Roster.Length]);

            var lessons = service.LadderLessons;
            // The lesson line is hidden when there are no lesson snapshots or no environments.
            if (lessons != null && lessons.Environments.Count > 0)
            {
                // The first environment is summarised as a basic lesson and the second as a combo
                // lesson; a missing environment gives an empty string.
                string Lesson(int k, bool combo) => lessons.Environments.Count > k ? LessonSummary(lessons, k, combo) : "";
                _lesson.text = "● " + Lesson(0, false) + "   ● " + Lesson(1, true);
                _lesson.style.display = DisplayStyle.Flex;
            }
            else
            {
                _lesson.style.display = DisplayStyle.None;
            }
            // last_event is already a plain Korean progress summary.
            _last.text = p.LastEvent;
        }

        static string LessonSummary(BasicPracticeProgress progress, int k, bool combo)
        {
            // Looks up environment k's profile, adds a progress detail for that lesson, and counts
            // passed lessons only among those of the same kind, basic or combo.
            var row = progress.Environments[k];
            var lessons = progress.Lessons
                .Where(l => BasicPracticeProgress.IsComboLesson(l.Profile) == combo)
                .ToList();
            var current = progress.Lessons.FirstOrDefault(l => l.Profile == row.Profile);
            string detail = "";
            if (current != null && row.Profile == "dodge_projectile")
            {
                // Keeps only the last DodgeWindow results. For example 30 results with a window of
                // 20 skip 10; Math.Max stops a negative skip when there are fewer results than the
                // window.
                var recent = current.Recent.Skip(Math.Max(0, current.Recent.Count - progress.DodgeWindow)).ToList();
                // An empty window prints 0% instead of dividing by zero.
                detail = $" {(recent.Count == 0 ? 0f : recent.Count(x => x) * 100f / recent.Count):0}% ({recent.Count}번)";
            }
            else if (current != null && combo)
            {
                // Successes are capped at ComboTotal, so the count never reads past the total.
                detail = $" {Math.Min(current.Successes, progress.ComboTotal)}/{progress.ComboTotal}";
            }
            // Environments are numbered from 11, so k 0 shows as 11 and k 1 as 12.
            return $"{11 + k}번 {(combo ? "콤보" : "기본")}: {BasicPracticeProgress.Label(row.Profile)}{detail} · 통과 {lessons.Count(l => l.Passed)}/{lessons.Count}";
        }
    }
}
