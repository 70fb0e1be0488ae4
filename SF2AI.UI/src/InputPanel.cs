/*
 * Shows an arcade pad's state in a panel: a numpad grid of arrows, six attack buttons, and a list
 * of recent inputs with their hold length in frames and a source string. Nothing is pushed to the
 * panel; a caller must call Refresh, which reads Source's current input and its history. The
 * current state is restyled only when it differs from the last one drawn. History rows are created
 * on demand, reused, and hidden rather than removed, and each row rewrites only the labels whose
 * values changed.
 */
using System.Collections.Generic;
using SF2AI.Core;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// Input monitor: numpad stick, six buttons, and the recent input history. Polled.
    public sealed class InputPanel : VisualElement
    {
        public const int MaxRows = 24;

        /// <summary>
        /// This array is indexed by numpad direction 1 to 9, with 5 as neutral; the stick grid
        /// never uses index 0.
        /// </summary>
        static readonly string[] Arrows = { "", "↙", "↓", "↘", "←", "•", "→", "↖", "↑", "↗" };
        static readonly string[] ButtonNames = { "LP", "MP", "HP", "LK", "MK", "HK" };

        readonly VisualElement[] _stickCells = new VisualElement[10];
        readonly VisualElement[] _buttons = new VisualElement[6];
        readonly VisualElement _list;
        readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// This is the last combination drawn, and ShowCurrent skips all work when the new input
        /// equals it. The first polled input is therefore drawn only if it differs from this
        /// starting value.
        /// </summary>
        PadButtons _shown = (PadButtons)0xFFFF;

        public InputPanel()
        {
            name = "InputPanel";
            AddToClassList("input-panel");

            var top = new VisualElement();
            top.AddToClassList("input-top");
            Add(top);

            // Stick 7 8 9 / 4 5 6 / 1 2 3, as a numpad.
            var stick = new VisualElement { name = "Stick" };
            stick.AddToClassList("stick");
            top.Add(stick);
            // Rows are added top to bottom starting from row 2, so the grid reads 7 8 9 / 4 5 6 /
            // 1 2 3. For example, row 1, col 3 gives dir 6.
            for (int row = 2; row >= 0; row--)
            {
                var r = new VisualElement();
                r.AddToClassList("stick-row");
                stick.Add(r);
                for (int col = 1; col <= 3; col++)
                {
                    int dir = row * 3 + col;
                    var cell = new Label(Arrows[dir]) { name = "stick-" + dir };
                    cell.AddToClassList("stick-cell");
                    r.Add(cell);
                    _stickCells[dir] = cell;
                }
            }

            var buttons = new VisualElement { name = "Buttons" };
            buttons.AddToClassList("buttons");
            top.Add(buttons);
            for (int row = 0; row < 2; row++)
            {
                var r = new VisualElement();
                r.AddToClassList("button-row");
                buttons.Add(r);
                for (int col = 0; col < 3; col++)
                {
                    // Indices 0 to 2 form the punch row and 3 to 5 the kick row, matching
                    // ButtonNames and the class added below.
                    int b = row * 3 + col;
                    var btn = new Label(ButtonNames[b]) { name = "btn-" + ButtonNames[b] };
                    btn.AddToClassList("pad-button");
                    btn.AddToClassList(row == 0 ? "punch" : "kick");
                    r.Add(btn);
                    _buttons[b] = btn;
                }
            }

            _list = new VisualElement { name = "History" };
            _list.AddToClassList("history");
            Add(_list);
        }

        public IInputSource Source { get; set; }
        public PadButtons ShownButtons => _shown;
        /// <summary>
        /// Direction 5 means neutral; this value changes only when ShowCurrent sees a changed
        /// input.
        /// </summary>
        public int ShownDirection { get; private set; } = 5;
        public int RowCount => CountVisibleRows();

        public string RowText(int i)
        {
            // This returns null only for indices past the rows created so far; a hidden row still
            // returns the text its labels hold.
            if (i >= _rows.Count) return null;
            return _rows[i].Text;
        }

        public void Refresh()
        {
            var source = Source;
            if (source == null) return;

            ShowCurrent(source.Current);

            var history = source.History;
            // At most MaxRows entries are shown. For example, 30 history entries fill all 24 rows,
            // while 5 entries fill rows 0 to 4 and hide the rest.
            int n = System.Math.Min(history.Count, MaxRows);
            while (_rows.Count < n) _rows.Add(new Row(_list));
            for (int i = 0; i < _rows.Count; i++)
            {
                // History entry 0 gets the "newest" class.
                if (i < n) _rows[i].Set(history[i], i == 0);
                else _rows[i].Hide();
            }
        }

        int CountVisibleRows()
        {
            int count = 0;
            foreach (var row in _rows)
                if (row.Visible) count++;
            return count;
        }

        void ShowCurrent(PadButtons p)
        {
            if (p == _shown) return; // polled every frame, so skip the restyling
            _shown = p;
            int dir = p.ToNumpad();
            ShownDirection = dir;
            // A neutral stick lights no arrow; cell 5 gets the "center" class instead of "on".
            for (int i = 1; i <= 9; i++) _stickCells[i].EnableInClassList("on", i == dir && dir != 5);
            _stickCells[5].EnableInClassList("center", dir == 5);
            // Attacks[i] is paired with ButtonNames[i] and _buttons[i] by index.
            for (int i = 0; i < 6; i++) _buttons[i].EnableInClassList("on", p.Has(PadButtonsExtensions.Attacks[i]));
        }

        /// One history line: "↘ MP LK".
        public static string Describe(PadButtons p)
        {
            // For direction 5 with no buttons the result is just "•". Coin and Start add their own
            // labels after any attack names.
            var text = Arrows[p.ToNumpad()];
            for (int i = 0; i < 6; i++)
                if (p.Has(PadButtonsExtensions.Attacks[i])) text += " " + ButtonNames[i];
            if (p.Has(PadButtons.Coin)) text += " 코인";
            if (p.Has(PadButtons.Start)) text += " 스타트";
            return text;
        }

        sealed class Row
        {
            readonly VisualElement _root;
            readonly Label _input;
            readonly Label _frames;
            readonly Label _source;
            InputHistoryEntry _last;
            bool _lastNewest;

            public Row(VisualElement parent)
            {
                _root = new VisualElement();
                _root.AddToClassList("history-row");
                _input = new Label();
                _input.AddToClassList("history-input");
                _frames = new Label();
                _frames.AddToClassList("history-frames");
                _source = new Label();
                _source.AddToClassList("history-source");
                _root.Add(_input);
                _root.Add(_frames);
                _root.Add(_source);
                parent.Add(_root);
            }

            public bool Visible { get; private set; }
            public string Text => _input.text + " " + _frames.text + " " + _source.text;

            // Polled every frame: only touch the labels whose value changed.
            public void Set(in InputHistoryEntry e, bool newest)
            {
                // A row that was hidden rewrites all three labels, because its cached entry was
                // reset and no longer reflects what the labels show.
                bool fresh = !Visible;
                if (fresh) { _root.style.display = DisplayStyle.Flex; Visible = true; }
                if (fresh || e.Buttons != _last.Buttons) _input.text = InputPanel.Describe(e.Buttons);
                if (fresh || e.HoldFrames != _last.HoldFrames) _frames.text = e.HoldFrames + "f";
                if (fresh || e.Source != _last.Source) _source.text = e.Source;
                // The flag is compared with the previous call's value, which Hide leaves
                // untouched, so it stays in step with the class actually applied.
                if (newest != _lastNewest) _root.EnableInClassList("newest", newest);
                _last = e;
                _lastNewest = newest;
            }

            public void Hide()
            {
                if (!Visible) return;
                _root.style.display = DisplayStyle.None;
                Visible = false;
                // The cached entry is cleared here, but the fresh path in the next Set rewrites
                // every label anyway.
                _last = default;
            }
        }
    }
}
