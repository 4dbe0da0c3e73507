/*
 * Presets the filter settings for shift measurement: zero-peak suppression and a Hanning window
 * are on, the other filters are off, there is no tapering, and both Gaussian sigmas are 1e-9.
 */
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public class DefaultAdaptiveFilterParameters : ImageFiltersSettings
    {
        public DefaultAdaptiveFilterParameters()
        {
            RemoveXRays = false;
            SuppressPeakAtZero = true;
            AddHanningWindow = true;
            AddMedianFilter = false;
            AddMutualCorrelationFilter = false;
            Tapering = TaperWidth.None;
            // A value of 1e-9 is above the 1e-20 threshold in MeasureShiftSettingsHelper, so the
            // sigma terms there are computed rather than set to zero.
            HighPassFilter.Sigma = 1e-9;
            LowPassFilter.Sigma = 1e-9;
        }
    }
}
