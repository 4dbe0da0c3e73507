/*
 * Builds a STEM variant of an imaging context. The result keeps only the high tension, Lorentz
 * mode and lens series of the source, and sets the camera, instrument mode and projector mode to
 * fixed STEM values.
 */
using Rendario.Applications.Common.CalibrationsAccess;

using InstrumentMode = Rendario.Applications.Common.Omp.Interface.InstrumentMode;
using ProjectionMode = Rendario.Applications.Common.Omp.Interface.ProjectionMode;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{

    public static class MicroscopeImagingContextExtensions
    {
        /// <summary>
        /// Returns a new context and leaves the input unchanged. Any property not copied here, such
        /// as the magnification index, spot size or optical mode, keeps the default of a freshly
        /// constructed MicroscopeImagingContext.
        /// </summary>
        public static MicroscopeImagingContext ToStemContext(this MicroscopeImagingContext context)
        {
            return new MicroscopeImagingContext
                       {
                           HighTension = context.HighTension,
                           LorentzMode = context.LorentzMode,
                           LensSeries = context.LensSeries,
                           CameraName = "STEM",
                           InstrumentMode = Common.Omp.Interface.InstrumentMode.InstrumentModeStem,
                           ProjectorMode = ProjectionMode.Diffraction
                       };
        }
    }
}
