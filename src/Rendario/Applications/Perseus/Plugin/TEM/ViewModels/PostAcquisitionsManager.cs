/*
 * Links the TEM application settings to the job-control post-acquisition options. The constructor
 * always registers the close-column-valves option. It registers the switch-off-emission option
 * only when the column has a thermionic source. Each option gets an Update callback that job
 * control uses both to query the setting and to change it. The callback writes a non-null argument
 * into the settings and raises PropertyChanged, and it always returns the stored value. When the
 * emission setting changes in the settings object itself, the change is reported to job control
 * and to bindings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces.Services.JobControl;

namespace Rendario.Applications.Perseus.Plugin.TEM.ViewModels
{
    public class PostAcquisitionsManager : INotifyPropertyChanged
    {
        private readonly IJobControlPostAcquisitionService jobControlPostAcquisitionService;
        private readonly TemAppSettings temApplicationSettings;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each display name is both registered and later sent in notifications alongside the
        /// plugin guid, so the same constant is used in both places.
        /// </summary>
        private const string closeColumnValvesDisplayName = "Close Column Valves when Done";
        private const string switchOffEmissionDisplayName = "Switch off Emission when Done";

        public PostAcquisitionsManager(IJobControlPostAcquisitionService jobControlPostAcquisitionService, IMicroscope microscope, TemAppSettings temApplicationSettings)
        {
            this.jobControlPostAcquisitionService = jobControlPostAcquisitionService;
            this.temApplicationSettings = temApplicationSettings;
            this.temApplicationSettings.PropertyChanged += OnTemAppSettingsPropertyChanged;

            jobControlPostAcquisitionService.RegisterPostAcquisition(closeColumnValvesDisplayName, PluginGuidHolder.Guid, UpdateCloseColumnValves);
            if (microscope.Column.HasThermionicSource)
            {
                jobControlPostAcquisitionService.RegisterPostAcquisition(switchOffEmissionDisplayName, PluginGuidHolder.Guid, UpdateSwitchOffEmission);
            }
        }

        public bool SwitchOffEmissionWhenDone => this.temApplicationSettings.SwitchOffEmissionWhenDone;

        /// <summary>
        /// A null argument is a query. For example, UpdateSwitchOffEmission(null) returns the
        /// stored value unchanged, while UpdateSwitchOffEmission(true) stores true, raises a change
        /// for SwitchOffEmissionWhenDone and returns true.
        /// </summary>
        public bool UpdateSwitchOffEmission(bool? arg)
        {
            if (arg.HasValue)
            {
                this.temApplicationSettings.SwitchOffEmissionWhenDone = arg.Value;
                OnPropertyChanged(nameof(SwitchOffEmissionWhenDone));
            }
            return this.temApplicationSettings.SwitchOffEmissionWhenDone;
        }

        public bool CloseColumnValvesWhenDone => this.temApplicationSettings.CloseColumnValvesWhenDone;

        /// <summary>
        /// This follows the same query-or-set contract as UpdateSwitchOffEmission, applied to
        /// CloseColumnValvesWhenDone.
        /// </summary>
        public bool UpdateCloseColumnValves(bool? arg)
        {
            if (arg.HasValue)
            {
                this.temApplicationSettings.CloseColumnValvesWhenDone = arg.Value;
                OnPropertyChanged(nameof(CloseColumnValvesWhenDone));
            }
            return this.temApplicationSettings.CloseColumnValvesWhenDone;
        }

        private void OnTemAppSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the emission setting is forwarded here. A change to CloseColumnValvesWhenDone
            // made directly on the settings object reaches neither job control nor bindings
            // through this handler.
            if (e.PropertyName == nameof(TemAppSettings.SwitchOffEmissionWhenDone))
            {
                this.jobControlPostAcquisitionService.NotifyPostAcquisitionActivationChanged(new Maps.Plugins.Interfaces.PostAcquisitionEventArgs(switchOffEmissionDisplayName, PluginGuidHolder.Guid));
                OnPropertyChanged(nameof(SwitchOffEmissionWhenDone));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional invoke lets the call go ahead when there are no subscribers.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
