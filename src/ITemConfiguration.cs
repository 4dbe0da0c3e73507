using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides all properties which are used to control the behavior of the tem plugin.
    /// </summary>
    public interface ITemConfiguration
    {
        /// <summary>
        /// Gets the tem microscope settings
        /// </summary>
        ITemMicroscopeSettings MicroscopeSettings { get; }

        /// <summary>
        /// Gets or sets a list of omp versions with which the tem plugin is expected to work
        /// </summary>
        string CompatibleWithOmpVersions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the tem plugin is connected to a microscope
        /// </summary>
        bool Online { set; get; }

        /// <summary>
        /// Gets or sets a value indicating whether the microscope simulation should be used. 
        /// Mostly used for testing or demonstration purposes.
        /// The online property mustn't be set to true for this to work.
        /// </summary>
        bool UseMicroscopeSimulation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the OMP of the microscope to which maps is connected
        /// is based on the "OMC" (OneOmp) or not.
        /// </summary>
        bool UseOneOmp { get; set; }

        /// <summary>
        /// Gets a value indicating whether the optics stem mode should be enabled or not.
        /// </summary>
        bool EnableOptiStem { get; set; }

        /// <summary>
        /// Gets the default white tail percentage used in histogram calculation
        /// </summary>
        float HistogramDefaultWhiteTailPercentage { get; }

        /// <summary>
        /// Gets the default black tail percentage used in histogram calculation
        /// </summary>
        float HistogramDefaultBlackTailPercentage { get; }

        /// <summary>
        /// Gets or sets a value indicating whether special stage states should be used or not (e.g. BufferBypass / Marked Tilt).
        /// </summary>
        bool UseCorrectedStage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the stage orientation correction equals the fov orientation.
        /// </summary>
        bool UseStageOrientationCorrectionForFov { get; set; }

        /// <summary>
        /// Gets or sets a correction angular offset for the stage which is reported and defined by the omp's.
        /// </summary>
        Angle StageOrientationCorrectionAngularOffset { get; set; }

        /// <summary>
        /// Gets or sets a correction angular offset for the optics which or reported by the omp's.
        /// </summary>
        Angle OpticsOrientationAngularOffset { get; set; }

        /// <summary>
        /// Gets or sets the normalization strategy which is applied during acquisition if re-scanning is available.
        /// </summary>
        NormalizationStrategy NormalizationStrategy { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the tile engine optimization is disabled.
        /// </summary>
        bool DisableTileEngineOptimization { get; set; }

        /// <summary>
        /// Gets or sets the interval in which OMP is checked for state changes
        /// </summary>
        TimeSpan OmpPollingInterval { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether image logging is enabled or not
        /// </summary>
        bool ImageLoggingEnabled { get; set; }

        /// <summary>
        /// Gets or sets the log file output path
        /// </summary>
        string ImageLoggingOutputFolder { get; set; }

        /// <summary>
        /// Gets the maximum auto eucentric registration iterations
        /// </summary>
        int AutoEucentricMaximumIterations { get; }

        /// <summary>
        /// Gets the minimum auto eucentric cross correlation quality
        /// </summary>
        double AutoEucentricMinimumCrossCorrelationQuality { get; }

        /// <summary>
        /// Gets or sets a value indicating whether TEM legacy image correction rotation (-90 degree) is used
        /// </summary>
        bool UseLegacyImageCorrectionRotation { get; set; }

        /// <summary>
        /// Gets or sets the omp implementation (real or fake) to be used 
        /// </summary>
        string OmpImplementation { get; set; }
        
        /// <summary>
        /// Gets a value indicating whether allowing more frequent HT flashing is allowed during diffraction mode.
        /// </summary>
        bool AllowHighTempFlashing { get; }

        /// <summary>
        /// Gets a value indicating whether to power down the CFEG emission while holding the stage.
        /// </summary>
        bool AllowCfegEmissionPowerDown { get; }

        /// <summary>
        /// Gets the maximum auto focus registration iterations
        /// </summary>
        int AutoFocusMaximumIterations { get; }

        /// <summary>
        /// Gets a value indicating whether debug messages are captured by log
        /// </summary>
        bool CaptureDebugMessages { get; }
        
        /// <summary>
        /// Gets a value indicating whether the both stage tomography tilt (and alpha tilt) tiling correction is enabled or not
        /// </summary>
        bool EnableTomographyTilingCorrection { get; }
        
        /// <summary>
        /// Gets a value indicating whether diffraction mode is allowed
        /// </summary>
        bool AllowDpcMode { get; }

        /// <summary>
        /// Gets a value indicating whether to enable DPC debugging or not
        /// </summary>
        bool EnableDpcDebug { get; }
    }
}
