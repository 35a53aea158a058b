/*
 * Runs a top-down pose estimator over one image. For each bbox in a COCO-style JSON file, it warps
 * that region into a 288x384 crop, normalizes the crop, runs an ONNX model and turns each heatmap
 * peak into a keypoint. GetCenterScale feeds GetAffineTransform. Its matrix crops the image, and
 * its inverse, applied through AffineTransform, maps keypoints back into image coordinates.
 * Points, labels and CSV rows are emitted per keypoint. Command-line flags add boxes, skeleton
 * lines, scores and translucent fills before the annotated image is saved.
 */
using OpenCvSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

class PredictPose
{
    /// <summary>
    /// Per-channel values in RGB order and in 0–255 units, matching the BGR2RGB conversion done
    /// before Preprocess, so pixels are not divided by 255 first.
    /// </summary>
    private static float[] Mean = { 123.675f, 116.28f, 103.53f };
    private static float[] Std = { 58.395f, 57.120003f, 57.375f };
    private const int InputWidth = 288;
    private const int InputHeight = 384;
    /// <summary>
    /// Enlarges the aspect-corrected box by 10% in both dimensions inside GetCenterScale.
    /// </summary>
    private const float Padding = 1.1f;

    static void Main(string[] args)
    {
        // Defaults, each replaceable by a "--name=value" argument parsed below.
        string image_path = "image.jpg";
        string json_path = "coco_demo.json";
        string txtOutputPath = "result.txt";
        string onnx_path = "tmp.onnx";

        // Flags
        bool drawOverlayBoxes = args.Contains("-draw_overlay_boxes");
        bool drawSquelette = args.Contains("-draw_squelette");
        bool drawBoxes = args.Contains("-draw_boxes");
        bool drawScores = args.Contains("-draw_scores");
        string outputImagePath = "annotated_image.jpg";

        // Options are matched by prefix and take the piece of text between the first and second
        // '='.
        foreach (var arg in args)
        {
            if (arg.StartsWith("--output_img")) outputImagePath = arg.Split('=')[1];
            if (arg.StartsWith("--input_img")) image_path = arg.Split('=')[1];
            if (arg.StartsWith("--json_input")) json_path = arg.Split('=')[1];
            if (arg.StartsWith("--model_path")) onnx_path = arg.Split('=')[1];
            if (arg.StartsWith("--output_txt")) txtOutputPath = arg.Split('=')[1];
        }

        var image = Cv2.ImRead(image_path, ImreadModes.Color);
        if (image.Empty()) throw new Exception("Image non trouvée");

        // The JSON must hold categories[0].keypoints and annotations carrying bbox as [x, y, w,
        // h]; the skeleton flag also reads categories[0].skeleton.
        var jsonRoot = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(json_path));
        var keypointNames = jsonRoot.GetProperty("categories")[0].GetProperty("keypoints");
        var annotations = jsonRoot.GetProperty("annotations").EnumerateArray();

        var session = new InferenceSession(onnx_path);

        using var writer = new StreamWriter(txtOutputPath);
        writer.WriteLine("bbox_id,keypoint_name,x,y,score");

        int bboxId = 0;

        foreach (var ann in annotations)
        {
            // Incremented before use, so IDs in the CSV start at 1; the same ID seeds the overlay
            // colour.
            bboxId++;
            var bbox = ann.GetProperty("bbox");
            float x = bbox[0].GetSingle();
            float y = bbox[1].GetSingle();
            float w = bbox[2].GetSingle();
            float h = bbox[3].GetSingle();

            GetCenterScale(x, y, w, h, out Point2f center, out Size2f scale);
            var trans = GetAffineTransform(center, scale, new Size(InputWidth, InputHeight));

            Mat cropped = new Mat();
            Cv2.WarpAffine(image, cropped, trans, new Size(InputWidth, InputHeight));
            // Pixels that fall outside the source image are filled with OpenCV's default constant
            // border of zero.
            Cv2.CvtColor(cropped, cropped, ColorConversionCodes.BGR2RGB);

            var inputData = Preprocess(cropped);
            var inputName = session.InputMetadata.Keys.First();

            // Copies the 4-D array into one contiguous buffer in channel, row, column order, the
            // layout DenseTensor expects for shape [1, 3, H, W].
            var inputTensorData = new float[1 * 3 * InputHeight * InputWidth];
            int inputIndex = 0;
            for (int c = 0; c < 3; c++)
                for (int i = 0; i < InputHeight; i++)
                    for (int j = 0; j < InputWidth; j++)
                        inputTensorData[inputIndex++] = inputData[0, c, i, j];

            var inputTensor = new DenseTensor<float>(inputTensorData, new[] { 1, 3, InputHeight, InputWidth });


            var container = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor(inputName, inputTensor) };
            using var results = session.Run(container);
            // Only the first output is read, as a flat array whose planes follow keypoint order;
            // dims supplies the keypoint count and heatmap size.
            var heatmaps = results.First().AsEnumerable<float>().ToArray();
            var dims = results.First().AsTensor<float>().Dimensions;
            int numKpt = dims[1], outH = dims[2], outW = dims[3];

            var keypoints = GetKeypointsFromHeatmaps(heatmaps, numKpt, outH, outW);
            // The inverse maps crop coordinates back onto the original image.
            var invTrans = new Mat(2, 3, MatType.CV_64FC1);
            Cv2.InvertAffineTransform(trans, invTrans);
            double[] invTransArr = new double[6];
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 3; j++)
                    invTransArr[i * 3 + j] = invTrans.At<double>(i, j);

            var scaledKeypoints = new List<Point>();

            for (int i = 0; i < keypoints.Count; i++)
            {
                var (xCrop, yCrop, score) = keypoints[i];
                // Swapping the comma keeps a decimal point in the CSV under cultures that format
                // decimals with a comma.
                string strScore = score.ToString().Replace(",", ".");

                var pt = AffineTransform(new Point2f(xCrop, yCrop), invTransArr);
                int px = (int)Math.Round(pt.X);
                int py = (int)Math.Round(pt.Y);
                scaledKeypoints.Add(new Point(px, py));
                Cv2.Circle(image, new Point(px, py), 6, Scalar.Red, -1);
                try {
                    Cv2.PutText(image, keypointNames[i].ToString() + ((drawScores) ? ((score * 100).ToString() + "%") : ""), new Point(px + 5, py), HersheyFonts.HersheySimplex, 0.5, Scalar.Red, 1);

                    writer.WriteLine($"{bboxId},{keypointNames[i]},{px},{py},{strScore}");
                }
                catch (Exception) { }
            }

            // Draw bbox
            if (drawBoxes)
            {
                var bboxTopLeft = new Point((int)Math.Round(x), (int)Math.Round(y));
                var bboxBottomRight = new Point((int)Math.Round(x + w), (int)Math.Round(y + h));
                Cv2.Rectangle(image, bboxTopLeft, bboxBottomRight, Scalar.Green, 2);
            }

            // Draw skeleton lines
            if (drawSquelette)
            {
                var skeleton = jsonRoot.GetProperty("categories")[0].GetProperty("skeleton");
                foreach (var pair in skeleton.EnumerateArray())
                {
                    int i1 = pair[0].GetInt32();
                    int i2 = pair[1].GetInt32();

                    // Skeleton entries are used directly as zero-based indices into this bbox's
                    // points; pairs outside the range are skipped.
                    if (i1 >= 0 && i1 < scaledKeypoints.Count &&
                        i2 >= 0 && i2 < scaledKeypoints.Count)
                    {
                        var pt1 = scaledKeypoints[i1];
                        var pt2 = scaledKeypoints[i2];

                        Cv2.Line(image, pt1, pt2, Scalar.Blue, 2);
                    }
                }
            }


            if (drawOverlayBoxes)
            {
                // A fixed seed per bbox ID yields the same colour for the same annotation position
                // on each run.
                var random = new Random(bboxId * 42); // seed basé sur l'ID du bbox
                var color = new Scalar(random.Next(50, 255), random.Next(50, 255), random.Next(50, 255));

                var topLeft = new Point((int)Math.Round(x), (int)Math.Round(y));
                var bottomRight = new Point((int)Math.Round(x + w), (int)Math.Round(y + h));

                // The filled rectangle is drawn on a copy and blended back at 40%, so everything
                // already drawn beneath it stays visible.
                var overlay = image.Clone();
                Cv2.Rectangle(overlay, topLeft, bottomRight, color, thickness: -1); // filled

                double alpha = 0.4; // transparency
                Cv2.AddWeighted(overlay, alpha, image, 1 - alpha, 0, image);
            }
        }

        Cv2.ImWrite(outputImagePath, image);

        Console.WriteLine("✅ Résultat enregistré !");
    }

    /// <summary>
    /// Widens or heightens the box to the 0.75 ratio (288/384) and expresses it in units of 200 px.
    /// Example: w=100, h=200 gives w=150, center (x+50, y+100) and scale (0.825, 1.1).
    /// </summary>
    static void GetCenterScale(float x, float y, float w, float h, out Point2f center, out Size2f scale)
    {
        float aspectRatio = 0.75f;
        center = new Point2f(x + w * 0.5f, y + h * 0.5f);
        if (w > aspectRatio * h) h = w / aspectRatio;
        else if (w < aspectRatio * h) w = h * aspectRatio;
        scale = new Size2f(w * Padding / 200f, h * Padding / 200f);
    }

    /// <summary>
    /// Shifts the peak by half the difference of its two neighbours on each axis. Example: left 0.2
    /// and right 0.6 give dx = 0.2. On the border row or column that axis is left unshifted.
    /// </summary>
    private static (float x, float y) RefineKeypoint(float[] heatmap, int h, int w, int px, int py)
    {
        int idx(int x, int y) => y * w + x;

        float dx = 0f, dy = 0f;

        if (px > 0 && px < w - 1)
        {
            float l = heatmap[idx(px - 1, py)];
            float r = heatmap[idx(px + 1, py)];
            dx = 0.5f * (r - l);
        }

        if (py > 0 && py < h - 1)
        {
            float u = heatmap[idx(px, py - 1)];
            float d = heatmap[idx(px, py + 1)];
            dy = 0.5f * (d - u);
        }

        return (px + dx, py + dy);
    }

    /// <summary>
    /// Builds the transform from three point pairs: the centre, a point half the box size above it,
    /// and a point the same distance to its right. Only scale.Width sets the zoom, outputWidth /
    /// (scale.Width*200). Example: 0.825 gives 165 px mapped onto 288, a factor of about 1.745. The
    /// padded height of 220 then spans 384.
    /// </summary>
    static Mat GetAffineTransform(Point2f center, Size2f scale, Size outputSize)
    {
        float scaleSize = scale.Width * 200f;
        Point2f srcDir = new Point2f(0, -scaleSize * 0.5f);
        Point2f dstDir = new Point2f(0, -outputSize.Width * 0.5f);

        Point2f[] srcPts = new Point2f[]
        {
            center,
            center + srcDir,
            new Point2f(center.X - srcDir.Y, center.Y + srcDir.X)
        };
        Point2f[] dstPts = new Point2f[]
        {
            new Point2f(outputSize.Width / 2f, outputSize.Height / 2f),
            new Point2f(outputSize.Width / 2f, outputSize.Height / 2f) + dstDir,
            new Point2f(outputSize.Width / 2f - dstDir.Y, outputSize.Height / 2f + dstDir.X)
        };

        return Cv2.GetAffineTransform(srcPts, dstPts);
    }

    /// <summary>
    /// Applies a row-major 2x3 matrix [a b c; d e f] to one point.
    /// </summary>
    static Point2f AffineTransform(Point2f pt, double[] trans)
    {
        float x = (float)(pt.X * trans[0] + pt.Y * trans[1] + trans[2]);
        float y = (float)(pt.X * trans[3] + pt.Y * trans[4] + trans[5]);
        return new Point2f(x, y);
    }

    /// <summary>
    /// Reads each pixel as three bytes in the crop's RGB order and writes the normalized value into
    /// plane c of a [1, 3, rows, cols] array.
    /// </summary>
    static float[,,,] Preprocess(Mat img)
    {
        float[,,,] inputTensor = new float[1, 3, img.Rows, img.Cols];
        for (int y = 0; y < img.Rows; y++)
            for (int x = 0; x < img.Cols; x++)
            {
                var pixel = img.At<Vec3b>(y, x);
                for (int c = 0; c < 3; c++)
                {
                    inputTensor[0, c, y, x] = (pixel[c] - Mean[c]) / Std[c];
                }
            }
        return inputTensor;
    }

    /// <summary>
    /// Finds the highest value in each keypoint's plane. Starting at float.MinValue lets any value
    /// win, and ties keep the first index. The raw peak value becomes the score.
    /// </summary>
    static List<(int x, int y, float score)> GetKeypointsFromHeatmaps(float[] heatmaps, int numKpt, int h, int w)
    {
        var preds = new List<(int x, int y, float score)>();

        for (int i = 0; i < numKpt; i++)
        {
            float maxVal = float.MinValue;
            int maxIdx = 0;

            int offset = i * h * w;
            for (int j = 0; j < h * w; j++)
            {
                float val = heatmaps[offset + j];
                if (val > maxVal)
                {
                    maxVal = val;
                    maxIdx = j;
                }
            }

            int py = maxIdx / w;
            int px = maxIdx % w;

            // The range slice copies this keypoint's plane, so indices inside RefineKeypoint start
            // at zero.
            var (rx, ry) = RefineKeypoint(heatmaps[offset..(offset + h * w)], h, w, px, py);


            // Rescales from the heatmap grid to the crop. Example: a heatmap 72 wide gives a
            // factor of 4. The int cast below then truncates the result.
            float x = rx * ((float)InputWidth / w);
            float y = ry * ((float)InputHeight / h);

            preds.Add(((int)x, (int)y, maxVal));
        }

        return preds;
    }
}
