/*
 * Loads the TEM plugin settings from an app settings section that the supplied microscope settings
 * object provides. The constructor stores that object and asks it for the section, and InitProps
 * then fills each configured property from the key with the same name as the property, falling
 * back to a default. Some properties keep public setters so callers can change them after loading,
 * others are private-set and only written during construction, and the two histogram tail
 * percentages are constants. The static Current instance is built once from a new
 * TemMicroscopeSettings when the type is initialized.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using System;
using System.Configuration;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TemConfiguration : ITemConfiguration
    {
        public ITemMicroscopeSettings MicroscopeSettings { get; }

        public string CompatibleWithOmpVersions { get; set; }
        public bool Online { get; set; }
        public bool UseMicroscopeSimulation { get; set; }
        public bool UseOneOmp { get; set; }
        /// <summary>
        /// EnableOptiStem is not read in InitProps, so it stays false unless a caller sets it.
        /// </summary>
        public bool EnableOptiStem { get; set; }
        /// <summary>
        /// Both histogram tail percentages are fixed at 3 and do not come from configuration.
        /// </summary>
        public float HistogramDefaultWhiteTailPercentage => 3;
        public float HistogramDefaultBlackTailPercentage => 3;
        public bool UseCorrectedStage { get; set; }
        public bool UseStageOrientationCorrectionForFov { get; set; }
        public Angle StageOrientationCorrectionAngularOffset { get; set; }
        public Angle OpticsOrientationAngularOffset { get; set; }
        public NormalizationStrategy NormalizationStrategy { get; set; }
        public bool DisableTileEngineOptimization { get; set; }
        public TimeSpan OmpPollingInterval { get; set; }
        public bool ImageLoggingEnabled { get; set; }

        /// <summary>
        /// The backing field starts at C:\Temp, so the getter still has a folder when a configured
        /// value is rejected by the setter.
        /// </summary>
        private string imageLoggingOutputFolder = "C:\\Temp";
        public string ImageLoggingOutputFolder 
        {
            get { return imageLoggingOutputFolder; }
           set
            {
                // A new value is ignored when it is unchanged, null or empty, or when the root of
                // its full path does not exist. The folder itself need not exist. For example,
                // D:\Logs\Run1 is accepted only if D:\ exists, and a relative path is first
                // resolved against the current directory.
                if (imageLoggingOutputFolder != value &&
                    !string.IsNullOrEmpty(value) &&
                    System.IO.Directory.Exists(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(value))))
                {
                    imageLoggingOutputFolder = value;
                }
            } 
        }
        /// <summary>
        /// Private-set properties like this one are written only by InitProps during construction.
        /// </summary>
        public int AutoEucentricMaximumIterations { get; private set; }
        public double AutoEucentricMinimumCrossCorrelationQuality { get; private set; }
        public bool UseLegacyImageCorrectionRotation { get; set; }
        public string OmpImplementation { get; set; }
        public bool AllowHighTempFlashing { get; private set; }
        public bool AllowCfegEmissionPowerDown { get; private set; }
        public int AutoFocusMaximumIterations { get; private set; }
        public bool CaptureDebugMessages { get; private set; }
        public double AutoEucentricMaximumZHeightDeviation { get; private set; }
        public bool EnableTomographyTilingCorrection { get; private set; }
        public bool AllowDpcMode { get; private set; }
        public bool EnableDpcDebug { get; private set; }

        /// <summary>
        /// microscopeSettings must not be null, because its app settings section is read right
        /// away. The settings object is kept as MicroscopeSettings before the section is loaded.
        /// </summary>
        public TemConfiguration(ITemMicroscopeSettings microscopeSettings)
        {
            MicroscopeSettings = microscopeSettings;

            var appSettings = microscopeSettings.GetAppSettingsSection();
            InitProps(appSettings);
        }

        /// <summary>
        /// Each key is the nameof of its property, so renaming a property changes the key it reads.
        /// The second argument is the default used as the fallback.
        /// </summary>
        private void InitProps(AppSettingsSection appSettings)
        {
            CompatibleWithOmpVersions = appSettings.GetFromAppSettingsWithFallback(nameof(CompatibleWithOmpVersions), string.Empty);
            Online = appSettings.GetFromAppSettingsWithFallback(nameof(Online), false);
            UseMicroscopeSimulation = appSettings.GetFromAppSettingsWithFallback(nameof(UseMicroscopeSimulation), false);
            // UseOneOmp is the only flag here whose default is true.
            UseOneOmp = appSettings.GetFromAppSettingsWithFallback(nameof(UseOneOmp), true);
            UseCorrectedStage = appSettings.GetFromAppSettingsWithFallback(nameof(UseCorrectedStage), false);
            UseStageOrientationCorrectionForFov = appSettings.GetFromAppSettingsWithFallback(nameof(UseStageOrientationCorrectionForFov), false);
            // Both angular offsets are configured as plain degree values and wrapped into Angle,
            // defaulting to 0 degrees.
            StageOrientationCorrectionAngularOffset = Angle.FromDegrees(appSettings.GetFromAppSettingsWithFallback(nameof(StageOrientationCorrectionAngularOffset), 0.0));
            OpticsOrientationAngularOffset = Angle.FromDegrees(appSettings.GetFromAppSettingsWithFallback(nameof(OpticsOrientationAngularOffset), 0.0));
            NormalizationStrategy = appSettings.GetFromAppSettingsWithFallback(nameof(NormalizationStrategy), NormalizationStrategy.Always);
            ImageLoggingEnabled = appSettings.GetFromAppSettingsWithFallback(nameof(ImageLoggingEnabled), false);
            // This assignment goes through the validating setter, so a configured folder with an
            // empty value or a missing drive root leaves C:\Temp in place.
            ImageLoggingOutputFolder = appSettings.GetFromAppSettingsWithFallback(nameof(ImageLoggingOutputFolder), "C:\\Temp");
            DisableTileEngineOptimization = appSettings.GetFromAppSettingsWithFallback(nameof(DisableTileEngineOptimization), false);
            // The polling interval is configured in milliseconds, so the default of 1000 gives one
            // second.
            OmpPollingInterval = TimeSpan.FromMilliseconds(appSettings.GetFromAppSettingsWithFallback(nameof(OmpPollingInterval), 1000));
            AutoEucentricMaximumIterations = appSettings.GetFromAppSettingsWithFallback(nameof(AutoEucentricMaximumIterations), 5);
            AutoEucentricMinimumCrossCorrelationQuality = appSettings.GetFromAppSettingsWithFallback(nameof(AutoEucentricMinimumCrossCorrelationQuality), 1e-2);
            AutoEucentricMaximumZHeightDeviation = appSettings.GetFromAppSettingsWithFallback(nameof(AutoEucentricMaximumZHeightDeviation), 250e-9);
            UseLegacyImageCorrectionRotation = appSettings.GetFromAppSettingsWithFallback(nameof(UseLegacyImageCorrectionRotation), false);
            AllowHighTempFlashing = appSettings.GetFromAppSettingsWithFallback(nameof(AllowHighTempFlashing), false);
            AutoFocusMaximumIterations = appSettings.GetFromAppSettingsWithFallback(nameof(AutoFocusMaximumIterations), 0);
            CaptureDebugMessages = appSettings.GetFromAppSettingsWithFallback(nameof(CaptureDebugMessages), false);
            AllowCfegEmissionPowerDown = appSettings.GetFromAppSettingsWithFallback(nameof(AllowCfegEmissionPowerDown), false);
            EnableTomographyTilingCorrection = appSettings.GetFromAppSettingsWithFallback(nameof(EnableTomographyTilingCorrection), false);
            AllowDpcMode = appSettings.GetFromAppSettingsWithFallback(nameof(AllowDpcMode), false);
            EnableDpcDebug = appSettings.GetFromAppSettingsWithFallback(nameof(EnableDpcDebug), false);
        }

        /// <summary>
        /// This shared instance is created once and reads its settings during type initialization.
        /// </summary>
        public static ITemConfiguration Current { get; } = new TemConfiguration(new TemMicroscopeSettings());
    }
}
