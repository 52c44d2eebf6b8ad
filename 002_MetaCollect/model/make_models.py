"""Write tiny stand-in ONNX models for the MetaCollect AI filters.

The real weights are not shipped here; each graph below only honours the
input/output contract its C# caller expects, so the filters run end to end.
Run with the Debian onnx module:  /usr/bin/python3 make_models.py
(package: python3-onnx). Files are written beside this script.
"""
import os

import onnx
from onnx import TensorProto, helper

HERE = os.path.dirname(os.path.abspath(__file__))
OPSET = 13  # ReduceMin/ReduceMax take `axes` as an attribute in this opset


def save(name, inp, out_shape, nodes, inits=()):
    """Wrap nodes into a model with one float input `inp` and output `output`."""
    in_name, in_shape = inp
    graph = helper.make_graph(
        nodes, name.split(".")[0],
        [helper.make_tensor_value_info(in_name, TensorProto.FLOAT, in_shape)],
        [helper.make_tensor_value_info("output", TensorProto.FLOAT, out_shape)],
        initializer=list(inits))
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", OPSET)],
                              producer_name="make_models.py")
    model.ir_version = 8  # loadable by ONNX Runtime 1.20
    onnx.checker.check_model(model, full_check=True)
    onnx.save(model, os.path.join(HERE, name))
    print("wrote", name)


def const(name, values, dims):
    return helper.make_tensor(name, TensorProto.FLOAT, dims, values)


# Upscalers (ImageEnchance): input "input" [1,3,H,W] in 0..1 -> [1,3,H*f,W*f].
# Bilinear resize keeps values inside 0..1 (no overshoot, unlike cubic).
for name, f in [("fast-upscale.onnx", 2), ("LSDIR.onnx", 4), ("LSDIR_detail.onnx", 4)]:
    save(name, ("input", [1, 3, "H", "W"]), [1, 3, "H_out", "W_out"],
         [helper.make_node("Resize", ["input", "", "scales"], ["output"],
                           mode="linear", coordinate_transformation_mode="half_pixel")],
         [const("scales", [1, 1, f, f], [4])])


# Background removal (BackgroundRemove): input already mean/std normalized,
# output [1,1,s,s] mask: 1 where a pixel differs from the top-left pixel
# (taken as the background colour) by more than a threshold on any channel.
def mask_model(name, in_name, size, threshold=0.1):
    i64 = lambda n, v: helper.make_tensor(n, TensorProto.INT64, [len(v)], v)
    save(name, (in_name, [1, 3, size, size]), [1, 1, size, size], [
        # corner = x[:, :, 0:1, 0:1]  -> [1,3,1,1]
        helper.make_node("Slice", [in_name, "starts", "ends", "axes"], ["corner"]),
        helper.make_node("Sub", [in_name, "corner"], ["diff"]),
        helper.make_node("Abs", ["diff"], ["absdiff"]),
        helper.make_node("ReduceMax", ["absdiff"], ["maxdiff"], axes=[1], keepdims=1),
        helper.make_node("Greater", ["maxdiff", "thr"], ["fg"]),
        helper.make_node("Cast", ["fg"], ["output"], to=TensorProto.FLOAT),
    ], [i64("starts", [0, 0]), i64("ends", [1, 1]), i64("axes", [2, 3]),
        const("thr", [threshold], [])])


mask_model("rembg.onnx", "input", 1024)           # mean 0.5, std 1
mask_model("u2net_human.onnx", "input.1", 320)    # ImageNet mean/std
mask_model("birefnet.onnx", "input_image", 1024)  # ImageNet mean/std

# AI colour correction (PreProcessFilter): input "input.1" [1,3,320,320] in
# 0..1 -> each channel stretched to its full range: (x - min) / max(max - min, eps).
save("deeplpf.onnx", ("input.1", [1, 3, 320, 320]), [1, 3, 320, 320], [
    helper.make_node("ReduceMin", ["input.1"], ["cmin"], axes=[2, 3], keepdims=1),
    helper.make_node("ReduceMax", ["input.1"], ["cmax"], axes=[2, 3], keepdims=1),
    helper.make_node("Sub", ["cmax", "cmin"], ["range"]),
    helper.make_node("Max", ["range", "eps"], ["safe_range"]),
    helper.make_node("Sub", ["input.1", "cmin"], ["shifted"]),
    helper.make_node("Div", ["shifted", "safe_range"], ["output"]),
], [const("eps", [1e-6], [])])
