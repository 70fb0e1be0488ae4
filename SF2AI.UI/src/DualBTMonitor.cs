using System.IO;
using System.Linq;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>
    /// Shows the behavior tree of <b>both</b> fighters while they fight — the two trees side
    /// by side when both have a brain, the visible one full-size when only one does. Above each
    /// tree its state summary; below them the shared timeline of what each fighter decided and
    /// why, and the JSONL/CSV export.
    ///
    /// Anything published on <see cref="BTTraceBus"/> shows up in the timeline.
    /// </summary>
    public sealed class DualBTMonitor : VisualElement
    {
        readonly BTTraceBus _bus;
        readonly BTViewer[] _viewers = new BTViewer[2];
        readonly Label[] _summaries = new Label[2];
        readonly VisualElement[] _cols = new VisualElement[2];
        readonly Label _timeline;
        readonly Label _status;
        readonly FighterBrain[] _brains = new FighterBrain[2];
        readonly string[] _names = new string[2];
        readonly string[] _lastPath = new string[2];
        readonly System.Action[] _unsubscribe = new System.Action[2];
        /// <summary>
        /// Starts at -1 so that even a bus total of zero differs and the first Refresh draws the
        /// timeline.
        /// </summary>
        long _shownTotal = -1;

        public DualBTMonitor(BTTraceBus bus)
        {
            _bus = bus;
            name = "DualBTMonitor";
            // the whole monitor shrinks with the panel instead of pushing it to scroll
            style.flexGrow = 1;
            style.flexShrink = 1;
            style.minHeight = 0;
            style.flexDirection = FlexDirection.Column;

            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, flexGrow = 1, flexShrink = 1, minHeight = 0 } };
            Add(row);
            for (int player = 0; player < 2; player++)
            {
                var col = new VisualElement { name = player == 0 ? "FighterA" : "FighterB", style = { flexGrow = 1, flexBasis = 0, flexDirection = FlexDirection.Column } };
                // Only the left column carries a divider. SetFighter removes it whenever a single
                // tree is shown.
                if (player == 0) col.style.borderRightWidth = 1;
                col.style.borderRightColor = new Color(0.30f, 0.30f, 0.35f);
                _cols[player] = col;
                _summaries[player] = new Label { style = { fontSize = 11, whiteSpace = WhiteSpace.Normal } };
                col.Add(_summaries[player]);
                _viewers[player] = new BTViewer();
                col.Add(_viewers[player]);
                row.Add(col);
            }

            var bottomRow = new VisualElement { name = "BottomRow", style = { flexDirection = FlexDirection.Row, flexShrink = 0 } };
            Add(bottomRow);

            var bottomLeft = new VisualElement { style = { flexGrow = 1, flexBasis = 0, minWidth = 0 } };
            bottomRow.Add(bottomLeft);

            BottomRight = new VisualElement { name = "BottomRight", style = { flexGrow = 1, flexBasis = 0, minWidth = 0 } };
            bottomRow.Add(BottomRight);

            _timeline = new Label { name = "Timeline", style = { fontSize = 10, whiteSpace = WhiteSpace.NoWrap, height = 84, overflow = Overflow.Hidden, flexShrink = 0 } };
            bottomLeft.Add(_timeline);
            var actions = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            var exportJsonl = new Button(() => Export(true)) { text = "JSONL 저장", style = { fontSize = 10, height = 18 } };
            var exportCsv = new Button(() => Export(false)) { text = "CSV 저장", style = { fontSize = 10, height = 18 } };
            // Not focusable, so clicking an export button leaves keyboard focus where it was.
            exportJsonl.focusable = exportCsv.focusable = false;
            actions.Add(exportJsonl);
            actions.Add(exportCsv);
            _status = new Label { style = { fontSize = 10 } };
            actions.Add(_status);
            bottomLeft.Add(actions);
        }

        /// <summary>
        /// The slot treeless players (a Human) take.
        /// </summary>
        public VisualElement BottomRight { get; }

        public BTTraceBus Bus => _bus;
        public BTViewer Viewer(int player) => _viewers[player];
        public string Summary(int player) => _summaries[player].text;

        /// <summary>
        /// Attach (or detach, with null) a fighter's brain. When Player 1 is a Human there is
        /// no brain and the view shows Player 2's tree alone.
        /// </summary>
        public void SetFighter(int player, FighterBrain brain, string controllerName)
        {
            _unsubscribe[player]?.Invoke();
            _unsubscribe[player] = null;
            _brains[player] = brain;
            _names[player] = controllerName;
            if (brain != null)
            {
                _viewers[player].SetTree(brain.Root);
                _viewers[player].Note = "Fighter " + BTTraceBus.FighterName(player) + " · " + controllerName;
                _viewers[player].style.display = DisplayStyle.Flex;
                void Handler(BTDecisionTrace t) => OnDecision(player, t);
                brain.Traced += Handler;
                _unsubscribe[player] = () => brain.Traced -= Handler;
            }
            else
            {
                _viewers[player].style.display = DisplayStyle.None;
            }

            // One tree gets the whole monitor; two share it.
            bool any = _brains[0] != null || _brains[1] != null;
            // With no brain attached both columns stay visible. With exactly one, the brainless
            // column is hidden and the other gets the full width.
            for (int i = 0; i < 2; i++)
                _cols[i].style.display = any && _brains[i] == null ? DisplayStyle.None : DisplayStyle.Flex;
            _cols[0].style.borderRightWidth = _brains[0] != null && _brains[1] != null ? 1 : 0;
        }

        void OnDecision(int player, BTDecisionTrace t)
        {
            _lastPath[player] = t.Path;
            _bus.Publish(new TraceEvent
            {
                Frame = t.Frame,
                Fighter = BTTraceBus.FighterName(player),
                Kind = t.Cancelled ? "cancel" : "decision",
                State = t.Condition.ToString(),
                // Encode the chosen task+button as the "action" the CSV carries, so the two
                // fighters' behavior can be compared offline.
                ActionId = (int)t.Task * FightTasks.ButtonCount + (int)t.Button,
                ActionName = FightTasks.Label(t.Task, t.Button),
                BtPath = t.Path,
                NodeStatus = t.Cancelled ? "Aborted" : "Running",
                Result = t.Cancelled ? "Cancelled" : "Started",
                Detail = t.Source,
            });
        }

        /// <summary>
        /// Redraw from the latest state. Fighters without a brain get only a basic state line,
        /// so this is safe to call before any controllers exist.
        /// </summary>
        public void Refresh(in GameState s, double now)
        {
            for (int player = 0; player < 2; player++)
            {
                var p = s.Player(player);
                var brain = _brains[player];
                string who = "<b>Fighter " + BTTraceBus.FighterName(player) + "</b> (P" + (player + 1) + ") " + _names[player];
                // A brainless fighter's line reads raw player fields with no Has check.
                if (brain == null)
                {
                    _summaries[player].text = $"{who}\nHP {p.Health}  상태 {p.State}  X {p.X}";
                    continue;
                }

                var v = brain.View;
                _summaries[player].text =
                    $"{who}\n"
                    + $"태스크 <b>{brain.LastChoice}</b> ({brain.LastChoice.Source ?? "-"})"
                    + (brain.AwaitingDecision ? "  · 결정 대기" : "") + "  "
                    + $"상태 {v.Condition} {v.FramesInCondition}f  거리 {v.Distance}  HP {v.Health}\n"
                    + (v.Condition == FighterCondition.Attacking
                        ? $"공격 {(v.AtkKind == 2 ? "K" : "P")}{v.AtkStrength / 2}{(v.AtkStance == 2 ? " 앉아" : "")}  " : "")
                    + $"뒤 {brain.HeldBack}f 아래 {brain.HeldDown}f  결정 {brain.Decisions}  피격 취소 {brain.Cancels}";
                _viewers[player].Refresh(now);
            }

            // The timeline is rebuilt only when the bus total changes, so frames with no new
            // events skip the join.
            if (_bus.Total != _shownTotal)
            {
                _shownTotal = _bus.Total;
                var snap = _bus.Snapshot();
                // Shows only the last TimelineRows events. With 10 events it skips 4 and shows 6,
                // and with fewer than 6 it shows them all.
                _timeline.text = string.Join("\n", snap.Skip(System.Math.Max(0, snap.Count - TimelineRows)).Select(e => e.ToString()));
            }
        }

        /// <summary>Timeline rows. Each event still exports to CSV/JSONL in full.</summary>
        public const int TimelineRows = 6;

        public string Export(bool jsonl)
        {
            string dir = System.IO.Path.Combine(ProjectPaths.Root, "Recordings", "traces");
            // Names carry the time to the second, so two exports of the same format within one
            // second get the same path.
            string path = Path.Combine(dir,
                $"trace_{System.DateTime.Now:yyyyMMdd_HHmmss}.{(jsonl ? "jsonl" : "csv")}");
            // A failure is reported in the status line instead of thrown, and the path is returned
            // either way.
            try
            {
                if (jsonl) _bus.ExportJsonl(path);
                else _bus.ExportCsv(path);
                _status.text = $"  저장: {path} ({_bus.Snapshot().Count}건)";
            }
            catch (System.Exception e)
            {
                _status.text = "  저장 실패: " + e.Message;
            }
            return path;
        }
    }
}
