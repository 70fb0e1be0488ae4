/*
 * Runs the program's batch commands end to end against a throwaway project root and checks their
 * exit codes, log lines and the files they write. TempRoot builds that root by linking the
 * repository's shared folders into a fresh temp directory, so each test's States/, Models/ and
 * Training/ output stays apart from the repository and is deleted on dispose. Tests call
 * TempRoot.Run, which adds -batchmode and -root, so the launched program resolves its paths under
 * that directory. Some tests seed the root first with MakeMameStage01 or ConvertedVersion and only
 * then run the command under test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SF2AI.Core;
using SF2AI.Core.Training;
using SF2AI.Emulation.MameBridge;
using Xunit;

namespace SF2AI.Tests
{
    /// <summary>
    /// A project root of the test's own (given to the program with -root): links to the repo's Config/, cores/,
    /// roms/, tools/, scripts/ and the MAME bridge script, with its own States/ and Models/; removed at the end.
    /// </summary>
    sealed class TempRoot : IDisposable
    {
        /// <summary>
        /// Created once per instance; FullName is absolute, so both the -root argument and the link
        /// paths stay valid whatever the working directory is.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("sf2ai-root").FullName;

        public TempRoot()
        {
            // Only these shared inputs are linked; States/, Models/ and Training/ are left out, so
            // anything the program writes there becomes a real directory inside the temp root.
            foreach (var d in new[] { "Config", "cores", "roms", "tools", "scripts", "SF2AI.Emulation.MameBridge" })
                Directory.CreateSymbolicLink(Path.Combine(Dir, d), Path.Combine(SF2AIProgram.Repo, d));
        }

        /// <summary>
        /// Joins a relative path onto the root, e.g. root["States/ryu/pool.json"] gives
        /// &lt;Dir&gt;/States/ryu/pool.json; it does not check that the file exists.
        /// </summary>
        public string this[string relative] => Path.Combine(Dir, relative);

        /// <summary>
        /// Puts -batchmode -root &lt;Dir&gt; in front of the caller's arguments, so
        /// ("-make-states", "ryu") becomes -batchmode -root &lt;Dir&gt; -make-states ryu; returns
        /// the exit code and the collected log.
        /// </summary>
        public (int Code, string Log) Run(params string[] args) =>
            SF2AIProgram.Run(60, new[] { "-batchmode", "-root", Dir }.Concat(args).ToArray());

        /// <summary>States/&lt;c&gt;/stage01.state as the outside tool scripts/make_states.py makes it (its stand-in).</summary>
        public void MakeMameStage01(string character)
        {
            // Runs the repository's script through the root's scripts/ link with the character as
            // its only argument; only stdout is redirected, so it can serve as the assertion
            // message.
            var psi = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, ArgumentList = { this["scripts/make_states.py"], character } };
            using var p = Process.Start(psi);
            // Reads stdout to the end before WaitForExit; waiting first could block if the script
            // filled the pipe buffer.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // A non-zero exit fails the calling test here, with the script's output as the
            // message, before the command under test runs.
            Assert.True(p.ExitCode == 0, output);
        }

        /// <summary>
        /// Recursive delete removes everything the program wrote under the root.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);
    }

    public class BatchToolTests
    {
        [Fact]
        public void MakeStatesWritesLibretroStage01AndCountsUnknownNamesAsFailures()
        {
            using var root = new TempRoot();
            // One known and one unknown name: the command carries on past the unknown one, so both
            // the OK line and the error line appear.
            var (code, log) = root.Run("-make-states", "ryu,nobody");
            // Exit code 1 whenever any character fails, even though ryu succeeded; the summary
            // counts 1 of 2.
            Assert.Equal(1, code);
            Assert.Contains("[SF2AI] make-states OK ryu", log);
            Assert.Contains("[SF2AI] make-states: unknown character 'nobody'", log);
            Assert.Contains("[SF2AI] make-states done: 1/2 ok", log);
            // The written state is checked by its exact byte length as well as by its existence.
            Assert.Equal(65544, new FileInfo(root["States/ryu/stage01.libretro.state"]).Length);
        }

        [Fact]
        public void MakeVsMameWritesVersusStatesAndFailsOnABadPair()
        {
            using var root = new TempRoot();
            // Pairs are comma separated, each two names joined by a colon; the second pair has an
            // unknown name.
            var (code, log) = root.Run("-make-vs-mame", "ryu:ken,ryu:nobody");
            Assert.Equal(1, code);
            // The OK line names the pair by character ids, 0 and 4 for ryu:ken.
            Assert.Contains("[SF2AI] make-vs OK versus 0 vs 4 saved", log);
            Assert.Contains("[SF2AI] make-vs: bad pair 'ryu:nobody'", log);
            Assert.Contains("[SF2AI] make-vs done: 1/2 ok", log);
            // the state loads in a new MAME and the fight goes on from it
            using var emu = new MameBridgeEmulator(RamMap.LoadDefault());
            // A fresh emulator, separate from the one the command used, shows the saved file loads
            // on its own.
            emu.LoadState(root["States/vs/ryu_vs_ken.state"]);
            // Stepping with both pads idle from the loaded state must still report the Fight
            // phase.
            Assert.Equal(GamePhase.Fight, emu.Step(PadButtons.None, PadButtons.None, 200).Phase);
        }

        [Fact]
        public void CollectStagesAddsLaterStageStartsToThePool()
        {
            using var root = new TempRoot();
            // collect-stages starts from States/ryu/stage01.state, so that file is made first.
            root.MakeMameStage01("ryu");
            // One attempt of at most 3000 frames is enough to reach stage 2 and log a new start.
            var (code, log) = root.Run("-collect-stages", "ryu", "-attempts", "1", "-frames", "3000");
            Assert.Equal(0, code);
            Assert.Contains("[SF2AI] collect-stages ryu: new stage 2 vs ", log);
            Assert.Contains("[SF2AI] collect-stages ryu attempt 1/1: reached stage ", log);
            var pool = JArray.Parse(File.ReadAllText(root["States/ryu/pool.json"]));
            // The pool keeps the stage-1 start as its first entry; added entries carry a Stage
            // above 1 and a File relative to States/ryu.
            Assert.Equal("stage01.state", (string)pool[0]["File"]);
            var later = pool.Where(e => (int)e["Stage"] > 1).ToList();
            Assert.NotEmpty(later);
            // Every later entry's file must exist, so the pool never lists a state that was not
            // written.
            Assert.All(later, e => Assert.True(File.Exists(root[Path.Combine("States/ryu", (string)e["File"])])));
        }

        [Fact]
        public void BtArcadePlaysTheArcadeAndWritesItsDumps()
        {
            using var root = new TempRoot();
            var prefix = root["out/run"];
            // -out is a path prefix; the command writes <prefix>.ram, .idx, _log.txt and snapshot
            // PNGs beside it, creating out/ itself.
            var (code, log) = root.Run("-bt-arcade", "ryu", "-frames", "3000", "-out", prefix);
            Assert.Equal(0, code);
            Assert.Matches(@"\[SF2AI\] bt-arcade f\d+ start ryu vs ", log);
            Assert.Contains(" P1 wins round (1-0)", log);
            // The pattern needs at least one stage cleared, at least one round won and no game
            // over.
            Assert.Matches(@"\[SF2AI\] bt-arcade result ryu: stages cleared [1-9]\d*, rounds [1-9]\d*-\d+, game over False", log);
            // 100 dumps of 65536 bytes each; at one dump every 30 frames, 3000 frames / 30 = 100.
            Assert.Equal(100 * 65536, new FileInfo(prefix + ".ram").Length);    // one dump every 30 frames
            Assert.Contains("mark round_start_vs_", File.ReadAllText(prefix + ".idx"));
            Assert.Contains("start ryu vs ", File.ReadAllText(prefix + "_log.txt"));
            // Snapshot names carry the event text with spaces as underscores: "P1 wins round
            // (1-0)" becomes run_snap_*_P1_wins_round_(1-0).png.
            Assert.NotEmpty(Directory.GetFiles(root["out"], "run_snap_*_P1_wins_round_(1-0).png"));
        }

        [Fact]
        public void CheckModelTellsValidOutOfRangeAndBrokenModels()
        {
            // The check-model output is expected to call the 38 policy a buttons model and both
            // the 102 and the 104 policy task models.
            var buttons = AgentsTests.MakePolicy(38, new[] { 9, 7 });
            var tasks102 = AgentsTests.MakePolicy(102, new[] { 20, 6 });
            var tasks104 = AgentsTests.MakePolicy(104, new[] { 20, 6 });
            // a move head of 15 choices where the game has 9: this seed's weights pick one past them
            var outOfRange = AgentsTests.MakePolicy(38, new[] { 15, 1 }, seed: 1);
            // GetTempFileName creates an empty file; it gets plain text just before its check, and
            // the finally block deletes it with the policies.
            var notAModel = Path.GetTempFileName();
            try
            {
                // No -root here: check-model works on the file path it is given.
                var (code, log) = SF2AIProgram.Run(60, "-batchmode", "-check-model", buttons);
                Assert.Equal(0, code);
                Assert.Contains($"[SF2AI] check-model OK {buttons}: buttons model, inputs [obs_0, action_masks] action move ", log);
                foreach (var tasks in new[] { tasks102, tasks104 })
                {
                    (code, log) = SF2AIProgram.Run(60, "-batchmode", "-check-model", tasks);
                    Assert.Equal(0, code);
                    Assert.Contains($"[SF2AI] check-model OK {tasks}: BT task model, inputs [obs_0, action_masks] choice ", log);
                }
                (code, log) = SF2AIProgram.Run(60, "-batchmode", "-check-model", outOfRange);
                // Exit 2 is a model that loads but picks an action out of range, apart from exit 1
                // for a file that does not load.
                Assert.Equal(2, code);
                // The move must be 9 or more, past the 9 real moves; the attack head of one choice
                // can only give 0.
                Assert.Matches(@"action move (9|1\d) attack 0", log);
                File.WriteAllText(notAModel, "no model");
                (code, log) = SF2AIProgram.Run(60, "-batchmode", "-check-model", notAModel);
                Assert.Equal(1, code);
                Assert.Contains("[SF2AI] check-model FAILED: ", log);
            }
            finally
            {
                foreach (var f in new[] { buttons, tasks102, tasks104, outOfRange, notAModel }) File.Delete(f);
            }
        }

        /// <summary>ryu's stage01 start and an exported policy of the run "evalrun", registered and converted by the editor stand-in.</summary>
        static ModelEntry ConvertedVersion(TempRoot root)
        {
            // Builds what -evaluate needs: ryu's stage01 start, an exported checkpoint under
            // Training/results/evalrun, and a registry entry whose conversion must succeed;
            // converting separately lets the assert report ConvertError.
            root.MakeMameStage01("ryu");
            var exported = AgentsTests.ExportedCheckpoint(root["Training/results"], "evalrun");
            var registry = new ModelRegistry(root.Dir);
            var entry = registry.Register("evalrun", "ryu", exported, convert: false);
            Assert.True(registry.Convert(entry), entry.ConvertError);
            return entry;
        }

        [Fact]
        public void EvaluatePlaysTheRunsOfARegisteredVersionAndStoresItsEval()
        {
            using var root = new TempRoot();
            var entry = ConvertedVersion(root);

            var evalOut = root["eval_out.json"];
            var expertOut = root["expert.csv"];
            // One run writing a copy of the eval summary and the expert CSV as well.
            var (code, log) = root.Run("-evaluate", "ryu/" + entry.Id, "-runs", "1", "-eval-out", evalOut, "-expert-out", expertOut);
            Assert.Equal(0, code);
            Assert.Contains("[SF2AI] eval start 1/1: stage01.state", log);
            Assert.Matches($@"\[SF2AI\] eval ryu/{entry.Id} run 1/1: matches won \d+, stage \d+, frames \d+", log);
            Assert.Contains($"[SF2AI] evaluate ryu/{entry.Id}: runs 1, ending ", log);
            // The stored eval lives in the version's own folder Models/ryu/<id>/, and the
            // -eval-out copy must match it text for text.
            var stored = JObject.Parse(File.ReadAllText(Path.Combine(root["Models/ryu"], entry.Id, "eval.json")));
            Assert.Equal(1, (int)stored["Runs"]);
            Assert.Equal(stored.ToString(), JObject.Parse(File.ReadAllText(evalOut)).ToString());
            var index = JArray.Parse(File.ReadAllText(root["Models/ryu/models.json"]));
            // models.json indexes ryu's versions; its one entry's Eval mirrors the stored summary.
            Assert.Equal((int)stored["MatchesPlayed"], (int)index.Single()["Eval"]["MatchesPlayed"]);
            // The expert CSV has a header starting with distance and at least one data row.
            Assert.StartsWith("distance,", File.ReadLines(expertOut).First());
            Assert.True(File.ReadLines(expertOut).Count() > 1);

            // the rules brain plays; the policy's choices go to the DAgger log, and the registry keeps its eval
            var rules = root["rules.json"];
            // One split on distance at 120: at or below gives task 12 with button 2, above gives
            // task 1 with button 0.
            File.WriteAllText(rules, """{"character":"ryu","tree":{"f":"distance","op":"le","t":120,"le":{"task":12,"button":2},"gt":{"task":1,"button":0}}}""");
            var dagger = root["dagger.csv"];
            (code, log) = root.Run("-evaluate", "ryu/" + entry.Id, "-runs", "2", "-rules", rules, "-dagger-out", dagger);
            Assert.Equal(0, code);
            Assert.Contains($"[SF2AI] eval ryu/{entry.Id} run 2/2: matches won ", log);
            // Each row holds the played task and button, the tree's own task and button, the
            // observation, the allowed set and the policy's index.
            Assert.EndsWith(",task,button,tree_task,tree_button,observation,allowed,policy_index", File.ReadLines(dagger).First());
            Assert.True(File.ReadLines(dagger).Count() > 1);
            // Runs is still 1, not 2: a rules-driven evaluation leaves the version's stored eval
            // alone.
            Assert.Equal(1, (int)JObject.Parse(File.ReadAllText(Path.Combine(root["Models/ryu"], entry.Id, "eval.json")))["Runs"]);

            (code, log) = root.Run("-evaluate", "ryu/nothing");
            Assert.Equal(1, code);
            Assert.Contains("[SF2AI] evaluate failed: System.ArgumentException: unknown version ryu/nothing", log);
            (code, log) = root.Run("-evaluate", "ryu");
            Assert.Equal(1, code);
            Assert.Contains("[SF2AI] evaluate failed: ", log);
        }

        [Fact]
        public void ALauncherGivenARootEvaluatesItsPendingPostRunThere()
        {
            using var root = new TempRoot();
            var entry = ConvertedVersion(root);
            // a post-run that a closed launcher left; this one starts in the repository, so only -root names the test's root
            Directory.CreateDirectory(root["Training/runs"]);
            // EvalRuns 1 asks for a single evaluation run of the version registered for evalrun.
            File.WriteAllText(root["Training/runs/postrun.json"], """{"RunId":"evalrun","Character":"ryu","EvalRuns":1}""");
            using var p = Process.Start(new ProcessStartInfo(SF2AIProgram.Exe) { RedirectStandardInput = true, WorkingDirectory = SF2AIProgram.Repo, ArgumentList = { "-batchmode", "-root", root.Dir } });
            // Polls every 500 ms, up to 240 times (about two minutes), until the launcher deletes
            // postrun.json after handling it.
            try { for (int i = 0; i < 240 && File.Exists(root["Training/runs/postrun.json"]); i++) System.Threading.Thread.Sleep(500); }
            finally { p.Kill(true); p.WaitForExit(); }
            // A new registry on the same root reads the eval back from disk; Runs matches
            // EvalRuns.
            Assert.Equal(1, new ModelRegistry(root.Dir).Find("ryu", entry.Id).Eval?.Runs);
        }

        [Fact]
        public void MakeDemoStagesRunThroughExecuteMethod()
        {
            using var root = new TempRoot();
            // -executeMethod names a static method by its full name; -demo-target-stage 3 asks for
            // stage starts 1 through 3.
            var (code, log) = root.Run("-executeMethod", "SF2AI.UI.StateTool.MakeDemoStages", "-demo-char", "ryu", "-demo-target-stage", "3");
            Assert.Equal(0, code);
            var files = Directory.GetFiles(root["States/ryu/demo"]).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(3, files.Length);
            for (int i = 0; i < 3; i++)
            {
                // Sorted names run 01_, 02_, 03_, each a lowercase word then .libretro.state, so
                // index i holds stage i + 1.
                Assert.Matches($@"^0{i + 1}_[a-z]+\.libretro\.state$", files[i]);
                Assert.Contains($"[SF2AI] demo stage {i + 1} · ", log);
            }
        }
    }
}
