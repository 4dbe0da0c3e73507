/*
 * Names the application configuration entries as string constants, so every reader of a setting
 * uses the same spelling. The keys cover OMP version compatibility and polling, online and
 * simulation switches, stage backlash and orientation corrections, auto-function error handling,
 * normalization, image logging, beam blank timing, tiling, legacy rotation and startup alignment.
 * Lookups match on the string values, not on the constant names.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal static class AppConfigKeys
    {
        public const string CompatibleWithOmpVersions = "CompatibleWithOmpVersions";

        public const string Online = "Online";
        public const string UseMicroscopeSimulation = "UseMicroscopeSimulation";

        public const string UseOneOmp = "UseOneOmp";

        public const string StageUseBacklashCorrection = "StageUseBacklashCorrection";

        public const string IgnoreAutoFunctionErrors = "IgnoreAutoFunctionErrors";
        public const string AutoFunctionErrorDialogTimeout = "AutoFunctionErrorDialogTimeout";

        public const string UseCorrectedStage = "UseCorrectedStage";
        public const string UseStageOrientationCorrectionForFov = "UseStageOrientationCorrectionForFov";
        public const string StageOrientationCorrectionAngularOffset = "StageOrientationCorrectionAngularOffset";
        public const string StageAxisAngleCorrection = "StageAxisAngleCorrection";
        public const string OpticsOrientationAngularOffset = "OpticsOrientationAngularOffset";
        public const string StemScanOrientationCorrection = "StemScanOrientationCorrection";

        public const string NormalizationStrategy = "NormalizationStrategy";

        public const string ImageLoggingEnabled = "ImageLoggingEnabled";
        public const string ImageLoggingOutputFolder = "ImageLoggingOutputFolder";

        public const string BeamBlankUnblankSettingTime = "BeamBlankUnblankSettingTime";

        public const string OmpPollingInterval = "OmpPollingInterval";

        /// <summary>
        /// The constant name and its key text differ, and lookups use the text
        /// DisableTileEngineOptimization, so changing the string changes which entry is read.
        /// </summary>
        public const string DisableTilingEngineOptimization = "DisableTileEngineOptimization";

        public const string UseLegacyImageCorrectionRotation = "UseLegacyImageCorrectionRotation";

        public const string DisableAlignStitchedDataToStageOnStartup = "DisableAlignStitchedDataToStageOnStartup";
    }
}
