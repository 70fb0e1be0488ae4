/*
 * Builds UI Toolkit widgets for the agent screens: a color palette and value-label helpers, vector
 * icons and a logo, an animated command-key pad, a segmented health bar, a sparkline and a combo
 * toast. Drawn widgets paint in generateVisualContent with Painter2D, mapping a fixed design grid
 * onto the element's content rect. Animated widgets run one scheduled item at a time on their own
 * scheduler, pausing the previous item before starting a new one. They change state in fields or
 * inline styles and call MarkDirtyRepaint, so the next paint reads the new values.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    // ── Shared copy helpers + palette ────────────────────────────────────

    // Agent-screen palette and copy helpers.
    public static class Kit
    {
        /// <summary>
        /// Accent fills the Logo square and Bad paints the HealthBar hit-flash ghost; the rest are
        /// exposed for callers to use.
        /// </summary>
        public static readonly Color Accent = new Color32(139, 124, 246, 255);
        public static readonly Color AccentSoft = new Color32(42, 37, 80, 255);
        public static readonly Color Good = new Color32(76, 195, 138, 255);
        public static readonly Color Warn = new Color32(232, 180, 76, 255);
        public static readonly Color Bad = new Color32(239, 107, 107, 255);
        public static readonly Color Blue = new Color32(110, 168, 254, 255);
        public static readonly Color Faint = new Color32(107, 115, 131, 255);

        // Splits text into ASCII and non-ASCII runs: ASCII runs take `cls`,
        // the other runs take the unit style. Text without digits stays a
        // single label.
        static readonly Regex Ascii = new Regex(@"[\x20-\x7E]+|[^\x20-\x7E]+");
        /// <summary>
        /// Returns a row that always has class ag-value. Text that is null or has no digit becomes
        /// one ag-value-text label, with null shown as "-". Any other text is split into runs. For
        /// example, "42 점" gives a run "42 " that is trimmed to "42" and styled with cls, followed
        /// by a run "점" styled ag-value-unit.
        /// </summary>
        public static VisualElement Value(string text, string cls = "ag-pix-big")
        {
            var row = new VisualElement();
            row.AddToClassList("ag-value");
            if (text == null || !Regex.IsMatch(text, @"[0-9]"))
            {
                var l = new Label(text ?? "-");
                l.AddToClassList("ag-value-text");
                row.Add(l);
                return row;
            }
            // The two alternatives of the pattern cover every character between them, so the
            // matches tile the whole text in order. No character is lost, and each run is purely
            // ASCII or purely non-ASCII.
            foreach (Match m in Ascii.Matches(text ?? "-"))
            {
                // A run is homogeneous, so its first character decides its class for the whole
                // run.
                bool ascii = m.Value[0] >= 0x20 && m.Value[0] <= 0x7E;
                var l = new Label(ascii ? m.Value.Trim() : m.Value.Trim());
                // A run made only of spaces, such as a lone space between two non-ASCII runs,
                // trims to empty and adds no label.
                if (l.text.Length == 0)
                {
                    continue;
                }
                l.AddToClassList(ascii ? cls : "ag-value-unit");
                row.Add(l);
            }
            return row;
        }
        /// <summary>
        /// Wraps text in a Label with one class, by default the same pixel style that the P key
        /// uses.
        /// </summary>
        public static Label Pix(string text, string cls = "ag-pix")
        {
            var l = new Label(text);
            l.AddToClassList(cls);
            return l;
        }
    }

    // Stroke icons drawn with Painter2D in the element's resolved color.
    // `angle` (degrees) rotates the arrow glyph.

    public sealed class Icon : VisualElement
    {
        /// <summary>
        /// Selects the glyph drawn in Draw. A name that matches no case draws nothing, because the
        /// switch has no default branch.
        /// </summary>
        readonly string _name;
        /// <summary>
        /// Read only by the arrow glyph on each repaint. Setting it does not request a repaint by
        /// itself.
        /// </summary>
        public float Angle;

        /// <summary>
        /// Width and height are both fixed to size, and flexShrink 0 keeps flex rows from squeezing
        /// the icon.
        /// </summary>
        public Icon(string name, float size = 22f, float angle = 0f)
        {
            _name = name;
            Angle = angle;
            AddToClassList("ag-icon");
            style.width = size;
            style.height = size;
            style.flexShrink = 0;
            // Ignoring picking lets pointer events pass to the element underneath, such as the key
            // that holds the icon.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            // Before layout the content rect has no width, so nothing is painted until a real size
            // exists.
            var r = contentRect;
            if (r.width <= 0)
            {
                return;
            }
            // For example, size 22 gives k ≈ 0.917, so grid point (12,12) is drawn at about
            // (11,11).
            var k = r.width / 24f; // 24-unit design grid
            var p = ctx.painter2D;
            Vector2 P(float x, float y) => new Vector2(x * k, y * k);
            // Takes a flat list of x,y pairs and strokes an open polyline through them. It needs
            // an even count of at least two values. Closed does the same but joins the last point
            // back to the first.
            void Line(params float[] xy) // (x1,y1,x2,y2,…)
            {
                p.BeginPath();
                p.MoveTo(P(xy[0], xy[1]));
                for (var i = 2; i < xy.Length; i += 2)
                {
                    p.LineTo(P(xy[i], xy[i + 1]));
                }
                p.Stroke();
            }
            void Closed(params float[] xy)
            {
                p.BeginPath();
                p.MoveTo(P(xy[0], xy[1]));
                for (var i = 2; i < xy.Length; i += 2)
                {
                    p.LineTo(P(xy[i], xy[i + 1]));
                }
                p.ClosePath();
                p.Stroke();
            }
            void Circle(float x, float y, float rad)
            {
                p.BeginPath();
                p.Arc(P(x, y), rad * k, 0f, 360f);
                p.Stroke();
            }
            void Dot(float x, float y, float rad)
            {
                p.BeginPath();
                p.Arc(P(x, y), rad * k, 0f, 360f);
                p.Fill();
            }
            void Rect(float x, float y, float w, float q) =>
                Closed(x, y, x + w, y, x + w, y + q, x, y + q);

            // Stroke and fill both take the resolved USS color, so a stylesheet color rule
            // recolors every glyph.
            p.strokeColor = resolvedStyle.color;
            p.fillColor = resolvedStyle.color;
            // The stroke grows with the icon but never falls below 1.4 px. For example, k ≈ 0.917
            // gives 1.65 px.
            p.lineWidth = Mathf.Max(1.4f, 1.8f * k);
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            switch (_name)
            {
                case "grid":
                    Rect(4, 4, 7, 7);
                    Rect(13, 4, 7, 7);
                    Rect(4, 13, 7, 7);
                    Rect(13, 13, 7, 7);
                    break;
                case "chart":
                    Line(4, 18, 9, 12, 13, 15, 20, 6);
                    break;
                case "clock":
                    Circle(12, 12, 8);
                    Line(12, 8, 12, 12, 15, 14);
                    break;
                case "check":
                    Line(5, 13, 9, 17, 19, 7);
                    break;
                case "shield":
                    Closed(12, 3, 19, 6, 19, 12, 16, 17, 12, 21, 8, 17, 5, 12, 5, 6);
                    break;
                case "list":
                    Line(5, 6, 19, 6);
                    Line(5, 11, 19, 11);
                    Line(5, 16, 14, 16);
                    Line(5, 21, 11, 21);
                    break;
                case "document":
                    Closed(6, 3, 14, 3, 18, 7, 18, 21, 6, 21);
                    Line(14, 3, 14, 7, 18, 7);
                    Line(9, 12, 15, 12);
                    Line(9, 16, 15, 16);
                    break;
                case "gear":
                    Circle(12, 12, 3.2f);
                    // Eight spokes at 45° steps, each running from radius 6 to radius 9 around the
                    // hub circle.
                    for (var i = 0; i < 8; i++)
                    {
                        var a = i * Mathf.PI / 4f;
                        Line(12 + 6f * Mathf.Cos(a), 12 + 6f * Mathf.Sin(a),
                            12 + 9f * Mathf.Cos(a), 12 + 9f * Mathf.Sin(a));
                    }
                    break;
                case "play":
                    Closed(7, 5, 19, 12, 7, 19);
                    break;
                case "pad":
                    Rect(3, 7, 18, 11);
                    Dot(8.5f, 12.5f, 1.4f);
                    Dot(15.5f, 12.5f, 1.4f);
                    break;
                case "plus":
                    Line(12, 5, 12, 19);
                    Line(5, 12, 19, 12);
                    break;
                case "send":
                    Line(12, 19, 12, 5);
                    Line(6, 11, 12, 5, 18, 11);
                    break;
                case "warn":
                    Closed(12, 4, 21, 20, 3, 20);
                    Line(12, 10, 12, 14);
                    Dot(12, 17, 1.1f);
                    break;
                case "stop":
                    Rect(6, 6, 12, 12);
                    break;
                case "help":
                    Circle(12, 12, 8.5f);
                    Line(9.8f, 9.8f, 10.6f, 8.6f, 12, 8.2f, 13.6f, 8.8f, 14.2f,
                        10.2f, 13.4f, 11.8f, 12, 12.8f, 12, 14);
                    Dot(12, 16.8f, 1.0f);
                    break;
                case "close":
                    Line(6, 6, 18, 18);
                    Line(18, 6, 6, 18);
                    break;
                case "chev":
                    Line(9, 6, 15, 12, 9, 18); // right-pointing chevron
                    break;
                case "spark":
                    p.BeginPath();
                    p.MoveTo(P(12, 3));
                    p.LineTo(P(14.2f, 8.8f));
                    p.LineTo(P(20, 11));
                    p.LineTo(P(14.2f, 13.2f));
                    p.LineTo(P(12, 19));
                    p.LineTo(P(9.8f, 13.2f));
                    p.LineTo(P(4, 11));
                    p.LineTo(P(9.8f, 8.8f));
                    p.ClosePath();
                    p.Fill();
                    break;
                case "arrow":
                {
                    // Right-pointing shaft + head, rotated by Angle.
                    var rad = Angle * Mathf.Deg2Rad;
                    var center = new Vector2(12, 12);
                    // fwd is the unit direction and side is perpendicular to it. Because UI y
                    // grows downward, positive angles turn clockwise on screen. With Angle 0 the
                    // shaft runs from (5.5,12) to (18.5,12), and the head lines meet the tip from
                    // (13.5,16.5) and (13.5,7.5).
                    var fwd = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
                    var side = new Vector2(-fwd.y, fwd.x);
                    var tail = center - fwd * 6.5f;
                    var tip = center + fwd * 6.5f;
                    var l1 = tip - fwd * 5f + side * 4.5f;
                    var l2 = tip - fwd * 5f - side * 4.5f;
                    // Overrides the shared width set above, so arrows stroke heavier than the
                    // other glyphs.
                    p.lineWidth = Mathf.Max(1.8f, 2.4f * k);
                    Line(tail.x, tail.y, tip.x, tip.y);
                    Line(l1.x, l1.y, tip.x, tip.y, l2.x, l2.y);
                    break;
                }
            }
        }
    }

    // Brand logo: rounded accent square with a dark visor eye, drawn as a
    // vector.

    public sealed class Logo : VisualElement
    {
        /// <summary>
        /// Both sides are set to size, so the content rect is square and a single scale k fits both
        /// axes.
        /// </summary>
        public Logo(float size = 40f)
        {
            style.width = size;
            style.height = size;
            style.flexShrink = 0;
            generateVisualContent += ctx =>
            {
                var r = contentRect;
                var k = r.width / 28f; // vector path is authored in a 28-unit box
                Vector2 P(float x, float y) => new Vector2(x * k, y * k);
                var p = ctx.painter2D;
                p.fillColor = Kit.Accent;
                p.BeginPath();
                // The corner radius is 7 of the 28 units. For example, size 40 gives k ≈ 1.43 and
                // a corner of 10 px.
                var corner = 7f * k;
                var w = r.width;
                var h = r.height;
                // The outline starts just right of the top-left corner and goes clockwise, with
                // each ArcTo rounding one corner before the path closes.
                p.MoveTo(new Vector2(corner, 0));
                p.LineTo(new Vector2(w - corner, 0));
                p.ArcTo(new Vector2(w, 0), new Vector2(w, corner), corner);
                p.LineTo(new Vector2(w, h - corner));
                p.ArcTo(new Vector2(w, h), new Vector2(w - corner, h), corner);
                p.LineTo(new Vector2(corner, h));
                p.ArcTo(new Vector2(0, h), new Vector2(0, h - corner), corner);
                p.LineTo(new Vector2(0, corner));
                p.ArcTo(new Vector2(0, 0), new Vector2(corner, 0), corner);
                p.ClosePath();
                p.Fill();
                // Dark "eye" visor + pixel detail
                var ink = new Color32(14, 17, 23, 255);
                p.strokeColor = ink;
                p.fillColor = ink;
                p.lineWidth = 2f * k;
                p.lineCap = LineCap.Round;
                p.BeginPath();
                p.Arc(P(10f, 16f), 3.2f * k, Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(P(10f, 12.8f));
                p.LineTo(P(10f, 7f));
                p.Stroke();
                p.BeginPath();
                p.Arc(P(10f, 6.4f), 1.6f * k, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();
                // Two diagonal pips
                foreach (var c in new[] { new Vector2(18.5f, 12f), new Vector2(21.5f, 16.5f) })
                {
                    p.BeginPath();
                    p.Arc(P(c.x, c.y), 1.7f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                }
            };
        }
    }

    // Command pad: three arrow keys plus an optional "+ P" button key.
    // Animate() lights the keys in sequence so the pad reads as an input
    // sequence; keys already performed stay lit.

    public sealed class CmdKeys : VisualElement
    {
        /// <summary>
        /// Holds the arrow keys in input order, then the P key if present, but not the "+" label.
        /// Indices therefore match the input sequence, and the count is 3 or 4.
        /// </summary>
        readonly System.Collections.Generic.List<VisualElement> _keys = new System.Collections.Generic.List<VisualElement>();
        /// <summary>
        /// The one blink schedule. Animate and Lit pause it before taking over the key classes.
        /// </summary>
        IVisualElementScheduledItem _anim;
        /// <summary>
        /// Step counter, advanced every 170 ms. Its parity drives the blink and its value modulo 3
        /// drives the idle sweep.
        /// </summary>
        int _tick;
        int _done;

        public CmdKeys(bool withButton = true, float size = 30f)
        {
            AddToClassList("ag-cmd");
            var angles = new[] { 90f, 45f, 0f }; // down, down-right, right (Y-axis down)
            foreach (var a in angles)
            {
                var k = new VisualElement();
                k.AddToClassList("ag-key");
                k.style.width = size;
                k.style.height = size;
                // The arrow glyph takes 62% of the key's size.
                k.Add(new Icon("arrow", size * 0.62f, a));
                _keys.Add(k);
                Add(k);
            }
            if (withButton)
            {
                // The "+" separator is a child of the pad but not of _keys, so it is never lit.
                var plus = new Label("+");
                plus.AddToClassList("ag-key-plus");
                Add(plus);
                var p = new VisualElement();
                p.AddToClassList("ag-key");
                p.style.width = size;
                p.style.height = size;
                var l = new Label("P");
                l.AddToClassList("ag-pix");
                l.AddToClassList("ag-key-p");
                p.Add(l);
                _keys.Add(p);
                Add(p);
            }
        }

        // Self-animation. `done` = keys already performed: they stay lit while
        // the next key blinks.

        public CmdKeys Animate(int done = 0)
        {
            // The clamp keeps at least the last key as the blinking cursor. With 4 keys, done 9
            // becomes 3 and done -2 becomes 0.
            _done = Mathf.Clamp(done, 0, _keys.Count - 1);
            // Pausing the old item stops repeated Animate calls from running several blink loops
            // on the same keys.
            _anim?.Pause();
            _anim = schedule.Execute(() =>
            {
                // Example with done = 1 and 4 keys: key 0 stays on, key 1 lights on even ticks,
                // and keys 2 and 3 stay off. With done = 0, key 0 blinks on even ticks and the
                // sweep also lights keys 0, 1 and 2 in turn on ticks 0, 1 and 2 mod 3. The P key
                // stays dark in that case.
                _tick++;
                for (var i = 0; i < _keys.Count; i++)
                {
                    bool on;
                    if (i < _done)
                    {
                        on = true; // performed — steady
                    }
                    else if (i == _done && _tick % 2 == 0)
                    {
                        on = true; // cursor key blinking
                    }
                    else if (_done == 0 && i == _tick % 3 && i < 3)
                    {
                        on = true; // idle cycle: sweep the first three keys
                    }
                    else
                    {
                        on = false;
                    }
                    _keys[i].EnableInClassList("ag-key--on", on);
                    _keys[i].EnableInClassList("ag-key--done", i < _done);
                }
            }).Every(170);
            // Detaching pauses whichever item is current at that moment. Reattaching does not
            // resume it; Animate must be called again.
            RegisterCallback<DetachFromPanelEvent>(_ => _anim?.Pause());
            return this;
        }

        // Shows exactly `n` keys as performed and stops the animation.
        public CmdKeys Lit(int n)
        {
            // n is not clamped: n of zero or less marks no key, and n at or above the key count
            // marks every key. Blinking is cleared on every key.
            _anim?.Pause();
            for (var i = 0; i < _keys.Count; i++)
            {
                _keys[i].EnableInClassList("ag-key--done", i < n);
                _keys[i].EnableInClassList("ag-key--on", false);
            }
            return this;
        }
    }

    // Segmented health gauge. A previous value arms the hit-flash ghost that
    // drains away.

    public sealed class HealthBar : VisualElement
    {
        /// <summary>
        /// At least one segment, so the separator loop never divides by zero.
        /// </summary>
        readonly int _segs;
        readonly Color _fill;
        readonly bool _mirror;
        float _value = 1f;
        /// <summary>
        /// Kept at or above _value. The band between them is the red ghost that drains down toward
        /// the value.
        /// </summary>
        float _ghost = 1f;
        IVisualElementScheduledItem _decay;
        /// <summary>
        /// Absolute DateTime.Now tick deadline. The decay loop does nothing until the deadline
        /// passes.
        /// </summary>
        long _hold;

        public HealthBar(float value, Color fill, bool mirror = false, float height = 18f,
            int segments = 10, float? previous = null)
        {
            _fill = fill;
            _mirror = mirror;
            _segs = Mathf.Max(1, segments);
            AddToClassList("ag-hp");
            style.height = height;
            style.flexShrink = 0;
            _value = Mathf.Clamp01(value);
            // A previous value below the current one leaves no ghost. For example, value 0.4 with
            // previous 0.7 gives a ghost at 0.7 and starts the decay.
            _ghost = previous.HasValue
                ? Mathf.Clamp01(Mathf.Max(previous.Value, _value))
                : _value;
            generateVisualContent += Draw;
            if (_ghost > _value)
            {
                StartDecay();
            }
        }

        public void SetValue(float v)
        {
            v = Mathf.Clamp01(v);
            // On a drop the ghost keeps the larger of itself and the old value. For example, ghost
            // 0.7 and value 0.5 set to 0.3 leave ghost 0.7 and value 0.3, and the hold restarts.
            if (v < _value)
            {
                _ghost = Mathf.Max(_ghost, _value); // ghost latches the old value
                _value = v;
                StartDecay();
            }
            else
            {
                // A rise never starts a decay. If it passes the ghost, the ghost moves up to it.
                // Otherwise a running decay keeps draining toward the new value.
                _value = v;
                _ghost = Mathf.Max(_ghost, v);
                if (_ghost <= _value)
                {
                    _ghost = _value;
                }
            }
            // Draw reads _value and _ghost, so any change needs a repaint to show.
            MarkDirtyRepaint();
        }

        void StartDecay()
        {
            // Each call restarts the hold, so rapid hits keep the ghost full until they stop.
            _hold = DateTime.Now.Ticks + 7000000; // ~700 ms hold before the ghost drains
            _decay?.Pause();
            _decay = schedule.Execute(() =>
            {
                if (DateTime.Now.Ticks < _hold)
                {
                    return;
                }
                // The ghost drains 0.006 per 16 ms tick. A gap from 0.7 down to 0.3 takes about 67
                // ticks, roughly 1.07 s after the hold.
                _ghost = Mathf.MoveTowards(_ghost, _value, 0.006f);
                MarkDirtyRepaint();
                // The small tolerance snaps off float residue so the loop stops exactly at the
                // value.
                if (_ghost <= _value + 0.0001f)
                {
                    _ghost = _value;
                    _decay.Pause();
                }
            }).Every(16);
        }

        // Skewed parallelogram pieces, mirrored for the right seat.
        void Draw(MeshGenerationContext ctx)
        {
            var r = contentRect;
            if (r.width <= 0)
            {
                return;
            }
            var p = ctx.painter2D;
            // sk is the horizontal lean, 45% of the height, and inner is the width left for t. For
            // example, h = 18 and w = 200 give sk = 8.1 and inner = 191.9.
            float h = r.height, w = r.width, sk = h * 0.45f;
            var inner = w - sk;

            Vector2 At(float t, float y)
            {
                // The top edge shifts right by sk and the bottom edge not at all, so each piece
                // leans. With the numbers above, t = 0.5 maps to x = 104.05 at the top and 95.95
                // at the bottom. Mirror reflects x about the width.
                var x = t * inner + (1f - y / h) * sk;
                return new Vector2(_mirror ? w - x : x, y);
            }
            void Quad(float t0, float t1, float y0, float y1, Color f)
            {
                p.fillColor = f;
                p.BeginPath();
                p.MoveTo(At(t0, y0));
                p.LineTo(At(t1, y0));
                p.LineTo(At(t1, y1));
                p.LineTo(At(t0, y1));
                p.ClosePath();
                p.Fill();
            }

            // Paint order matters, because later fills cover earlier ones: track, ghost, fill,
            // sheen, separators, then outline.
            Quad(0, 1, 0, h, new Color32(26, 31, 41, 255)); // track
            if (_ghost > _value)
            {
                Quad(_value, _ghost, 0, h, Kit.Bad); // hit-flash ghost
            }
            if (_value > 0f)
            {
                Quad(0, _value, 0, h, _fill);
            }
            if (_value > 0f)
            {
                // The sheen is a translucent band along the top, at least 2 px tall. For example,
                // h = 18 gives 3.96 px.
                Quad(0, _value, 0, Mathf.Max(2f, h * 0.22f), new Color(1f, 1f, 1f, 0.22f)); // sheen
            }
            p.strokeColor = new Color32(14, 17, 23, 255);
            p.lineWidth = 2f;
            // Draws segs − 1 dividers at i/segs. Ten segments put them at 0.1 through 0.9; one
            // segment draws none.
            for (var i = 1; i < _segs; i++)
            {
                var t = (float)i / _segs;
                p.BeginPath();
                p.MoveTo(At(t, 0));
                p.LineTo(At(t, h));
                p.Stroke();
            }
            p.strokeColor = new Color32(46, 53, 67, 255);
            p.lineWidth = 1.5f;
            p.BeginPath();
            p.MoveTo(At(0, 0)); p.LineTo(At(1, 0)); p.LineTo(At(1, h)); p.LineTo(At(0, h)); p.ClosePath();
            p.Stroke();
        }
    }

    // Non-interactive sparkline polyline.

    public sealed class Spark : VisualElement
    {
        public Spark(System.Collections.Generic.IList<float> values, Color color,
            float width = 108f, float height = 36f)
        {
            style.width = width;
            style.height = height;
            style.flexShrink = 0;
            generateVisualContent += ctx =>
            {
                // The list is read on each repaint. Fewer than two points cannot form a line, so
                // nothing is drawn.
                if (values == null || values.Count < 2)
                {
                    return;
                }
                var r = contentRect;
                var p = ctx.painter2D;
                var lo = float.MaxValue;
                var hi = float.MinValue;
                foreach (var v in values)
                {
                    lo = Mathf.Min(lo, v);
                    hi = Mathf.Max(hi, v);
                }
                // A flat series is padded by ±0.5, which avoids dividing by zero and puts the line
                // at mid-height.
                if (hi - lo < 1e-6f)
                {
                    hi += 0.5f;
                    lo -= 0.5f;
                }
                p.strokeColor = color;
                p.lineWidth = 2.2f;
                p.lineJoin = LineJoin.Round;
                p.lineCap = LineCap.Round;
                p.BeginPath();
                for (var i = 0; i < values.Count; i++)
                {
                    // Points are spaced evenly across the width, with a 3 px margin top and
                    // bottom, and higher values sit higher. For example, height 36 with lo 0 and
                    // hi 10 gives y = 3 for 10, 18 for 5 and 33 for 0.
                    var x = r.width * i / (values.Count - 1);
                    var y = 3f + (r.height - 6f) * (1f - (values[i] - lo) / (hi - lo));
                    if (i == 0)
                    {
                        p.MoveTo(new Vector2(x, y));
                    }
                    else
                    {
                        p.LineTo(new Vector2(x, y));
                    }
                }
                p.Stroke();
            };
        }
    }

    // ── Battle HUD widgets ───────────────────────────────────────────────
    // Combo toast: pops in, holds, then fades out.

    public sealed class ComboToast : VisualElement
    {
        IVisualElementScheduledItem _anim;
        /// <summary>
        /// Seconds counted as 0.016 per tick, not read from a clock.
        /// </summary>
        float _age;
        readonly Label _n = new Label();
        readonly Label _t = new Label();
        public ComboToast()
        {
            AddToClassList("ag-combo");
            pickingMode = PickingMode.Ignore;
            _n.AddToClassList("ag-pix");
            _n.AddToClassList("ag-combo-n");
            _t.AddToClassList("ag-combo-t");
            Add(_n);
            Add(_t);
            style.display = DisplayStyle.None;
            // A fixed -4° tilt, applied once and kept for every show.
            style.rotate = new Rotate(new Angle(-4, AngleUnit.Degree));
        }

        /// <summary>
        /// Each call restarts from age 0, so a new combo during a toast replays the pop.
        /// </summary>
        public void Show(int n, string what = "연속 성공!")
        {
            _n.text = n.ToString();
            _t.text = what;
            style.display = DisplayStyle.Flex;
            _age = 0f;
            _anim?.Pause();
            _anim = schedule.Execute(() =>
            {
                _age += 0.016f;
                // The scale grows from 0.6 to 1.15 over 0.12 s, then settles to 1 by 0.25 s. For
                // example, age 0.06 gives 0.875.
                var s = _age < 0.12f ? Mathf.Lerp(0.6f, 1.15f, _age / 0.12f)
                    : _age < 0.25f ? Mathf.Lerp(1.15f, 1f, (_age - 0.12f) / 0.13f)
                    : 1f;
                style.scale = new Scale(new Vector3(s, s, 1f));
                // Fully opaque until 2 s, then fades over 0.4 s. For example, age 2.2 gives 0.5.
                style.opacity = _age < 2f ? 1f : Mathf.Clamp01(1f - (_age - 2f) / 0.4f);
                // Past 2.4 s the toast is hidden and its loop stops until Show is called again.
                if (_age > 2.4f)
                {
                    style.display = DisplayStyle.None;
                    _anim.Pause();
                }
            }).Every(16);
        }
    }
}
