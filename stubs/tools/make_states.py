"""Stand-in for the outside state tool scripts/make_states.py: for each character (all of
Config/ram_map.json's char_ids when none are named) it drives the (stand-in) MAME through the
bridge protocol from power-on to the first 1P round start as that character and writes
States/<char>/stage01.state (a MAME-bridge state), then reloads it to check it.
Usage: python make_states.py [char ...]"""
import os
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import mamebridge  # noqa: E402


def make(char):
    m = mamebridge.Mame()
    try:
        cid = m.char_ids[char]
        m.pick(cid)
        m.wait_round_start()
        path = os.path.join(mamebridge.ROOT, "States", char, "stage01.state")
        m.save(path)
        m.run(0, 0, 120)
        m.load(path)
        ok = m.round_start() and m.read("p1_char_id") == cid and m.read("stage") == 0
        return f"{char}: {'ok' if ok else 'loaded state fails the check'} {path}", ok
    except RuntimeError as e:
        return f"{char}: {e}", False
    finally:
        m.close()


def main(args):
    return mamebridge.make_all(make, args or list(mamebridge.ram_map()[1]))


if __name__ == "__main__":
    mamebridge.main_guard(main)
