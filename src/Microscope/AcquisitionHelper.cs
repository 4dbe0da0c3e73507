using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
  /// <summary>
  /// Static helpers for writing, logging, normalizing and rotation-correcting RawImage instances.
  /// Every RawImage returned is a new image that the caller owns and disposes.
  /// </summary>
  public static class AcquisitionHelper 
  {
    /// <summary>
    /// Writes the image as TIFF to a fresh temporary path and returns that path, so the caller can
    /// hand the file on. The caller owns the file.
    /// </summary>
    public static string SaveImageToTemporaryLocation (RawImage image)
    {
      string tmpFile = Path.ChangeExtension(Path.GetTempFileName(), ".tif"); // Avoiding Tga bugs until published
      using (var writer = new TiffFileWriter (tmpFile))
      {
        writer.Write (image);
        writer.Close();        
      }

      return tmpFile;
    }

    /// <summary>
    /// Does nothing unless image logging is enabled in TemConfiguration. It writes a TIFF and a
    /// text file of statistics that share one base name in the temp directory.
    /// </summary>
    public static void LogImage(RawImage image, string fileNameSuffix)
    {
      if (TemConfiguration.Current.ImageLoggingEnabled)
      {
        string path = Path.GetTempPath();
        // The yyyyMMdd.HHmmss.fff prefix makes logged files sort by time of capture.
        string dateTime = DateTime.Now.ToString("yyyyMMdd.HHmmss.fff");
        // Path.GetTempPath already ends with a directory separator, so plain concatenation gives a
        // valid path.
        string fileName = path + dateTime + "_" + fileNameSuffix;

        WriteImageToDisk(image, fileName);
        WriteImagePropertiesToTextFile(image, fileName);
      }
    }

    private static void WriteImageToDisk(RawImage image, string fileName)
    {
      string tiffFileName = fileName + ".tif";

      using (var writer = new TiffFileWriter(tiffFileName))
      {
        writer.Write(image);
        writer.Close();
      }
    }

    /// <summary>
    /// Writes the descriptor, then the pixel mean, max and min to two decimals, into
    /// "&lt;fileName&gt;.txt" next to the TIFF.
    /// </summary>
    private static void WriteImagePropertiesToTextFile(RawImage image, string fileName)
    {
      string txtFileName = fileName + ".txt";

      using (var stream = new System.IO.StreamWriter(txtFileName))
      {
        using (var ripl = new RIPL())
        {
          double mean = ripl.Statistics.Mean(image);
          double max = ripl.Statistics.Maximum(image);
          double min = ripl.Statistics.Minimum(image);

          stream.WriteLine("Bits: " + image.Descriptor.Bits + ", Encoding: " + image.Descriptor.Encoding + 
            ", Width: " + image.Descriptor.Width + ", Height: " + image.Descriptor.Height);
           stream.WriteLine("Pixel mean: " + mean.ToString("F2") + ", Pixel max: " + max.ToString("F2") + ", Pixel min: " + min.ToString("F2"));
          stream.Close();
        }
      }
    }

    /// <summary>
    /// Percentages are given in percent, not fractions. For example, black 1 and white 2 give
    /// normMin 0.01 and normMax 0.98. The normalized intermediate is disposed; only the 8-bit
    /// result leaves this method.
    /// </summary>
    public static RawImage ConvertToNormalized8Bit(RawImage image16bit, double blackTailOutlierPercentage, double whiteTailOutlierPercentage)
    {
      double normMax = 1.0 - (whiteTailOutlierPercentage * 0.01);
      double normMin = blackTailOutlierPercentage * 0.01;

      using (var ripl = new RIPL())
      {
        using (RawImage normalized = ripl.Basic.Normalize(image16bit, normMin, normMax))
        {
          AcquisitionHelper.LogImage(normalized, "AcquisitionHelper_ConvertToNormalized8bit_Normalized");
          RawImage result8bit = ripl.Conversions.Recode (normalized, 8, RawImage.Encoding.INT);
          AcquisitionHelper.LogImage(result8bit, "AcquisitionHelper_ConvertToNormalized8bit_Recoded");
          return result8bit;
        }
      }
    }

    /// <summary>
    /// Rotates the image clock-wise by the specified amount of radians
    /// </summary>
    /// <param name="image"></param>
    /// <param name="rotationInRads"></param>
    /// <returns></returns>
    public static RawImage RotateImage(RawImage image, double rotationInRads)
    {
      // Even sizes make Width / 2 and Height / 2 exact, so the source centre lands exactly on the
      // centre of the padded bounding box.
      Size size = image.Size;
      if (size.Width % 2 != 0 || image.Size.Height % 2 != 0)
        throw new ArgumentException("This function only works for images with even dimensions");

      RawImage rotatedImage = null;

      // The third argument starts as null; the returned image is the one the caller owns.
      rotatedImage = RotateWithRiplBugWorkAround(image, rotationInRads, rotatedImage);

      LogImage(image, "AcquisitionHelper_RotateImage_Rotated");
      return rotatedImage;
    }

    /// <summary>
    /// Pads the source into a blank box big enough for the rotated corners, then rotates it. It
    /// then copies back a window of the source size at the same offset, so the output keeps the
    /// source size and centre.
    /// </summary>
    private static RawImage RotateWithRiplBugWorkAround(RawImage image, double rotationInRads, RawImage rotatedImage)
    {
      // there is a known problem with rotations and dimensions not divisible by 4, reported by RIPL team (its SupportRipl functions don't work for odd values).
      // So we use a work-around: First enlarge the image such that all dimensions become divisible by 4
      using (var ripl = new RIPL())
      {
        int boundingBoxWidth;
        int boundingBoxHeight;
        // The box is even in both dimensions and never smaller than the source.
        GetBoundingBoxSizeAfterRotation(image, rotationInRads, out boundingBoxWidth, out boundingBoxHeight);
        var newSize = new RawImage(boundingBoxWidth, boundingBoxHeight, image.Descriptor.Encoding, image.Descriptor.Bits, RawImage.Access.READWRITE);
        // Offset that centres the source in the box. For example, a 4096 source in a 4306 box
        // gives 2153 - 2048 = 105.
        Point locationInNewImage = new Point(boundingBoxWidth / 2 - image.Size.Width / 2, boundingBoxHeight / 2 - image.Size.Height / 2);
        // newSize serves as both the background and the destination of the blend.
        ripl.Basic.Blend(newSize, image, locationInNewImage, 0, 1, newSize);

        using (RawImage tmp = ripl.Geometric.Rotate(newSize, rotationInRads))
        {
          newSize.Dispose();

          // now that we have a rotated image of a larger image, copy the center image into an output image of the desired size
          Rectangle roi = new Rectangle(locationInNewImage, image.Size);
          // Uses the same offset as the placement, so the copied window is centred on the rotation
          // centre.
          rotatedImage = ripl.Conversions.Copy(tmp, roi);

          tmp.Dispose();
        }
      }

      AcquisitionHelper.LogImage(rotatedImage, "AcquisitionHelper_RotateWithRiplBugWorkAround_Rotated");
      
      return rotatedImage;
    }

    /// <summary>
    /// Computes the new bounding box when rotating an image (size) clock-wise.
    /// For rotations close to zero, expect very uniformly sized boxes, while for big correction angles, the resulting bounding boxes
    /// may be much larger than the source image
    /// </summary>
    /// <param name="image"></param>
    /// <param name="rotationInRads"></param>
    /// <param name="boundingBoxWidth"></param>
    /// <param name="boundingBoxHeight"></param>
    private static void GetBoundingBoxSizeAfterRotation(RawImage image, double rotationInRads,  out int boundingBoxWidth, out int boundingBoxHeight)
    {
      int halfWidth = image.Size.Width / 2;
      int halfHeight = image.Size.Height / 2;

      // Corners are taken relative to the image centre, so the rotation is about the centre.
      PointF[] halfDimCornerPoints = new PointF[] { new PointF(halfWidth, halfHeight), new PointF(halfWidth, -halfHeight), new PointF(-halfWidth, -halfHeight), new PointF(-halfWidth, halfHeight) };
      Matrix rotationMatrix = new Matrix();
      // Matrix.Rotate expects degrees.
      float rotationInDegrees = (float)(180 * rotationInRads / Math.PI);

      rotationMatrix.Rotate(rotationInDegrees);
      rotationMatrix.TransformPoints(halfDimCornerPoints);

      float xMin = halfDimCornerPoints.Min(p => p.X);
      float xMax = halfDimCornerPoints.Max(p => p.X);
      float yMin = halfDimCornerPoints.Min(p => p.Y);
      float yMax = halfDimCornerPoints.Max(p => p.Y);

      // ensure even 
      boundingBoxWidth = (int) (xMax - xMin + 2);
      boundingBoxHeight = (int) (yMax - yMin + 2);

      if (boundingBoxWidth % 2 != 0)
        boundingBoxWidth++;

      if (boundingBoxHeight % 2 != 0)
        boundingBoxHeight++;

      // make sure the bounding box is at least as large as the original image
      boundingBoxWidth = Math.Max(boundingBoxWidth, image.Size.Width);
      boundingBoxHeight = Math.Max(boundingBoxHeight, image.Size.Height);
    }

    /// <summary>
    /// Rotates an image and trims it across its center, such the the resulting image does not have a black border around it necessary.
    /// The maximally allowed correction angle is 3 degrees = 3 * Pi / 180  
    /// </summary>
    /// <param name="image"></param>
    /// <param name="smallCorrectionInRads"></param>
    /// <returns></returns>
    public static RawImage DigitalRotationCorrect(RawImage image, double smallCorrectionInRads)
    {
      // Rejects angles larger than 3 degrees in magnitude before any image work.
      ThrowIfAngleTooLarge(smallCorrectionInRads);
      AcquisitionHelper.LogImage(image, "AcquisitionHelper_DigitalRotationCorrect_Start");
      using (var ripl = new RIPL())
      {
        using (RawImage rotated = RotateImage(image, smallCorrectionInRads))
        {
          // round down to thousands
          int newWidth = RoundDownToThousands(image.Size.Width);
          int newHeight = RoundDownToThousands(image.Size.Height);

          // Centred crop. For example, a width of 4096 rounds to 4000, giving an offset of (4096 -
          // 4000) / 2 = 48.
          Rectangle cropRectangle = new Rectangle((image.Size.Width - newWidth) / 2, (image.Size.Height - newHeight) / 2, newWidth, newHeight);
          var toReturn = ripl.Conversions.Copy(rotated, cropRectangle);

          AcquisitionHelper.LogImage(toReturn, "AcquisitionHelper_DigitalRotationCorrect_CropCorrectd");
          return toReturn;
        }
      }
    }

    /// <summary>
    /// Predicts the size DigitalRotationCorrect will produce, without an image. The angle is only
    /// checked, never used in the size.
    /// </summary>
    public static Size GetSizeAfterDigitalRotationCorrect(Size imageSize, double smallCorrectionInRads)
    {
      ThrowIfAngleTooLarge(smallCorrectionInRads);
      return new Size(RoundDownToThousands(imageSize.Width), RoundDownToThousands(imageSize.Height));
    }

    /// <summary>
    /// 3 degrees ≈ 0.0524 rad.
    /// </summary>
    private const double MaxDigitalCorrectionAngle = 3.0 * Math.PI / 180.0;

    public static FieldSize GetFieldSizeAfterDigitalRotationCorrect(FieldSize physicalImageSize, double smallCorrectionInRads)
    {
      ThrowIfAngleTooLarge(smallCorrectionInRads);
      // A fixed 8000 / 8192 = 0.9765625, independent of the angle. It matches
      // RoundDownToThousands(8192) = 8000.
      double takenOff = 8000.0 / 8192.0; // scaling of the Ceta / Falcon Image due to the digital rotation, takes into account the fact that the 8k x 8k camera chip is scaled to 8000 x 8000 pixels
      return new FieldSize (takenOff * physicalImageSize.Width, takenOff * physicalImageSize.Height);
    }

    private static void ThrowIfAngleTooLarge(double smallCorrectionInRads)
    {
      // The sign is ignored, and exactly 3 degrees is still accepted.
      if (Math.Abs(smallCorrectionInRads) > MaxDigitalCorrectionAngle)
        throw new ArgumentException(string.Format("Correction angle {0} too large, only small rotations (< {1}) are allowed", smallCorrectionInRads, MaxDigitalCorrectionAngle));
    }

    // rounding used here leads to good sizes when later on used for rectangle present fields of view which need to to be rounded to 100s to end up inside the scanning window of 1k x 1k
    private static int RoundDownToThousands(int dimension)
    {
      // Below 1000 this rounds down to hundreds. For example, 999 becomes 900 and 4096 becomes
      // 4000. Sizes under 100 become 0.
      var roundTarget = dimension < 1000 ? 100 : 1000;
      return roundTarget * (dimension / roundTarget);
    }
  }
}
