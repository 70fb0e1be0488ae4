"""Stand-in helper for the outside state tools (make_states.py, make_ladder_states.py): starts
<root>/tools/mame/mame with the game and SF2AI's bridge.lua, and drives it through the bridge's
line protocol (one command line, one '@' reply line; see
SF2AI.Emulation.MameBridge/src/bridge.lua). Addresses come from Config/ram_map.json.
Standard library only."""
import json
import os
import subprocess
import sys
from concurrent.futures import ThreadPoolExecutor

UP, DOWN, LEFT, RIGHT, LP, MP, HP, LK, MK, HK, COIN, START = (1 << i for i in range(12))
BOTTOM_ROW = {4, 5, 6, 7, 8, 9}


def find_root(start):
    d = os.path.abspath(start)
    while True:
        if os.path.isfile(os.path.join(d, "Config", "ram_map.json")):
            return d
        up = os.path.dirname(d)
        if up == d:
            return os.getcwd()
        d = up


ROOT = find_root(os.path.dirname(os.path.abspath(__file__)))


def ram_map():
    with open(os.path.join(ROOT, "Config", "ram_map.json"), encoding="utf-8") as f:
        doc = json.load(f)
    fields = {}
    for name, v in doc["fields"].items():
        if isinstance(v, dict) and v.get("addr") is not None:
            a = v["addr"]
            fields[name] = (int(a, 16) if isinstance(a, str) else a, v.get("size", 1), v.get("signed", False))
    return fields, doc["char_ids"], doc["fields"]["p1_health"]["max"]


class Mame:
    """One stand-in MAME child process speaking the bridge protocol."""

    def __init__(self):
        exe = os.path.join(ROOT, "tools", "mame", "mame.exe" if os.name == "nt" else "mame")
        lua = os.path.join(ROOT, "SF2AI.Emulation.MameBridge", "src", "bridge.lua")
        self.fields, self.char_ids, self.max_health = ram_map()
        self.p = subprocess.Popen(
            [exe, "sf2ce", "-rompath", os.path.join(ROOT, "roms"), "-autoboot_script", lua,
             "-video", "none", "-sound", "none", "-nothrottle"],
            stdin=subprocess.PIPE, stdout=subprocess.PIPE, text=True, bufsize=1)
        self._reply()

    def _reply(self):
        while True:
            line = self.p.stdout.readline()
            if not line:
                raise RuntimeError("MAME ended")
            if line.startswith("@"):
                if line.startswith("@error"):
                    raise RuntimeError(line[1:].strip())
                return line[1:].strip()

    def cmd(self, line):
        self.p.stdin.write(line + "\n")
        self.p.stdin.flush()
        return self._reply()

    def run(self, p1=0, p2=0, n=1):
        self.cmd(f"run {p1} {p2} {n}")

    def read(self, *names):
        """Values of the named fields (decoded as 68000 big-endian, signed where the map says)."""
        spec = [self.fields[n] for n in names]
        hexs = self.cmd("read " + " ".join(f"{a:x}:{s}" for a, s, _ in spec)).split()[1]
        out, i = [], 0
        for a, s, signed in spec:
            v = int(hexs[i:i + 2 * s], 16)
            i += 2 * s
            if signed and v >= 1 << (8 * s - 1):
                v -= 1 << (8 * s)
            out.append(v)
        return out if len(out) > 1 else out[0]

    def write(self, name, value, index=0):
        a, s, _ = self.fields[name]
        self.cmd(f"write {a + index:x} {s} {value}")

    def save(self, path):
        os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
        self.cmd("save " + os.path.abspath(path))

    def load(self, path):
        self.cmd("load " + os.path.abspath(path))

    def close(self):
        try:
            self.cmd("quit")
        except (RuntimeError, OSError):
            pass
        self.p.stdin.close()
        self.p.wait()

    # ---- driving the game like a player ----

    def pick(self, char_id):
        """Power-on -> coin -> 1P start -> cursor onto char_id -> confirm (the VS screen follows)."""
        self.run(0, 0, 600)
        self.run(COIN, 0, 6)
        self.run(START, 0, 3)
        self.run(0, 0, 40)
        for _ in range(30):
            cur = self.read("p1_char_id")
            if cur == char_id:
                self.run(LP, 0, 3)
                self.run(0, 0, 4)
                return
            if (cur in BOTTOM_ROW) != (char_id in BOTTOM_ROW):
                pad = DOWN if char_id in BOTTOM_ROW else UP
            else:
                pad = RIGHT
            self.run(pad, 0, 2)
            self.run(0, 0, 10)
        raise RuntimeError(f"cursor never reached id {char_id}")

    def round_start(self):
        hp1, hp2, t = self.read("p1_health", "p2_health", "round_timer")
        return hp1 == self.max_health and hp2 == self.max_health and t == 0x99

    def wait_round_start(self, limit=3000):
        was = self.round_start()
        for _ in range(limit):
            self.run(0, 0, 1)
            now = self.round_start()
            if now and not was:
                return
            was = now
        raise RuntimeError("round never started")


def make_all(make, chars):
    """make(char) -> (message, ok) for each character, one MAME each in parallel; prints the messages and
    returns how many failed."""
    with ThreadPoolExecutor(max_workers=min(len(chars), os.cpu_count() or 1)) as ex:
        results = list(ex.map(make, chars))
    for msg, _ in results:
        print(msg, flush=True)
    return sum(1 for _, ok in results if not ok)


def main_guard(fn):
    try:
        sys.exit(fn(sys.argv[1:]))
    except KeyboardInterrupt:
        sys.exit(130)
