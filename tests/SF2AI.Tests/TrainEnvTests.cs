using System.Collections.Generic;
using System.IO;
using System.Linq;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Core.Training;
using SF2AI.Emulation.MameBridge;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>
    /// The headless training environment (-mode train-env) on the stand-in MAME: the program started
    /// as the trainer starts it, with the environment arguments the training service hands the trainer.
    /// </summary>
    public class TrainEnvTests
    {
        /// <summary>The stage-1 start and the practice versus start, made with the bridge when missing.</summary>
        static void EnsureStates()
        {
            var map = RamMap.LoadDefault();
            string stage = Path.Combine(ProjectPaths.States, "ryu", "stage01.state");
            string vs = Path.Combine(ProjectPaths.States, "vs", "ryu_vs_ryu.state");
            if (!File.Exists(stage))
            {
                using var emu = new MameBridgeEmulator(map);
                var (ok, message) = StageStartMaker.Make(emu, () => { }, "ryu", map.CharIds["ryu"], stage);
                Assert.True(ok, message);
            }
            if (!File.Exists(vs))
            {
                using var emu = new MameBridgeEmulator(map);
                var (ok, message) = VersusStartMaker.Make(emu, () => { }, p => emu.SetButtons(1, p), map.CharIds["ryu"], map.CharIds["ryu"], vs);
                Assert.True(ok, message);
            }
        }

        /// <summary>A two-second benchmark run of the environment; returns its exit code and log.</summary>
        static (int Code, string Log) Run(TrainingPreset preset, string dir)
        {
            var args = new List<string> { "-batchmode", "-nographics" };
            args.AddRange(TrainingConfigWriter.EnvArgs(preset, "ryu", Path.Combine(dir, "sf2_stats.csv")));
            if (preset.Practice)
                args.AddRange(new[] { "-practice-config", Path.Combine(ProjectPaths.Config, "fighting", "basic_practice.json"),
                    "-practice-progress", Path.Combine(dir, "basic_progress.json"), "-practice-stop-file", Path.Combine(dir, "stop") });
            args.AddRange(new[] { "-root", SF2AIProgram.Repo, "-bench-seconds", "2" });
            return SF2AIProgram.Run(60, args.ToArray());
        }

        static string[][] Rows(string path) =>
            File.ReadAllLines(path).Skip(1).Select(l => l.Split(',')).ToArray();

        [Fact]
        public void BenchRunsOfStagePoolAndPracticeEnvironmentsWriteTheirStats()
        {
            EnsureStates();
            var pool = Directory.CreateTempSubdirectory("sf2ai_trainenv_").FullName;
            var practice = Directory.CreateTempSubdirectory("sf2ai_trainenv_").FullName;
            try
            {
                // Two stage-pool environments from a new preset's defaults (BT tasks).
                var (code, log) = Run(new TrainingPreset { Envs = 2 }, pool);
                Assert.True(code == 0, log);
                Assert.Contains("[SF2AI] bench envs=2 mode=parallel", log);
                var stats = Rows(Path.Combine(pool, "sf2_stats.csv"));
                Assert.Equal(new[] { "0", "1" }, stats.Select(r => r[1]).Distinct().OrderBy(x => x));
                Assert.All(stats, r => Assert.Equal(4, r.Length));
                Assert.Contains(stats, r => r[2] == "SF2/StartStage");
                // Match rows follow only once a match ends, which a loaded machine may not reach in two seconds.
                Assert.StartsWith("time,env,env_decisions,mode,", File.ReadLines(Path.Combine(pool, "matches.csv")).First());
                Assert.All(Rows(Path.Combine(pool, "matches.csv")), r => Assert.Contains(r[8], new[] { "win", "loss", "timeout", "ending" }));
                Assert.True(Rows(Path.Combine(pool, "tasks.csv")).Length > 0);
                Assert.False(File.Exists(Path.Combine(pool, "practice.csv")));

                // One basic-practice environment: lesson rows, practice stats and the lesson progress.
                (code, log) = Run(new TrainingPreset { Envs = 1, PracticeMode = "attack" }, practice);
                Assert.True(code == 0, log);
                stats = Rows(Path.Combine(practice, "sf2_stats.csv"));
                Assert.Contains(stats, r => r[1] == "0" && r[2].StartsWith("SF2/Practice/attack_"));
                var lessons = Rows(Path.Combine(practice, "practice.csv"));
                Assert.Contains(lessons, r => r[7] == "attempt_start");
                var progress = BasicPracticeProgress.Load(Path.Combine(practice, "basic_progress.json"));
                Assert.True(progress.QueueMode);
                Assert.Single(progress.Environments);
                Assert.True(progress.Lessons.Sum(l => l.Successes + l.Failures) > 0);
            }
            finally
            {
                Directory.Delete(pool, true);
                Directory.Delete(practice, true);
            }
        }
    }
}
