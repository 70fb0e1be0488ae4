using System;
using System.Diagnostics;
using System.IO;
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
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(d.FullName, "SF2AI.sln"))) d = d.Parent;
                return d.FullName;
            }
        }

        public static string Exe => Path.Combine(Repo, "Player", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "SF2AI");

        /// <summary>Runs the program to its end; returns the exit code and what it logged.</summary>
        public static (int Code, string Log) Run(int timeoutSeconds, params string[] args)
        {
            var psi = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = Repo };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            var log = p.StandardOutput.ReadToEndAsync();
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
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(dir, "shot.png"))[..4]);
            var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of csv=p=0 {mp4}") { RedirectStandardOutput = true });
            probe.WaitForExit();
            Assert.True(int.Parse(probe.StandardOutput.ReadToEnd().Trim()) >= 5);
        }
    }
}
