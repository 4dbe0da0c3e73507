/*
 * Specializes the shared TEM/EFTEM tile set model for TEM mode. The constructor passes every
 * dependency to the base and sets the instrument mode. The override sends optics settings to the
 * microscope, then stores the objective excitation when needed.
 */
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// TEM model of the TileSet project
    /// </summary>
    public class TileSetModelTem : TileSetModelTemEftemBase, ITileSetModelTem
    {
        public TileSetModelTem(
                IAcquisitionParametersTemEftem acquisitionParameters,
                IDigitalCorrectionModel corrector,
                IAcquisitionTemEftem acquisition,
                ICameraModel[] availableCameras,
                ICameraModel unavailableCamera,
                IStage stage,
                IFovModel fovModel,
                IInstrumentConfigurationModel instrumentModel,
                ITileLayer tileLayer)
            : base(acquisitionParameters, corrector, acquisition,
                   availableCameras, unavailableCamera, stage,
                   fovModel, instrumentModel, tileLayer)
        {
            instrumentMode = InstrumentMode.Tem;
        }

        protected override void WriteOpticsAcqParamsToMicroscopeState()
        {
            // The basic, optics and focusing values are filled into one new TEM parameter set
            // before it goes to the acquisition.
            var adjustableParams = new AcquisitionParametersTem();
            FillBasicParameterValuesForMicroscope(adjustableParams);
            FillOpticsParameterValuesForMicroscope(adjustableParams);
            FillFocusingParameterValuesForMicroscope(adjustableParams);
            ((IAcquisition<IAcquisitionParametersTemEftem>)acquisition).SetOpticsAndNormalize(adjustableParams, false);

            // The excitation is read back only after the optics are applied, and only if none is
            // stored and the focus method is neither None nor AutoFocus, so an existing value is
            // kept.
            if (!ObjectiveExcitation.HasValue &&
                (FocusMethod != FocusMethod.None &&
                 FocusMethod != FocusMethod.AutoFocus))
            {
                ObjectiveExcitation = acquisition.CurrentObjectiveExcitation;
            }
        }
    }
}
