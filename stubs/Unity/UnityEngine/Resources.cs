// Stand-in for UnityEngine's Resources, ScriptableObject and Font (the Unity engine can't be had
// here). Resources.Load<T>(path) reads <Application.dataPath>/Resources/<path>.<ext>, the plain
// files the build lays out next to the program: a style sheet from <path>.uss, panel settings from
// <path>.asset, a font from <path>.ttf or .otf. It returns null when the file is absent.
using System;
using System.IO;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public class ScriptableObject : Object { }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        /// <summary>Unity hands back a font object whichever of the names the OS has; so does this.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "");

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            var basePath = Path.Combine(Application.dataPath, "Resources", path);
            string Find(params string[] exts)
            {
                foreach (var e in exts)
                    if (File.Exists(basePath + e)) return basePath + e;
                return null;
            }
            var name = Path.GetFileName(path);
            if (systemTypeInstance == typeof(StyleSheet))
                return Find(".uss") is string uss ? new StyleSheet { name = name, Text = File.ReadAllText(uss) } : null;
            if (systemTypeInstance == typeof(PanelSettings))
                return Find(".asset") != null ? new PanelSettings { name = name } : null;
            if (systemTypeInstance == typeof(Font))
                return Find(".ttf", ".otf") != null ? new Font(name) : null;
            return null;
        }
    }
}
