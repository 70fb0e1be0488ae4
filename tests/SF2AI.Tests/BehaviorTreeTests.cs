/*
 * Tests the fighting logic one layer at a time: the built-in ryu behaviour tree through BTRunner,
 * a FighterBrain that reads a JSON rules file, and the DummyDriver component playing out a whole
 * round. The first two build GameState values directly with the Fight helper, so no emulator is
 * involved. They step frame by frame with rising frame numbers and OR the returned buttons
 * together, to see what was pressed at any point in a window.
 */
using System.IO;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Dummy;
using UnityEngine;
using Xunit;

namespace SF2AI.Tests
{
    public class BehaviorTreeTests
    {
        /// <summary>Both fighters standing in a round, P1 on the left.</summary>
        static GameState Fight(int p1X, int p2X)
        {
            // Valid = All marks every field as read; both fighters start at 144 of 144 health with
            // 90 on the clock.
            var s = new GameState { Phase = GamePhase.Fight, MaxHealth = 144, RoundTimer = 90, Valid = GameStateFields.All };
            s.P1.Health = s.P2.Health = 144;
            s.P1.X = p1X; s.P2.X = p2X;
            s.P1.CharId = 0; s.P2.CharId = 4;
            s.P1.FacingRight = true;
            return s;
        }

        [Fact]
        public void RyuTreeThrowsFireballsFarAndWalksOrAttacksClose()
        {
            var far = new BTRunner(PlayerTrees.Build("ryu"));
            // 200 apart, the tree's first choice is the projectile move, whose first frame of
            // input is Down alone.
            var (buttons, action) = far.Step(Fight(100, 300), 1, 0);
            Assert.Equal("파동권", action);
            Assert.Equal(PadButtons.Down, buttons);

            var close = new BTRunner(PlayerTrees.Build("ryu"));
            // 60 apart, the first choice is neither the walk nor the projectile checked below.
            var s = Fight(150, 210);
            var first = close.Step(s, 1, 0);
            Assert.NotEqual("앞으로 걷기", first.Action);
            Assert.NotEqual("파동권", first.Action);
            var held = PadButtons.None;
            // Over 40 frames of the same state, at least one attack button must be pressed at some
            // point; a single step could fall between presses.
            for (long f = 1; f <= 40; f++) held |= close.Step(s, f, 0).Buttons;
            Assert.NotEqual(PadButtons.None, held & PadButtons.AttackMask);
        }

        [Fact]
        public void BrainTakesTheRulesChoiceAndPressesItsInputs()
        {
            var dir = Directory.CreateTempSubdirectory("sf2ai-rules").FullName;
            var path = Path.Combine(dir, "rules.json");
            // Far: walk forward; near: a heavy-punch attack.
            File.WriteAllText(path, @"{ ""character"": ""ryu"", ""tree"": { ""f"": ""distance"", ""op"": ""le"", ""t"": 100,
                ""le"": { ""task"": 8, ""button"": 2 }, ""gt"": { ""task"": 1 } } }");
            // Player index 0 with default input timing, taking its choices from the rules file.
            var brain = new FighterBrain(0, new InputTiming(), new RulesTaskSource(path));
            var near = Fight(150, 200);
            var pressed = PadButtons.None;
            // Distance 50 is at or below 100, so the le branch applies: task 8 with button 2, read
            // back as Attack and HP.
            for (long f = 1; f <= 30; f++) pressed |= brain.Step(near, f).Buttons;
            Assert.Equal(FightTask.Attack, brain.LastChoice.Task);
            Assert.Equal(TaskButton.HP, brain.LastChoice.Button);
            Assert.True((pressed & PadButtons.HP) != 0);

            var walker = new FighterBrain(0, new InputTiming(), new RulesTaskSource(path));
            var far = Fight(60, 300);
            var walked = PadButtons.None;
            // Distance 240 takes the gt branch, task 1, read back as Forward; with P1 facing
            // right, forward comes out as Right.
            for (long f = 1; f <= 10; f++) walked |= walker.Step(far, f).Buttons;
            Assert.Equal(FightTask.Forward, walker.LastChoice.Task);
            // Both directions are masked in, so a single Left press in the window would fail the
            // check.
            Assert.Equal(PadButtons.Right, walked & (PadButtons.Right | PadButtons.Left));
        }

        [Fact]
        public void DummyDriverTicksARoundToItsEnd()
        {
            var go = new GameObject("dummy");
            var driver = go.AddComponent<DummyDriver>();
            Assert.NotNull(driver.State);
            int round0 = 0, ticks = 0;
            long bt = -1;
            // The cap is 99 × 60 + 10 = 5950 ticks; the loop leaves early once either side's round
            // wins change.
            while (ticks++ < 99 * 60 + 10)
            {
                driver.StepFrame();
                var s = driver.State.Read();
                // Keeps the latest frame the tree's root ticked, to show the tree really ran
                // during the round.
                if (driver.Tree.Root.LastTickFrame > bt) bt = driver.Tree.Root.LastTickFrame;
                if (s.P1.RoundWins + s.P2.RoundWins != round0) break;
            }
            var end = driver.State.Read();
            Assert.Equal(1, end.P1.RoundWins + end.P2.RoundWins);
            // With the round decided, the timer reads 99 again.
            Assert.Equal(99, end.RoundTimer);
            Assert.True(bt > 0);
            Object.Destroy(go);
        }
    }
}
