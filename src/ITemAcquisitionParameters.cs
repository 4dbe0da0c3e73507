using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Common.Services;
using Maps.Plugins.Interfaces;
using System.ComponentModel;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Acquisition parameters which are valid for all three operating modes tem, eftem and stem.
    /// </summary>
    public interface ITemAcquisitionParameters : IAcquisitionParameters, INotifyPropertyChanged, IAutoFunctionsCommonLists, IGridMaskParameters
    {
        /// <summary>
        /// Gets or sets a value indicating whether digital correction should be performed
        /// </summary>
        bool? DigitalCorrectionEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether digital tiling correction should be performed
        /// </summary>
        bool? TilingCorrectionEnabled { get; set; }

        /// <summary>
        /// Gets or sets the alignment correction which will be used for acquisition
        /// </summary>
        AlignmentCorrection? AlignmentCorrection { get; set; }
        
        /// <summary>
        /// Gets or sets the scanning resolution of the camera/stem
        /// </summary>
        ScanResolution? Resolution { get; set; }
        
        /// <summary>
        /// Gets or sets the bit depth
        /// </summary>
        int? BitDepth { get; set; }
        
        /// <summary>
        /// Gets or sets the spot size
        /// </summary>
        uint? SpotSize { get; set; }
        
        /// <summary>
        /// Gets or sets the focus method
        /// </summary>
        FocusMethod? FocusMethod { get; set; }

        /// <summary>
        /// Gets or sets the stage z height for third order focusing
        /// </summary>
        double? StageZ { get; set; }

        /// <summary>
        /// Gets or sets the stage settling time in seconds
        /// </summary>
        int? StageSettlingTime { get; set; }

        /// <summary>
        /// Gets or sets the currently calculated image shift X value
        /// </summary>
        double? ImageShiftX { get; set; }

        /// <summary>
        /// Gets or sets the currently calculated image shift Y value
        /// </summary>
        double? ImageShiftY { get; set; }

        /// <summary>
        /// Gets or sets the tiling correction which was used in the last successful acquisition.
        /// Is empty when <see cref="TilingCorrectionEnabled"/> == false.
        /// </summary>
        TilingCorrection UsedTilingCorrection { get; set; }

        /// <summary>
        /// Sets the default data in the class.
        /// </summary>
        ITemAcquisitionParameters SetDefaults();

        /// <summary>
        /// Derives the microscope settings from a given preset.
        /// </summary>
        /// <param name="preset"></param>
        /// <param name="microscope"></param>
        /// <param name="success"></param>
        ITemAcquisitionParameters DeriveValuesFrom(MicroscopeSettings preset, IMicroscope microscope, out bool success);

        /// <summary>
        /// Gets or sets a value indicating whether auto eucentric should be performed for the acquisitions
        /// </summary>
        bool? AutoEucentricEnabled { get; set; }

        /// <summary>
        /// Invokes the property changed event
        /// </summary>
        /// <param name="propertyName"></param>
        void OnPropertyChanged(string propertyName);
    }
}
