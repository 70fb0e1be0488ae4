using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using SF2AI.Core.Training;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>
    /// Training as the program runs it: the SF2AI executable with -train, the trainer stand-in it starts
    /// (which starts SF2AI again as the environment), the Unity editor and taskkill stand-ins, all laid out by
    /// stubs/layout_trainer.sh. Each test works in a root of its own that links to the repository's runtime
    /// files, so its runs and models stay out of the repository.
    /// </summary>
    // Training runs load every core; they run on their own so timed tests elsewhere keep their pace.
    [CollectionDefinition("training runs", DisableParallelization = true)]
    public class TrainingRunsCollection { }

    [Collection("training runs")]
    public class TrainingTests : IDisposable
    {
        readonly string _root = Directory.CreateTempSubdirectory("sf2ai-training").FullName;
        readonly List<Process> _launched = new List<Process>();
        readonly string _tools = Path.Combine(SF2AIProgram.Repo, "tools");

        // TrainingService.KillTree runs taskkill from PATH.
        static TrainingTests() =>
            Environment.SetEnvironmentVariable("PATH", Path.Combine(SF2AIProgram.Repo, "tools", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

        public TrainingTests()
        {
            foreach (var d in new[] { "Config", "tools", "cores", "roms", "SF2AI.Emulation.MameBridge", Path.Combine("Training", "scripts") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, d)));
                Directory.CreateSymbolicLink(Path.Combine(_root, d), Path.Combine(SF2AIProgram.Repo, d));
            }
            // The recommended preset cut down to short arcade runs (arcade play needs no start states).
            var preset = TrainingPreset.FromJson(File.ReadAllText(Path.Combine(SF2AIProgram.Repo, "Training", "presets", "recommended.json")));
            preset.EpisodeMode = "arcade"; preset.Envs = 1; preset.MaxSteps = 100_000; preset.CheckpointInterval = 50_000;
            preset.DemoVersionMinutes = 0; preset.AutoEvalRuns = 1;
            Directory.CreateDirectory(Path.Combine(_root, "Training", "presets"));
            File.WriteAllText(Path.Combine(_root, "Training", "presets", "short.json"), preset.ToJson());
            preset.MaxSteps = 50_000_000;
            File.WriteAllText(Path.Combine(_root, "Training", "presets", "long.json"), preset.ToJson());
        }

        /// <summary>The launcher on this root, with the editor stand-in where the code finds it.</summary>
        Process Launch(params string[] args)
        {
            var psi = new ProcessStartInfo(SF2AIProgram.Exe) { RedirectStandardInput = true, WorkingDirectory = _root };
            foreach (var a in new[] { "-batchmode" }.Concat(args)) psi.ArgumentList.Add(a);
            psi.Environment["SF2AI_ROOT"] = _root;
            psi.Environment["SF2AI_UNITY_EDITOR"] = Path.Combine(_tools, "unity", "Unity");
            var p = Process.Start(psi);
            _launched.Add(p);
            return p;
        }

        TrainingService.ActiveRun Active()
        {
            try { return JsonConvert.DeserializeObject<TrainingService.ActiveRun>(File.ReadAllText(Path.Combine(_root, "Training", "runs", "active.json"))); }
            catch (Exception) { return null; }
        }

        /// <summary>A process that has ended but is not yet reaped (state Z) counts as ended.</summary>
        static bool Alive(int pid)
        {
            try { var stat = File.ReadAllText("/proc/" + pid + "/stat"); return stat[stat.LastIndexOf(')') + 2] != 'Z'; }
            catch (IOException) { return false; }
        }

        static bool WaitFor(Func<bool> done, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(500); }
            return true;
        }

        /// <summary>Each process under pid, read from /proc.</summary>
        static List<int> Descendants(int pid)
        {
            var all = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).ToList();
            var found = new List<int>();
            var todo = new Queue<int>(new[] { pid });
            while (todo.Count > 0)
            {
                int parent = todo.Dequeue();
                foreach (var n in all)
                {
                    string stat;
                    try { stat = File.ReadAllText("/proc/" + n + "/stat"); } catch (IOException) { continue; }
                    if (int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) != parent) continue;
                    found.Add(int.Parse(n));
                    todo.Enqueue(int.Parse(n));
                }
            }
            return found;
        }

        [Fact]
        public void TrainingFromTheCommandLineOutlivesARestartAndEndsInAConvertedEvaluatedVersion()
        {
            // -train starts the run; the launcher quits soon after, while the trainer goes on.
            Assert.True(Launch("-train", "short", "-train-run-id", "ryu_01", "-quit-after", "2").WaitForExit(60000));
            var run = Active();
            Assert.Equal("ryu_01", run.RunId);
            Assert.True(Alive(run.Pid));
            // A new launch reattaches to the run, then registers, converts and evaluates its final version.
            Launch();
            var registry = new ModelRegistry(_root);
            Assert.True(WaitFor(() => { registry.Reload(); return registry.List("ryu").Any(e => e.Eval != null); }, 600));
            var version = registry.List("ryu").Single();
            Assert.Equal("SF2.sentis", version.Sentis);
            Assert.Equal(1, version.Eval.Runs);
            Assert.True(version.Step >= 100_000);
            Assert.NotNull(version.LastMeanReward);
            Assert.False(Alive(run.Pid));
            Assert.Null(Active());
        }

        [Fact]
        public void KillEndsTheTrainerAndTheEnvironmentItStarted()
        {
            Assert.True(Launch("-train", "long", "-train-run-id", "ryu_01", "-quit-after", "2").WaitForExit(60000));
            var run = Active();
            Assert.True(WaitFor(() => File.Exists(Path.Combine(_root, "Training", "results", "ryu_01", "sf2_stats.csv")), 120));
            var tree = Descendants(run.Pid);
            Assert.NotEmpty(tree);
            // The service here reattaches to the run and kills it with taskkill /T /F.
            var service = new TrainingService(_root);
            Assert.Equal(TrainingState.Running, service.State);
            service.Kill();
            Assert.True(WaitFor(() => !Alive(run.Pid) && !tree.Any(Alive), 10));
            Assert.Equal(TrainingState.Idle, service.State);
            Assert.Null(Active());
        }

        public void Dispose()
        {
            foreach (var p in _launched)
            {
                try { p.Kill(true); p.WaitForExit(10000); } catch (Exception) { }
            }
            var run = Active();
            if (run != null && Alive(run.Pid)) TrainingService.KillTree(run.Pid);
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }
    }
}
