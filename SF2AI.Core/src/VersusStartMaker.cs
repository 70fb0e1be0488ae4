/*
 * Drives both players from boot into a fresh two player round and saves it. Step first lends P1's
 * input to an embedded StageStartMaker until that maker confirms and reaches its Wait phase. It
 * then presses P2's Start until P2's cursor is seen moving, walks both cursors with Move, and
 * waits for a new round start. Step must be called once per frame with that frame's memory, and
 * both returned inputs must be held for the next frame; Make runs that loop and checks the saved
 * state by loading it back.
 */
using System.IO;

namespace SF2AI.Core
{
    // Brings a two player round up by driving both menus the way people do.
    //
    // P1 goes through the single player menu first; then P2 challenges in, and both cursors
    // are walked onto their characters.
    public sealed class VersusStartMaker
    {
        public enum Phase { Solo, Challenge, Pick, Wait, Done, Failed }

        readonly StageStartMaker _solo;
        readonly int _p1, _p2;
        int _frame, _t0;
        bool _p1Picked, _p2Picked;
        int _lastP2Id = -1;
        bool _wasStart = true;

        public VersusStartMaker(int p1CharId, int p2CharId, int maxFrames = 9000)
        {
            _p1 = p1CharId; _p2 = p2CharId;
            _solo = new StageStartMaker(p1CharId, maxFrames);
            MaxFrames = maxFrames;
        }

        /// <summary>
        /// Starts at Solo, the enum's default value.
        /// </summary>
        public Phase Current { get; private set; }
        public string Error { get; private set; }
        public int MaxFrames { get; }
        public bool Finished => Current == Phase.Done || Current == Phase.Failed;

        static bool Bottom(int id) => id >= 4 && id <= 9;

        // Returns what to hold for P1 and P2 this frame, and reads the result back.
        public (PadButtons p1, PadButtons p2) Step(in GameState s)
        {
            _frame++;
            var p1 = PadButtons.None;
            var p2 = PadButtons.None;
            if (Finished) return (p1, p2);
            if (_frame > MaxFrames) { Fail($"timeout in phase {Current}"); return (p1, p2); }
            int k = _frame - _t0;

            switch (Current)
            {
                case Phase.Solo:
                    // P1 goes through the single player menu; a second coin goes in on the way.
                    if (_solo.Current == StageStartMaker.Phase.Wait) Go(Phase.Challenge);
                    else
                    {
                        // The solo maker keeps its own frame count, advanced only here, so its
                        // timings line up with this maker's for as long as Solo lasts.
                        p1 = _solo.Step(s);
                        if (_solo.Current == StageStartMaker.Phase.Failed) Fail("1P part: " + _solo.Error);
                        // The second coin goes in at frames 640 to 645, after the solo maker's
                        // coin at frames 601 to 605, and is ORed onto whatever P1 holds.
                        if (_frame >= 640 && _frame < 646) p1 |= PadButtons.Coin;
                    }
                    break;

                case Phase.Challenge:
                    // Every 120 frames P2 holds Start for frames 0 to 2, then from frame 30 taps
                    // Right for two frames in each 15. If the P2 id differs 9 frames after a
                    // snapshot, P2's select cursor is taking input.
                    int m = k % 120;
                    if (m < 3) p2 = PadButtons.Start;
                    else if (m >= 30)
                    {
                        int step = m % 15;
                        if (step == 0) _lastP2Id = s.P2.CharId;
                        if (step < 2) p2 = PadButtons.Right;
                        if (step == 9 && _lastP2Id >= 0 && s.P2.CharId != _lastP2Id) Go(Phase.Pick);
                    }
                    break;

                case Phase.Pick:
                    p1 = Move(s.P1.CharId, _p1, k, ref _p1Picked);
                    p2 = Move(s.P2.CharId, _p2, k, ref _p2Picked);
                    // Waiting until k > 10 gives the last LP a few frames to land. _wasStart
                    // records whether a round start already shows, so Wait needs a fresh false to
                    // true change.
                    if (_p1Picked && _p2Picked && k > 10)
                    { _wasStart = StageStartMaker.IsRoundStart(s); Go(Phase.Wait); }
                    if (k > 900) Fail($"pick: P1 {s.P1.CharId}/{_p1} P2 {s.P2.CharId}/{_p2}");
                    break;

                case Phase.Wait:
                    bool round = StageStartMaker.IsRoundStart(s);
                    if (round && !_wasStart)
                    {
                        // A round that starts with either id off its target fails instead of
                        // finishing.
                        if (s.P1.CharId != _p1 || s.P2.CharId != _p2)
                            Fail($"selected {s.P1.CharId} vs {s.P2.CharId}");
                        else Current = Phase.Done;
                    }
                    _wasStart = round;
                    if (k > 2500) Fail("round never started");
                    break;
            }
            return (p1, p2);
        }

        // One tap every 20 frames toward the target, then confirm once it is reached.
        static PadButtons Move(int id, int target, int k, ref bool picked)
        {
            // Once LP is sent, that side stays still while the other keeps moving.
            if (picked) return PadButtons.None;
            if (k % 20 >= 2) return PadButtons.None;
            // The row is fixed before the column. For example, id 2 aiming at 6 gets Down taps,
            // then Right taps until the ids match.
            if (Bottom(id) != Bottom(target)) return Bottom(target) ? PadButtons.Down : PadButtons.Up;
            if (id != target) return PadButtons.Right;
            picked = true;
            return PadButtons.LP;
        }

        void Go(Phase p) { Current = p; _t0 = _frame; }
        void Fail(string msg) { Error = msg; Current = Phase.Failed; }

        // ---- driving a live emulator --------------------------------------------------------

        public static string StatePath(string p1, string p2, string suffix)
            => Path.Combine(ProjectPaths.States, "vs", $"{p1}_vs_{p2}.{suffix}.state");

        // Builds a versus state from a reset, then loads it back to check it.
        public static (bool ok, string message) Make(IEmulator emu, System.Action reset, System.Action<PadButtons> setP2,
            int p1, int p2, string path)
        {
            reset();
            var m = new VersusStartMaker(p1, p2);
            var s = emu.Read();
            while (!m.Finished)
            {
                var (a, b) = m.Step(s);
                emu.SetButtons(a);
                // P2's input goes through the setP2 callback and is set before the single frame
                // runs.
                setP2(b);
                emu.RunFrames(1);
                s = emu.Read();
            }
            emu.SetButtons(PadButtons.None);
            setP2(PadButtons.None);
            if (m.Current != Phase.Done) return (false, m.Error);

            emu.SaveState(path);

            // Running 60 more frames before loading means the check reads what the file restores,
            // not the live frame that was saved.
            emu.RunFrames(60);
            emu.LoadState(path);
            var v = emu.Read();
            bool ok = StageStartMaker.IsRoundStart(v) && v.P1.CharId == p1 && v.P2.CharId == p2;
            return (ok, ok ? $"versus {p1} vs {p2} saved" : $"loaded versus state fails the check ({v})");
        }
    }
}
