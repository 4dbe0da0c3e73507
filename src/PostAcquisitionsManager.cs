/*
 * Offers end-of-job actions (closing column valves, switching off emission, switching off Cfeg
 * emission) as post acquisitions in the job control service, backed by flags in the TEM
 * application settings. Each registered callback both reads and writes its flag and echoes changes
 * to PropertyChanged listeners. The valve action is always registered, the emission action only
 * for a thermionic source, the Cfeg action only when the column has one and the configuration
 * allows its power-down.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Plugins.Interfaces.Services.JobControl;

using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary> Class handling post acquisitions.</summary>
    public class PostAcquisitionsManager : INotifyPropertyChanged
    {
        private readonly IJobControlPostAcquisitionService jobControlPostAcquisitionService;
        private readonly TemAppSettings temApplicationSettings;

        public event PropertyChangedEventHandler PropertyChanged;

        public PostAcquisitionsManager(IJobControlPostAcquisitionService jobControlPostAcquisitionService, IMicroscope microscope, TemAppSettings temApplicationSettings)
        {
            this.jobControlPostAcquisitionService = jobControlPostAcquisitionService;
            this.temApplicationSettings = temApplicationSettings;
            // Lets outside changes to the emission setting reach the job control service and this
            // object's listeners.
            temApplicationSettings.PropertyChanged += OnTemAppSettingsPropertyChanged;

            jobControlPostAcquisitionService.RegisterPostAcquisition("TEM.PostAcquisitionsManager_CloseColumnValvesWhenDone", PluginGuidHolder.Guid, UpdateCloseColumnValves);
            if (microscope.Column.HasThermionicSource)
            {
                jobControlPostAcquisitionService.RegisterPostAcquisition("TEM.PostAcquisitionsManager_ReduceStopEmissionWhenDone", PluginGuidHolder.Guid, UpdateSwitchOffEmission);
            }
            if (microscope.Column.HasCfegSource && TemConfiguration.Current.AllowCfegEmissionPowerDown)
            {
                jobControlPostAcquisitionService.RegisterPostAcquisition("TEM.PostAcquisitionsManager_ReduceStopEmissionWhenDone", PluginGuidHolder.Guid, UpdateSwitchOffCfeg);
            }
        }

        public bool SwitchOffEmissionWhenDone
        {
            get => temApplicationSettings.SwitchOffEmissionWhenDone;
        }

        /// <summary>
        /// A null argument only reads the flag; a value stores it and raises PropertyChanged first.
        /// Either way the flag as now stored is returned, e.g. passing false returns false.
        /// </summary>
        public bool UpdateSwitchOffEmission(bool? arg)
        {
            if (arg != null)
            {
                temApplicationSettings.SwitchOffEmissionWhenDone = arg.Value;
                OnPropertyChanged(nameof(SwitchOffEmissionWhenDone));
            }

            return temApplicationSettings.SwitchOffEmissionWhenDone;
        }

        public bool SwitchOffCfegWhenDone
        {
            get => temApplicationSettings.SwitchOffCfegWhenDone;
        }

        /// <summary>
        /// Same read-or-write contract as UpdateSwitchOffEmission, for the Cfeg flag.
        /// </summary>
        public bool UpdateSwitchOffCfeg(bool? arg)
        {
            if (arg != null)
            {
                temApplicationSettings.SwitchOffCfegWhenDone = arg.Value;
                OnPropertyChanged(nameof(SwitchOffCfegWhenDone));
            }

            return temApplicationSettings.SwitchOffCfegWhenDone;
        }

        public bool CloseColumnValvesWhenDone
        {
            get => temApplicationSettings.CloseColumnValvesWhenDone;
        }

        /// <summary>
        /// Same read-or-write contract, for the column-valve flag.
        /// </summary>
        public bool UpdateCloseColumnValves(bool? arg)
        {
            if (arg != null)
            {
                temApplicationSettings.CloseColumnValvesWhenDone = arg.Value;
                OnPropertyChanged(nameof(CloseColumnValvesWhenDone));
            }

            return temApplicationSettings.CloseColumnValvesWhenDone;
        }

        private void OnTemAppSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the emission flag is forwarded; the name comparison relies on this property
            // sharing its name with the settings property.
            if (e.PropertyName == nameof(SwitchOffEmissionWhenDone))
            {
                // The service is told that the emission action's activation changed, identified by
                // the resource text and the plugin id.
                jobControlPostAcquisitionService.NotifyPostAcquisitionActivationChanged(new PostAcquisitionEventArgs(Resources.PostAcquisitionsManager_ReduceStopEmissionWhenDone,
                    PluginGuidHolder.Guid));
                OnPropertyChanged(nameof(SwitchOffEmissionWhenDone));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
