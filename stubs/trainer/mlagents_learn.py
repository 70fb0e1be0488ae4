#!/usr/bin/python3
# Stand-in for the ML-Agents trainer wrapper `Training/scripts/mlagents_learn.py` (mlagents-learn, PPO),
# as TrainingService (SF2AI.Core/src/Training/TrainingService.cs) starts it:
#   python mlagents_learn.py <config.yaml> --env <exe> --run-id <id> --results-dir <dir> --no-graphics
#     --stop-file <path> --log-file <path> --torch-device cpu|cuda [--resume] [--frame-discount-unit N]
#     [--initialize-from <id>] --env-args <environment options...>
# It starts the environment program with the environment options. No trainer is connected to it, so
# its agents decide by their heuristics; this stand-in learns nothing. It follows the CSV files the
# environment writes beside its -stats-file (matches.csv, tasks.csv) and reports, from those files only,
# the agent steps (decisions the environment counted) and the mean reward of the matches ended since the
# last summary, in the log lines of the real trainer. At every checkpoint interval and at the end it
# exports a randomly initialised policy network in the ML-Agents ONNX contract (obs_0, action_masks,
# discrete_actions, deterministic_discrete_actions) with python3-onnx. A checkpoint (.pt) here is that
# ONNX network with the step in its metadata, so --resume and --initialize-from reuse its weights.
# Without a communicator the behaviour's shape is worked out from the environment options, as the
# environment's agents work it out (SF2Agent.Create): 102 task observations (104 with frame discount),
# branches (tasks, 6 buttons), or one joint branch of tasks x 6 with the formal command mask.
# It ends at max_steps, when the stop file appears (or on Ctrl-C), or when the environment ends, and it
# ends the environment when it ends.
import json
import math
import os
import random
import signal
import subprocess
import sys
import time
import traceback

import onnx
from onnx import TensorProto, helper

BUTTONS = 6
# FightTask (SF2AI.Core/src/Fighting/FightTask.cs): the indices are a fixed contract.
FIGHT_TASKS = ["Idle", "Forward", "Back", "Crouch", "CrouchBack", "JumpUp", "JumpForward", "JumpBack",
               "Attack", "CrouchAttack", "ForwardAttack", "BackAttack", "Qcf", "Dp", "Qcb",
               "HalfCircleForward", "FullCircle", "ChargeForward", "ChargeUp", "ThreeButtons", "Mash",
               "CrouchBackAttack", "ChargeUpPunch"]


class Log:
    def __init__(self, path):
        self.f = None
        if path:
            os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
            self.f = open(path, "a", encoding="utf-8")

    def __call__(self, text, level="INFO"):
        line = "[%s] %s" % (level, text)
        print(line, flush=True)
        if self.f:
            self.f.write(line + "\n")
            self.f.flush()


def parse_args(argv):
    if "--env-args" in argv:
        cut = argv.index("--env-args")
        own, env_args = argv[:cut], argv[cut + 1:]
    else:
        own, env_args = argv, []
    opts = {"config": None, "env": None, "run-id": "ppo", "results-dir": "results", "no-graphics": False,
            "stop-file": None, "log-file": None, "torch-device": "cpu", "resume": False,
            "frame-discount-unit": None, "initialize-from": None}
    flags = {"no-graphics", "resume"}
    i = 0
    while i < len(own):
        a = own[i]
        if a.startswith("--"):
            key = a[2:]
            if key not in opts:
                raise SystemExit("mlagents-learn: unrecognized argument: " + a)
            if key in flags:
                opts[key] = True
            else:
                i += 1
                opts[key] = own[i]
        elif opts["config"] is None:
            opts["config"] = a
        else:
            raise SystemExit("mlagents-learn: unrecognized argument: " + a)
        i += 1
    return opts, env_args


def read_config(path):
    """The few trainer settings this stand-in uses, from the YAML TrainingConfigWriter writes."""
    behavior, settings, section = None, {}, None
    with open(path, encoding="utf-8") as f:
        for raw in f:
            line = raw.split("#", 1)[0].rstrip()
            if not line.strip():
                continue
            indent = len(line) - len(line.lstrip())
            key, _, value = line.strip().partition(":")
            value = value.strip()
            if indent == 0:
                section = key
            elif section == "behaviors" and indent == 2 and behavior is None:
                behavior = key
            elif section == "behaviors" and value and key in (
                    "max_steps", "checkpoint_interval", "summary_freq", "keep_checkpoints",
                    "hidden_units", "num_layers"):
                settings.setdefault(key, int(float(value)))
    if behavior is None:
        raise SystemExit("mlagents-learn: no behavior in " + path)
    settings.setdefault("max_steps", 500000)
    settings.setdefault("checkpoint_interval", 500000)
    settings.setdefault("summary_freq", 50000)
    settings.setdefault("keep_checkpoints", 5)
    settings.setdefault("hidden_units", 128)
    settings.setdefault("num_layers", 2)
    return behavior, settings


def env_option(env_args, name, default=None):
    key = "-" + name
    return env_args[env_args.index(key) + 1] if key in env_args and env_args.index(key) + 1 < len(env_args) else default


def behavior_shape(env_args, frame_discount):
    """(observation width, action branches) of the environment's agents (SF2Agent.SpecFor/Create)."""
    mode = (env_option(env_args, "action-mode", "buttons") or "buttons").strip().lower()
    if not (mode == "bt" or mode.startswith("task") or mode.startswith("tac")):
        return 38, [9, 7]
    if env_option(env_args, "extended-tasks") == "true":
        tasks = 23
    else:
        root = env_option(env_args, "root", os.getcwd())
        path = os.path.join(root, "Config", "fighting", "extended_actions.json")
        extra = set()
        if os.path.exists(path):
            with open(path, encoding="utf-8-sig") as f:
                table = json.load(f).get("characters") or {}
            for name in table.get(env_option(env_args, "character", "ryu"), []):
                index = int(name) if str(name).lstrip("-").isdigit() else FIGHT_TASKS.index(name)
                if 20 <= index < 23:
                    extra.add(index)
        tasks = 20 + len(extra)
    obs = 104 if frame_discount else 102
    if env_option(env_args, "formal-command-mask") == "true":
        return obs, [tasks * BUTTONS]
    return obs, [tasks, BUTTONS]


def random_weights(obs, branches, hidden, layers):
    weights, width = {}, obs
    sizes = [("dense%d" % i, hidden) for i in range(layers)] + [("logits", sum(branches))]
    for name, out in sizes:
        bound = math.sqrt(6.0 / (width + out))
        weights[name + ".weight"] = helper.make_tensor(
            name + ".weight", TensorProto.FLOAT, [width, out],
            [random.uniform(-bound, bound) for _ in range(width * out)])
        weights[name + ".bias"] = helper.make_tensor(name + ".bias", TensorProto.FLOAT, [out], [0.0] * out)
        width = out
    return weights


def build_model(obs, branches, layers, weights, step):
    """The policy graph in the ML-Agents export contract that SentisPolicy reads."""
    masks = sum(branches)
    nodes, h = [], "obs_0"
    for i in range(layers):
        nodes += [helper.make_node("Gemm", [h, "dense%d.weight" % i, "dense%d.bias" % i], ["pre%d" % i]),
                  helper.make_node("Sigmoid", ["pre%d" % i], ["gate%d" % i]),
                  helper.make_node("Mul", ["pre%d" % i, "gate%d" % i], ["h%d" % i])]   # swish
        h = "h%d" % i
    nodes.append(helper.make_node("Gemm", [h, "logits.weight", "logits.bias"], ["logits"]))
    # Masked actions get a logit far below any allowed one: logits * mask + (mask - 1) * 1e8.
    nodes += [helper.make_node("Mul", ["logits", "action_masks"], ["kept"]),
              helper.make_node("Sub", ["action_masks", "one"], ["masked_off"]),
              helper.make_node("Mul", ["masked_off", "big"], ["penalty"]),
              helper.make_node("Add", ["kept", "penalty"], ["masked_logits"])]
    constants = [helper.make_tensor("one", TensorProto.FLOAT, [], [1.0]),
                 helper.make_tensor("big", TensorProto.FLOAT, [], [1e8])]
    sampled, chosen, start = [], [], 0
    for b, size in enumerate(branches):
        constants += [helper.make_tensor("start%d" % b, TensorProto.INT64, [1], [start]),
                      helper.make_tensor("end%d" % b, TensorProto.INT64, [1], [start + size])]
        nodes += [helper.make_node("Slice", ["masked_logits", "start%d" % b, "end%d" % b, "axis1"], ["branch%d" % b]),
                  helper.make_node("ArgMax", ["branch%d" % b], ["argmax%d" % b], axis=1, keepdims=1),
                  helper.make_node("Cast", ["argmax%d" % b], ["det%d" % b], to=TensorProto.INT32),
                  helper.make_node("LogSoftmax", ["branch%d" % b], ["logp%d" % b], axis=1),
                  helper.make_node("Multinomial", ["logp%d" % b], ["sample%d" % b], dtype=TensorProto.INT32,
                                   sample_size=1)]
        chosen.append("det%d" % b)
        sampled.append("sample%d" % b)
        start += size
    constants.append(helper.make_tensor("axis1", TensorProto.INT64, [1], [1]))
    nodes += [helper.make_node("Concat", chosen, ["deterministic_discrete_actions"], axis=1),
              helper.make_node("Concat", sampled, ["discrete_actions"], axis=1),
              helper.make_node("Constant", [], ["version_number"],
                               value=helper.make_tensor("v", TensorProto.FLOAT, [1], [3.0])),
              helper.make_node("Constant", [], ["memory_size"],
                               value=helper.make_tensor("m", TensorProto.FLOAT, [1], [0.0])),
              helper.make_node("Constant", [], ["discrete_action_output_shape"],
                               value=helper.make_tensor("s", TensorProto.FLOAT, [len(branches)],
                                                        [float(x) for x in branches]))]
    graph = helper.make_graph(
        nodes, "SF2",
        [helper.make_tensor_value_info("obs_0", TensorProto.FLOAT, ["batch", obs]),
         helper.make_tensor_value_info("action_masks", TensorProto.FLOAT, ["batch", masks])],
        [helper.make_tensor_value_info("version_number", TensorProto.FLOAT, [1]),
         helper.make_tensor_value_info("memory_size", TensorProto.FLOAT, [1]),
         helper.make_tensor_value_info("discrete_actions", TensorProto.INT32, ["batch", len(branches)]),
         helper.make_tensor_value_info("discrete_action_output_shape", TensorProto.FLOAT, [len(branches)]),
         helper.make_tensor_value_info("deterministic_discrete_actions", TensorProto.INT32,
                                       ["batch", len(branches)])],
        list(weights.values()) + constants)
    model = helper.make_model(graph, producer_name="mlagents-standin",
                              opset_imports=[helper.make_opsetid("", 13)])
    model.ir_version = 7
    helper.set_model_props(model, {"step": str(step)})
    onnx.checker.check_model(model)
    return model


def load_checkpoint(path, obs, branches, hidden, layers):
    """Weights and step of a checkpoint written by this stand-in; None when its shapes differ."""
    model = onnx.load(path)
    step = int({p.key: p.value for p in model.metadata_props}.get("step", "0"))
    have = {t.name: t for t in model.graph.initializer}
    want = random_weights(obs, branches, hidden, layers)
    if any(name not in have or list(have[name].dims) != list(t.dims) for name, t in want.items()):
        return None, step
    return {name: have[name] for name in want}, step


def save(path, model):
    tmp = path + ".tmp"
    onnx.save(model, tmp)
    os.replace(tmp, path)


class CsvTail:
    """New complete rows of one CSV the environment appends to, read by column name."""

    def __init__(self, path, from_end):
        self.path, self.header = path, None
        self.pos = os.path.getsize(path) if from_end and os.path.exists(path) else 0

    def rows(self):
        if not os.path.exists(self.path):
            return []
        if self.header is None:
            with open(self.path, encoding="utf-8") as f:
                first = f.readline()
            if not first.endswith("\n"):
                return []
            self.header = first.strip().split(",")
        with open(self.path, "rb") as f:
            if os.path.getsize(self.path) < self.pos:
                self.pos = 0
            f.seek(self.pos)
            data = f.read()
        end = data.rfind(b"\n")
        if end < 0:
            return []
        self.pos += end + 1
        out = []
        for line in data[:end + 1].decode("utf-8").splitlines():
            cells = line.split(",")
            if len(cells) == len(self.header) and cells != self.header:
                out.append(dict(zip(self.header, cells)))
        return out


def end_environment(proc, log):
    """Asks the environment to close, then ends whatever is left of its process group."""
    if proc.poll() is None:
        proc.terminate()
        try:
            proc.wait(15)
        except subprocess.TimeoutExpired:
            log("Environment did not close in time; killing it.", "WARNING")
    try:
        os.killpg(proc.pid, signal.SIGKILL)
    except OSError:
        pass
    proc.wait()


def main(argv):
    opts, env_args = parse_args(argv)
    log = Log(opts["log-file"])
    try:
        return train(opts, env_args, log)
    except Exception:
        for line in traceback.format_exc().splitlines():
            log(line, "ERROR")
        return 1


def train(opts, env_args, log):
    behavior, cfg = read_config(opts["config"])
    run_dir = os.path.join(opts["results-dir"], opts["run-id"])
    model_dir = os.path.join(run_dir, behavior)
    os.makedirs(model_dir, exist_ok=True)
    stats_file = env_option(env_args, "stats-file")
    if not stats_file:
        log("RuntimeError: the environment options name no -stats-file to follow", "ERROR")
        return 1
    frame_unit = opts["frame-discount-unit"]
    obs, branches = behavior_shape(env_args, frame_unit is not None)
    hidden, layers = cfg["hidden_units"], cfg["num_layers"]

    base_step, weights, ckpt = 0, None, None
    if opts["resume"]:
        ckpt = os.path.join(model_dir, "checkpoint.pt")
    elif opts["initialize-from"]:
        ckpt = os.path.join(opts["results-dir"], opts["initialize-from"], behavior, "checkpoint.pt")
    if ckpt:
        if not os.path.exists(ckpt):
            log("UnityTrainerException: no checkpoint at " + ckpt, "ERROR")
            return 1
        weights, step = load_checkpoint(ckpt, obs, branches, hidden, layers)
        if weights is None:
            log("UnityTrainerException: the checkpoint %s has another network shape" % ckpt, "ERROR")
            return 1
        if opts["resume"]:
            base_step = step
            log("Resuming from %s." % model_dir)
            log("Resuming training from step %d." % base_step)
        else:
            log("Initializing from %s." % ckpt)
    if weights is None:
        weights = random_weights(obs, branches, hidden, layers)
    if frame_unit is not None:
        log("Frame discount: gamma per %s frames." % frame_unit)

    stats_dir = os.path.dirname(os.path.abspath(stats_file))
    matches = CsvTail(os.path.join(stats_dir, "matches.csv"), True)
    tasks = CsvTail(os.path.join(stats_dir, "tasks.csv"), True)
    stats_existed = os.path.exists(stats_file)
    stats_size = os.path.getsize(stats_file) if stats_existed else 0

    env_cmd = [opts["env"]]
    if opts["no-graphics"]:
        env_cmd += ["-nographics", "-batchmode"]
    player_log = os.path.join(run_dir, "run_logs", "Player-0.log")
    os.makedirs(os.path.dirname(player_log), exist_ok=True)
    env_cmd += ["-logFile", player_log] + env_args
    env = subprocess.Popen(env_cmd, stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, start_new_session=True)
    log("Started environment %s (pid %d), log %s" % (opts["env"], env.pid, player_log))

    stop = {"why": None}

    def interrupted(signum, frame):
        stop["why"] = "signal"
    signal.signal(signal.SIGINT, interrupted)
    signal.signal(signal.SIGTERM, interrupted)

    started = time.time()
    connected = False
    step = base_step
    summary_mark = step // cfg["summary_freq"]
    checkpoint_mark = step // cfg["checkpoint_interval"]
    rewards = []
    kept = sorted((os.path.join(model_dir, f) for f in os.listdir(model_dir)
                   if f.startswith(behavior + "-") and f.endswith(".onnx")),
                  key=lambda p: int(p.rsplit("-", 1)[1][:-len(".onnx")]))

    def export(at, final):
        model = build_model(obs, branches, layers, weights, at)
        onnx_path = os.path.join(model_dir, "%s-%d.onnx" % (behavior, at))
        save(onnx_path, model)
        save(os.path.join(model_dir, "%s-%d.pt" % (behavior, at)), model)
        save(os.path.join(model_dir, "checkpoint.pt"), model)
        log("Exported %s" % onnx_path)
        if onnx_path not in kept:
            kept.append(onnx_path)
        while len(kept) > max(1, cfg["keep_checkpoints"]):
            old = kept.pop(0)
            for p in (old, old[:-len(".onnx")] + ".pt"):
                if os.path.exists(p):
                    os.remove(p)
        if final:
            final_path = os.path.join(run_dir, behavior + ".onnx")
            save(final_path, model)
            log("Copied %s to %s." % (onnx_path, final_path))

    end_reason = None
    try:
        while True:
            if not connected and os.path.exists(stats_file) and (not stats_existed or os.path.getsize(stats_file) > stats_size):
                connected = True
                log("Connected new brain: %s?team=0" % behavior)
            for row in matches.rows():
                rewards.append(float(row["reward"]))
                step = max(step, base_step + int(row["env_decisions"]))
            for row in tasks.rows():
                step = max(step, base_step + int(row["env_decisions"]))
            if step // cfg["summary_freq"] > summary_mark:
                summary_mark = step // cfg["summary_freq"]
                elapsed = time.time() - started
                if rewards:
                    mean = sum(rewards) / len(rewards)
                    std = math.sqrt(sum((r - mean) ** 2 for r in rewards) / len(rewards))
                    log("%s. Step: %d. Time Elapsed: %.3f s. Mean Reward: %.3f. Std of Reward: %.3f. Training."
                        % (behavior, step, elapsed, mean, std))
                else:
                    log("%s. Step: %d. Time Elapsed: %.3f s. No episode was completed since last summary. Training."
                        % (behavior, step, elapsed))
                rewards = []
            if step >= cfg["max_steps"]:
                end_reason = "max_steps"
                break
            if step // cfg["checkpoint_interval"] > checkpoint_mark:
                checkpoint_mark = step // cfg["checkpoint_interval"]
                export(step, False)
            if stop["why"] or (opts["stop-file"] and os.path.exists(opts["stop-file"])):
                end_reason = "stop"
                break
            if env.poll() is not None:
                end_reason = "env"
                break
            time.sleep(0.5)
    finally:
        if end_reason == "stop":
            log("Learning was interrupted. Please wait while the graph is generated.")
        end_environment(env, log)
    if end_reason == "env" and env.returncode != 0:
        log("UnityEnvironmentException: Environment shut down with return code %d." % env.returncode, "ERROR")
    if step > base_step or (end_reason != "env" or env.returncode == 0):
        export(step, True)
    log("Training ended (%s) at step %d." % (end_reason, step))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
