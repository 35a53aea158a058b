/*
 * Runs an ONNX image-segmentation model on one image and writes the predicted mask, both alone and
 * blended in red over the photo. Main parses arguments and reads the image. PreprocessImage
 * letterboxes the image into a float tensor for the model. Main then turns the model output into
 * an 8-bit mask. PostprocessImage removes the padding with the same geometry and scales the mask
 * back to the original size. Main paints masked pixels red and blends the result. Several
 * intermediate images are written to fixed file names in the working directory.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

public class OnnxInference
{
    public static void Main(string[] args)
    {

        string modelPath = "modele.onnx";
        string imgPath = "./IMAGE.jpg";
        string imgResultPath = "./IMAGERES_TIGE.jpg";
        string img_resultoverlapped = "./IMAGE_overlapped_tige.jpg";

        int imgWidth = 1024;
        int imgHeight = 0;


        byte blankColor = 255;


        foreach (string arg in args)
        {
            if (arg.StartsWith("--model_path")) modelPath = arg.Split('=')[1];
            if (arg.StartsWith("--img_width")) imgWidth = int.Parse(arg.Split('=')[1]);
            if (arg.StartsWith("--img_height")) imgHeight = int.Parse(arg.Split('=')[1]);
            if (arg.StartsWith("--blank_color")) blankColor = byte.Parse(arg.Split('=')[1]);
            if (arg.StartsWith("--input_img")) imgPath = arg.Split('=')[1];
            // The else matters because "--img_result_overlapped" also starts with "--img_result";
            // without it the overlapped path would overwrite the result path too.
            if (arg.StartsWith("--img_result_overlapped")) img_resultoverlapped = arg.Split('=')[1];
            else if (arg.StartsWith("--img_result")) imgResultPath = arg.Split('=')[1];
        }
      
        using var session = new InferenceSession(modelPath);


        // A height of 0 means "not given", so the model input becomes square, for example 1024 by
        // 1024.
        if (imgHeight == 0) imgHeight = imgWidth;


        Mat im = Cv2.ImRead(imgPath, ImreadModes.Color);
        // The clone keeps the original BGR pixels at full size. im itself is converted to RGB next
        // and then resized in place by PreprocessImage.
        Mat im_clone = im.Clone();
        Cv2.CvtColor(im, im, ColorConversionCodes.BGR2RGB);
        System.Console.WriteLine("aa");
        Mat imgProcessed = PreprocessImage(im, imgWidth, imgHeight, blankColor);

        Cv2.ImWrite("preprocessed.jpg", imgProcessed);

        // Pixels are copied interleaved (row by row, three channels per pixel) to match the [1,
        // height, width, 3] tensor shape built below.
        float[] inputData = new float[imgProcessed.Width * imgProcessed.Height * 3];
        for (int y = 0; y < imgProcessed.Height; y++)
        {
            for (int x = 0; x < imgProcessed.Width; x++)
            {
                var pixel = imgProcessed.At<Vec3f>(y, x);
                inputData[(y * imgProcessed.Width + x) * 3] = pixel.Item0;
                inputData[(y * imgProcessed.Width + x) * 3 + 1] = pixel.Item1;
                inputData[(y * imgProcessed.Width + x) * 3 + 2] = pixel.Item2;
            }
        }
        System.Console.WriteLine("bb");
        var tensor = new DenseTensor<float>(inputData, new[] { 1, imgHeight, imgWidth, 3 });
        // The model's input must be named "input"; the tensor's shape must match what the model
        // expects.
        var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor("input", tensor) };

        using var results = session.Run(inputs);

        System.Console.WriteLine("cc");
        var output = results[0].AsTensor<float>();
        var outputDims = output.Dimensions.ToArray();
        var outputData = output.ToArray();

        // Dimensions 1 and 2 are taken as height and width; the loop below reads one value per
        // pixel in row-major order.
        int outputHeight = outputDims[1];
        int outputWidth = outputDims[2];

        Mat prediction = new Mat(outputHeight, outputWidth, MatType.CV_8UC1);
        int idx = -1;

        for (int y = 0; y < outputHeight; y++)
        {
            for (int x = 0; x < outputWidth; x++)
            {
                idx++;
                // Scores from 0 to 1 become gray levels, for example 0.5 gives floor(127.5) = 127.
                prediction.Set(y, x, (byte)(Math.Floor(outputData[idx] * 255)));
            }
        }


        Cv2.ImWrite("output.jpg", prediction);
        
        Mat imgPost = PostprocessImage(prediction, im_clone, imgWidth, imgHeight, blankColor);
        System.Console.WriteLine("ee");

        Cv2.ImWrite(imgResultPath, imgPost);

        Mat overlay = im_clone.Clone();

        Mat mask = new Mat(imgWidth, imgWidth, MatType.CV_8UC3);
       
                // Marks every pixel whose three channels are all at least 1, which means any
                // nonzero prediction, since all three channels hold the same gray value.
                Cv2.InRange(imgPost, new Scalar(1, 1, 1), new Scalar(255, 255, 255), mask);
                im_clone.SetTo(new Scalar(0, 0, 255), mask);
                // Blending the red-painted copy 50/50 with the untouched clone leaves masked areas
                // half red and the rest unchanged.
                Cv2.AddWeighted(im_clone, 0.5, overlay, 0.5, 0, overlay);

               


        Cv2.ImWrite(img_resultoverlapped, overlay);

        Console.WriteLine($"Prédiction ONNX terminée à : {DateTime.Now}");
    }

    public static Mat PreprocessImage(Mat im, int imgWidth, int imgHeight, byte blankColor)
    {
        int height = im.Rows;
        int width = im.Cols;

        int newHeight, newWidth;
        if (width > height)
        {
            // Letterbox example: a 2000x1000 image at 1024x1024 gives newHeight
            // round(0.5*1024)=512 and newWidth 1024, so yOffset below is 256 and xOffset 0.
            newHeight = (int)Math.Round((double)height / width * imgHeight);
            newWidth = imgWidth;
        }
        else
        {
            newWidth = (int)Math.Round((double)width / height * imgWidth);
            newHeight = imgHeight;
        }

        Cv2.Resize(im, im, new Size(newWidth, newHeight), 0, 0, InterpolationFlags.Linear);

        Mat imgResized = new Mat(imgHeight, imgWidth, MatType.CV_8UC3, new Scalar(blankColor, blankColor, blankColor));
        int xOffset = (imgWidth - newWidth) / 2;
        int yOffset = (imgHeight - newHeight) / 2;

        im.CopyTo(imgResized.SubMat(new Rect(xOffset, yOffset, newWidth, newHeight)));

      
        // Blurring after padding also softens the edge between the photo and the blank fill.
        Cv2.GaussianBlur(imgResized, imgResized, new Size(5,5), 0 ,0 ,BorderTypes.Reflect101);

        // Scales to floats in [0,1]; Main reads these as Vec3f.
        imgResized.ConvertTo(imgResized, MatType.CV_32FC3, 1.0 / 255.0);
        Console.WriteLine($"pixel={ imgResized.At<Vec3f>(Math.Min(500, imgResized.Rows - 1), Math.Min(500, imgResized.Cols - 1))}");



        return imgResized;
    }

    public static Mat PostprocessImage(Mat pred, Mat originalImg, int imgWidth, int imgHeight, byte blankColor)
    {
        int height = originalImg.Rows;
        int width = originalImg.Cols;

        // Repeats the single-channel gray value into three equal channels so the crop and overlay
        // work on BGR images.
        Mat predBgr = new Mat(pred.Rows, pred.Cols, MatType.CV_8UC3, new Scalar(0, 0, 0));

        for (int i = 0; i < predBgr.Rows; i++)
        {
            for (int j = 0; j < predBgr.Cols; j++)
            {
                byte pix = pred.At<byte>(i, j);
                predBgr.Set(i, j, new Vec3b(pix, pix, pix));
            }
        }
        // This converted pred is used only for the debug image written next.
        pred.ConvertTo(pred, MatType.CV_8UC3, 1, 0);




        Cv2.ImWrite("predpto.jpg", pred);

        int newWidth, newHeight;
        // Repeats the preprocessing geometry from the original size, so the crop selects exactly
        // the area the image covered. This assumes the prediction is imgHeight by imgWidth.
        if (width > height)
        {
            newWidth = imgWidth;
            newHeight = (int)Math.Round((double)height / width * imgHeight);
        }
        else
        {
            newWidth = (int)Math.Round((double)width / height * imgWidth);
            newHeight = imgHeight;
        }
        Console.WriteLine($"temp:{newWidth},{newHeight}");
        Mat imgCropped = new Mat(newHeight, newWidth, MatType.CV_8UC3, new Scalar(0, 0, 0));

        int xOffset = (imgWidth - newWidth) / 2;
        int yOffset = (imgHeight - newHeight) / 2;

        for (int y = 0; y < newHeight; y++)
        {
            for (int x = 0; x < newWidth; x++)
            {
                int srcX = xOffset + x;
                int srcY = yOffset + y;
                imgCropped.Set(y, x, predBgr.At<Vec3b>(srcY, srcX));
            }
        }
        Console.WriteLine($"x:{xOffset},{yOffset}");

        // Stretches the cropped mask back to the original image size so it lines up pixel for
        // pixel with im_clone.
        Cv2.Resize(imgCropped, imgCropped, new Size(width, height), 0, 0, InterpolationFlags.Linear);

        return imgCropped;
    }

}
