using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.Utils;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Holds the microscope settings read from the appSettings section of this assembly's
    /// configuration file. Setters record each change, as a string, in a pending list. Save writes
    /// only those keys back to the file.
    /// </summary>
    public class TemMicroscopeSettings : ITemMicroscopeSettings
    {
        #region private or internal members

        /// <summary>
        /// Dictionary of all settings that were changed since the last
        /// settings save operation.  The key is the name of the setting,
        /// the value is - string!- value of the setting.
        /// </summary>
        private readonly Dictionary<string, string> dictModifiedSettings;

        private bool useStageBacklashCorrection;
        private bool ignoreAutoFunctionErrors;
        private int autoFunctionErrorDialogTimeout;
        private Angle stemScanOrientationCorrection;
        private Angle stageAxisAngleCorrection;

        private AppSettingsSection currentAppSettingsSection;

        private double beamBlankerUnblankSettingTime;
        private bool disableAlignStitchedDataToStageOnStartup;
        #endregion

        #region public members
        public bool UseStageBacklashCorrection
        {
            get
            {
                return useStageBacklashCorrection;
            }
            set
            {
                useStageBacklashCorrection = value;
                AddToSaveList("StageUseBacklashCorrection", value);
            }
        }
        public bool IgnoreAutoFunctionErrors
        {
            get
            {
                return ignoreAutoFunctionErrors;
            }
            set
            {
                ignoreAutoFunctionErrors = value;
                AddToSaveList("IgnoreAutoFunctionErrors", value);
            }
        }

        public int AutoFunctionErrorDialogTimeout
        {
            get
            {
                return autoFunctionErrorDialogTimeout;
            }
            set
            {
                autoFunctionErrorDialogTimeout = value;
                AddToSaveList("AutoFunctionErrorDialogTimeout", value);
            }
        }

        /// <summary>
        /// "Scan Orientation" calibration value from Optics Calibrations.
        /// Used automatically by the plugin when setting the scan orientation ("scan rotation" feature).
        /// 
        /// 0 indicates that the imaging cameras Y axis is at the very left edge of the scan field.
        /// </summary>
        public Angle StemScanOrientationCorrection
        {
            get
            {
                return stemScanOrientationCorrection;
            }
            set
            {
                // Reading the old value first allows a log entry only when the angle actually
                // changes. The value is still queued for saving either way.
                var oldValue = StemScanOrientationCorrection; // read BEFORE changing
                stemScanOrientationCorrection = value;
                // Angles are stored as plain degree numbers. Reload reads them back with
                // Angle.FromDegrees, so the unit must match on both sides.
                AddToSaveList("StemScanOrientationCorrection", value.Degrees); // serialize as degrees

                if (stemScanOrientationCorrection != oldValue)
                {
                    Log.Info(this,
                        string.Format(Resources.TemMicroscopeSettings_StemScanOrientationCorrection_StemScanOrientationCorrectionChangedFromTo,
                            oldValue.Degrees.ToString(System.Globalization.CultureInfo.InvariantCulture), 
                            stemScanOrientationCorrection.Degrees.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        nameof(StemScanOrientationCorrection));
                }
            }
        }

        public Angle StageAxisAngleCorrection
        {
            get
            {
                return stageAxisAngleCorrection;
            }
            set
            {
                stageAxisAngleCorrection = value;
                AddToSaveList("StageAxisAngleCorrection", value.Degrees); // serialize as degrees
            }
        }

        public double BeamBlankerUnblankSettingTime
        {
            get
            { 
                return beamBlankerUnblankSettingTime;
            }
            set 
            {
                beamBlankerUnblankSettingTime = value;
                AddToSaveList("BeamBlankUnblankSettingTime", value);
            }
        }

        /// <summary>
        /// TemNav crashes during startup if a stitched tile set position is associated with a future stage position.
        /// This happens if the stage was moved after the tile set acquisition and before the restart of TemNav. Likely the reason is
        /// that at some point during startup, the point is transformed using heavily delayed stage status. And because it is transformed
        /// into a coordinate system that does not exist at the time (delayed stage status), something causes TemNav to crash. This setting is a
        /// workaround until the issue was fixed otherwise.
        ///
        /// If this setting is set to true (defaults to false!), the implementation must not support associating stitched tile sets with stage positions.
        /// </summary>
        public bool DisableAlignStitchedDataToStageOnStartup
        {
            get
            {
                return disableAlignStitchedDataToStageOnStartup;
            }
            set
            {
                disableAlignStitchedDataToStageOnStartup = value;
                AddToSaveList("DisableAlignStitchedDataToStageOnStartup", value);
            }
        }

        public string ConfigurationFileFullPath { get; private set; }

        /// <summary>
        /// The pending list must exist before Reload runs. Reload assigns
        /// DisableAlignStitchedDataToStageOnStartup through its setter, which adds to that list.
        /// </summary>
        public TemMicroscopeSettings()
        {
            dictModifiedSettings = new Dictionary<string, string>();
            Reload();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Re-reads every setting from the configuration file. A key that is absent or can't be
        /// read takes the fallback passed with it: backlash correction true, ignore errors false,
        /// timeout 30, both angles 0 degrees, unblank setting time 0.1.
        /// </summary>
        public void Reload()
        {
            // PATCH: 
            // Even if the app.config documentation tells us not to do this, we have to
            // use ConfigurationManager here due to deployment configurations that are 
            // deeply settled into TemApp.  If we move the configuration to our protected 
            // Perseus folder at C:\Program Files\RENDARIO\Maps\App\PerseusApp.Data, we should
            // be ready to go without ConfigurationManager.
            var configuration = ConfigurationManager.OpenExeConfiguration(GetType().Assembly.Location);

            // Save writes to this path, so the file that is saved is always the one last loaded.
            ConfigurationFileFullPath = configuration.FilePath; // always stay with the same path

            currentAppSettingsSection = (AppSettingsSection)configuration.GetSection(sectionName: "appSettings");

            useStageBacklashCorrection = AppSettingsHelper.GetFromAppSettingsWithFallback(currentAppSettingsSection, "StageUseBacklashCorrection", true);
            ignoreAutoFunctionErrors = AppSettingsHelper.GetFromAppSettingsWithFallback(currentAppSettingsSection, "IgnoreAutoFunctionErrors", false);
            autoFunctionErrorDialogTimeout = AppSettingsHelper.GetFromAppSettingsWithFallback(currentAppSettingsSection, "AutoFunctionErrorDialogTimeout", 30);
            stageAxisAngleCorrection = Angle.FromDegrees(AppSettingsHelper.GetFromAppSettingsWithFallback(currentAppSettingsSection, "StageAxisAngleCorrection", 0.0));
            stemScanOrientationCorrection = Angle.FromDegrees(AppSettingsHelper.GetFromAppSettingsWithFallback(currentAppSettingsSection, "StemScanOrientationCorrection", 0.0));

            beamBlankerUnblankSettingTime = AppSettingsHelper.GetFromAppSettingsWithFallback(currentAppSettingsSection, "BeamBlankUnblankSettingTime", 0.1);

            // This goes through the property rather than the field. So every Reload leaves this
            // key in the pending list, and the next Save writes it back even if it was never
            // changed.
            DisableAlignStitchedDataToStageOnStartup = AppSettingsHelper.GetFromAppSettingsWithFallback(currentAppSettingsSection, "DisableAlignStitchedDataToStageOnStartup", false);
        }

        /// <summary>
        /// Builds a new instance, which loads from the file again, then copies the current values
        /// over it through the setters. The copy's pending list therefore holds every key below,
        /// and saving the copy writes all of them.
        /// </summary>
        public ITemMicroscopeSettings Clone()
        {
            return new TemMicroscopeSettings
            {
                UseStageBacklashCorrection = this.useStageBacklashCorrection,
                IgnoreAutoFunctionErrors = this.ignoreAutoFunctionErrors,
                AutoFunctionErrorDialogTimeout = this.autoFunctionErrorDialogTimeout,
                StageAxisAngleCorrection = this.stageAxisAngleCorrection,
                StemScanOrientationCorrection = this.stemScanOrientationCorrection,
                BeamBlankerUnblankSettingTime = this.beamBlankerUnblankSettingTime,
                DisableAlignStitchedDataToStageOnStartup = this.disableAlignStitchedDataToStageOnStartup
            };
        }
        /// <summary>
        /// Writes only the pending changes into the existing file, then empties the list. Keys with
        /// no matching add element in the file are dropped without notice. Keys left out of the
        /// pending list keep whatever text the file already has.
        /// </summary>
        public void Save()
        {
            // Under invariant culture, a double such as 0.1 is written with a dot, which matches
            // how it is read back.
            using (CultureBlock.UseInvariantCulture()) // PATCH: limit to storage with invariant culture. Remove once old files using NumberFormat time along with this patch are gone.
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(ConfigurationFileFullPath);

                // The list is selected once and searched for each pending key. The first element
                // whose key matches wins.
                var settings = xmlDoc.SelectNodes("//configuration/appSettings/add");
                foreach (var modifiedSetting in dictModifiedSettings)
                {
                    foreach (XmlNode setting in settings)
                    {
                        var key = setting.Attributes["key"];
                        var value = setting.Attributes["value"];
                        if (key != null && value != null && key.Value == modifiedSetting.Key)
                        {
                            // In contrast to other RENDARIO configuration
                            // settings, this one needs to be lowercase
                            value.Value = modifiedSetting.Value.ToLower();
                            break;
                        }
                    }
                }

                xmlDoc.Save(ConfigurationFileFullPath);
                // The list is cleared only after the file is saved. If Load or Save throws, the
                // pending changes are kept.
                dictModifiedSettings.Clear();
            }
        }

        public AppSettingsSection GetAppSettingsSection()
        {
            return currentAppSettingsSection;
        }

        #endregion

        #region Private Methods
        private void AddToSaveList(string key, IConvertible newValue)
        {
            // The latest value replaces any earlier one for the same key, so each key is written
            // once.
            dictModifiedSettings[key] = newValue.ToString();
        }

        #endregion Private Methods
    }
}
