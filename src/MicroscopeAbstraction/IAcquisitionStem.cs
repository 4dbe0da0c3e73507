namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// STEM acquisition: images, field of view and optics.
    /// </summary>
    public interface IAcquisitionStem : IImageAcquisitionStem, IOpticsFovStem, IOpticsControlStem
    {
    }
}
