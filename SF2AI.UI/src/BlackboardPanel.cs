/*
 * Builds one fighter's HUD element: two health bars above a grid of five titled value rows, all
 * showing "?" until Show fills them from a GameState. Me chooses which player counts as "own".
 * Show reads Player(Me) and Player(1 - Me) and picks the matching P1/P2 field flags. Each value is
 * read only when s.Has reports its field present, so a partial state still renders. Character ids
 * become names through the map from SetCharacterNames, or stay as numbers if no map was given.
 */
using System.Collections.Generic;
using SF2AI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>One fighter's main HUD numbers.</summary>
    public sealed class BlackboardPanel : VisualElement
    {
        /// <summary>
        /// Only these state codes get a label; any other code falls through StateName to the
        /// generic text with the number, e.g. 7 shows "기타(7)".
        /// </summary>
        static readonly Dictionary<int, string> StateNames = new()
        {
            { 0, "평상" }, { 4, "점프" }, { 10, "공격" }, { 14, "피격" },
        };

        readonly Bar _me, _opp;
        readonly Label _distance, _oppState, _timer, _wins, _phase;
        /// <summary>
        /// Null until SetCharacterNames is called; CharName then shows raw ids.
        /// </summary>
        IReadOnlyDictionary<string, int> _charIds;

        public BlackboardPanel()
        {
            name = "Blackboard";
            AddToClassList("blackboard");

            _me = new Bar("내 체력", "me");
            _opp = new Bar("상대 체력", "opp");
            Add(_me);
            Add(_opp);

            var grid = new VisualElement();
            grid.AddToClassList("bb-grid");
            Add(grid);

            // Cell keeps only the value label, because the titles never change after construction.
            _distance = Cell(grid, "거리");
            _oppState = Cell(grid, "상대 상태");
            _timer = Cell(grid, "타이머");
            _wins = Cell(grid, "라운드 승");
            _phase = Cell(grid, "단계");
        }

        /// <summary>
        /// Show treats 0 as Player 1 and any other value as Player 2 when choosing field flags; the
        /// opponent is always Player(1 - Me).
        /// </summary>
        public int Me { get; set; } = 0;

        public void SetCharacterNames(IReadOnlyDictionary<string, int> ids)
        {
            // The dictionary reference is stored, so entries added to it later show up on the next
            // Show.
            _charIds = ids;
        }

        // exposed for tests
        public string DistanceText => _distance.text;
        public string OpponentStateText => _oppState.text;
        public string MyHealthText => _me.Value;
        public string OpponentHealthText => _opp.Value;

        static Label Cell(VisualElement parent, string title)
        {
            var row = new VisualElement();
            row.AddToClassList("bb-row");
            var k = new Label(title);
            k.AddToClassList("bb-key");
            var v = new Label("?");
            v.AddToClassList("bb-value");
            row.Add(k);
            row.Add(v);
            parent.Add(row);
            return v;
        }

        public static string StateName(int v)
        {
            return StateNames.TryGetValue(v, out var s) ? s : $"기타({v})";
        }

        /// <summary>
        /// The map is keyed by name, so finding a name means scanning values; the first entry found
        /// with that id wins, and no match gives the number as text.
        /// </summary>
        string CharName(int id)
        {
            if (_charIds != null)
                foreach (var kv in _charIds)
                    if (kv.Value == id)
                        return kv.Key;
            return id.ToString();
        }

        public void Show(GameState s)
        {
            // Returns "?" when the state lacks the character-id field, so no stale or default id
            // is turned into a name.
            string who(GameStateFields f, int id) => s.Has(f) ? CharName(id) : "?";

            var mine = s.Player(Me);
            var theirs = s.Player(1 - Me);
            // Health presence is checked per player, so one side can show "?" while the other
            // shows a value.
            var myHp = Me == 0 ? GameStateFields.P1Health : GameStateFields.P2Health;
            var theirHp = Me == 0 ? GameStateFields.P2Health : GameStateFields.P1Health;

            // A missing health value is passed as null, which makes the bar show "?" with an empty
            // fill.
            _me.Set(s.Has(myHp) ? mine.Health : null, s.MaxHealth, who(Me == 0 ? GameStateFields.P1CharId : GameStateFields.P2CharId, mine.CharId));
            _opp.Set(s.Has(theirHp) ? theirs.Health : null, s.MaxHealth, who(Me == 0 ? GameStateFields.P2CharId : GameStateFields.P1CharId, theirs.CharId));

            _distance.text = s.Has(GameStateFields.Position) ? s.Distance.ToString() : "?";
            var oppState = Me == 0 ? GameStateFields.P2State : GameStateFields.P1State;
            _oppState.text = s.Has(oppState) ? StateName(theirs.State) : "?";
            // "?" means the timer field is absent; "-" means it is present but negative.
            _timer.text = s.Has(GameStateFields.RoundTimer) ? (s.RoundTimer < 0 ? "-" : s.RoundTimer.ToString()) : "?";
            _wins.text = s.Has(GameStateFields.RoundWins) ? $"{mine.RoundWins} : {theirs.RoundWins}" : "?";
            // Phase has no presence check and is always written.
            _phase.text = s.Phase.ToString();
        }

        sealed class Bar : VisualElement
        {
            readonly Label _title;
            readonly Label _value;
            readonly VisualElement _fill;
            public Bar(string title, string cls)
            {
                AddToClassList("bb-bar");
                AddToClassList(cls);

                var head = new VisualElement();
                head.AddToClassList("bb-bar-head");
                _title = new Label(title);
                _title.AddToClassList("bb-key");
                _value = new Label("?");
                _value.AddToClassList("bb-value");
                head.Add(_title);
                head.Add(_value);
                Add(head);

                var track = new VisualElement();
                track.AddToClassList("bb-track");
                _fill = new VisualElement();
                _fill.AddToClassList("bb-fill");
                track.Add(_fill);
                Add(track);
                // The plain title is kept so Set can rebuild "title (who)" on every call without
                // appending the name repeatedly.
                _baseTitle = title;
            }

            readonly string _baseTitle;

            public string Value => _value.text;

            public void Set(int? hp, int max, string who)
            {
                _title.text = $"{_baseTitle} ({who})";
                // With hp 120 and max 176 this shows "120 / 176"; with max 0 it shows just "120".
                _value.text = hp.HasValue ? (max > 0 ? $"{hp} / {max}" : hp.ToString()) : "?";
                // The fill fraction is clamped to 0..1: 120 / 176 ≈ 0.682 gives a width of 68.2%,
                // hp above max fills 100%, and a missing hp or a zero max gives 0.
                var frac = hp.HasValue && max > 0 ? Mathf.Clamp01((float)hp.Value / max) : 0f;
                _fill.style.width = new Length(frac * 100f, LengthUnit.Percent);
            }
        }
    }
}
