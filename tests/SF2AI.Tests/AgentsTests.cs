/*
 * Tests the agent side of training: SentisPolicy on small generated ONNX policies, whole emulator
 * episodes run by SF2Agent and VersusMatch, and how MatchTracker closes a match early. MakePolicy
 * runs a Python script next to this file to write a policy whose input size and action branches
 * pick the policy mode. Tick repeats one coordinator step in a fixed order: it requests decisions,
 * steps the ML-Agents academy, then prepares, simulates and applies results for single agents and
 * the versus match. All agents share Academy.Instance, so the tests stay in one class, which xUnit
 * never runs in parallel with itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SF2AI.Agents;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Emulation.MameBridge;
using Unity.MLAgents;
using Xunit;

namespace SF2AI.Tests
{
    // The agents share the one ML-Agents academy, so these tests run one after another (one class).
    public class AgentsTests
    {
        /// <summary>A small ONNX policy with the exported model's inputs and outputs, made by make_policy_onnx.py.</summary>
        internal static string MakePolicy(int observations, int[] branches, int seed = 7, [CallerFilePath] string here = null)
        {
            // The GUID keeps paths from concurrent calls apart; callers move or delete the file
            // when done.
            var path = Path.Combine(Path.GetTempPath(), $"sf2ai_policy_{observations}_{Guid.NewGuid():N}.sentis");
            // Standard error is redirected so its text becomes the message of the failed assert
            // below; CallerFilePath locates the script next to this source file.
            var psi = new ProcessStartInfo("/usr/bin/python3")
            {
                RedirectStandardError = true,
                ArgumentList = { Path.Combine(Path.GetDirectoryName(here), "make_policy_onnx.py"), path, observations.ToString() },
                Environment = { ["POLICY_SEED"] = seed.ToString() },
            };
            // One argument per action branch after the observation count, e.g. {9, 7} gives two
            // discrete branches of 9 and 7 actions.
            foreach (var b in branches) psi.ArgumentList.Add(b.ToString());
            using var p = Process.Start(psi);
            // Standard error is read to the end before WaitForExit, so a full pipe cannot stall
            // the child while the test waits on it.
            var error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, error);
            return path;
        }

        static GameState Fight()
        {
            // Valid = All marks every field as read; the two players stand 80 apart in X, P1 on
            // the left facing right.
            var s = new GameState { Frame = 100, Phase = GamePhase.Fight, MaxHealth = 144, RoundTimer = 80, Valid = GameStateFields.All };
            s.P1 = new PlayerState { Health = 120, X = 150, CharId = 0, FacingRight = true };
            s.P2 = new PlayerState { Health = 90, X = 230, CharId = 4 };
            return s;
        }

        /// <summary>A policy the run exported at step 5000, in the results folder the launcher reads; the editor stand-in converts it.</summary>
        internal static string ExportedCheckpoint(string results, string run)
        {
            var onnx = Path.Combine(results, run, "SF2", "SF2-5000.onnx");
            Directory.CreateDirectory(Path.GetDirectoryName(onnx));
            // Overwrites any file at onnx; 102 inputs and branches {20, 6} give the same task
            // policy shape as in SentisPolicyRunsButtonAndTaskModels.
            File.Move(MakePolicy(102, new[] { 20, 6 }), onnx, true);
            // Process-wide and left set after this returns, so later code in the same process sees
            // it too.
            Environment.SetEnvironmentVariable("SF2AI_UNITY_EDITOR", Path.Combine(SF2AIProgram.Repo, "tools", "unity", "Unity"));
            return onnx;
        }

        [Fact]
        public void SentisPolicyRunsButtonAndTaskModels()
        {
            var s = Fight();
            // 38 inputs with branches 9 and 7 give a Buttons policy; the ranges below follow from
            // the branch sizes, 0–8 and 0–6.
            var buttons = MakePolicy(38, new[] { 9, 7 });
            using (var policy = new SentisPolicy(buttons))
            {
                Assert.Equal(ActionMode.Buttons, policy.Mode);
                var (move, attack) = policy.Decide(in s, 0);
                Assert.InRange(move, 0, 8);
                Assert.InRange(attack, 0, 6);
                // Decoding with facing true matches P1, which faces right in this state.
                Assert.Equal(Core.ActionDecoder.Decode(move, attack, true), policy.Act(in s));
            }

            // 102 inputs with branches 20 and 6 give a Tasks policy with 20 tasks and 6 buttons,
            // matching the asserted TaskCount and button range.
            var tasks = MakePolicy(102, new[] { 20, 6 });
            using (var policy = new SentisPolicy(tasks, character: "ryu"))
            {
                Assert.Equal(ActionMode.Tasks, policy.Mode);
                Assert.Equal(20, policy.TaskCount);
                var brain = new FighterBrain(0, InputTiming.LoadDefault());
                brain.Observe(in s);
                var choice = policy.DecideTask(brain, in s, s.Frame);
                Assert.Contains(choice.Task, policy.Actions.Tasks);
                Assert.InRange((int)choice.Button, 0, 5);
                Assert.True(brain.IsTaskAllowed(in s, choice.Task));
            }

            // One joint head of task × 6 buttons: the formal command mask decides what may be chosen.
            var joint = MakePolicy(102, new[] { 120 });
            using (var policy = new SentisPolicy(joint, character: "ryu"))
            {
                Assert.True(policy.JointTaskActions);
                var brain = new FighterBrain(0, InputTiming.LoadDefault());
                brain.Observe(in s);
                var choice = policy.DecideTask(brain, in s, s.Frame);
                Assert.True(brain.FormalCommandMask);
                Assert.True(brain.IsChoiceAllowed(in s, choice.Task, choice.Button));
            }
            File.Delete(buttons);
            File.Delete(tasks);
            File.Delete(joint);
        }

        [Fact]
        public void SentisPolicyRejectsTheOldTacticFormat()
        {
            // 119 inputs with a single 46-way branch must make the constructor throw.
            var old = MakePolicy(119, new[] { 46 });
            Assert.Throws<InvalidOperationException>(() => new SentisPolicy(old));
            File.Delete(old);
        }

        /// <summary>One coordinator tick, as TrainingEnvironment.Update steps its agents.</summary>
        static void Tick(IEnumerable<SF2Agent> agents, VersusMatch match = null)
        {
            // Decisions are requested before the academy step so that it delivers actions for them
            // in the same tick.
            foreach (var a in agents) if (a.NeedsDecision) a.RequestDecision();
            if (match != null) for (int p = 0; p < 2; p++) if (match.Agent(p).NeedsDecision) match.Agent(p).RequestDecision();
            Academy.Instance.EnvironmentStep();
            // The null-conditional calls skip the versus steps when no match is passed.
            match?.PrepareStep();
            foreach (var a in agents) a.Simulate();
            match?.Simulate();
            foreach (var a in agents) a.ApplyResults();
            if (match != null) for (int p = 0; p < 2; p++) match.Agent(p).ApplyResults();
        }

        [Fact]
        public void AgentEpisodeFromAStageStartEndsWithRewards()
        {
            var map = RamMap.LoadDefault();
            var states = Directory.CreateTempSubdirectory("sf2ai_states_").FullName;
            using var emu = new MameBridgeEmulator(map);
            // Writes the stage start under states/ryu, where the pool made from states finds it.
            var (ok, message) = StageStartMaker.Make(emu, () => { }, "ryu", map.CharIds["ryu"], Path.Combine(states, "ryu", "stage01.state"));
            Assert.True(ok, message);

            // Caps an episode at 40000 frames.
            var opt = TrainingOptions.FromArgs(AppArgs.Parse(new[] { "-mode", "train-env", "-character", "ryu", "-action-mode", "bt", "-max-episode-frames", "40000" }));
            var sampler = new CurriculumSampler(new StageStatePool("ryu", map.CharIds, states), opt, 1);
            // The step callback only drives P1; P2 always gets no buttons.
            var agent = SF2Agent.Create(0, emu, (p, n) => emu.Step(p, PadButtons.None, n), opt, sampler);
            agent.Inline = false;
            var stats = new List<(string, float)>();
            var matches = new List<MatchRecord>();
            agent.Stat += (k, v) => stats.Add((k, v));
            agent.MatchEnded += matches.Add;

            // Ticks until the first episode completes, giving up after 100000 ticks; the assert
            // below then fails if none completed.
            for (int ticks = 0; agent.CompletedEpisodes == 0 && ticks < 100000; ticks++) Tick(new[] { agent });
            // Cleanup runs before the asserts, so the GameObject and the state folder go away even
            // when an assert fails.
            UnityEngine.Object.Destroy(agent.gameObject);
            Directory.Delete(states, true);

            Assert.Equal(1, agent.CompletedEpisodes);
            Assert.Contains(stats, x => x.Item1 == "SF2/StartStage" && x.Item2 == 1);
            Assert.Contains(stats, x => x.Item1 == "SF2/EpisodeFrames" && x.Item2 > 0);
            // The episode ends at the game's end (the ending or the continue prompt); each match it
            // played is recorded with its result and the reward paid during it.
            Assert.Contains(stats, x => x.Item1 == "SF2/Ending");
            Assert.NotEmpty(matches);
            Assert.All(matches, m => Assert.Contains(m.Result, new[] { "win", "loss", "timeout", "ending" }));
            Assert.Contains(matches, m => m.Reward != 0f);
            // The absolute values of the reward terms are summed, so terms of opposite sign cannot
            // cancel to zero.
            Assert.NotEqual(0f, agent.RewardMemory.Terms.Sum(Math.Abs));
        }

        [Fact]
        public void AMatchClosedBeforeItsResultKeepsTheHealthLeft()
        {
            var tracker = new MatchTracker(0);
            var s = new GameState { Phase = GamePhase.Fight, MaxHealth = 144 };
            s.P1.Health = 144; s.P2.Health = 144;
            // At full health on both sides, a step ends no match and returns null.
            Assert.Null(tracker.Step(s, s, 0, 1, 1, "ladder", 0));
            s.P1.Health = 100;
            // Aborting with P1 at 100 health yields a timeout record that keeps those 100 points.
            var record = tracker.Abort(s, 600, 10);
            Assert.Equal("timeout", record?.Result);
            Assert.Equal(100, record?.MyHealth);
        }

        [Fact]
        public void VersusMatchSimulatesARoundToItsEnd()
        {
            var map = RamMap.LoadDefault();
            var state = Path.Combine(Path.GetTempPath(), $"sf2ai_ken_vs_guile_{Guid.NewGuid():N}.state");
            using var emu = new MameBridgeEmulator(map);
            // Player 2's pad is driven through SetButtons(1, p) while the versus start state is
            // made.
            var (ok, message) = VersusStartMaker.Make(emu, () => { }, p => emu.SetButtons(1, p), map.CharIds["ken"], map.CharIds["guile"], state);
            Assert.True(ok, message);

            var opt = TrainingOptions.FromArgs(AppArgs.Parse(new[] { "-character", "ken", "-opponent", "selfplay", "-action-mode", "bt" }));
            var match = new VersusMatch(emu, (a, b, n) => emu.Step(a, b, n), opt, new List<string> { state }, 7);
            var sides = new[] { VersusAgent.Create(match, 0, opt, null), VersusAgent.Create(match, 1, opt, null) };
            var roundWins = new List<float>[] { new List<float>(), new List<float>() };
            // Each closure gets its own list through mine; capturing the loop variable p would
            // share one variable among both closures.
            for (int p = 0; p < 2; p++) { var mine = roundWins[p]; sides[p].Stat += (k, v) => { if (k == "SF2/VsRoundWin") mine.Add(v); }; }

            // Ticks until side 0 reports a round result, up to 30000 ticks.
            for (int ticks = 0; roundWins[0].Count == 0 && ticks < 30000; ticks++) Tick(Array.Empty<SF2Agent>(), match);
            foreach (var side in sides) UnityEngine.Object.Destroy(side.gameObject);
            File.Delete(state);

            // Exactly one round was won in the game state, and each side reported it once.
            Assert.Equal(1, match.State.P1.RoundWins + match.State.P2.RoundWins);
            Assert.Single(roundWins[1]);
            // The two sides' round values sum to 1.
            Assert.Equal(1f, roundWins[0][0] + roundWins[1][0]);
            Assert.True(sides[0].Decisions > 0 && sides[1].Decisions > 0);
        }
    }
}
