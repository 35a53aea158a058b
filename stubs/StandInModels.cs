// Stand-ins for the two trained models, which can't be had here. This program writes modele.onnx
// (stem segmentation, for OnnxInference) and tmp.onnx (pose heatmaps, for PredictPose), each a few
// plain operators that compute their answer from the picture, and a sample picture, image.jpg: a
// green stem on a plain background and, inside each box of coco_demo.json (copied beside it), a
// red, a green and a blue marker.
using Google.Protobuf;
using Onnx;
using OpenCvSharp;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

public class StandInModels
{
    public static void Main(string[] args)
    {
        string outDir = args.Length > 0 ? args[0] : ".";
        Directory.CreateDirectory(outDir);

        // Segmentation: input {1, H, W, 3}, RGB in 0..1. The score is Sigmoid(30 (2G - R - B) - 10):
        // about 1 on a stem green, and under 1/255 (a byte of 0) on grey, red or blue.
        WriteModel(Path.Combine(outDir, "modele.onnx"), "stand-in for the stem segmentation model",
            Value("input", 1, "height", "width", 3), Value("output", 1, "height", "width", 1),
            new[] { Tensor("weights", new long[] { 3, 1 }, -30f, 60f, -30f), Tensor("bias", new long[] { 1 }, -10f) },
            Node("MatMul", new[] { "input", "weights" }, "logit"),
            Node("Add", new[] { "logit", "bias" }, "score"),
            Node("Sigmoid", new[] { "score" }, "output"));

        // Pose: input {1, 3, 384, 288} normalised as (v - mean) / std. The 1x1 Conv undoes the
        // normalisation, so heatmap k is (2 v_k - v_others) / 50 - 5 in 0..255 units: the reddest,
        // greenest and bluest places of the crop for k = 0, 1, 2.
        float[] mean = { 123.675f, 116.28f, 103.53f };
        float[] std = { 58.395f, 57.120003f, 57.375f };
        var weights = new float[9];
        var bias = new float[3];
        for (int k = 0; k < 3; k++)
        {
            bias[k] = -5f;
            for (int c = 0; c < 3; c++)
            {
                float coef = (c == k ? 2f : -1f) / 50f;
                weights[k * 3 + c] = coef * std[c];
                bias[k] += coef * mean[c];
            }
        }
        var pool = Node("AveragePool", new[] { "conv" }, "pooled");
        pool.Attribute.Add(new AttributeProto { Name = "kernel_shape", Type = AttributeProto.Types.AttributeType.Ints, Ints = { 4, 4 } });
        pool.Attribute.Add(new AttributeProto { Name = "strides", Type = AttributeProto.Types.AttributeType.Ints, Ints = { 4, 4 } });
        WriteModel(Path.Combine(outDir, "tmp.onnx"), "stand-in for the pose heatmap model",
            Value("input", 1, 3, 384, 288), Value("heatmaps", 1, 3, 96, 72),
            new[] { Tensor("weights", new long[] { 3, 3, 1, 1 }, weights), Tensor("bias", new long[] { 3 }, bias) },
            Node("Conv", new[] { "input", "weights", "bias" }, "conv"),
            pool,
            Node("Sigmoid", new[] { "pooled" }, "heatmaps"));

        string jsonPath = Path.Combine(outDir, "coco_demo.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "coco_demo.json"), jsonPath, true);
        using var image = new Mat(480, 640, MatType.CV_8UC3, new Scalar(200, 200, 200));
        Cv2.Line(image, new Point(110, 440), new Point(140, 60), new Scalar(40, 150, 40), 8);
        var root = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(jsonPath));
        foreach (var ann in root.GetProperty("annotations").EnumerateArray())
        {
            var b = ann.GetProperty("bbox").EnumerateArray().Select(v => v.GetSingle()).ToArray();
            Cv2.Circle(image, new Point(b[0] + b[2] / 4, b[1] + b[3] / 4), 6, new Scalar(0, 0, 255), -1);
            Cv2.Circle(image, new Point(b[0] + b[2] / 2, b[1] + b[3] * 3 / 4), 6, new Scalar(0, 255, 0), -1);
            Cv2.Circle(image, new Point(b[0] + b[2] * 3 / 4, b[1] + b[3] / 2), 6, new Scalar(255, 0, 0), -1);
        }
        Cv2.ImWrite(Path.Combine(outDir, "image.jpg"), image);
    }

    static void WriteModel(string path, string docString, ValueInfoProto input, ValueInfoProto output, TensorProto[] initializers, params NodeProto[] nodes)
    {
        var graph = new GraphProto { Name = "stand_in", Input = { input }, Output = { output }, Initializer = { initializers }, Node = { nodes } };
        var model = new ModelProto { IrVersion = 8, DocString = docString, ProducerName = "stubs", Graph = graph, OpsetImport = { new OperatorSetIdProto { Version = 13 } } };
        model.WriteToFile(path);
    }

    // Each dimension is a size (int) or a free name (string).
    static ValueInfoProto Value(string name, params object[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var d in dims)
            shape.Dim.Add(d is int n ? new TensorShapeProto.Types.Dimension { DimValue = n } : new TensorShapeProto.Types.Dimension { DimParam = (string)d });
        var tensorType = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape };
        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensorType } };
    }

    static TensorProto Tensor(string name, long[] dims, params float[] values) =>
        new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float, Dims = { dims }, FloatData = { values } };

    static NodeProto Node(string opType, string[] inputs, string output) =>
        new NodeProto { OpType = opType, Input = { inputs }, Output = { output } };
}
