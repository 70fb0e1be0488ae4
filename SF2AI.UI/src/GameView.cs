/*
 * Shows a frame texture as a letterboxed 4:3 picture inside a black view, with a text label drawn
 * over it. Assigning Source moves the update handler from the old source to the new one and draws
 * the new source's current frame at once. After that, every update re-reads the frame. Whenever
 * the view's geometry changes, FitRect computes a whole-pixel rect and Fit writes it into the
 * inner element's absolute position and size.
 */
using SF2AI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// Renders the latest frame from an IFrameSource.
    public sealed class GameView : VisualElement
    {
        public const float DisplayAspect = 4f / 3f;

        readonly VisualElement _screen;
        readonly Label _overlay;
        IFrameSource _source;
        /// <summary>
        /// This is the texture currently set as the screen background, or null. OnFrame uses it to
        /// skip re-setting the background when the source hands back the same texture object.
        /// </summary>
        Texture2D _shown;

        public GameView()
        {
            name = "GameView";
            AddToClassList("game-view");
            style.flexGrow = 1;
            style.backgroundColor = Color.black;
            style.overflow = Overflow.Hidden;

            // The actual screen, sized and positioned as a 4:3 rectangle centered in the view. The
            // frame texture is stretched over it with point filtering to keep the pixels sharp.
            _screen = new VisualElement { name = "GameScreen" };
            _screen.AddToClassList("game-screen");
            _screen.style.position = Position.Absolute;
            _screen.style.backgroundColor = Color.black;
            _screen.style.unityBackgroundImageTintColor = Color.white;
            _screen.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Length)
            {
                x = new Length(100, LengthUnit.Percent),
                y = new Length(100, LengthUnit.Percent)
            };
            Add(_screen);

            _overlay = new Label { name = "GameOverlay" };
            _overlay.AddToClassList("game-overlay");
            _screen.Add(_overlay);

            // Layout sizes exist only after a layout pass, so the screen is re-fitted every time
            // this element's geometry changes rather than once in the constructor.
            RegisterCallback<GeometryChangedEvent>(_ => Fit());
        }

        public VisualElement Screen => _screen;
        public Texture2D ShownTexture => _shown;
        public string OverlayText { get => _overlay.text; set => _overlay.text = value; }

        public IFrameSource Source
        {
            get => _source;
            set
            {
                if (_source != null) _source.FrameUpdated -= OnFrame;
                _source = value;
                if (_source != null) _source.FrameUpdated += OnFrame;
                // This runs even when the value is null, which clears the background and _shown so
                // the previous source's frame is not left on screen.
                OnFrame();
            }
        }

        void OnFrame()
        {
            var tex = _source?.Frame;
            if (tex == null)
            {
                _screen.style.backgroundImage = StyleKeyword.None;
                _shown = null;
                return;
            }
            // This sets the filter mode on the source's own texture object, so other users of that
            // texture also see point filtering.
            if (tex.filterMode != FilterMode.Point) tex.filterMode = FilterMode.Point;
            if (_shown != tex)
            {
                _screen.style.backgroundImage = new StyleBackground(tex);
                _shown = tex;
            }
            // The repaint happens even when the texture object is unchanged, so new content
            // written into the same texture still gets drawn.
            _screen.MarkDirtyRepaint();
        }

        /// Centers the 4:3 screen. Fractional pixels blur a pixel-art image, so the rect is floored.
        public static Rect FitRect(float width, float height, float aspect = DisplayAspect)
        {
            // Zero or negative space, as before the first layout, gives an empty rect.
            if (width <= 0 || height <= 0) return new Rect(0, 0, 0, 0);
            float w = width, h = width / aspect;
            // The fit is width-limited first and falls back to height-limited if the height
            // overflows. For example, 1000×600 gives h 750 > 600, so h becomes 600 and w 800, and
            // the rect is (100, 0, 800, 600).
            if (h > height) { h = height; w = height * aspect; }
            return new Rect(Mathf.Floor((width - w) * 0.5f), Mathf.Floor((height - h) * 0.5f), Mathf.Floor(w), Mathf.Floor(h));
        }

        void Fit()
        {
            var r = FitRect(layout.width, layout.height);
            _screen.style.left = r.x; _screen.style.top = r.y;
            _screen.style.width = r.width; _screen.style.height = r.height;
        }
    }
}
