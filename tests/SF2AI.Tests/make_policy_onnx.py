"""Writes a small ONNX policy with the inputs and outputs an exported ML-Agents discrete policy has:
obs_0 [batch, N] and action_masks [batch, sum of branches] in; deterministic_discrete_actions (the
arg-max of each branch) and discrete_actions (one draw from each branch) out, as int64 [batch, branches].
Masked actions (mask 0) get a logit of -1e9. The weights are fixed random numbers.

usage: [POLICY_SEED=7] make_policy_onnx.py OUT.onnx N BRANCH [BRANCH ...] (the seed of the weights)"""
import os
import sys

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

out, n, branches = sys.argv[1], int(sys.argv[2]), [int(b) for b in sys.argv[3:]]
m = sum(branches)
w = np.random.default_rng(int(os.environ.get("POLICY_SEED", "7"))).normal(size=(n, m)).astype(np.float32)

nodes = [
    helper.make_node("MatMul", ["obs_0", "w"], ["raw"]),
    helper.make_node("Sub", ["action_masks", "one"], ["off"]),
    helper.make_node("Mul", ["off", "big"], ["penalty"]),
    helper.make_node("Add", ["raw", "penalty"], ["logits"]),
]
inits = [numpy_helper.from_array(w, "w"),
         numpy_helper.from_array(np.array(1, np.float32), "one"),
         numpy_helper.from_array(np.array(1e9, np.float32), "big"),
         numpy_helper.from_array(np.array([1], np.int64), "axes")]
best, drawn, start = [], [], 0
for b, size in enumerate(branches):
    inits += [numpy_helper.from_array(np.array([start], np.int64), f"s{b}"),
              numpy_helper.from_array(np.array([start + size], np.int64), f"e{b}")]
    nodes += [helper.make_node("Slice", ["logits", f"s{b}", f"e{b}", "axes"], [f"l{b}"]),
              helper.make_node("ArgMax", [f"l{b}"], [f"a{b}"], axis=1, keepdims=1),
              helper.make_node("Multinomial", [f"l{b}"], [f"d{b}"], dtype=TensorProto.INT64, sample_size=1)]
    best.append(f"a{b}")
    drawn.append(f"d{b}")
    start += size
nodes += [helper.make_node("Concat", best, ["deterministic_discrete_actions"], axis=1),
          helper.make_node("Concat", drawn, ["discrete_actions"], axis=1)]

graph = helper.make_graph(
    nodes, "policy",
    [helper.make_tensor_value_info("obs_0", TensorProto.FLOAT, ["batch", n]),
     helper.make_tensor_value_info("action_masks", TensorProto.FLOAT, ["batch", m])],
    [helper.make_tensor_value_info("deterministic_discrete_actions", TensorProto.INT64, ["batch", len(branches)]),
     helper.make_tensor_value_info("discrete_actions", TensorProto.INT64, ["batch", len(branches)])],
    inits)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
onnx.checker.check_model(model)
onnx.save(model, out)
