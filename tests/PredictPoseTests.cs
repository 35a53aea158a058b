/*
 * Runs the built PredictPose program in a WorkFolder on a grey photo with coloured markers and a
 * COCO-style boxes.json. It then checks the comma-separated points.txt and the annotated image.
 * The last test calls the program directly to see it fail.
 */
using OpenCvSharp;
using System.IO;
using System.Linq;
using Xunit;

public class PredictPoseTests
{
    // Two boxes, [x, y, w, h], and inside each a red, a green and a blue marker (x, y), in the
    // stand-in model's keypoint order.
    static readonly int[][] Boxes = { new[] { 60, 60, 200, 260 }, new[] { 360, 160, 200, 260 } };
    /// <summary>
    /// Box 2 and its markers are box 1's shifted by (300, 100), and every marker lies inside its
    /// box.
    /// </summary>
    static readonly Point[][] Markers =
    {
        new[] { new Point(110, 120), new Point(160, 270), new Point(210, 190) },
        new[] { new Point(410, 220), new Point(460, 370), new Point(510, 290) },
    };

    /// <summary>
    /// keypointNames is spliced as raw JSON into the keypoints array, so callers pass quoted names.
    /// Doubled braces in the interpolated strings are literal JSON braces.
    /// </summary>
    static void WriteInputs(WorkFolder work, string keypointNames)
    {
        using var photo = new Mat(480, 640, MatType.CV_8UC3, new Scalar(200, 200, 200));
        var colors = new[] { new Scalar(0, 0, 255), new Scalar(0, 255, 0), new Scalar(255, 0, 0) };
        foreach (var markers in Markers)
            for (int k = 0; k < 3; k++)
                Cv2.Circle(photo, markers[k], 6, colors[k], -1);
        Cv2.ImWrite(work.PathOf("photo.png"), photo);
        string annotations = string.Join(",", Boxes.Select(b => $"{{\"bbox\": [{string.Join(",", b)}]}}"));
        File.WriteAllText(work.PathOf("boxes.json"),
            $"{{\"categories\": [{{\"keypoints\": [{keypointNames}], \"skeleton\": [[0, 1], [1, 2]]}}], \"annotations\": [{annotations}]}}");
    }

    static string[] Run(WorkFolder work, params string[] flags)
    {
        var (exitCode, errors) = work.Run("PredictPose", [.. flags, "--input_img=photo.png", "--json_input=boxes.json", "--output_txt=points.txt", "--output_img=annotated.png"]);
        Assert.True(exitCode == 0, errors);
        return File.ReadAllLines(work.PathOf("points.txt"));
    }

    [Fact]
    public void EachKeypointIsFoundOnItsMarker_AndTheBoxIsDrawn()
    {
        using var work = new WorkFolder();
        WriteInputs(work, "\"rouge\", \"vert\", \"bleu\"");

        var lines = Run(work, "-draw_boxes");

        Assert.Equal("bbox_id,keypoint_name,x,y,score", lines[0]);
        // The header comes first, then 2 boxes × 3 keypoints. Row i + 1 holds box i / 3 (1-based
        // in bbox_id) and keypoint i % 3.
        Assert.Equal(7, lines.Length);
        string[] names = { "rouge", "vert", "bleu" };
        for (int i = 0; i < 6; i++)
        {
            var fields = lines[i + 1].Split(',');
            var marker = Markers[i / 3][i % 3];
            Assert.Equal((i / 3 + 1).ToString(), fields[0]);
            Assert.Equal(names[i % 3], fields[1]);
            Assert.InRange(int.Parse(fields[2]), marker.X - 5, marker.X + 5);
            Assert.InRange(int.Parse(fields[3]), marker.Y - 5, marker.Y + 5);
            // A pure-red marker gives heatmap (2 × 255) / 50 − 5 = 5.2, Sigmoid ≈ 0.99, while grey
            // 200 gives −5, about 0.007.
            Assert.InRange(float.Parse(fields[4], System.Globalization.CultureInfo.InvariantCulture), 0.5f, 1f);
        }

        using var annotated = Cv2.ImRead(work.PathOf("annotated.png"));
        // At takes (row, column), so y 60, x 160 is on box 1's top edge, which -draw_boxes must
        // draw green (BGR order).
        var edge = annotated.At<Vec3b>(60, 160);
        Assert.True(edge.Item1 > 100 && edge.Item0 < 60 && edge.Item2 < 60, edge.ToString());
    }

    [Fact]
    public void FewerNamesThanHeatmaps_WritesOnlyTheNamedKeypoints()
    {
        using var work = new WorkFolder();
        WriteInputs(work, "\"rouge\", \"vert\"");

        var lines = Run(work);

        // The model yields three heatmaps but only two names are given, so the blue keypoint is
        // dropped in each box.
        Assert.Equal(new[] { "1,rouge", "1,vert", "2,rouge", "2,vert" }, lines.Skip(1).Select(l => string.Join(",", l.Split(',').Take(2))));
    }

    [Fact]
    public void MissingPhoto_EndsWithImageNonTrouvee()
    {
        using var work = new WorkFolder();

        var (exitCode, errors) = work.Run("PredictPose", "--input_img=absent.png");

        Assert.NotEqual(0, exitCode);
        Assert.Contains("Image non trouvée", errors);
    }
}
