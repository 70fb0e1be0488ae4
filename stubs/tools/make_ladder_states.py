"""Stand-in for the outside state tool Training/scripts/make_ladder_states.py: for each named
character it writes States/<char>/ladder/stageNN_<opp>.state, the 1P round start of stage NN
(1..8) against each of the 8 roster opponents, by driving the (stand-in) MAME through the
bridge protocol: pick the character, then on the VS screen force the stage and that stage's
opponent by RAM writes (stage, opponent_order) and run to the round start. One MAME per
character, in parallel; existing files are kept.
Usage: python make_ladder_states.py all|<stage> <char> ..."""
import os
import sys
import tempfile

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import mamebridge  # noqa: E402

ROSTER = ["honda", "blanka", "guile", "ken", "chunli", "zangief", "dhalsim", "ryu"]


def make(char, stages):
    m = mamebridge.Mame()
    made, failed = 0, []
    fd, vs = tempfile.mkstemp(suffix=".state")
    os.close(fd)
    try:
        m.pick(m.char_ids[char])
        m.save(vs)
        for stage in stages:
            for opp in ROSTER:
                path = os.path.join(mamebridge.ROOT, "States", char, "ladder", f"stage{stage:02d}_{opp}.state")
                if os.path.exists(path):
                    continue
                m.load(vs)
                m.write("stage", stage - 1)
                m.write("opponent_order", m.char_ids[opp], stage - 1)
                m.wait_round_start()
                if m.read("p2_char_id") != m.char_ids[opp] or m.read("stage") != stage - 1:
                    failed.append(f"stage{stage:02d}_{opp}")
                    continue
                m.save(path)
                made += 1
    except RuntimeError as e:
        failed.append(str(e))
    finally:
        m.close()
        os.remove(vs)
    return f"{char}: {made} made" + (f", failed: {', '.join(failed)}" if failed else ""), not failed


def main(args):
    if len(args) < 2:
        print(__doc__)
        return 2
    stages = range(1, 9) if args[0] == "all" else [int(args[0])]
    return mamebridge.make_all(lambda c: make(c, stages), args[1:])


if __name__ == "__main__":
    mamebridge.main_guard(main)
