/*
 * Runs the built OnnxInference program in a WorkFolder on drawn photos of a green stem on grey,
 * then checks the mask and overlay it writes. With the model StandInModels writes, a stem pixel
 * scores Sigmoid(30 × 0.86 − 10) ≈ 1 and a grey pixel Sigmoid(−10), a byte of 0.
 */
using OpenCvSharp;
using Xunit;

public class OnnxInferenceTests
{
    static readonly Scalar Background = new Scalar(200, 200, 200);
    static readonly Scalar Stem = new Scalar(40, 150, 40);

    /// <summary>
    /// The fixed file names follow the caller's options. ImreadModes.Unchanged keeps the mask's
    /// stored channel count, which the first test checks. A nonzero exit fails with the program's
    /// stderr as the message.
    /// </summary>
    static Mat RunOn(WorkFolder work, Mat photo, params string[] options)
    {
        Cv2.ImWrite(work.PathOf("photo.png"), photo);
        var (exitCode, errors) = work.Run("OnnxInference", [.. options, "--input_img=photo.png", "--img_result=mask.png", "--img_result_overlapped=overlay.png"]);
        Assert.True(exitCode == 0, errors);
        return Cv2.ImRead(work.PathOf("mask.png"), ImreadModes.Unchanged);
    }

    [Fact]
    public void LandscapePhoto_MaskIsGreyAndWhiteOnTheStem_OverlayIsHalfRedThere()
    {
        using var work = new WorkFolder();
        using var photo = new Mat(400, 600, MatType.CV_8UC3, Background);
        Cv2.Line(photo, new Point(300, 50), new Point(300, 350), Stem, 12);

        using var mask = RunOn(work, photo);

        Assert.Equal(new Size(600, 400), mask.Size());
        Assert.Equal(3, mask.Channels());
        var channels = Cv2.Split(mask);
        // Zero norms between channel pairs mean all three channels are identical, so the mask is
        // grey-level.
        Assert.Equal(0, Cv2.Norm(channels[0], channels[1]));
        Assert.Equal(0, Cv2.Norm(channels[1], channels[2]));
        Assert.True(mask.At<Vec3b>(200, 300).Item0 >= 250);
        Assert.Equal(0, mask.At<Vec3b>(200, 320).Item0);
        Assert.Equal(0, mask.At<Vec3b>(200, 100).Item0);

        using var overlay = Cv2.ImRead(work.PathOf("overlay.png"));
        var onStem = overlay.At<Vec3b>(200, 300);
        // These values are a half-and-half blend of the stem (40, 150, 40) with pure red: (20, 75,
        // 20 + 127.5). The one-unit ranges allow for rounding.
        Assert.InRange(onStem.Item0, 19, 21);
        Assert.InRange(onStem.Item1, 74, 76);
        Assert.InRange(onStem.Item2, 147, 148);
        Assert.Equal(new Vec3b(200, 200, 200), overlay.At<Vec3b>(200, 100));
    }

    [Fact]
    public void PortraitPhotoWithNonSquareInput_MaskLinesUpWithTheStem()
    {
        using var work = new WorkFolder();
        using var photo = new Mat(600, 400, MatType.CV_8UC3, Background);
        Cv2.Line(photo, new Point(120, 100), new Point(120, 500), Stem, 12);

        using var mask = RunOn(work, photo, "--img_width=640", "--img_height=512");

        Assert.Equal(new Size(400, 600), mask.Size());
        Assert.True(mask.At<Vec3b>(300, 120).Item0 >= 250);
        // The 12-px line covers about x 114 to 126, so x 140 and 280 must be 0. y 50 lies above
        // the line's start at 100. Any offset or stretch when the mask is mapped back would move
        // the white band onto these pixels.
        Assert.Equal(0, mask.At<Vec3b>(300, 140).Item0);
        Assert.Equal(0, mask.At<Vec3b>(300, 280).Item0);
        Assert.Equal(0, mask.At<Vec3b>(50, 120).Item0);
    }

    [Fact]
    public void InputSizeUnder500_RunsAndGivesTheMaskAtThePhotoSize()
    {
        using var work = new WorkFolder();
        using var photo = new Mat(768, 1024, MatType.CV_8UC3, Background);
        Cv2.Line(photo, new Point(512, 100), new Point(512, 668), Stem, 16);

        using var mask = RunOn(work, photo, "--img_width=256", "--img_height=256");

        Assert.Equal(new Size(1024, 768), mask.Size());
        Assert.True(mask.At<Vec3b>(384, 512).Item0 >= 250);
    }
}
