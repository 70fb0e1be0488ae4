using System.Collections.Generic;
using System.IO;

namespace SF2AI.Core
{
    // Brings the game from boot to the moment a round can start, by pressing what a person would
    // press: coin, start, then ride the character select cursor onto the character we want.
    //
    // The game never says how long a step takes or where the cursor is stopping, so the work is a
    // small state machine that watches memory and talks back each frame. Used once per character to
    // save a round-start state under states/<character>/.
    public sealed class StageStartMaker
    {
        public enum Phase { Boot, Coin, Start, Row, Column, Confirm, Wait, Done, Failed }

        /// <summary>
        /// Ids in this set count as the lower row of the select grid and any other id as the upper
        /// row. Row only compares which row the target and the cursor are in.
        /// </summary>
        static readonly HashSet<int> BottomRow = new() { 4, 5, 6, 7, 8, 9 };

        readonly int _target;
        /// <summary>
        /// _lastId stays -1 until Start takes its first sample, so a check before any sample cannot
        /// pass.
        /// </summary>
        int _frame, _t0, _lastId = -1;
        /// <summary>
        /// Only a change from false to true in IsRoundStart finishes Wait, so a screen that already
        /// looks like a round start is not enough.
        /// </summary>
        bool _wasStart = true;

        public StageStartMaker(int targetCharId, int maxFrames = 6000)
        {
            _target    = targetCharId;
            MaxFrames  = maxFrames;
        }

        public Phase  Current   { get; private set; } = Phase.Boot;
        public string Error     { get; private set; }
        public int    MaxFrames { get; }
        public int    Frame     => _frame;
        public bool   Finished  => Current == Phase.Done || Current == Phase.Failed;

        // A fresh round: the timer at 99 and both fighters at full health.
        public static bool IsRoundStart(in GameState s)
            => s.Has(GameStateFields.P1Health | GameStateFields.P2Health | GameStateFields.RoundTimer)
            && s.MaxHealth > 0
            && s.RoundTimer == 99
            && s.P1.Health == s.MaxHealth
            && s.P2.Health == s.MaxHealth;

        // Returns what the player should be holding now. The caller acts on it and reads the result.
        public PadButtons Step(in GameState s)
        {
            // The counter advances even after finishing, but Make stops calling Step then, so
            // Frame is the frame on which the run ended.
            _frame++;
            int cur = s.P1.CharId;
            var pad = PadButtons.None;
            if (Finished) return pad;

            // _frame counts from construction, so MaxFrames covers every phase, including the 600
            // frames of Boot.
            if (_frame > MaxFrames) { Fail($"timeout in phase {Current}"); return pad; }
            // k is the number of frames since the current phase began. Go resets _t0.
            int k = _frame - _t0;

            switch (Current)
            {
                case Phase.Boot:
                    if (_frame >= 600) Go(Phase.Coin);
                    break;

                case Phase.Coin:
                    // Coin is held for frames k = 0 to 5, then Start begins.
                    if (k < 6) pad = PadButtons.Coin; else Go(Phase.Start);
                    break;

                case Phase.Start:
                    // This runs in 400-frame cycles. Start is held for m = 0 to 2, then Right is
                    // tapped from m = 40 to 389. If the cursor never moves, the next cycle presses
                    // Start again, for example at k = 400.
                    int m = k % 400;
                    if (m < 3) pad = PadButtons.Start;
                    else if (m >= 40 && m < 390)
                    {
                        // Tap right once every 20 frames; once the cursor moves, the select
                        // screen is taking input.
                        int step = m % 20;
                        // At m = 40 the id is sampled, Right is held on 40 and 41, and frame 52
                        // checks whether the cursor left the sampled id.
                        if (step == 0) _lastId = cur;
                        if (step < 2) pad = PadButtons.Right;
                        if (step == 12 && _lastId >= 0 && cur != _lastId) Go(Phase.Row);
                    }
                    break;

                case Phase.Row:
                    // There is no timeout of its own here, only MaxFrames.
                    if (BottomRow.Contains(_target) != BottomRow.Contains(cur))
                    { if (k % 20 < 2) pad = BottomRow.Contains(_target) ? PadButtons.Down : PadButtons.Up; }
                    else Go(Phase.Column);
                    break;

                case Phase.Column:
                    // Only Right is tapped, so reaching a target to the left depends on the cursor
                    // wrapping within its row. The check gives up 400 frames into the phase.
                    if (cur == _target) Go(Phase.Confirm);
                    else if (k % 20 < 2) pad = PadButtons.Right;
                    if (k > 400) Fail($"cursor never reached id {_target}");
                    break;

                case Phase.Confirm:
                    if (k < 3) pad = PadButtons.LP;
                    // LP is held for k = 0 to 2. From k = 4 the current round-start look is
                    // sampled, so Wait needs a fresh transition.
                    if (k > 3) { _wasStart = IsRoundStart(s); Go(Phase.Wait); }
                    break;

                case Phase.Wait:
                    bool round = IsRoundStart(s);
                    if (round && !_wasStart)
                    {
                        // The character is checked at the moment the round begins, not when it was
                        // confirmed.
                        if (cur != _target) Fail($"selected id {cur}, wanted {_target}");
                        else Current = Phase.Done;
                    }
                    _wasStart = round;
                    if (k > 2000) Fail("round never started");
                    break;
            }

            return pad;
        }

        void Go(Phase p) { Current = p; _t0 = _frame; }
        void Fail(string msg) { Error = msg; Current = Phase.Failed; }

        // ---- driving a live emulator --------------------------------------------------------

        public static string StatePath(string character, string suffix = null)
            => Path.Combine(ProjectPaths.States, character,
                suffix == null ? "stage01.state" : $"stage01.{suffix}.state");

        // Builds one character's stage state from a reset, then loads it back to check it.
        public static (bool ok, string message) Make(IEmulator emu, System.Action reset,
            string character, int targetId, string path)
        {
            reset();
            var m = new StageStartMaker(targetId);
            var s = emu.Read();
            while (!m.Finished)
            {
                // Each Step reads the state that follows the previous frame's buttons.
                emu.SetButtons(m.Step(s));
                emu.RunFrames(1);
                s = emu.Read();
            }
            // Releasing the buttons keeps held input out of the saved state.
            emu.SetButtons(PadButtons.None);
            if (m.Current != Phase.Done) return (false, $"{character}: {m.Error}");

            emu.SaveState(path);
            // The frame is kept before the extra 120 frames run.
            int frame = m.Frame;

            // Running past the start first means a passing check after the reload comes from the
            // file, not from the live game still matching.
            emu.RunFrames(120);
            emu.LoadState(path);
            var v = emu.Read();
            bool ok = IsRoundStart(v) && v.P1.CharId == targetId;
            return (ok, ok
                ? $"{character}: saved at frame {frame}, verified (timer {v.RoundTimer}, " +
                  $"hp {v.P1.Health}/{v.P2.Health}, char {v.P1.CharId})"
                : $"{character}: loaded state fails the check ({v})");
        }
    }
}
