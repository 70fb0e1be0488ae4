using System;
using System.Collections.Generic;

namespace SF2AI.Core
{
    /// <summary>
    /// Command-line parsing for Unity apps (Player, batchmode run-task). Keys are case-insensitive.
    ///   -mode launcher|train-env|ai-play|play     which scene / mode the app boots into.
    ///   -quit-after N                             quit after N seconds (screenshots / capture).
    /// Unknown flags are kept (users define their own); a bad -mode falls back to Launcher
    /// and records the error (Launcher shows it).
    /// </summary>
    public sealed class AppArgs
    {
        /// <summary>
        /// Parsed from the process arguments on first access and cached; later Parse calls do not
        /// replace it.
        /// </summary>
        static AppArgs _current;
        public static AppArgs Current => _current ?? (_current = Parse(Environment.GetCommandLineArgs()));

        public RunMode Mode { get; private set; } = RunMode.Launcher;
        public float QuitAfterSeconds { get; private set; }
        public IReadOnlyDictionary<string, string> Values => _values;
        public IReadOnlyList<string> Errors => _errors;

        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _errors = new List<string>();

        public string Get(string key, string fallback = null) =>
            _values.TryGetValue(key, out var v) ? v : fallback;

        public static RunMode ParseMode(string s)
        {
            switch (s?.Trim().ToLowerInvariant())
            {
                case null:
                case "":
                case "launcher": return RunMode.Launcher;
                case "train-env": return RunMode.TrainEnv;
                case "ai-play": return RunMode.AiPlay;
                case "play": return RunMode.Play;
                default: throw new ArgumentException("unknown -mode '" + s + "' (launcher | train-env | ai-play | play)");
            }
        }

        /// <summary>
        /// Each "-key" token takes the next token as its value unless that one is itself a key. A
        /// trailing or valueless key maps to "", and a repeated key keeps its last value.
        /// </summary>
        public static AppArgs Parse(IReadOnlyList<string> args)
        {
            var a = new AppArgs();
            for (var i = 0; i < args.Count; i++)
            {
                var t = args[i];
                // Tokens not starting with '-' and not consumed as a value, such as the executable
                // path, are skipped.
                if (t == null || t.Length < 2 || t[0] != '-') continue;
                // All leading dashes are stripped, so "--mode" and "-mode" are the same key.
                var key = t.TrimStart('-');
                var val = i + 1 < args.Count && !IsKey(args[i + 1]) ? args[++i] : "";
                a._values[key] = val;
            }
            // A missing -mode yields Launcher. An unknown one keeps the default Launcher and
            // stores the message in Errors.
            try { a.Mode = ParseMode(a.Get("mode")); }
            catch (ArgumentException e) { a._errors.Add(e.Message); }
            var q = a.Get("quit-after");
            // An unparsable value leaves 0, and a negative one clamps to 0.
            if (q != null && float.TryParse(q, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var secs))
                a.QuitAfterSeconds = Math.Max(0f, secs);
            return a;
        }

        /// <summary>
        /// A dash followed by a digit counts as a value, so "-quit-after -5" reads -5, which then
        /// clamps to 0.
        /// </summary>
        static bool IsKey(string s) => s != null && s.Length >= 2 && s[0] == '-' && !char.IsDigit(s, 1);
    }
}
