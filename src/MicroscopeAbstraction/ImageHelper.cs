/*
 * Writes camera images to disk, either for temporary use or for diagnostic logging, converts them
 * to 8 bits, and rotates them. LogImage checks the TemConfiguration switch and makes sure the
 * output folder exists. It then writes a text summary of size and pixel statistics, followed by a
 * TIFF; when the image is not 8- or 16-bit integer it also writes a raw dump and an 8-bit
 * normalised TIFF. Folder setup may write a fallback folder into TemConfiguration.Current or
 * switch logging off, and either change affects every later call. RotateImage picks either a RIPL
 * rotation on a padded canvas or a round trip through a TIFF file handled by the image processing
 * service.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using Rendario.Common.Metadata.Interfaces.Quantified;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces.Services;
using RIPL = Rendario.Imaging.RIPL;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public static class ImageHelper
    {
        /// <summary>
        /// Creates a uniquely named .tif through PathHelper and embeds the serialised metadata as
        /// Rendario private XML, using an empty string when no metadata is given. It returns the
        /// path and does not delete the file, so the caller owns it.
        /// </summary>
        public static string SaveImageToTemporaryLocation(RawImage image,
            IMetadataQuantified metadata = null)
        {
            string fileName = PathHelper.GetTempFileName(".tif");
            using (ImageFileWriter writer = new TiffFileWriter(fileName))
            {
                ((TiffFileWriter) writer).RendarioXmlPrivateData =
                    metadata == null ? string.Empty : metadata.Serialize();
                writer.Write(image);
                writer.Close();
            }

            return fileName;
        }

        /// <summary>
        /// Returns the shared base path (folder, timestamp and suffix, without extension) to which
        /// .txt, .tif and possibly .raw were appended. It returns null when logging is off, when no
        /// folder can be provided, or when writing the image failed.
        /// </summary>
        public static string LogImage(RawImage image, string fileNameSuffix,
            IMetadataQuantified metadata = null)
        {
            // Logging proceeds unless the setting is false. Short-circuit evaluation means
            // AssureImageLoggingOutputFolder runs only in that case, and it may itself switch
            // logging off.
            if (TemConfiguration.Current.ImageLoggingEnabled != false &&
                AssureImageLoggingOutputFolder())
            {
                string imageLoggingOutputFolder =
                    TemConfiguration.Current.ImageLoggingOutputFolder;
                // Millisecond resolution means two calls with the same suffix share a base name
                // only if they fall in the same millisecond.
                string dateTime = DateTime.Now.ToString("yyyyMMdd.HHmmss.fff");
                string withoutExtension = Path.Combine(imageLoggingOutputFolder,
                    dateTime + "_" + fileNameSuffix);
                // The text file is written outside the try, so a failure here reaches the caller.
                // Writing it first also means the catch below has a file to append to.
                WriteImagePropertiesToTextFile(image, withoutExtension);
                try
                {
                    if (IsTiffCompatible(image))
                    {
                        WriteImageToDiskAsTiff(image, withoutExtension, metadata);
                    }
                    else
                    {
                        // Images other than 8- or 16-bit integer are kept in full as .raw, and a
                        // viewable 8-bit copy is written as TIFF under the same base name.
                        WriteImageToDiskAsRaw(image, withoutExtension);
                        WriteImageToDiskAsTiff(ConvertToNormalized8Bit(image),
                            withoutExtension, metadata);
                    }

                    return withoutExtension;
                }
                catch (Exception ex)
                {
                    // A failed image write is recorded in the same .txt file instead of being
                    // thrown, and the method then falls through to return null.
                    File.AppendAllText(withoutExtension + ".txt",
                        string.Format(Resources
                            .ImageHelper_LogImage_ExceptionOccuredWhileWritingImageToDisk,
                            ex));
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when the configured folder exists, when it could be created, or when it was
        /// empty and has been replaced by the system temp path, which is stored back into the
        /// configuration. If creation fails, image logging is turned off in the configuration and
        /// false is returned, so later LogImage calls skip without retrying.
        /// </summary>
        private static bool AssureImageLoggingOutputFolder()
        {
            string imageLoggingOutputFolder =
                TemConfiguration.Current.ImageLoggingOutputFolder;
            if (Directory.Exists(imageLoggingOutputFolder))
                return true;
            if (string.IsNullOrEmpty(imageLoggingOutputFolder))
            {
                imageLoggingOutputFolder = Path.GetTempPath();
                TemConfiguration.Current.ImageLoggingOutputFolder =
                    imageLoggingOutputFolder;
                Maps.LoggingService.Log.Warning(typeof(ImageHelper),
                    string.Format(Resources
                        .ImageHelper_AssureImageLoggingOutputFolder_NoImageLogOutputFolderSpecifiedFallingBackTo,
                        imageLoggingOutputFolder), null,
                    nameof(AssureImageLoggingOutputFolder), Array.Empty<object>());
                return true;
            }

            try
            {
                Directory.CreateDirectory(imageLoggingOutputFolder);
                return true;
            }
            catch (Exception ex)
            {
                TemConfiguration.Current.ImageLoggingEnabled = false;
                Maps.LoggingService.Log.Warning(typeof(ImageHelper),
                    string.Format(Resources
                            .ImageHelper_AssureImageLoggingOutputFolder_LogOutputFolderNotCreated,
                        imageLoggingOutputFolder, ex.Message),
                    null, nameof(AssureImageLoggingOutputFolder),
                    Array.Empty<object>());
            }

            return false;
        }

        /// <summary>
        /// Only 8-bit and 16-bit integer images go straight to TIFF; for example, a 32-bit real
        /// image returns false.
        /// </summary>
        private static bool IsTiffCompatible(RawImage image)
        {
            bool isCompatible = false;
            if (image.Descriptor.Encoding == RawImage.Encoding.Integer &&
                image.Descriptor.Bits == 8)
                isCompatible = true;
            else if (image.Descriptor.Encoding == RawImage.Encoding.Integer &&
                     image.Descriptor.Bits == 16)
                isCompatible = true;
            return isCompatible;
        }

        private static void WriteImageToDiskAsTiff(RawImage image, string fileName,
            IMetadataQuantified metadata = null)
        {
            using (ImageFileWriter imageFileWriter =
                   new TiffFileWriter(fileName + ".tif"))
            {
                imageFileWriter.Write(image);
                ((TiffFileWriter) imageFileWriter).RendarioXmlPrivateData =
                    metadata == null ? string.Empty : metadata.Serialize();
                imageFileWriter.Close();
            }
        }

        private static void WriteImageToDiskAsRaw(RawImage image, string fileName)
        {
            using (ImageFileWriter imageFileWriter =
                   new RawFileWriter(fileName + ".raw"))
            {
                imageFileWriter.Write(image);
                imageFileWriter.Close();
            }
        }

        /// <summary>
        /// Creates or overwrites base name plus .txt with two lines: bits, encoding, width and
        /// height, then mean, maximum and minimum pixel value to two decimals.
        /// </summary>
        private static void WriteImagePropertiesToTextFile(RawImage image, string fileName)
        {
            using (StreamWriter streamWriter = new StreamWriter(fileName + ".txt"))
            {
                using (RIPL ripl = new RIPL())
                {
                    double mean = ripl.Statistics.Mean(image);
                    double max = ripl.Statistics.Maximum(image);
                    double min = ripl.Statistics.Minimum(image);
                    streamWriter.WriteLine("Bits: " + image.Descriptor.Bits +
                                           ", Encoding: " +
                                           image.Descriptor.Encoding +
                                           ", Width: " +
                                           image.Descriptor.Width +
                                           ", Height: " +
                                           image.Descriptor.Height);
                    streamWriter.WriteLine("Pixel mean: " + mean.ToString("F2") +
                                           ", Pixel max: " + max.ToString("F2") +
                                           ", Pixel min: " + min.ToString("F2"));
                    streamWriter.Close();
                }
            }
        }

        /// <summary>
        /// Turns the percentages into fractions for RIPL normalisation: black 0.5 and white 1.0
        /// give lower and upper percentiles of 0.005 and 0.99. Both intermediate images go to
        /// LogImage, which routes the normalised one through the single-argument overload when it
        /// is not 8- or 16-bit integer.
        /// </summary>
        public static RawImage ConvertToNormalized8Bit(RawImage image16bit,
            double blackTailOutlierPercentage, double whiteTailOutlierPercentage)
        {
            double minPercentile = blackTailOutlierPercentage * 0.01;
            double maxPercentile = 1.0 - whiteTailOutlierPercentage * 0.01;
            using (RIPL ripl = new RIPL())
            {
                using (RawImage normalized =
                       ripl.Basic.Normalize(image16bit, minPercentile, maxPercentile))
                {
                    LogImage(normalized, "ImageHelper_ConvertToNormalized8bit_Normalized");
                    RawImage image = ripl.Conversions.Recode(normalized, 8,
                        RawImage.Encoding.Integer);
                    LogImage(image, "ImageHelper_ConvertToNormalized8bit_Recoded");
                    // Only the normalised intermediate is disposed by the using block; the recoded
                    // image is returned to the caller, who owns it.
                    return image;
                }
            }
        }

        /// <summary>
        /// Casts to 32-bit real, then shifts and scales only when values fall outside [0,1]. With
        /// min 100 and max 4195 the range is 4095, so 100 is subtracted and the result divided to
        /// give 0 to 1. With min -0.2 and max 0.5 the range is 0.7, so only the shift to 0 to 0.7
        /// happens.
        /// </summary>
        public static RawImage ConvertToNormalized8Bit(RawImage image)
        {
            using (RIPL ripl = new RIPL())
            {
                using (RawImage sourceImage =
                       ripl.Conversions.Cast(image, 32, RawImage.Encoding.Real))
                {
                    double max = ripl.Statistics.Maximum(sourceImage);
                    double min = ripl.Statistics.Minimum(sourceImage);
                    if (min < 0.0 || max > 1.0)
                    {
                        double range = max - min;
                        ripl.Basic.Subtract(sourceImage, min, sourceImage);
                        // Dividing only when the range exceeds 1 leaves narrow ranges unstretched,
                        // and a constant image, whose range is 0, is only shifted.
                        if (range > 1.0)
                            ripl.Basic.Divide(sourceImage, range, sourceImage);
                    }

                    return ripl.Conversions.Recode(sourceImage, 8,
                        RawImage.Encoding.Integer);
                }
            }
        }

        /// <summary>
        /// Reads TemConfiguration.Current.UseLegacyImageCorrectionRotation on every call; only the
        /// non-legacy path uses imageProcessingService.
        /// </summary>
        public static RawImage RotateImage(RawImage image, double rotationInRads,
            IImageProcessingService imageProcessingService)
        {
            return TemConfiguration.Current.UseLegacyImageCorrectionRotation
                ? RotateImage_Legacy(image, rotationInRads)
                : RotateImage_Internal(image, rotationInRads, imageProcessingService);
        }

        private static RawImage RotateImage_Legacy(RawImage image, double rotationInRads)
        {
            if (image.Size.Width % 2 != 0 || image.Size.Height % 2 != 0)
                throw new ArgumentException(Resources
                    .ImageHelper_RotateImage_Legacy_FunctionOnlyWorksForImagesWithEvenDimensions);
            RawImage rotatedImage = null;
            RawImage rawImage =
                RotateWithRiplBugWorkAround(image, rotationInRads, rotatedImage);
            LogImage(image, "ImageHelper_RotateImage_Rotated");
            return rawImage;
        }

        /// <summary>
        /// Places the image in the centre of a canvas sized to its rotated bounding box and rotates
        /// the whole canvas. It then cuts out a rectangle of the original size at the same place,
        /// so the result keeps the input's dimensions.
        /// </summary>
        private static RawImage RotateWithRiplBugWorkAround(RawImage image, double rotationInRads,
            RawImage rotatedImage)
        {
            using (RIPL ripl = new RIPL())
            {
                int boundingBoxWidth;
                int boundingBoxHeight;
                GetBoundingBoxSizeAfterRotation(image, rotationInRads, out boundingBoxWidth,
                    out boundingBoxHeight);
                using (RawImage canvas = new RawImage(boundingBoxWidth, boundingBoxHeight,
                           image.Descriptor.Encoding, image.Descriptor.Bits,
                           RawImage.Access.ReadWrite))
                {
                    // Even canvas and image sizes make the integer halves exact. For example, a
                    // 100x50 image on a 100x102 canvas starts at (0, 26).
                    Point location = new Point(boundingBoxWidth / 2 - image.Size.Width / 2,
                        boundingBoxHeight / 2 - image.Size.Height / 2);
                    ripl.Basic.Blend(canvas, image, location, 0.0, 1.0, canvas);
                    using (RawImage source =
                           ripl.Geometric.Rotate(canvas, rotationInRads))
                    {
                        Rectangle rect = new Rectangle(location, image.Size);
                        rotatedImage = ripl.Conversions.Copy(source, rect);
                    }
                }
            }

            LogImage(rotatedImage,
                "ImageHelper_RotateWithRiplBugWorkAround_Rotated");
            return rotatedImage;
        }

        /// <summary>
        /// Rotates the four corners of an image centred at the origin and takes the extent of the
        /// result, adds 2, rounds up to even and never goes below the image size. For 100x50 at
        /// pi/2, the half sizes are 50 and 25 and the rotated extents are about 50 and 100, giving
        /// 52 and 102. The final Max then raises the width to 100.
        /// </summary>
        private static void GetBoundingBoxSizeAfterRotation(RawImage image,
            double rotationInRads, out int boundingBoxWidth, out int boundingBoxHeight)
        {
            int width = image.Size.Width / 2;
            int height = image.Size.Height / 2;
            PointF[] points = new PointF[4]
            {
                new PointF(width, height),
                new PointF(width, -height),
                new PointF(-width, -height),
                new PointF(-width, height)
            };
            Matrix matrix = new Matrix();
            matrix.Rotate((float) (180.0 * rotationInRads / Math.PI));
            matrix.TransformPoints(points);
            float minX = points.Min<PointF>(p => p.X);
            float maxX = points.Max<PointF>(p => p.X);
            float minY = points.Min<PointF>(p => p.Y);
            float maxY = points.Max<PointF>(p => p.Y);
            // The cast truncates, and the extra 2 pixels absorb float rounding in the rotated
            // corners.
            boundingBoxWidth = (int) (maxX - minX + 2f);
            boundingBoxHeight = (int) (maxY - minY + 2f);
            if (boundingBoxWidth % 2 != 0)
                ++boundingBoxWidth;
            if (boundingBoxHeight % 2 != 0)
                ++boundingBoxHeight;
            boundingBoxWidth = Math.Max(boundingBoxWidth, image.Size.Width);
            boundingBoxHeight = Math.Max(boundingBoxHeight, image.Size.Height);
        }

        /// <summary>
        /// Saves the image as a .tiff next to a fresh temp file, lets the service rotate that file,
        /// and reloads the same path, so the result is whatever the file holds after the service
        /// call. Errors are logged and rethrown, and in every case both the .tmp created by
        /// Path.GetTempFileName and the .tiff are deleted.
        /// </summary>
        private static RawImage RotateImage_Internal(RawImage image, double rotationInRads,
            IImageProcessingService imageProcessingService)
        {
            string tempFileName = Path.GetTempFileName();
            string tiffFileName = Path.ChangeExtension(tempFileName, ".tiff");
            try
            {
                ImageFileWriter.Save(tiffFileName, image);
                imageProcessingService.RotateImage(tiffFileName,
                    Angle.FromRadians(rotationInRads));
                image = ImageFileHelper.LoadRawImage(tiffFileName);
            }
            catch (Exception ex)
            {
                Maps.LoggingService.Log.Error(typeof(ImageHelper),
                    Resources.ImageHelper_RotateImage_Internal_ErrorRotatingImageForImageCorrection,
                    ex, nameof(RotateImage_Internal), Array.Empty<object>());
                throw;
            }
            finally
            {
                File.Delete(tempFileName);
                File.Delete(tiffFileName);
            }

            return image;
        }
    }
}
