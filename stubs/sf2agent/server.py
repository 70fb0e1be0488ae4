"""Stand-in for the sf2agent service: the HTTP server the agent shell talks to.

``python -m sf2agent.server --port N`` from ``<root>/Agent``: reads the token from the first line of
standard input, listens on 127.0.0.1:N only, refuses any request without ``Authorization: Bearer
<token>`` (401), and answers the agent API with compact JSON from its own state and the project's
files. Requests that need a language model are answered as ones it cannot do, with the reason.
"""
import argparse
import hmac
import json
import os
import re
import sys
import threading
import time
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

from .records import CHARACTERS, SKILL_DEFAULT, SKILL_FIELDS, Project
from .store import Store, now_text
from .training import Refused, Trainer

SCHEMA = 1
NO_LLM = "이 에이전트에는 언어 모델이 연결되어 있지 않아 이 요청을 읽고 답할 수 없습니다."
ROUTES = []


def route(method, pattern):
    def add(fn):
        ROUTES.append((method, re.compile("^" + pattern + "$"), fn))
        return fn
    return add


class Agent:
    def __init__(self, root):
        self.root = root
        self.project = Project(root)
        self.store = Store(root)
        self.trainer = Trainer(self.project, self.store)
        self.doc_hits = {}

    def watch(self, stop):
        while True:
            try:
                self.trainer.tick()
            except Exception as e:  # the watch keeps going; the fault is logged
                self.store.log("오류", "학습", "학습 감시 오류: %s" % e)
            if stop.wait(2):
                return


# ---- connection ----
@route("GET", "version")
def version(agent, q, body):
    return {"schema": SCHEMA, "name": "sf2agent", "root": agent.root}


@route("GET", "status")
def status(agent, q, body):
    out = {"preset_approvals": {}}
    loop = agent.trainer.status()
    if loop is not None:
        out["loop"] = loop
    return out


@route("GET", "logs")
def logs(agent, q, body):
    after = int(q.get("after", "0") or 0)
    with agent.store.lock:
        return {"logs": [r for r in agent.store.logs if r["seq"] > after]}


@route("GET", "events")
def events(agent, q, body):
    after = int(q.get("after", "0") or 0)
    with agent.store.lock:
        return [r for r in agent.store.events if r["seq"] > after]


@route("POST", "log/client")
def log_client(agent, q, body):
    agent.store.log(body.get("level") or "정보", body.get("category") or "통신", "[런처] " + str(body.get("message") or ""))
    return {"ok": True}


# ---- requests ----
@route("POST", "ask")
def ask(agent, q, body):
    text = body.get("request")
    if not isinstance(text, str) or not text.strip():
        raise Refused(400, "요청 내용이 비어 있습니다")
    thread = "%d%03d" % (time.time(), len(agent.store.asks) % 1000)
    return cannot_do(agent, thread, text, body.get("brain"), NO_LLM, "언어 모델이 없어 처리하지 못함", "언어 모델 연결")


def cannot_do(agent, thread, text, brain, why, step, check):
    """Records the request as one this agent cannot do (a finished thread with its reason and trace)."""
    started = time.time()
    row = {"thread": thread, "request": text, "brain": brain, "state": "할 수 없음", "cannot": why,
           "external": False, "started": now_text(), "features": [], "steps": 1, "step": None,
           "timeline": [{"at": now_text()[11:], "message": "요청 받음"},
                        {"at": now_text()[11:], "message": step}],
           "trace": {"trace_id": "trace_" + thread, "started": now_text(), "agent": "sf2agent",
                     "execution_status": "끝", "task_outcome": "할 수 없음", "request": text,
                     "failure_cause": step, "error": why, "duration_ms": 0, "step_count": 1,
                     "retry_count": 0, "usage": {"input_tokens": 0, "output_tokens": 0, "total_cost_usd": 0},
                     "spans": [{"span_id": "s1", "kind": "계획·LLM", "name": "요청 읽기", "start_ms": 0, "ms": 0,
                                "error": why, "input": text, "output": "",
                                "checks": [{"name": check, "status": "실패", "detail": why}]}]}}
    with agent.store.lock:
        agent.store.asks[:] = [a for a in agent.store.asks if a["thread"] != thread]
        agent.store.asks.append(row)
        agent.store.save_asks()
    agent.store.log("경고", "계획", "요청을 처리할 수 없음: " + text, trace="trace_" + thread, detail=why, span="s1")
    agent.store.call("ask", started, error=why, trace="trace_" + thread)
    return {"thread": thread, "state": "할 수 없음", "cannot": why}


@route("GET", "asks")
def asks(agent, q, body):
    with agent.store.lock:
        return [{k: v for k, v in a.items() if k != "trace"} for a in agent.store.asks]


def find_ask(agent, thread):
    with agent.store.lock:
        return next((a for a in agent.store.asks if a["thread"] == thread), None)


@route("POST", "ask/resume")
def ask_resume(agent, q, body):
    if find_ask(agent, body.get("thread")) is None:
        raise Refused(404, "요청을 찾을 수 없습니다: %s" % body.get("thread"))
    raise Refused(409, "이 요청에는 승인할 항목이 없습니다")


@route("POST", "ask/cancel")
def ask_cancel(agent, q, body):
    row = find_ask(agent, body.get("thread"))
    if row is None:
        raise Refused(404, "요청을 찾을 수 없습니다: %s" % body.get("thread"))
    raise Refused(409, "이미 끝난 요청입니다(%s)" % row["state"])


def decide(agent, body, verb):
    """approve and reject (verb 승인 or 거절): nothing here waits for either, so each is refused with its reason."""
    if "thread" in body:
        if find_ask(agent, body.get("thread")) is None:
            raise Refused(404, "요청을 찾을 수 없습니다: %s" % body.get("thread"))
        raise Refused(409, "이 요청에는 %s할 항목이 없습니다" % verb)
    raise Refused(404, "%s할 추천 제안이 없습니다: %s" % (verb, body.get("proposal_id")))


@route("POST", "approve")
def approve(agent, q, body):
    decide(agent, body, "승인")


@route("POST", "reject")
def reject(agent, q, body):
    decide(agent, body, "거절")


@route("POST", "recommend")
def recommend(agent, q, body):
    raise Refused(503, "학습 방향 추천은 언어 모델이 필요합니다. " + NO_LLM)


# ---- training ----
@route("POST", "train/start")
def train_start(agent, q, body):
    return agent.trainer.start(body)


@route("POST", "train/stop")
def train_stop(agent, q, body):
    return agent.trainer.stop()


@route("GET", "versions/([^/]+)/([^/]+)")
def versions(agent, q, body, character, mode):
    return agent.project.versions(character, mode)


@route("GET", "summary/([^/]+)/([^/]+)/([^/]+)")
def summary(agent, q, body, character, mode, run):
    out = agent.project.summary(character, mode, run)
    if out is None:
        raise Refused(404, "run이 없습니다: %s" % run)
    return out


@route("GET", "compare/([^/]+)/([^/]+)/([^/]+)")
def compare(agent, q, body, character, mode, run):
    return agent.project.compare(character, mode, run)


@route("GET", "evaljobs")
def evaljobs(agent, q, body):
    return {"running": 0, "waiting": 0, "live": []}


@route("POST", "evaljobs/cancel")
def evaljobs_cancel(agent, q, body):
    raise Refused(404, "평가 작업을 찾을 수 없습니다: %s" % body.get("id"))


# ---- presets ----
def lookup(preset, dotted):
    value = preset
    for part in dotted.split("."):
        if not isinstance(value, dict) or part not in value:
            return None
        value = value[part]
    return value


def assign(preset, dotted, value):
    parts = dotted.split(".")
    for part in parts[:-1]:
        preset = preset.setdefault(part, {})
    preset[parts[-1]] = value


@route("GET", "preset/([^/]+)/([^/]+)")
def preset_get(agent, q, body, character, mode):
    if character not in CHARACTERS or mode not in ("ladder", "basic"):
        raise Refused(404, "알 수 없는 캐릭터나 방식입니다: %s/%s" % (character, mode))
    preset, base = agent.project.preset(character, mode), agent.project.base_preset()
    items = []
    for r in agent.project.ranges():
        default = lookup(base, r["id"])
        default = r.get("default") if default is None else default
        cur = lookup(preset, r["id"])
        cur = default if cur is None else cur  # a field the preset leaves out takes the default
        items.append({"id": r["id"], "type": r.get("type"), "min": r.get("min"), "max": r.get("max"),
                      "applies": r.get("applies"), "current": cur, "default": default,
                      "is_default": cur is not None and cur == default})
    rewards = preset.get("SkillRewards") or {}
    table = [{"id": sp["id"], "source": "moves.json", "values": dict(SKILL_DEFAULT, **(rewards.get(sp["id"]) or {})),
              "legacy": None, "default": SKILL_DEFAULT} for sp in agent.project.moves(character)]
    situations = preset.get("SituationRewards") or {}
    return {"preset": agent.project.preset_name(character, mode), "items": items,
            "skill_fields": SKILL_FIELDS, "skill_table": table,
            "situation_ids": sorted(situations), "situations": ", ".join(sorted(situations)) or "없음"}


def check_value(ranges, key, value):
    parts = key.split(".")
    if parts[0] == "SkillRewards":
        spec = SKILL_FIELDS.get(parts[2] if len(parts) > 2 else "")
        if spec is None:
            return "없는 기술 보상 칸"
        if spec == "bool":
            return None if isinstance(value, bool) else "켬/끔 값이어야 함"
        ok = isinstance(value, (int, float)) and not isinstance(value, bool) and spec[0] <= value <= spec[1]
        return None if ok else "범위 밖(%s~%s)" % tuple(spec)
    r = ranges.get(key)
    if r is None:
        return "조정할 수 없는 항목"
    if r.get("type") == "bool":
        return None if isinstance(value, bool) else "켬/끔 값이어야 함"
    if not isinstance(value, (int, float)) or isinstance(value, bool):
        return "숫자가 아님"
    return None if r.get("min", value) <= value <= r.get("max", value) else "범위 밖(%s~%s)" % (r.get("min"), r.get("max"))


@route("POST", "preset/save")
def preset_save(agent, q, body):
    character, mode, values = body.get("character"), body.get("mode"), body.get("values")
    if character not in CHARACTERS or mode not in ("ladder", "basic") or not isinstance(values, dict):
        raise Refused(400, "character, mode, values가 필요합니다")
    if body.get("approved") is not True:
        raise Refused(400, "사람의 승인 없이 프리셋을 저장하지 않습니다")
    ranges = {r["id"]: r for r in agent.project.ranges()}
    moves = {sp["id"] for sp in agent.project.moves(character)}
    for key, value in values.items():
        why = check_value(ranges, key, value)
        if why is None and key.startswith("SkillRewards.") and key.split(".")[1] not in moves:
            why = "%s에게 없는 기술" % character
        if why:
            raise Refused(400, "%s: %s" % (key, why))
    preset = agent.project.preset(character, mode)
    changes = []
    for key, value in values.items():
        changes.append({"id": key, "from": lookup(preset, key), "to": value})
        assign(preset, key, value)
    name = agent.project.save_preset(character, mode, preset)
    agent.store.approval({"kind": "preset", "character": character, "mode": mode, "preset": name,
                          "by": "사람", "changes": changes})
    agent.store.log("정보", "승인", "프리셋 저장: %s (%d개 값)" % (name, len(changes)))
    return {"ok": True, "preset": name, "changes": changes}


# ---- records ----
@route("GET", "dashboard")
def dashboard(agent, q, body):
    s = agent.store
    with s.lock:
        approvals = [a for a in s.approvals if a.get("kind") != "reject"]
        layers = {}
        for c in s.calls:
            layers[c["layer"]] = layers.get(c["layer"], 0) + 1
        exe = agent.trainer.exe() or os.path.join("Builds", "SF2AI", "SF2AI")
        return {"safety": {"waiting_direction": [], "waiting_approval": [], "approvals": len(approvals),
                           "rejections": len(s.approvals) - len(approvals), "blocked_values": 0},
                "registered": [{"approved_at": a["time"], "kind": a["kind"], "name": a["preset"],
                                "path": os.path.relpath(agent.project.preset_path(a["preset"]), agent.root)}
                               for a in approvals],
                "allowed_commands": [exe + " -batchmode -nographics -root <root> -train <preset> -train-char <c>"
                                     " -train-run-id <run> -train-until <time> -quit-after <s> -logFile <log>"],
                "experiments": list(reversed(s.experiments[-50:])),
                "feedback": [], "calls_by_layer": layers, "calls": s.calls[-40:]}


def trace_rows(agent):
    with agent.store.lock:
        return [a["trace"] for a in agent.store.asks if "trace" in a]


@route("GET", "metrics")
def metrics(agent, q, body):
    s = agent.store
    traces = trace_rows(agent)
    done = sum(t["task_outcome"] == "끝" for t in traces)
    tools, steps = {}, {}
    with s.lock:
        for c in s.calls:
            t = tools.setdefault(c["name"], {"calls": 0, "fail": 0, "ms": 0})
            t["calls"] += 1
            t["fail"] += c["error"] is not None
            t["ms"] += c["ms"]
    for name, t in tools.items():
        steps[name] = t["ms"] / t["calls"]
    hours = {}
    for t in traces:
        h = hours.setdefault(t["started"][:13], {"started": t["started"][:13] + ":00", "calls": 0, "done": 0})
        h["calls"] += 1
        h["done"] += t["task_outcome"] == "끝"
    trend = [{"started": h["started"], "calls": h["calls"], "success_rate": h["done"] / h["calls"]}
             for _, h in sorted(hours.items())]
    return {"calls": len(traces), "success_rate": done / len(traces) if traces else None, "dollars": 0,
            "elapsed_ms": sum(t["duration_ms"] for t in traces), "anomaly_rate": None, "blocked": 0,
            "trend": trend, "stoppages": [], "recent": [{"started": t["started"], "trace_id": t["trace_id"],
                                                         "task_outcome": t["task_outcome"], "request": t["request"]}
                                                        for t in traces[-10:][::-1]],
            "tokens_total": {"input": 0, "output": 0, "cached": 0, "cost": 0, "calls": 0}, "unpriced": [],
            "cost_per_run": None, "cost_per_success": None, "cost_per_recommend": None,
            "cost_cap": s.settings.get("cost_cap_usd", 10.0), "loop_cost": 0, "by_brain": {},
            "step_avg_ms": steps, "tools": tools, "docs": dict(agent.doc_hits)}


@route("GET", "traces")
def traces(agent, q, body):
    limit = int(q.get("limit", "50") or 50)
    rows = trace_rows(agent)[-limit:][::-1]
    return {"traces": [{k: t[k] for k in ("trace_id", "started", "task_outcome", "request")} for t in rows]}


def find_trace(agent, trace_id):
    return next((t for t in trace_rows(agent) if t["trace_id"] == trace_id), None)


@route("GET", "trace/([^/]+)/step/([^/]+)")
def trace_step(agent, q, body, trace_id, span):
    t = find_trace(agent, trace_id)
    found = next((s for s in (t or {}).get("spans", []) if s["span_id"] == span), None)
    if found is None:
        raise Refused(404, "단계를 찾을 수 없습니다: %s/%s" % (trace_id, span))
    return found


@route("GET", "trace/([^/]+)")
def trace(agent, q, body, trace_id):
    return find_trace(agent, trace_id) or {"detail": "trace를 찾을 수 없습니다: " + trace_id}


@route("GET", "logging")
def logging_get(agent, q, body):
    return {"retention_weeks": agent.store.settings.get("retention_weeks", 4)}


@route("POST", "logging")
def logging_post(agent, q, body):
    weeks = body.get("weeks")
    if not isinstance(weeks, int) or not 1 <= weeks <= 8:
        raise Refused(400, "보관 기간은 1~8주입니다")
    agent.store.settings["retention_weeks"] = weeks
    agent.store.save("settings.json", agent.store.settings)
    deleted = agent.store.prune(weeks)
    agent.store.log("정보", "서버", "로그 보관 %d주 · 지난 파일 %d개 삭제" % (weeks, len(deleted)))
    return {"retention_weeks": weeks, "deleted": deleted}


# ---- behaviour trees ----
@route("GET", "trees")
def trees(agent, q, body):
    return {"items": agent.project.trees()}


@route("GET", "tree-campaign")
def tree_campaign(agent, q, body):
    return {"items": [{"label": "%d스테이지부터" % n} for n in range(1, 13)], "end_stage_label": "12스테이지"}


@route("POST", "tree-test/start")
def tree_test(agent, q, body):
    paths = body.get("tree_paths")
    if not isinstance(paths, list) or not paths:
        raise Refused(400, "tree_paths가 필요합니다")
    # The shell follows this request as the thread "trees" (it opens the play screen when it ends).
    return cannot_do(agent, "trees", "트리 테스트: " + ", ".join(map(str, paths)), None,
                     "트리 승급전은 대전 화면에 경기를 넘겨 주는 에이전트 쪽 연결이 필요해 여기서는 할 수 없습니다",
                     "대전 화면에 경기를 넘기지 못함", "대전 화면 연결")


@route("POST", "tree/export")
def tree_export(agent, q, body):
    raise Refused(503, "저장본을 행동 트리로 바꾸는 일은 언어 모델이 필요합니다. " + NO_LLM)


# ---- language models ----
@route("GET", "brains")
def brains(agent, q, body):
    s = agent.store.settings
    return {"brains": [], "by_brain": {}, "retries": s.get("retries", 3), "cost_cap_usd": s.get("cost_cap_usd", 10.0),
            "usage": {"cost": 0}, "price_status": {}, "prices": s.get("prices", {}),
            "detail": NO_LLM}


@route("GET", "brains/cli")
def brains_cli(agent, q, body):
    return []


@route("GET", "brains/models")
def brains_models(agent, q, body):
    return {"models": [], "current": None, "detail": NO_LLM}


@route("POST", "brains/limits")
def brains_limits(agent, q, body):
    s = agent.store.settings
    retries, cap, prices = body.get("retries"), body.get("cost_cap_usd"), body.get("prices")
    if not isinstance(retries, int) or retries < 0 or not isinstance(cap, (int, float)) or cap < 0:
        return {"ok": False, "detail": "재시도 횟수와 비용 상한은 0 이상의 숫자여야 합니다"}
    s.update(retries=retries, cost_cap_usd=cap, prices=prices if isinstance(prices, dict) else s.get("prices", {}))
    agent.store.save("settings.json", s)
    return {"ok": True, "retries": retries, "cost_cap_usd": cap}


@route("POST", "key")
def key(agent, q, body):
    provider, value = body.get("provider"), body.get("key")
    if provider not in ("openai", "anthropic", "gemini") or not isinstance(value, str) or not value.strip():
        raise Refused(400, "provider와 key가 필요합니다")
    path = os.path.join(agent.root, "tools", "agent_venv", ".env")
    name = provider.upper() + "_API_KEY"
    lines = []
    if os.path.exists(path):
        with open(path, encoding="utf-8") as f:
            lines = [l for l in f.read().splitlines() if not l.startswith(name + "=")]
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(os.open(path, os.O_WRONLY | os.O_CREAT | os.O_TRUNC, 0o600), "w", encoding="utf-8") as f:
        f.write("\n".join(lines + [name + "=" + value.strip()]) + "\n")
    agent.store.log("정보", "LLM", "%s 키를 저장함 (이 에이전트는 키를 쓰는 언어 모델 연결이 없음)" % provider)
    return {"ok": True, "provider": provider}


@route("POST", "brains/(prices|model|test)")
def brains_llm(agent, q, body, what):
    raise Refused(503, NO_LLM)


@route("GET", "rag")
def rag(agent, q, body):
    words = [w.lower() for w in (q.get("q") or "").split() if w]
    chunks = agent.project.documents()
    hits = []
    for source, text in chunks:
        low = text.lower()
        score = sum(low.count(w) for w in words)
        if words and score:
            hits.append({"text": text, "source": source, "score": score})
    hits.sort(key=lambda h: -h["score"])
    for h in hits[:10]:
        agent.doc_hits[h["source"]] = agent.doc_hits.get(h["source"], 0) + 1
    return {"chunks": len(chunks), "hits": hits[:10]}


# ---- HTTP ----
class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def send(self, code, value):
        data = json.dumps(value, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self, method):
        agent, token = self.server.agent, self.server.token
        size = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(size) if size else b""
        given = self.headers.get("Authorization") or ""
        if not hmac.compare_digest(given.encode(), ("Bearer " + token).encode()):
            return self.send(401, {"detail": "인증 토큰이 맞지 않습니다"})
        url = urlsplit(self.path)
        path = unquote(url.path.strip("/"))
        query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        try:
            body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
        except ValueError:
            return self.send(400, {"detail": "JSON 본문을 읽을 수 없습니다"})
        if method == "POST" and path == "shutdown":
            return self.shutdown_agent()
        for m, pattern, fn in ROUTES:
            found = pattern.match(path)
            if m == method and found:
                try:
                    return self.send(200, fn(agent, query, body if isinstance(body, dict) else {}, *found.groups()))
                except Refused as e:
                    return self.send(e.status, {"detail": e.detail})
                except Exception as e:
                    agent.store.log("오류", "서버", "%s %s 처리 실패: %s" % (method, path, e))
                    return self.send(500, {"detail": "%s 처리 실패: %s" % (path, e)})
        self.send(404, {"detail": "없는 경로입니다: %s %s" % (method, path)})

    def shutdown_agent(self):
        agent = self.server.agent
        agent.store.log("정보", "서버", "종료 요청: 학습을 저장하고 끝냅니다")
        saved = agent.trainer.shutdown(590)
        if not saved:
            return self.send(504, {"detail": "학습이 저장을 마치지 못했습니다"})
        self.send(200, {"ok": True, "saved": True})
        threading.Thread(target=self.server.shutdown, daemon=True).start()

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")


def main(argv=None):
    ap = argparse.ArgumentParser(prog="sf2agent.server")
    ap.add_argument("--port", type=int, required=True)
    args = ap.parse_args(argv)
    token = sys.stdin.readline().strip()
    if not token:
        print("[sf2agent] no token on standard input", file=sys.stderr)
        return 2
    root = os.path.dirname(os.getcwd())
    agent = Agent(root)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.agent, server.token = agent, token
    stop = threading.Event()
    threading.Thread(target=agent.watch, args=(stop,), daemon=True).start()

    def parent_gone():
        # Standard input stays open while the program that started the agent lives.
        sys.stdin.read()
        agent.store.log("정보", "서버", "시작한 프로그램이 끝나 에이전트도 끝냅니다")
        server.shutdown()
    threading.Thread(target=parent_gone, daemon=True).start()
    agent.store.log("정보", "서버", "에이전트 시작: 127.0.0.1:%d, 프로젝트 %s" % (args.port, root))
    agent.store.prune(agent.store.settings.get("retention_weeks", 4))
    try:
        server.serve_forever(poll_interval=0.5)
    finally:
        stop.set()
        server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
