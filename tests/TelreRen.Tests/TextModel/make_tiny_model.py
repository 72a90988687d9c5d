#!/usr/bin/python3
"""Writes the tiny text model the tests use: model.onnx, tokenizer.json and card.json beside this script.

Not a trained model: one hand-written logit per token and label, and the largest over the text. "hate" scores
HATE high (0.95), "meh" scores it at 0.75, anything else near zero. Needs Debian's python3-onnx and python3-numpy."""
import hashlib, json, os
import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

here = os.path.dirname(os.path.abspath(__file__))
labels = ["HATE", "subject_self", "PLAN"]
pieces = ["<unk>", "<s>", "</s>", "\u2581hate", "\u2581meh", "\u2581"] + [chr(c) for c in range(ord("a"), ord("z") + 1)]
scores = [0.0, 0.0, 0.0, -1.0, -1.0, -3.0] + [-5.0] * 26

weights = np.full((len(pieces), len(labels)), -6.0, dtype=np.float32)
weights[pieces.index("\u2581hate")] = [3.0, -6.0, -6.0]
weights[pieces.index("\u2581meh")] = [1.1, -6.0, -6.0]

graph = helper.make_graph(
    [
        helper.make_node("Gather", ["weights", "input_ids"], ["per_token"]),
        helper.make_node("Cast", ["attention_mask"], ["mask"], to=TensorProto.FLOAT),
        helper.make_node("Sub", ["mask", "one"], ["off"]),
        helper.make_node("Mul", ["off", "big"], ["penalty"]),
        helper.make_node("Unsqueeze", ["penalty", "last"], ["penalty3"]),
        helper.make_node("Add", ["per_token", "penalty3"], ["masked"]),
        helper.make_node("ReduceMax", ["masked"], ["logits"], axes=[1], keepdims=0),
    ],
    "tiny_text_model",
    [
        helper.make_tensor_value_info("input_ids", TensorProto.INT64, [1, "n"]),
        helper.make_tensor_value_info("attention_mask", TensorProto.INT64, [1, "n"]),
    ],
    [helper.make_tensor_value_info("logits", TensorProto.FLOAT, [1, len(labels)])],
    [
        numpy_helper.from_array(weights, "weights"),
        numpy_helper.from_array(np.array(1.0, dtype=np.float32), "one"),
        numpy_helper.from_array(np.array(10000.0, dtype=np.float32), "big"),
        numpy_helper.from_array(np.array([2], dtype=np.int64), "last"),
    ],
)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 17)])
model.ir_version = 8
onnx.checker.check_model(model)
onnx.save(model, os.path.join(here, "model.onnx"))

with open(os.path.join(here, "tokenizer.json"), "w", encoding="utf-8") as out:
    json.dump({
        "post_processor": {"special_tokens": {"[CLS]": {"ids": [1]}, "[SEP]": {"ids": [2]}}},
        "model": {"type": "Unigram", "unk_id": 0, "vocab": [[p, s] for p, s in zip(pieces, scores)]},
    }, out, ensure_ascii=False, indent=1)

with open(os.path.join(here, "model.onnx"), "rb") as weights_file:
    sha256 = hashlib.sha256(weights_file.read()).hexdigest()
with open(os.path.join(here, "card.json"), "w", encoding="utf-8") as out:
    json.dump({
        "name": "telreren-tiny-test-model",
        "version": "1",
        "licence": "CC0-1.0 (written by this project for its tests)",
        "data_licence": "no training data: the weights are written by hand in make_tiny_model.py",
        "source": "tests/TelreRen.Tests/TextModel/make_tiny_model.py",
        "sha256": sha256,
        "labels": labels,
        "measured_by_this_project": False,
        "commercial_license_review_required": False,
    }, out, indent=1)
