using System.IO;
using UnityEngine;

namespace SF2AI.Core
{
    /// <summary>
    /// Locates the project root (the directory holding Config/, roms/, tools/, ...),
    /// no matter whether running inside the Unity Editor or in a standalone build.
    ///
    /// Resolution order:
    ///   1. "-root" command line argument
    ///   2. the SF2AI_ROOT environment variable
    ///   3. walking up from Application.dataPath looking for Config/ram_map.json
    /// </summary>
    public static class ProjectPaths
    {
        /// <summary>
        /// Resolved on first access and cached; OverrideRoot replaces it.
        /// </summary>
        static string _root;

        public static string Root
        {
            get { return _root ?? (_root = ResolveRoot()); }
        }

        /// <summary>
        /// The derived paths rebuild from Root on each call, so an override also changes paths
        /// built after it.
        /// </summary>
        public static string Config => Path.Combine(Root, "Config");
        public static string RamMapFile => Path.Combine(Config, "ram_map.json");
        public static string Roms => Path.Combine(Root, "roms");
        public static string Cores => Path.Combine(Root, "cores");
        public static string Tools => Path.Combine(Root, "tools");
        public static string States => Path.Combine(Root, "States");
        public static string Models => Path.Combine(Root, "Models");
        public static string Training => Path.Combine(Root, "Training");  // exchange data (experiences etc.)

        public static void OverrideRoot(string root)
        {
            _root = root;
        }

        static string ResolveRoot()
        {
            var args = System.Environment.GetCommandLineArgs();
            // The loop stops one short, so args[i + 1] always exists. A missing directory falls
            // through to the next source.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-root" && Directory.Exists(args[i + 1]))
                    return Path.GetFullPath(args[i + 1]);
            }

            string env = System.Environment.GetEnvironmentVariable("SF2AI_ROOT");
            if (!string.IsNullOrEmpty(env) && Directory.Exists(env))
                return Path.GetFullPath(env);

            // The parent of the data folder, or the working directory when dataPath has no parent.
            string start = Directory.GetParent(Application.dataPath)?.FullName
                           ?? Directory.GetCurrentDirectory();

            // Walk up looking for the ram_map so a relocated checkout still resolves.
            var dir = new DirectoryInfo(start);
            // Walks up to the filesystem root.
            while (dir != null)
            {
                string marker = Path.Combine(dir.FullName, "Config", "ram_map.json");
                if (File.Exists(marker)) return dir.FullName;
                dir = dir.Parent;
            }

            // Fall back to the Unity project root (one level above Assets/).
            return start;
        }
    }
}
