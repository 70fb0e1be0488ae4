"""Stand-in for the sf2agent service: what it reads from the project's own files.

Runs (Training/runs/<run>, Training/results/<run>), registered versions (Models/<char>/models.json),
the agent's training presets (Training/presets/agent_<char>_<mode>.json), behaviour-tree files under
Models/ and plain-text documents for the knowledge search. Nothing here is made up: a figure the
files do not hold is left out or null.
"""
import csv
import json
import os
import re

CHARACTERS = ["ryu", "ken", "honda", "chunli", "blanka", "zangief", "guile", "dhalsim",
              "balrog", "vega", "sagat", "bison"]
# The skill reward fields and their bounds as the tuning table states them.
SKILL_FIELDS = {"CastValue": [-1, 1], "FromNth": [1, 100], "ExcludeCombo": "bool", "FullDamageCasts": [0, 100],
                "AfterDamageMultiplier": [0, 5], "DamageMultiplier": [0, 5], "IgnoreChip": "bool", "PerRound": [0, 100]}
SKILL_DEFAULT = {"CastValue": 0.0, "FromNth": 1, "ExcludeCombo": True, "FullDamageCasts": 0,
                 "AfterDamageMultiplier": 1.0, "DamageMultiplier": 1.0, "IgnoreChip": False, "PerRound": 0}
STEP_LINE = re.compile(r"Step: (\d+)\. Time Elapsed: (\d+(?:\.\d+)?) s\. Mean Reward: (-?\d+(?:\.\d+)?)")


def read_json(path, default=None):
    try:
        with open(path, encoding="utf-8-sig") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(value, f, ensure_ascii=False, indent=2)
    os.replace(tmp, path)


def read_csv(path):
    try:
        with open(path, newline="", encoding="utf-8") as f:
            rows = list(csv.reader(f))
    except OSError:
        return []
    if not rows:
        return []
    head = rows[0]
    return [dict(zip(head, r)) for r in rows[1:] if len(r) == len(head) and r != head]


def num(text):
    try:
        return float(text)
    except (TypeError, ValueError):
        return None


class Project:
    def __init__(self, root):
        self.root = root
        self.runs_dir = os.path.join(root, "Training", "runs")
        self.results_dir = os.path.join(root, "Training", "results")
        self.presets_dir = os.path.join(root, "Training", "presets")

    # ---- runs ----
    def run_dir(self, run):
        return os.path.join(self.runs_dir, run)

    def runs(self, character, mode):
        """Runs of a character in a mode, oldest first, as the agent shell lists them."""
        if not os.path.isdir(self.runs_dir):
            return []
        out = []
        for name in os.listdir(self.runs_dir):
            path = os.path.join(self.runs_dir, name)
            if (os.path.isdir(path) and name.startswith(character + "_") and "_eval_" not in name
                    and ("basic" in name) == (mode == "basic")):
                out.append((os.path.getmtime(path), name))
        return [n for _, n in sorted(out)]

    def next_run_id(self, character, mode):
        prefix = "%s_%s_" % (character, mode)
        top = 0
        for d in (self.results_dir, self.runs_dir):
            if os.path.isdir(d):
                for name in os.listdir(d):
                    if name.startswith(prefix) and name[len(prefix):].isdigit():
                        top = max(top, int(name[len(prefix):]))
        return "%s%02d" % (prefix, top + 1)

    def learn_log(self, run):
        """(last step, last mean reward, last error line) from the run's learn.log."""
        step = reward = error = None
        try:
            with open(os.path.join(self.run_dir(run), "learn.log"), encoding="utf-8", errors="replace") as f:
                for line in f:
                    m = STEP_LINE.search(line)
                    if m:
                        step, reward = int(m.group(1)), float(m.group(3))
                    elif "Traceback" in line or "Error" in line or "Exception" in line:
                        error = line.strip()
        except OSError:
            pass
        return step, reward, error

    def last_activity(self, run):
        times = [os.path.getmtime(p) for p in (os.path.join(self.run_dir(run), "learn.log"),
                                                os.path.join(self.results_dir, run, "sf2_stats.csv"),
                                                os.path.join(self.results_dir, run, "matches.csv"))
                 if os.path.exists(p)]
        return max(times) if times else None

    def has_onnx(self, run):
        d = os.path.join(self.results_dir, run)
        return os.path.isdir(d) and any(n.startswith("SF2") and n.endswith(".onnx") for n in os.listdir(d))

    def active(self):
        return read_json(os.path.join(self.runs_dir, "active.json"))

    # ---- versions ----
    def models(self, character):
        return read_json(os.path.join(self.root, "Models", character, "models.json"), []) or []

    @staticmethod
    def model_mode(entry):
        try:
            p = json.loads(entry.get("PresetJson") or "")
        except ValueError:
            return "unknown"
        if not isinstance(p, dict):
            return "unknown"
        return "basic" if p.get("Practice") or p.get("PracticeMode") else p.get("EpisodeMode") or "stage-pool"

    def versions(self, character, mode):
        rows = [e for e in self.models(character) if self.model_mode(e) == mode and e.get("Eval")]
        rows.sort(key=lambda e: (e.get("TrainedAt") or "", e.get("Step") or 0), reverse=True)
        return [{"version": e.get("Id"), "reward": e.get("LastMeanReward"), "step": e.get("Step"),
                 "run": e.get("RunId")} for e in rows]

    @staticmethod
    def eval_row(entry):
        ev = entry.get("Eval") or {}
        played = ev.get("MatchesPlayed") or 0
        return {"version": entry.get("Id"), "step": entry.get("Step"), "at": ev.get("EvaluatedAt"),
                "matches": played, "wins": ev.get("MatchesWon") or 0,
                "win_rate": (ev.get("MatchesWon") or 0) / played if played else None,
                "best_stage": None, "avg_stage": ev.get("AvgStage"), "dealt": ev.get("DamageDealtPerMin"),
                "taken": ev.get("DamageTakenPerMin"), "ending_rate": ev.get("EndingRate"),
                "bias": None, "dodge": None}

    def evals_of_run(self, character, run):
        rows = [e for e in self.models(character) if e.get("RunId") == run and e.get("Eval")]
        rows.sort(key=lambda e: e.get("Step") or 0)
        return [self.eval_row(e) for e in rows]

    # ---- presets ----
    def preset_name(self, character, mode):
        return "agent_%s_%s" % (character, mode)

    def preset_path(self, name):
        return os.path.join(self.presets_dir, name + ".json")

    def base_preset(self):
        return read_json(self.preset_path("recommended"), {}) or {}

    def preset(self, character, mode):
        """The agent's preset for this character and mode; made from recommended.json once."""
        p = read_json(self.preset_path(self.preset_name(character, mode)))
        if isinstance(p, dict):
            return p
        p = dict(self.base_preset())
        p.update(Characters=[character], RunId="", Resume=False)
        if mode == "ladder":
            p.update(EpisodeMode="ladder", PracticeMode="", FixedOpponents=False, Opponent="cpu", VersionPool=False)
        else:
            p.update(EpisodeMode="stage-pool", PracticeMode="attack", FrameDiscount=True,
                     WaitForActionable=True, FormalCommandMask=True, FixedOpponents=False)
        return p

    def save_preset(self, character, mode, preset):
        name = self.preset_name(character, mode)
        write_json(self.preset_path(name), preset)
        return name

    def ranges(self):
        data = read_json(os.path.join(self.root, "Config", "agent", "tuning_ranges.json"), {}) or {}
        return [it for it in data.get("items") or [] if isinstance(it, dict) and it.get("id")]

    def moves(self, character):
        data = read_json(os.path.join(self.root, "Config", "fighting", "moves.json"), {}) or {}
        ch = (data.get("characters") or {}).get(character) or {}
        return [sp for sp in ch.get("specials") or [] if sp.get("id")]

    def run_preset(self, run):
        return read_json(os.path.join(self.run_dir(run), "preset.json"), {}) or {}

    # ---- behaviour trees and documents ----
    def trees(self):
        out = []
        models = os.path.join(self.root, "Models")
        for folder, _, files in os.walk(models):
            for name in files:
                if not name.endswith(".json") or name in ("models.json", "eval.json", "progress.json"):
                    continue
                path = os.path.join(folder, name)
                data = read_json(path)
                if not isinstance(data, dict) or not isinstance(data.get("tree"), dict):
                    continue
                item = {"path": os.path.relpath(path, self.root), "character": data.get("character"),
                        "selection": data.get("selection"), "name": os.path.basename(folder)}
                if isinstance(data.get("fitness"), (int, float)):
                    item["fitness"] = data["fitness"]
                out.append(item)
        return sorted(out, key=lambda t: t["path"])

    def documents(self):
        """Paragraphs of the project's text documents (Docs/, Config/agent/), for the plain search."""
        chunks = []
        for top in ("Docs", os.path.join("Config", "agent")):
            base = os.path.join(self.root, top)
            for folder, _, files in os.walk(base):
                for name in sorted(files):
                    if not name.endswith((".md", ".txt", ".json")):
                        continue
                    path = os.path.join(folder, name)
                    try:
                        with open(path, encoding="utf-8", errors="replace") as f:
                            text = f.read()
                    except OSError:
                        continue
                    for part in re.split(r"\n\s*\n", text):
                        if part.strip():
                            chunks.append((os.path.relpath(path, self.root), part.strip()))
        return chunks

    # ---- reports ----
    IDENTITY = {"Characters", "RunId", "Resume", "Envs", "UseGpu", "LadderFixedStarts", "LadderLessonEnvs",
                "InitModel", "MaxSteps", "TrainHours"}

    @staticmethod
    def _flat(d, prefix=""):
        out = {}
        for k, v in (d or {}).items():
            if isinstance(v, dict) and v:
                out.update(Project._flat(v, prefix + k + "."))
            else:
                out[prefix + k] = v
        return out

    def changes(self, prev, run):
        """Preset values of this run that differ from the run before it."""
        return self.diff(self.run_preset(prev), self.run_preset(run)) if prev else []

    def diff(self, before, after):
        a, b = self._flat(before), self._flat(after)
        return [{"id": k, "from": a.get(k), "to": b.get(k)} for k in sorted(b)
                if k.split(".")[0] not in self.IDENTITY and a.get(k) != b.get(k)]

    def previous(self, character, mode, run=None):
        """The run before this one (or the latest run) that the program actually started."""
        runs = self.runs(character, mode)
        before = runs[:runs.index(run)] if run in runs else [] if run else runs
        return next((r for r in reversed(before) if self.run_preset(r)), None)

    def heatmap(self, run):
        cells, reach = {}, {}
        for r in read_csv(os.path.join(self.results_dir, run, "matches.csv")):
            stage, opp = r.get("stage", ""), r.get("opponent")
            if not stage.isdigit() or not opp:
                continue
            cell = cells.setdefault(opp, {}).setdefault(stage, [0, 0])
            cell[0] += r.get("result") == "win"
            cell[1] += 1
        for r in read_csv(os.path.join(self.results_dir, run, "sf2_stats.csv")):
            if r.get("key") == "SF2/StageReached" and num(r.get("value")) is not None:
                key = str(int(num(r["value"])))
                reach[key] = reach.get(key, 0) + 1
        return {"cells": cells, "reach": reach}

    def summary(self, character, mode, run):
        if not os.path.isdir(self.run_dir(run)):
            return None
        evals = self.evals_of_run(character, run)
        preset = self.run_preset(run)
        step, reward, _ = self.learn_log(run)
        matches = read_csv(os.path.join(self.results_dir, run, "matches.csv"))
        heat = self.heatmap(run)
        # Basic practice: the lessons the environment marks passed in the run's progress file.
        lessons = (read_json(os.path.join(self.run_dir(run), "basic_progress.json"), {}) or {}).get("Lessons") or []
        lessons = [l for l in lessons if isinstance(l, dict) and not l.get("Skipped")]
        return {"character": character, "mode": mode, "run": run, "start": preset.get("InitModel") or "처음부터",
                "passed": sum(bool(l.get("Passed")) for l in lessons), "total": len(lessons), "hours": len(evals),
                "not_passed": [l.get("Profile") for l in lessons if not l.get("Passed")],
                "step": step, "mean_reward": reward,
                "matches": len(matches), "wins": sum(r.get("result") == "win" for r in matches),
                "best_stage": max((int(k) for k in heat["reach"]), default=None),
                "heatmap": heat, "eval_history": evals, "evals": evals,
                "changes": self.changes(self.previous(character, mode, run), run),
                "failures_at": [], "eval_failures": 0}

    def compare(self, character, mode, run):
        prev = self.previous(character, mode, run)
        if prev is None:
            return {"prev": None, "note": "비교할 앞 run이 없습니다"}
        before, after = self.evals_of_run(character, prev), self.evals_of_run(character, run)
        out = {"prev": prev, "changes": self.changes(prev, run), "compare": {}}
        if not before or not after:
            out["note"] = "두 run 모두 평가 기록이 있어야 지표를 비교합니다"
            return out
        for key in ("win_rate", "avg_stage", "dealt", "taken", "ending_rate"):
            b, a = before[-1].get(key), after[-1].get(key)
            if b is not None and a is not None:
                out["compare"][key] = {"before": b, "after": a, "better": a < b if key == "taken" else a > b}
        return out
