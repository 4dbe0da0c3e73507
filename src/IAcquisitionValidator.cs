using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Fluent validator: each check returns the validator so checks can be chained.
    /// </summary>
    public interface IAcquisitionValidator : IValidator
    {
        IAcquisitionValidator CheckColumnValvesOpen();

        IAcquisitionValidator CheckInstrumentModeAvailable(InstrumentMode instrumentMode);

        IAcquisitionValidator CheckCorrectInstrumentMode(InstrumentMode instrumentMode);

        IAcquisitionValidator CheckCorrectCondenserMode(ITemAcquisitionParameters acquisitionParameters);

        IAcquisitionValidator CheckDigitalCorrectionPrepared(ITileLayer tileLayer, ITemAcquisitionParameters acqParams);

        /// <summary>
        /// Checks if autofocus has length measurement as focus method and whether is has at least two focus points.
        /// If conditions are not met, throws an exception.
        /// </summary>
        IAcquisitionValidator CheckCorrectFocusPoints(ITemAcquisitionParameters acquisitionParameters);
    }
}
