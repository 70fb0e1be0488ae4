/*
 * Lays out a behavior-tree snapshot as absolutely positioned boxes on a canvas inside a clipped
 * viewport, and lets the user pan by dragging, zoom with the wheel or toolbar, fit the whole tree,
 * or follow the active node. SetTree rebuilds the boxes, edges and grid groups through Layout. It
 * first picks a column count for wide leaf-only nodes by running trial Measure passes. Refresh,
 * given a time, recolours boxes by status and glow, eases the pan toward the focused node when
 * following, and asks the lines layer to repaint through DrawLines. Pan and zoom are shared state
 * that ApplyTransform applies to the canvas with a top-left origin, so a content point c appears
 * at pan + c * zoom. Layout depends on the viewport size, so geometry changes can rewrap the tree,
 * and _fitPending defers starting the view until the first real layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SF2AI.Agents;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Dummy;
using SF2AI.Emulation.Libretro;
using SF2AI.Emulation.MameBridge;

namespace SF2AI.UI
{
    /// <summary>Live behavior-tree viewer with pan, zoom, fit and follow.</summary>
    public sealed class BTViewer : VisualElement
    {
        /// <summary>
        /// Box size and spacing in canvas units at zoom 1. Layout, Measure, ViewPositionOf and
        /// DrawLines all derive positions from these, so changing them moves boxes and lines
        /// together.
        /// </summary>
        public const float NodeWidth = 132f, NodeHeight = 40f;
        public const float HGap = 10f, VGap = 34f, Pad = 12f;

        /// <summary>
        /// Resting box background; Refresh blends from it toward a status colour by glow.
        /// </summary>
        static readonly Color Idle = new Color(0.16f, 0.18f, 0.24f);
        static readonly Color Running = new UnityEngine.Color(1f, 0.82f, 0.2f);
        static readonly Color Success = new UnityEngine.Color(0.3f, 0.85f, 0.4f);
        static readonly Color Failure = new UnityEngine.Color(0.95f, 0.3f, 0.3f);
        static readonly Color LineIdle = new Color(0.35f, 0.38f, 0.46f);

        /// <summary>
        /// The viewport clips the canvas and receives every pointer and wheel event; the canvas
        /// inside it is translated and scaled.
        /// </summary>
        readonly VisualElement _viewport;
        readonly VisualElement _canvas;
        readonly Button _followButton;
        readonly Label _zoomLabel;
        /// <summary>
        /// Viewport position of the canvas origin; paired with _zoom in every coordinate
        /// conversion.
        /// </summary>
        Vector2 _pan;
        bool _dragging;
        /// <summary>
        /// Drag start pointer position and the pan at that moment; moves offset from these instead
        /// of accumulating deltas.
        /// </summary>
        Vector2 _dragStart, _panStart;
        /// <summary>
        /// Only nodes with a box here are recoloured, followed or joined by lines.
        /// </summary>
        readonly Dictionary<BTNodeView, VisualElement> _boxes = new Dictionary<BTNodeView, VisualElement>();
        /// <summary>
        /// Parent-child pairs drawn as curves; children placed in a wrapped grid are not added here
        /// and get a group bar instead.
        /// </summary>
        readonly List<(BTNodeView parent, BTNodeView child)> _edges = new List<(BTNodeView, BTNodeView)>();
        /// <summary>
        /// One entry per wrapped grid: the parent, the bar's left and right x, and the bar's y, all
        /// in canvas units.
        /// </summary>
        readonly List<(BTNodeView node, float left, float right, float y)> _groups = new List<(BTNodeView, float, float, float)>();
        readonly VisualElement _lines;
        readonly Label _note;
        BTNodeView _root;
        double _now;
        /// <summary>
        /// Frame of the root's last tick, set by Refresh; -1 until then, which makes OnPath false
        /// for every node.
        /// </summary>
        long _pathFrame = -1;
        bool _follow;
        float _zoom = 1f;
        /// <summary>
        /// True until the view has been started on a real layout, and set again whenever FitToView
        /// had nothing to fit.
        /// </summary>
        bool _fitPending = true;

        public BTViewer()
        {
            name = "BTViewer";
            AddToClassList("bt-viewer");
            style.flexGrow = 1;
            _note = new Label { name = "BTNote" };
            _note.AddToClassList("bt-note");
            Add(_note);

            var toolbar = new VisualElement { name = "BTToolbar", style = {
                flexDirection = FlexDirection.Row, alignItems = Align.Center,
                flexShrink = 0f, marginTop = 2, marginBottom = 2 } };
            // Each step scales zoom by 1.25 around the viewport centre; ZoomAt clamps the result.
            toolbar.Add(ToolButton("-", () => ZoomAt(ViewCenter, _zoom / 1.25f)));
            toolbar.Add(ToolButton("+", () => ZoomAt(ViewCenter, _zoom * 1.25f)));
            toolbar.Add(ToolButton("맞춤", () =>
            {
                // Re-wrap to the panel shape first: the best column count
                // depends on panel size.
                if (_root != null && BestColumns() != Columns) SetTree(_root);
                FitToView();
            }));
            toolbar.Add(ToolButton("100%", () => ZoomAt(ViewCenter, 1f)));
            _followButton = ToolButton("", () => Follow = !Follow);
            toolbar.Add(_followButton);
            _zoomLabel = new Label { style = { fontSize = 12, marginLeft = 6,
                color = new Color(0.8f, 0.82f, 0.9f) } };
            toolbar.Add(_zoomLabel);
            Add(toolbar);

            _viewport = new VisualElement { name = "BTViewport" };
            _viewport.style.flexGrow = 1;
            _viewport.style.overflow = Overflow.Hidden;
            _viewport.style.minHeight = 120;
            Add(_viewport);

            // The canvas ignores picking so drags that start over boxes still reach the viewport
            // handlers.
            _canvas = new VisualElement { name = "BTCanvas", pickingMode = PickingMode.Ignore };
            _canvas.style.position = Position.Absolute;
            _canvas.style.left = 0;
            _canvas.style.top = 0;
            // A top-left origin makes scaling grow from the canvas origin, matching the pan + c *
            // zoom maths in ZoomAt and ViewPositionOf.
            _canvas.style.transformOrigin = new TransformOrigin(0, 0, 0);
            _viewport.Add(_canvas);

            _viewport.RegisterCallback<WheelEvent>(OnWheel);
            _viewport.RegisterCallback<PointerDownEvent>(OnPointerDown);
            _viewport.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            _viewport.RegisterCallback<PointerUpEvent>(OnPointerUp);
            _viewport.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Skips layout passes before the viewport has real size; BestColumns and StartView
                // both need it.
                if (_viewport.layout.width <= 1f) return;
                // A resized panel may need the tree rewrapped into the shape
                // that fits it best.
                if (_root != null && BestColumns() != Columns) { SetTree(_root); return; }
                // Start the view on first real layout, and keep a fitted
                // tree fitted when the panel is resized.
                if (_fitPending || AutoFit) { _fitPending = false; StartView(); }
            });

            Follow = true;  // button exists (Follow's setter touches it)
            // Added to the canvas before any box, so every box Layout adds later paints over the
            // curves.
            _lines = new VisualElement { name = "BTLines", pickingMode = PickingMode.Ignore };
            _lines.style.position = Position.Absolute;
            _lines.style.left = 0; _lines.style.top = 0;
            // DrawLines runs whenever this layer is marked dirty, which Refresh does on each call.
            _lines.generateVisualContent += DrawLines;
            _canvas.Add(_lines);
        }

        /// <summary>Empty-state explanation shown above the canvas.
        /// Hidden when null/empty.</summary>
        public string Note
        {
            get { return _note.text; }
            set
            {
                _note.text = value;
                // Display none takes the label out of layout, so the viewport gets its space back.
                _note.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        /// <summary>Overlay text behind the tree. Hidden when null/empty.</summary>
        Label _watermark;
        public string Watermark
        {
            get { return _watermark == null ? null : _watermark.text; }
            set
            {
                if (_watermark == null)
                {
                    _watermark = new Label { name = "PlayModeWatermark",
                        pickingMode = PickingMode.Ignore };
                    _watermark.AddToClassList("mode-watermark");
                    // Created on first set; index 0 places it before the canvas, so it draws
                    // underneath the tree.
                    _viewport.Insert(0, _watermark);   // behind everything
                }
                _watermark.text = value;
                _watermark.style.display = string.IsNullOrEmpty(value)
                    ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public BTNodeView Root { get { return _root; } }

        /// <summary>Content size of the current tree at zoom 1.</summary>
        public Vector2 CanvasSize { get; private set; }
        public VisualElement Viewport { get { return _viewport; } }
        public float Zoom { get { return _zoom; } }
        public Vector2 Pan { get { return _pan; } }

        /// <summary>True while the view is fitted to the whole tree.</summary>
        public bool AutoFit { get; private set; }

        public bool Follow
        {
            get { return _follow; }
            set
            {
                _follow = value;
                _followButton.text = value ? "따라가기: 켬" : "따라가기: 끔";
            }
        }

        /// <summary>Number of leaf columns last used to wrap broad nodes into a grid.</summary>
        public int Columns { get; private set; } = GridColumns;

        /// <summary>A node counts as "broad" -- and gets wrapped into a grid
        /// instead of spread in one horizontal row -- when it has more than
        /// this many children and none of them has any of its own.</summary>
        public const int GridThreshold = 6, GridColumns = 5;

        /// <summary>Fit ratio at or above which a new view opens fitted;
        /// below it the tree starts at 100%.</summary>
        public const float MinReadableFit = 0.55f;
        // Set only while Measure tries column counts: trial layouts create
        // no boxes, edges or groups.
        bool _measuring;
        // Wrapped-grid rows stack tighter than the VGap between tree levels.
        public const float GridVGap = 10f;

        /// <summary>
        /// FitToView and ZoomAt clamp to these; StartView sets 100% directly.
        /// </summary>
        public const float MinZoom = 0.1f, MaxZoom = 2.5f;
        /// <summary>Seconds a node stays glowing after it last ticked.</summary>
        public const double GlowSeconds = 0.4;

        /// <summary>
        /// Shared toolbar styling; not focusable, so clicks don't take keyboard focus.
        /// </summary>
        static Button ToolButton(string text, Action click)
        {
            var button = new Button(click) { text = text, focusable = false };
            button.style.fontSize = 13;
            button.style.minWidth = 28;
            button.style.height = 22;
            button.style.paddingLeft = button.style.paddingRight = 6;
            button.style.marginLeft = button.style.marginRight = 2;
            button.style.color = new Color(0.92f, 0.94f, 1f);
            button.style.backgroundColor = new Color(0.22f, 0.25f, 0.33f);
            button.style.unityTextAlign = TextAnchor.MiddleCenter;
            return button;
        }

        Vector2 ViewCenter
        {
            get { return new Vector2(_viewport.layout.width * 0.5f, _viewport.layout.height * 0.5f); }
        }

        /// <summary>
        /// Pushes _pan and _zoom to the canvas and shows the zoom as a whole percentage.
        /// </summary>
        void ApplyTransform()
        {
            _canvas.style.translate = new Translate(_pan.x, _pan.y, 0f);
            _canvas.style.scale = new Scale(new Vector3(_zoom, _zoom, 1f));
            _zoomLabel.text = string.Format("{0:P0}", _zoom);
        }

        /// <summary>
        /// Keeps the content point under viewPoint fixed: it converts that point to content units
        /// with the old zoom, then solves for the pan at the new zoom. Example: with pan (0,0),
        /// zoom 1 and point (100,50), the content point is (100,50). At zoom 2 the pan becomes
        /// (-100,-50), so (100,50) stays put. Any manual zoom ends AutoFit.
        /// </summary>
        public void ZoomAt(Vector2 viewPoint, float zoom)
        {
            zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
            var content = (viewPoint - _pan) / _zoom;
            AutoFit = false;
            _zoom = zoom;
            _pan = viewPoint - content * _zoom;
            ApplyTransform();
        }

        /// <summary>
        /// Opens fitted when the fit ratio is at least MinReadableFit, else at 100% from the top.
        /// Example: a 1200x300 canvas in a 600x400 viewport fits at 0.5, so it opens at 100% with
        /// pan.x = 300 - 600 = -300, showing the middle of the tree. An empty canvas gives fit 0
        /// and also opens at 100%.
        /// </summary>
        void StartView()
        {
            float w = _viewport.layout.width;
            float h = _viewport.layout.height;
            float fit = CanvasSize.x > 0f && w > 1f && h > 1f
                ? Mathf.Min(w / CanvasSize.x, h / CanvasSize.y, 1f) : 0f;
            if (fit >= MinReadableFit) { FitToView(); return; }
            AutoFit = false;
            _zoom = 1f;
            _pan = new Vector2(_viewport.layout.width * 0.5f - CanvasSize.x * 0.5f, 0f);
            // Yields the same value as the line above; for a canvas wider than the viewport, that
            // line's negative pan already shows the central slice.
            if (CanvasSize.x <= _viewport.layout.width)
                _pan.x = (_viewport.layout.width - CanvasSize.x) * 0.5f;
            ApplyTransform();
        }

        public void FitToView()
        {
            float w = _viewport.layout.width;
            float h = _viewport.layout.height;
            // With no tree or no layout yet, the fit is deferred to the next GeometryChanged pass.
            if (CanvasSize.x <= 0f || float.IsNaN(w) || w < 1f || h < 1f)
            {
                _fitPending = true;
                return;
            }
            // The fit is capped at 1 so small trees are not enlarged. Example: an 800x200 canvas
            // in a 400x300 viewport gives zoom 0.5 and pan (0, 100).
            _zoom = Mathf.Clamp(Mathf.Min(w / CanvasSize.x, h / CanvasSize.y, 1f), MinZoom, MaxZoom);
            _pan = new Vector2((w - CanvasSize.x * _zoom) * 0.5f,
                Mathf.Max(0f, (h - CanvasSize.y * _zoom) * 0.5f));
            AutoFit = true;
            ApplyTransform();
        }

        /// <summary>Centre of a node's box in viewport coordinates.</summary>
        public Vector2 ViewPositionOf(BTNodeView n)
        {
            // Reads the inline left/top that Layout set; nodes without a box give zero.
            if (!_boxes.TryGetValue(n, out var box)) return Vector2.zero;
            var local = new Vector2(box.style.left.value.value + NodeWidth / 2f,
                box.style.top.value.value + NodeHeight / 2f);
            return _pan + local * _zoom;
        }

        void OnWheel(WheelEvent e)
        {
            // A positive wheel delta zooms out by 1/1.15, anchored at the mouse; stopping
            // propagation keeps the wheel from reaching parent elements.
            ZoomAt(e.localMousePosition, _zoom * (e.delta.y > 0f ? 1f / 1.15f : 1.15f));
            e.StopPropagation();
        }

        void OnPointerDown(PointerDownEvent e)
        {
            _dragging = true;
            _dragStart = e.localPosition;
            _panStart = _pan;
            // Capture keeps move and up events on the viewport even when the pointer leaves it.
            _viewport.CapturePointer(e.pointerId);
        }

        void OnPointerMove(PointerMoveEvent e)
        {
            if (!_dragging || !_viewport.HasPointerCapture(e.pointerId)) return;
            var delta = (Vector2)e.localPosition - _dragStart;
            // A real drag takes the view over from Follow and the fit.
            if (delta.sqrMagnitude > 9f && Follow) Follow = false;
            if (delta.sqrMagnitude > 9f) AutoFit = false;
            _pan = _panStart + delta;
            ApplyTransform();
        }

        void OnPointerUp(PointerUpEvent e)
        {
            _dragging = false;
            if (_viewport.HasPointerCapture(e.pointerId))
                _viewport.ReleasePointer(e.pointerId);
        }

        /// <summary>Deepest node on the current run path, skipping failed
        /// children and conditions.</summary>
        public BTNodeView FocusNode()
        {
            // Starts at the root and, at each level, takes the first child that ticked in the
            // root's last frame, did not fail and is not a Condition. It returns the deepest node
            // reached, the root itself when no child qualifies, and null only when there is no
            // tree.
            for (var node = _root; node != null;)
            {
                BTNodeView next = null;
                foreach (var child in node.Children)
                {
                    if (child.LastTickFrame == _pathFrame
                        && child.Status != BTStatus.Failure
                        && child.Kind != BTNodeKind.Condition)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return node;
                node = next;
            }
            return null;
        }

        public void SetTree(BTNodeView root)
        {
            _root = root;
            // Old boxes leave the canvas; the lines layer stays and is repainted from the cleared
            // lists.
            foreach (var box in _boxes.Values) box.RemoveFromHierarchy();
            _boxes.Clear();
            _edges.Clear();
            _groups.Clear();
            if (root == null) return;

            // Before the first real layout the previous Columns is kept; the GeometryChanged
            // handler rewraps once the width is known.
            if (_viewport.layout.width > 1f) Columns = BestColumns();
            // A non-trial Measure builds the boxes, edges and groups as a side effect.
            CanvasSize = Measure(root, Columns, false);
            _canvas.style.width = CanvasSize.x;
            _canvas.style.height = CanvasSize.y;
            _lines.style.width = CanvasSize.x;
            _lines.style.height = CanvasSize.y;
            if (_viewport.layout.width > 1f) { StartView(); return; }
            _fitPending = true;
        }

        Vector2 Measure(BTNodeView root, int columns, bool measureOnly)
        {
            // Runs Layout from leafX 0 and turns its extents into a size. Example: three leaves
            // under one parent give leafX 426 and maxDepth 1, so the size is 440 x 138. Trial mode
            // suppresses box creation, and finally restores Columns and the flag even if Layout
            // throws.
            int previous = Columns;
            Columns = columns;
            _measuring = measureOnly;
            float leafX = 0f, maxDepth = 0f;
            try
            {
                Layout(root, 0, ref leafX, ref maxDepth);
            }
            finally
            {
                _measuring = false;
                if (measureOnly) Columns = previous;
            }
            return new Vector2(leafX - HGap + 2 * Pad,
                (maxDepth + 1) * (NodeHeight + VGap) - VGap + 2 * Pad);
        }

        /// <summary>Column count whose layout fits the viewport at the largest zoom.</summary>
        int BestColumns()
        {
            // Tries 10 down to 2 columns. A count replaces the best only when its fit is higher by
            // more than 0.001, so ties keep the larger count. Because fit is capped at 1, when
            // several counts fit at 100%, 10 wins.
            float w = _viewport.layout.width;
            float h = _viewport.layout.height;
            if (_root == null || w <= 1f || h <= 1f) return Columns;
            int best = Columns;
            float bestFit = -1f;
            for (int cols = 10; cols >= 2; cols--)
            {
                var size = Measure(_root, cols, true);
                float fit = Mathf.Min(w / size.x, h / size.y, 1f);
                if (fit > bestFit + 0.001f) { bestFit = fit; best = cols; }
            }
            return best;
        }

        float Layout(BTNodeView n, int depth, ref float leafX, ref float maxDepth)
        {
            // maxDepth is a float because wrapped grids add fractional levels.
            maxDepth = Mathf.Max(maxDepth, depth);
            float x;
            // Broad only with more than GridThreshold children, all of them leaves.
            bool broad = n.Children.Count > GridThreshold;
            foreach (var child in n.Children)
                if (child.Children.Count > 0) broad = false;

            if (broad)
            {
                // Ceiling division: 13 children at 5 columns give 3 rows.
                int rows = (n.Children.Count + Columns - 1) / Columns;
                float left = leafX;
                float top = Pad + (depth + 1) * (NodeHeight + VGap);
                for (int k = 0; k < n.Children.Count && !_measuring; k++)
                {
                    var child = n.Children[k];
                    var box = MakeBox(child);
                    // Row-major placement: child 7 at 5 columns lands in column 2, row 1.
                    box.style.left = Pad + left + k % Columns * (NodeWidth + HGap);
                    box.style.top = top + k / Columns * (NodeHeight + GridVGap);
                    _canvas.Add(box);
                    _boxes[child] = box;
                }
                // 13 children at 5 columns span 5 * 142 - 10 = 700 units, and the grid takes that
                // much of leafX.
                float width = Math.Min(Columns, n.Children.Count) * (NodeWidth + HGap) - HGap;
                leafX += width + HGap;
                // Extra grid rows are converted into tree levels so Measure's height formula
                // covers them: 2 extra rows are 2 * 50 / 74, about 1.35 levels.
                float extraRows = (rows - 1) * (NodeHeight + GridVGap) / (NodeHeight + VGap);
                maxDepth = Mathf.Max(maxDepth, depth + 1 + extraRows);
                // Centres the parent over the grid.
                x = left + (width - NodeWidth) * 0.5f;
                if (!_measuring)
                    _groups.Add((n, Pad + left, Pad + left + width, top - VGap * 0.4f));
            }
            else if (n.Children.Count == 0)
            {
                // Each leaf takes the next slot along leafX, so leaves never overlap.
                x = leafX;
                leafX += NodeWidth + HGap;
            }
            else
            {
                float first = 0f, last = 0f;
                for (int i = 0; i < n.Children.Count; i++)
                {
                    // Children lay out first; the parent is then centred between its first and
                    // last child.
                    float cx = Layout(n.Children[i], depth + 1, ref leafX, ref maxDepth);
                    if (i == 0) first = cx;
                    last = cx;
                    if (!_measuring) _edges.Add((n, n.Children[i]));
                }
                x = (first + last) * 0.5f;
            }

            // In trial mode only the x is returned; no box is made for the node.
            if (_measuring) return x;
            var own = MakeBox(n);
            own.style.left = Pad + x;
            own.style.top = Pad + depth * (NodeHeight + VGap);
            _canvas.Add(own);
            _boxes[n] = own;
            return x;
        }

        static VisualElement MakeBox(BTNodeView n)
        {
            var box = new VisualElement { name = "bt-" + n.Name };
            box.AddToClassList("bt-node");
            // A class per kind lets the stylesheet style each kind differently.
            box.AddToClassList("bt-" + n.Kind.ToString().ToLowerInvariant());
            box.style.position = Position.Absolute;
            box.style.width = NodeWidth;
            box.style.height = NodeHeight;
            var kind = new Label(KindLabel(n.Kind));
            kind.AddToClassList("bt-kind");
            var title = new Label(n.Name);
            title.AddToClassList("bt-title");
            box.Add(kind);
            box.Add(title);
            return box;
        }

        static string KindLabel(BTNodeKind k)
        {
            switch (k)
            {
                case BTNodeKind.Selector: return "? 선택";
                case BTNodeKind.Sequence: return "→ 순서";
                case BTNodeKind.Condition: return "조건";
                case BTNodeKind.Action: return "행동";
                default: return "데코레이터";
            }
        }

        public VisualElement BoxFor(BTNodeView n)
        {
            return _boxes.TryGetValue(n, out var box) ? box : null;
        }

        /// <summary>
        /// Glow is 1 right after a tick and fades linearly to 0 over GlowSeconds: 0.1 s after a
        /// tick it is 0.75. A negative tick time means the node never ticked.
        /// </summary>
        public float Glow(BTNodeView n)
        {
            if (n.LastTickTime < 0) return 0f;
            return Mathf.Clamp01((float)(1.0 - (_now - n.LastTickTime) / GlowSeconds));
        }

        public bool OnPath(BTNodeView n)
        {
            return _pathFrame >= 0 && n.LastTickFrame == _pathFrame;
        }

        public static Color StatusColor(BTStatus s)
        {
            switch (s)
            {
                case BTStatus.Running: return Running;
                case BTStatus.Success: return Success;
                case BTStatus.Failure: return Failure;
                default: return Idle;
            }
        }

        /// <summary>
        /// Needs a time on the same clock as LastTickTime; with no tree it does nothing.
        /// </summary>
        public void Refresh(double now)
        {
            if (_root == null) return;
            _now = now;
            _pathFrame = _root.LastTickFrame;

            // Follow eases the focused node toward the viewport centre.
            if (Follow && !AutoFit && !_dragging && _viewport.layout.width > 1f)
            {
                var focus = FocusNode();
                if (focus != null && _boxes.ContainsKey(focus))
                {
                    // The pan that would put the focus centre at the viewport centre. Each Refresh
                    // closes 20% of the remaining gap, so the easing speed depends on how often
                    // Refresh is called.
                    var want = ViewCenter - (ViewPositionOf(focus) - _pan);
                    _pan = Vector2.Lerp(_pan, want, 0.2f);
                    ApplyTransform();
                }
            }

            foreach (var kv in _boxes)
            {
                var n = kv.Key; var box = kv.Value; float g = Glow(n);
                var sc = StatusColor(n.Status);
                // At full glow the background is 55% status colour and 45% idle; it fades back as
                // the glow drops.
                box.style.backgroundColor = Color.Lerp(Idle, sc * 0.55f + Idle * 0.45f, g);
                var bc = Color.Lerp(LineIdle, sc, g);
                box.style.borderTopColor = bc;
                box.style.borderBottomColor = bc;
                box.style.borderLeftColor = bc;
                box.style.borderRightColor = bc;
                // The run path reads solid; everything off it stays a thin frame.
                float bw = OnPath(n) ? 3f : 1f;
                box.style.borderTopWidth = bw;
                box.style.borderBottomWidth = bw;
                box.style.borderLeftWidth = bw;
                box.style.borderRightWidth = bw;
            }
            // Repaints the curves so their colours match this refresh.
            _lines.MarkDirtyRepaint();
        }

        void DrawLines(MeshGenerationContext mgc)
        {
            var p = mgc.painter2D;
            p.lineCap = LineCap.Round;
            // Wrapped grids: a stem from the parent down to a bar above its rows.
            foreach (var group in _groups)
            {
                // Draws a stem from the parent's bottom centre down to the bar; only the stem
                // shows the path state.
                if (!_boxes.TryGetValue(group.node, out var parent)) continue;
                bool onPath = OnPath(group.node);
                p.strokeColor = onPath ? Color.Lerp(LineIdle, StatusColor(group.node.Status), 0.7f) : LineIdle;
                p.lineWidth = onPath ? 4f : 1.5f;
                float px = parent.style.left.value.value + NodeWidth / 2f;
                float py = parent.style.top.value.value + NodeHeight;
                p.BeginPath();
                p.MoveTo(new Vector2(px, py));
                p.LineTo(new Vector2(px, group.y));
                p.Stroke();
                // The bar itself always stays thin and idle.
                p.lineWidth = 1.5f;
                p.strokeColor = LineIdle;
                p.BeginPath();
                p.MoveTo(new Vector2(group.left, group.y));
                p.LineTo(new Vector2(group.right, group.y));
                p.Stroke();
            }
            foreach (var e in _edges)
            {
                if (!_boxes.TryGetValue(e.parent, out var a) || !_boxes.TryGetValue(e.child, out var b)) continue;
                // Curves run from the parent's bottom centre to the child's top centre.
                var from = new Vector2(a.resolvedStyle.left + NodeWidth / 2f, a.resolvedStyle.top + NodeHeight);
                var to = new Vector2(b.resolvedStyle.left + NodeWidth / 2f, b.resolvedStyle.top);
                bool onPath = OnPath(e.child);
                float g = Glow(e.child);
                // On-path edges stay at least 60% toward the status colour even after the glow
                // fades.
                p.strokeColor = onPath ? Color.Lerp(LineIdle, StatusColor(e.child.Status), Mathf.Max(0.6f, g)) : LineIdle;
                p.lineWidth = onPath ? 4f : 1.5f;
                p.BeginPath();
                p.MoveTo(from);
                float midY = (from.y + to.y) / 2f;
                // Both control points at mid height give an S-shaped vertical connector.
                p.BezierCurveTo(new Vector2(from.x, midY), new Vector2(to.x, midY), to);
                p.Stroke();
            }
        }
    }
}
