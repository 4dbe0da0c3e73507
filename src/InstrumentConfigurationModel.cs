/*
 * Exposes microscope configuration through an IMicroscope that may be null, using fallbacks when
 * it is. The fallbacks are TwoLenses condenser mode, Unknown instrument mode, a null aperture
 * list, and false for connection and every mode-availability check. The three mode-availability
 * properties all go through IsInstrumentModeAvailable, which asks the microscope whether it
 * supports the mode.
 */
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class InstrumentConfigurationModel : IInstrumentConfigurationModel
    {
        private readonly IMicroscope microscope;

        public InstrumentConfigurationModel(IMicroscope microscope)
        {
            this.microscope = microscope;
        }

        public CondenserMode CondenserMode => microscope?.CondenserMode ?? CondenserMode.TwoLenses;

        public InstrumentMode InstrumentMode => microscope?.InstrumentMode ?? InstrumentMode.Unknown;

        public IList<IAperture> C2Apertures => microscope?.C2Apertures;

        public bool IsConnected => microscope != null && microscope.IsConnected;

        public bool IsEftemModeAvailable => IsInstrumentModeAvailable(InstrumentMode.Eftem);

        public bool IsStemModeAvailable => IsInstrumentModeAvailable(InstrumentMode.Stem);

        public bool IsTemModeAvailable => IsInstrumentModeAvailable(InstrumentMode.Tem);

        public bool IsInstrumentModeAvailable(InstrumentMode mode)
        {
            return microscope != null && microscope.IsModeSupported(mode);
        }
    }
}
