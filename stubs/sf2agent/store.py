"""Stand-in for the sf2agent service: its own records (logs, events, requests, calls, approvals).

Logs, calls and approvals are also appended under Training/runs/agent_log/ as the agent shell
describes (logs_*.jsonl, calls_*.jsonl, approvals.jsonl, checkpoints/asks.json).
"""
import json
import os
import threading
import time
from datetime import datetime

from .records import write_json


def now_text():
    return datetime.now().strftime("%Y-%m-%d %H:%M:%S")


def iso_local(dt):
    return dt.strftime("%Y-%m-%dT%H:%M:%S")


class Store:
    def __init__(self, root):
        self.root = root
        self.log_dir = os.path.join(root, "Training", "runs", "agent_log")
        self.lock = threading.RLock()
        self.logs = []
        self.events = []
        self.calls = []
        self.asks = self._load(os.path.join(self.log_dir, "checkpoints", "asks.json"), [])
        self.approvals = self._load_lines(os.path.join(self.log_dir, "approvals.jsonl"))
        self.settings = self._load(os.path.join(self.log_dir, "settings.json"),
                                   {"retention_weeks": 4, "retries": 3, "cost_cap_usd": 10.0, "prices": {}})
        self.experiments = self._load(os.path.join(self.log_dir, "experiments.json"), [])
        self._seq = 0

    # ---- files ----
    @staticmethod
    def _load(path, default):
        try:
            with open(path, encoding="utf-8") as f:
                return json.load(f)
        except (OSError, ValueError):
            return default

    @staticmethod
    def _load_lines(path):
        rows = []
        try:
            with open(path, encoding="utf-8") as f:
                for line in f:
                    try:
                        rows.append(json.loads(line))
                    except ValueError:
                        pass
        except OSError:
            pass
        return rows

    def _append(self, name, row):
        os.makedirs(self.log_dir, exist_ok=True)
        with open(os.path.join(self.log_dir, name), "a", encoding="utf-8") as f:
            f.write(json.dumps(row, ensure_ascii=False) + "\n")

    def save(self, rel, value):
        write_json(os.path.join(self.log_dir, rel), value)

    # ---- records ----
    def next_seq(self):
        with self.lock:
            self._seq += 1
            return self._seq

    def log(self, level, category, message, trace=None, detail=None, span=None):
        data = {k: v for k, v in (("detail", detail), ("span_id", span)) if v}
        row = {"seq": self.next_seq(), "time": now_text(), "level": level, "category": category,
               "message": message, "trace": trace, "data": data}
        with self.lock:
            self.logs.append(row)
            del self.logs[:-5000]
            self._append("logs_%s.jsonl" % datetime.now().strftime("%Y-%m-%d"), row)
        print("[sf2agent] %s %s: %s" % (level, category, message), flush=True)
        return row

    def event(self, kind, **fields):
        row = dict(fields, seq=self.next_seq(), kind=kind, at=now_text())
        with self.lock:
            self.events.append(row)
            del self.events[:-2000]
        return row

    def call(self, name, started, error=None, trace=None, layer="main→feature"):
        row = {"time": now_text(), "layer": layer, "caller": "ui", "name": name,
               "ms": int((time.time() - started) * 1000), "error": error, "trace": trace}
        with self.lock:
            self.calls.append(row)
            del self.calls[:-5000]
            self._append("calls_%s.jsonl" % datetime.now().strftime("%Y-%m-%d"), row)

    def approval(self, row):
        row = dict(row, time=now_text())
        with self.lock:
            self.approvals.append(row)
            self._append("approvals.jsonl", row)

    def save_asks(self):
        with self.lock:
            self.save(os.path.join("checkpoints", "asks.json"), self.asks)

    def prune(self, weeks):
        """Delete log, call and trace files older than the retention; approvals stay."""
        cutoff = time.time() - weeks * 7 * 86400
        deleted = []
        if not os.path.isdir(self.log_dir):
            return deleted
        for name in sorted(os.listdir(self.log_dir)):
            path = os.path.join(self.log_dir, name)
            if (name.startswith(("logs_", "calls_", "trace_", "launcher_")) and os.path.isfile(path)
                    and os.path.getmtime(path) < cutoff):
                os.remove(path)
                deleted.append(name)
        return deleted
