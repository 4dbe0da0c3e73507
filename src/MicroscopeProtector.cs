/*
 * Puts the microscope into a configured resting state when an acquisition job finishes or goes
 * idle after an error. Both events lead to the same routine, which reads TemAppSettings at the
 * moment it runs. That routine can close the column valves, switch off a thermionic source, or
 * switch off a cold FEG source.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.SharedObjects;
using Maps.Common.PerseusBase;
using System;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class MicroscopeProtector
    {
        private readonly IMicroscope microscope;
        private readonly TemAppSettings temAppSettings;

        public MicroscopeProtector(IAcquisitionJobDirector acqJobDirector, IMicroscope microscope, TemAppSettings temAppSettings)
        {
            this.microscope = microscope;
            this.temAppSettings = temAppSettings;

            // The handlers are attached once, in the constructor. From then on, every completed
            // acquisition and every idle-after-error triggers the routine.
            acqJobDirector.AcquisitionCompleted += JobDirector_AcquisitionCompleted;
            acqJobDirector.AcqusitionIdleAfterError += JobDirector_AcquisitionIdleAfterError;
        }

        private void JobDirector_AcquisitionCompleted(object sender, EventArgs e)
        {
            PerformActionsOnMicroscope();
        }

        private void JobDirector_AcquisitionIdleAfterError(object sender, JobEventArgs e)
        {
            PerformActionsOnMicroscope();
        }

        private void PerformActionsOnMicroscope()
        {
            // When the microscope is not connected, nothing is done.
            if (microscope.IsConnected)
            {
                if (temAppSettings.CloseColumnValvesWhenDone)
                {
                    microscope.Column.CloseColumnValves();
                }

                if (temAppSettings.SwitchOffEmissionWhenDone)
                {
                    // Emission is switched off only on a thermionic source. A cold FEG source is
                    // handled by the separate setting below.
                    if (microscope.Column.HasThermionicSource)
                    {
                        // The beam is blanked before its source is switched off. Each setting is
                        // checked on its own, so with both enabled on a microscope reporting both
                        // sources, blanking runs twice.
                        microscope.AcquisitionTem.AssureBeamBlanked();
                        microscope.Column.SwitchOffEmission();
                    }
                }

                if (temAppSettings.SwitchOffCfegWhenDone)
                {
                    if (microscope.Column.HasCfegSource)
                    {
                        microscope.AcquisitionTem.AssureBeamBlanked();
                        microscope.Column.SwitchOffCfeg();
                    }
                }
            }
        }
    }
}
