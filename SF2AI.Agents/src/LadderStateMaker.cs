/*
 * Counts each character's ladder start states on disk and launches one Python child process to
 * create them for characters that are missing some. Only one process runs at a time; _proc and
 * _chars hold it and its targets for Running and StatusText. The process is tied to a job object
 * so it does not outlive the host.
 */
using System;
using System.IO;
using System.Linq;
using SF2AI.Core;
using SF2AI.Core.Training;
using SF2AI.Emulation.MameBridge;
using UnityEngine;

namespace SF2AI.Agents
{
    /// <summary>
    /// 단계별 자래 대전 시작 스테이트(캐릭터당 64장: 상대 8명 × 1~8스테이지)를
    /// scripts/make_ladder_states.py 로 만듭니다. 코어 하나에 캐릭터 하나로 병렬로 돌립니다.
    /// </summary>
    public static class LadderStateMaker
    {
        public static readonly string[] Characters = { "ryu", "ken", "honda", "chunli", "blanka",
            "zangief", "guile", "dhalsim", "balrog", "vega", "sagat", "bison" };
        /// <summary>
        /// A character is complete once Count reaches this number.
        /// </summary>
        public const int PerCharacter = 64;

        static string[] _chars = Array.Empty<string>();
        static System.Diagnostics.Process _proc;

        public static bool Running => _proc != null && !_proc.HasExited;

        /// <summary>
        /// A missing ladder folder counts as 0 states.
        /// </summary>
        public static int Count(string character) =>
            Directory.Exists(Path.Combine(ProjectPaths.States, character, "ladder"))
                ? CountStates(character) : 0;

        /// <summary>
        /// Looks for one file per roster code and stage from 1 to 8, named like
        /// stage03_&lt;code&gt;.state.
        /// </summary>
        static int CountStates(string character)
        {
            var n = 0;
            foreach (var code in LadderProgress.Roster)
                for (var s = 1; s <= 8; s++)
                    if (File.Exists(Path.Combine(ProjectPaths.States, character, "ladder",
                        $"stage{s:00}_{code}.state"))) n++;
            return n;
        }

        public static string[] Missing() => Characters.Where(c => Count(c) < PerCharacter).ToArray();

        /// <summary>코어 하나에 캐릭터 하나로 병렬 생성을 시작합니다. only를 주면 그 캐릭터만.</summary>
        public static bool Start(out string message, System.Collections.Generic.IEnumerable<string> only = null)
        {
            // A second start is refused while the earlier process is still alive.
            if (Running) { message = $"이미 만드는 중: {string.Join(", ", _chars)}"; return false; }
            // Names passed in are kept only if they are known characters that are still
            // incomplete; with no names given, every incomplete character is used.
            var targets = (only ?? Missing()).Where(c => Characters.Contains(c) && Count(c) < PerCharacter).ToArray();
            if (targets.Length == 0)
            {
                message = "모든 캐릭터의 단계별 대전 스테이트가 있습니다";
                return false;
            }
            var py = Path.Combine(ProjectPaths.Tools, "venv", "Scripts", "python.exe");
            var script = Path.Combine(ProjectPaths.Training, "scripts", "make_ladder_states.py");
            if (!File.Exists(py) || !File.Exists(script))
            {
                message = $"Python 가상환경이나 스크립트가 없습니다: {(File.Exists(py) ? script : py)}";
                return false;
            }
            // The arguments are the quoted script path, then "all", then the target characters
            // separated by spaces.
            _proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(py,
                $"\"{script}\" all {string.Join(" ", targets)}")
            {
                WorkingDirectory = ProjectPaths.Root,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // Unity가 꺼지면 주인 없이 코어가 돌지 않도록 작업 개체에 묶습니다.
            if (_proc != null) ChildProcessJob.Add(_proc);
            _chars = targets;
            message = $"만드는 중: {string.Join(", ", targets)} (코어 하나에 캐릭터 하나, 캐릭터당 약 12분)";
            // Process.Start can return null; false is then returned.
            return _proc != null;
        }

        public static string StatusText()
        {
            // Each character shows its current count out of 64; the list of characters being made
            // is added only while the process runs.
            var rows = Characters.Select(c => $"{c} {Count(c)}/{PerCharacter}");
            var suffix = Running ? $"\n만드는 중: {string.Join(", ", _chars)}" : "";
            return $"단계별 대전 시작 스테이트 (상대 8명 × 1~8스테이지)\n{string.Join("  ", rows)}{suffix}";
        }
    }
}
