// Stand-in for the host's utility library: ImageFileHelper, loading an image file into a RawImage.
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Maps.Common.Utils
{
    public static class ImageFileHelper
    {
        /// <summary>Reads the first page of a TIFF file into a new RawImage.</summary>
        public static RawImage LoadRawImage(string fileName)
        {
            using (var reader = new TiffFileReader(fileName))
            {
                return reader.ReadImage();
            }
        }
    }
}
