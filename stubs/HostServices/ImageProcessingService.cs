// Stand-in for the host application's image processing service: rotates the image stored in a TIFF file, in place.
using System;
using System.IO;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Stubs.HostServices
{
    /// <summary>
    /// Rotation about the image centre (bilinear, same size and pixel format; corners turned in from
    /// outside are 0) through the imaging stand-in's RIPL, rewriting the file with the rotated pixels
    /// and the private XML data it had.
    /// </summary>
    public sealed class ImageProcessingService : IImageProcessingService
    {
        public void RotateImage(string imageFilePath, Angle angle)
        {
            if (string.IsNullOrEmpty(imageFilePath)) throw new ArgumentException("A file is needed.", nameof(imageFilePath));
            if (!File.Exists(imageFilePath)) throw new FileNotFoundException("Image file not found.", imageFilePath);

            string xml;
            using (var reader = new TiffFileReader(imageFilePath))
                xml = reader.RendarioXmlPrivateData;

            using (RawImage image = ImageFileHelper.LoadRawImage(imageFilePath))
            using (var ripl = new RIPL())
            using (RawImage rotated = ripl.Geometric.Rotate(image, angle.Radians))
            using (var writer = new TiffFileWriter(imageFilePath) { RendarioXmlPrivateData = xml })
            {
                writer.Write(rotated);
                writer.Close();
            }
        }
    }
}
