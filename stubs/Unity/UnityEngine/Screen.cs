// Stand-in for UnityEngine.Screen, QualitySettings and ScreenCapture (the Unity engine can't be had here; there is no window): the
// window size and mode the player would have, starting from Unity's "-screen-width" and
// "-screen-height" options (1920x1080 without them) and changed by SetResolution and fullScreenMode.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => $"{width} x {height}";
    }

    public static class Screen
    {
        static readonly Resolution Display = new Resolution
        {
            width = int.TryParse(Application.Arg("-screen-width"), out var w) ? w : 1920,
            height = int.TryParse(Application.Arg("-screen-height"), out var h) ? h : 1080,
        };

        public static int width { get; private set; } = Display.width;
        public static int height { get; private set; } = Display.height;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        public static Resolution currentResolution => Display;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}

namespace UnityEngine
{
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>Nothing is drawn, so a screenshot is a blank PNG of the screen's size.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filename));
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(filename, tex.EncodeToPNG());
        }
    }
}
