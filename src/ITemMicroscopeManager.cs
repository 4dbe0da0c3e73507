using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides methods which allow to use the currently selected TEM microscope
    /// and all its modes.
    /// </summary>
    public interface ITemMicroscopeManager : IMicroscopeManager, IPluginInteroperability, IPluginDescriptor
    {
        /// <summary>
        /// Provides notification whenever the microscope state has been
        /// to reflect a change in mode. Whose value is Maps mode. 
        /// This way we can update in view.
        /// </summary>
        event EventHandler<EventArgs<Rendario.Applications.Common.Omp.Interface.InstrumentMode>> WriteToMicroscope;

        /// <summary>
        /// Gets the backlash in X direction in [m].
        /// </summary>
        Length BacklashX();

        /// <summary>
        /// Gets the backlash in Y direction in [m].
        /// </summary>
        Length BacklashY();

        /// <summary>
        /// Returns the inner microscope.
        /// </summary>
        IMicroscope GetInnerMicroscopeImplementation();

        /// <summary>
        /// Checks if a given instrument mode is supported by the current microscope implementation
        /// </summary>
        /// <param name="instrumentMode"></param>
        bool IsModeSupported(MicroscopeAbstraction.InstrumentMode instrumentMode);

        /// <summary>
        /// Gets the real alignment correction for the given fov context from the microscope
        /// </summary>
        AlignmentCorrection GetAlignmentCorrection(FovContext fovContext);

        /// <summary>
        /// Gets the current image shift from the microscope for a specific fov context [mrad]
        /// </summary>
        /// <param name="fovContext"></param>
        Point GetImageShift(FovContext fovContext);

        /// <summary>
        /// Gets the current beam shift from the microscope for a specific fov context [mrad]
        /// </summary>
        /// <param name="fovContext"></param>
        Point GetBeamShift(FovContext fovContext);

        /// <summary>
        /// Returns the current uncorrected fov context from the microscope state.
        /// </summary>
        FovContext GetCurrentFovContext();

        /// <summary>
        /// Returns a list of resolutions which are supported by the microscope
        /// </summary>
        /// <returns></returns>
        List<ScanResolution> GetAvailableResolutions();
        
        /// <summary>
        /// Returns a list of available modes (region selector)
        /// </summary>
        /// <returns></returns>
        List<MicroscopeAbstraction.InstrumentMode> GetSupportedModes();
    }
}
