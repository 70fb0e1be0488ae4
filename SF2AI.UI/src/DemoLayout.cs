/*
 * Builds a two-level split: an outer horizontal SplitPane whose two children are vertical
 * SplitPanes, each holding two titled Panels. Every pane gets its own key and default ratio, and
 * each pane's RatioChanged is forwarded as a single RatiosChanged signal. TogglePanel flips a
 * collapse flag on an inner pane. It then copies each inner pane's FullyCollapsed into the outer
 * pane, so a side with both panels folded gives its width to the other side. IsCollapsed reads the
 * same inner flags, and Describe formats the three ratios.
 */
using System;
using System.Globalization;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>
    /// The demo surface: four panels split two ways —
    ///   left : right = 0.6
    ///   left  : game/input-display = 0.7   (game top, input display bottom)
    ///   right : tree/blackboard    = 0.7   (tree top, blackboard bottom)
    /// any of the four panels can be folded up and the rest grow into its place.
    /// Every key shows or hides its panel.
    /// </summary>
    public sealed class DemoLayout : VisualElement
    {
        /// <summary>
        /// Each pane's key is paired with the default ratio below it.
        /// </summary>
        public const string OuterKey = "SF2AI.split.outer";
        public const string LeftKey = "SF2AI.split.left";
        public const string RightKey = "SF2AI.split.right";
        public const float OuterDefault = 0.6f;
        public const float LeftDefault = 0.7f;
        public const float RightDefault = 0.7f;

        public DemoLayout()
        {
            name = "DemoLayout";
            AddToClassList("demo-layout");
            style.flexGrow = 1;

            Game = new Panel("game", "게임 화면", "F1");
            InputPanel = new Panel("input", "입력 표시", "F2");
            Tree = new Panel("tree", "BT 트리", "F3");
            Blackboard = new Panel("blackboard", "블랙보드", "F4");

            // The inner panes are built first because the outer pane takes them as its two
            // children.
            Left = new SplitPane(LeftKey, vertical: true, LeftDefault, 160, 90, Game, InputPanel);
            Right = new SplitPane(RightKey, vertical: true, RightDefault, 140, 90, Tree, Blackboard);
            Outer = new SplitPane(OuterKey, vertical: false, OuterDefault, 320, 220, Left, Right);

            Add(Outer);
            // The ratio argument is dropped, so listeners must read the ratios themselves, for
            // example through Describe.
            foreach (var pane in new[] { Outer, Left, Right })
                pane.RatioChanged += _ => RatiosChanged?.Invoke();
        }

        public SplitPane Outer { get; }
        public SplitPane Left { get; }
        public SplitPane Right { get; }
        public Panel Game { get; }
        public Panel InputPanel { get; }
        public Panel Tree { get; }
        public Panel Blackboard { get; }

        /// <summary>Fires whenever any handle moves, so the layout can be saved.</summary>
        public event System.Action RatiosChanged;

        /// <summary>index 0..3 = game, input, tree, blackboard.</summary>
        public void TogglePanel(int index)
        {
            // An index outside 0..3 changes no inner flag, but the outer sync below still runs.
            switch (index)
            {
                case 0: Left.FirstCollapsed = !Left.FirstCollapsed; break;
                case 1: Left.SecondCollapsed = !Left.SecondCollapsed; break;
                case 2: Right.FirstCollapsed = !Right.FirstCollapsed; break;
                case 3: Right.SecondCollapsed = !Right.SecondCollapsed; break;
            }
            // If the game and input panels are both folded, Left.FullyCollapsed is true and the
            // outer pane folds the left side. Unfolding either panel clears it again.
            Outer.FirstCollapsed = Left.FullyCollapsed;
            Outer.SecondCollapsed = Right.FullyCollapsed;
        }

        /// <summary>Whether a panel is currently folded away.</summary>
        public bool IsCollapsed(int index)
        {
            // Any index other than 0..2 reports the blackboard's flag; for example, 7 returns
            // Right.SecondCollapsed.
            return index switch
            {
                0 => Left.FirstCollapsed,
                1 => Left.SecondCollapsed,
                2 => Right.FirstCollapsed,
                _ => Right.SecondCollapsed,
            };
        }

        public void ResetAll()
        {
            Outer.ResetToDefault();
            Left.ResetToDefault();
            Right.ResetToDefault();
        }

        public string Describe()
        {
            // The invariant culture keeps '.' as the decimal mark with three places, so a ratio of
            // 0.6 prints as "outer=0.600".
            return string.Format(CultureInfo.InvariantCulture,
                "outer={0:0.000} left={1:0.000} right={2:0.000}",
                Outer.Ratio, Left.Ratio, Right.Ratio);
        }

        /// <summary>A titled frame around a panel's content.</summary>
        public sealed class Panel : VisualElement
        {
            /// <summary>
            /// The id names the frame "&lt;id&gt;-panel" and its body "&lt;id&gt;-body", for
            /// example "game-panel"; the key is only shown as header text.
            /// </summary>
            public Panel(string id, string title, string key)
            {
                name = id + "-panel";
                AddToClassList("panel");

                var header = Header = new VisualElement();
                header.AddToClassList("panel-header");
                var t = new Label(title);
                t.AddToClassList("panel-title");
                var k = new Label(key);
                k.AddToClassList("panel-key");
                header.Add(t);
                header.Add(k);
                Add(header);

                // Callers put content into Body, while Header holds only the title and key labels.
                Body = new VisualElement { name = id + "-body" };
                Body.AddToClassList("panel-body");
                Add(Body);
            }

            public VisualElement Body { get; }
            public VisualElement Header { get; }
        }
    }
}
