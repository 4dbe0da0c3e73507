/*
 * Camera model that adds a noise-reduction switch and an integer count of summed frames.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface ICetaCameraModel : ICameraModel
    {
        bool NoiseReduction { get; set; }

        int FramesSummed { get; set; }
    }
}
