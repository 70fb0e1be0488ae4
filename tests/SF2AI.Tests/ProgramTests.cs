/*
 * Runs the built SF2AI executable as a child process with command-line flags and environment
 * variables, then checks its exit code, the text it writes to standard output and the files it
 * leaves behind. SF2AIProgram finds the repository root and the executable path, and each test
 * calls Run and asserts on the returned log. The front-end tests take a config root from
 * AgentShellTests.AgentRoot and delete it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>The program as its user starts it: the SF2AI executable that the solution builds.</summary>
    static class SF2AIProgram
    {
        public static string Repo
        {
            get
            {
                // Walks up from the test output folder to the first directory that holds
                // SF2AI.sln.
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(d.FullName, "SF2AI.sln"))) d = d.Parent;
                return d.FullName;
            }
        }

        /// <summary>
        /// Takes the configuration folder name of the test build, which is the parent of its
        /// target-framework folder, so a Debug test run starts the Debug program.
        /// </summary>
        public static string Exe => Path.Combine(Repo, "Player", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "SF2AI");

        /// <summary>Runs the program to its end; returns the exit code and what it logged.</summary>
        public static (int Code, string Log) Run(int timeoutSeconds, params string[] args) => Run(timeoutSeconds, null, args);

        /// <summary>The same with these environment variables set for the program.</summary>
        public static (int Code, string Log) Run(int timeoutSeconds, IDictionary<string, string> env, params string[] args)
        {
            // Standard output is captured as the log, and the repository root is the working
            // directory, so relative paths inside the program resolve from there.
            var psi = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = Repo };
            foreach (var a in args) psi.ArgumentList.Add(a);
            foreach (var e in env ?? new Dictionary<string, string>()) psi.Environment[e.Key] = e.Value;
            using var p = Process.Start(psi);
            // Reading starts before the wait, so a full output pipe cannot block the program and
            // stall WaitForExit.
            var log = p.StandardOutput.ReadToEndAsync();
            // On timeout the whole process tree is killed, and the arguments go into the exception
            // message to show which run hung.
            if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(true); throw new TimeoutException(string.Join(" ", args)); }
            return (p.ExitCode, log.Result);
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void ProgramStartsTheLauncherAndQuitsWhenAsked()
        {
            var (code, log) = SF2AIProgram.Run(60, "-batchmode", "-quit-after", "1");
            Assert.Equal(0, code);
            Assert.Contains("[SF2AI] mode=launcher", log);
            Assert.Contains("[SF2AI] screen: MainMenu", log);
        }

        [Fact]
        public void RecordAndScreenshotWriteTheirFiles()
        {
            var dir = Directory.CreateTempSubdirectory("sf2ai-capture").FullName;
            var mp4 = Path.Combine(dir, "out.mp4");
            var (code, log) = SF2AIProgram.Run(90, "-batchmode", "-record", mp4, "-record-seconds", "1", "-record-fps", "10",
                "-screenshot", Path.Combine(dir, "shot.png"), "-screenshot-at", "1", "-quit-after", "3");
            Assert.Equal(0, code);
            Assert.Contains("record done", log);
            // The first four bytes, 137 80 78 71, are the PNG file signature.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(dir, "shot.png"))[..4]);
            // ffprobe must be on PATH and prints the decoded frame count. One second at 10 fps
            // gives about 10 frames, and the test requires at least 5.
            var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of csv=p=0 {mp4}") { RedirectStandardOutput = true });
            probe.WaitForExit();
            Assert.True(int.Parse(probe.StandardOutput.ReadToEnd().Trim()) >= 5);
        }

        [Fact]
        public void DemoP1CpuQuickStartOpensTheMatchFromTheStageStartWithTheBuiltInCpuOnP2()
        {
            var (code, log) = SF2AIProgram.Run(60, "-batchmode", "-demo-p1", "cpu", "-demo-start", "quick", "-quit-after", "1");
            Assert.Equal(0, code);
            Assert.Contains("[SF2AI] screen: AiPlay", log);
            // A built-in CPU asked for on P1 is played by the BT; in a quick match P2 is the game's CPU.
            Assert.Contains("[SF2AI] controllers P1 BT (태스크 무작위: 학습 모델 없음) | P2 내장 CPU", log);
            // The quick match loads the ryu stage-one libretro state, so the expected path is
            // built from the repository root.
            Assert.Contains("[SF2AI] quick match from " + Path.Combine(SF2AIProgram.Repo, "States", "ryu", "stage01.libretro.state"), log);
        }

        [Fact]
        public void TheFrontEndIsTheAgentShellUnlessClassicIsAskedForOrSavedAndUiAgentOverridesTheSavedChoice()
        {
            string root = AgentShellTests.AgentRoot();      // the agent (its stand-in) is installed there
            // Pointing XDG_CONFIG_HOME at the temporary root makes the program read its saved
            // launcher choice from the file written below under that root.
            var env = new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = root };
            // Each call starts a fresh run with -root and -quit-after 1 plus any -ui arguments,
            // and keeps only the log.
            string Log(params string[] ui) => SF2AIProgram.Run(60, env, new[] { "-root", root, "-quit-after", "1" }.Concat(ui).ToArray()).Log;
            try
            {
                Assert.Contains("[SF2AI] screen: AgentShell", Log());
                Assert.Contains("[SF2AI] screen: MainMenu", Log("-ui", "classic"));
                // Once classic is saved, a plain run opens the main menu, but -ui agent still
                // overrides the saved choice.
                File.WriteAllText(Path.Combine(root, "unity3d", "SF2AI", "SF2AI", "launcher_ui.txt"), "classic\n");
                Assert.Contains("[SF2AI] screen: MainMenu", Log());
                Assert.Contains("[SF2AI] screen: AgentShell", Log("-ui", "agent"));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void AgentTestHooksShowTheTestDialogueAHeldRequestAndTheChosenTab()
        {
            string root = AgentShellTests.AgentRoot(), panel = Path.Combine(root, "panel.txt");
            try
            {
                // UNITY_PANEL_TEXT names the file that the asserts below read back as the panel's
                // shown text.
                var (code, _) = SF2AIProgram.Run(60, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = root, ["UNITY_PANEL_TEXT"] = panel },
                    "-root", root, "-agent-test-dialogue", "-agent-test-working", "-agent-tab", "1", "-quit-after", "3");
                Assert.Equal(0, code);
                string shown = File.ReadAllText(panel);
                Assert.Contains("에이전트 연결됨", shown);
                Assert.Contains("춘리 학습을 준비하겠습니다. 기본기 학습과 단계별 대전 중 어느 방식으로 할까요?", shown);
                Assert.Contains("화면 확인: 처리 중 표시", shown);
                Assert.Contains("보내는 중", shown);
                Assert.Contains("학습 방식", shown);        // the 학습 tab's page
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
