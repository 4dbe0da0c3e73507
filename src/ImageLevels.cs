/*
 * Holds black, white and gamma levels; ImageLevelsCalculator sets black and white as fractions of
 * the histogram length and passes gamma through unchanged.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class ImageLevels
    {
        public ImageLevels(double blackLevel, double whiteLevel, double gammaLevel)
        {
            BlackLevel = blackLevel;
            WhiteLevel = whiteLevel;
            GammaLevel = gammaLevel;
        }

        public double BlackLevel { get; set; }
        public double WhiteLevel { get; set; }
        public double GammaLevel { get; set; }
    }
}
