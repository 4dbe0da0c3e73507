using Rendario.Applications.Perseus.Base.Types;
using System.Configuration;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides all properties which are used to control the behavior of the tem plugin microscope implementation
    /// as implemented in the Rendario.Applications.Perseus.Plugin.TEM.Manager project e.g. Digital correction used. 
    /// Not to be confused with <see cref="ITemConfiguration"/> which controls the behavior of the plugin.
    /// </summary>
    public interface ITemMicroscopeSettings
    {
        /// <summary>
        /// When adding or removing support for special stage states, this configuration entry specifies
        /// whether those system's stage types continue to use special stage states with correct stage kinematics.
        /// In case this setting is false, those system's continue to use the basic default state of the stage.
        /// In this default state, there is no backlash correction and stage settling time.
        /// In this non-default state, there is a backlash correction and stage settling time.
        /// </summary>
        bool UseStageBacklashCorrection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a notification should happend in case the auto function execution fails.
        /// </summary>
        bool IgnoreAutoFunctionErrors { get; set; }

        /// <summary>
        /// Gets or sets an auto function error dialog timeout in seconds. If this 
        /// setting excists and is greater zero, an error message box for failed 
        /// auto functions will show up with the given delay message automatically.
        /// </summary>
        int AutoFunctionErrorDialogTimeout { get; set; }
        
        /// <summary>
        /// Gets or sets a correction which is used to correct the scan orientation of stem.
        /// </summary>
        Angle StemScanOrientationCorrection { get; set; }
        
        /// <summary>
        /// Gets or sets a correction (tuning) angle of the stage in radians.
        /// </summary>
        Angle StageAxisAngleCorrection { get; set; }

        /// <summary>
        /// Gets or sets the longest allowed settling time for beam unblank commands, if needed
        /// </summary>
        double BeamBlankerUnblankSettingTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating weheter to not align stitched data to the stage.
        /// </summary>
        bool DisableAlignStitchedDataToStageOnStartup { get; set; }

        /// <summary>
        /// Gets the full path of the configuration file containing those configuration settings
        /// </summary>
        string ConfigurationFileFullPath { get; }

        /// <summary>
        /// Reloads the configuration file
        /// </summary>
        void Reload();
        
        /// <summary>
        /// Clones itself
        /// </summary>
        ITemMicroscopeSettings Clone();

        /// <summary>
        /// Saves all changes in the configuration file
        /// </summary>
        void Save();

        /// <summary>
        /// Returns the app settings section.
        /// </summary>
        /// <returns></returns>
        AppSettingsSection GetAppSettingsSection();
    }
}
