/*
 * Presets the STEM autofocus search: a coarse step of 3e-6, a fine step of 6e-7 (one fifth of the
 * coarse step), 10 steps, a dwell of 2e-6, and a search that is not limited to the fine step.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public class DefaultAutoFocusParametersStem : AutoFocusParametersStem
    {
        public DefaultAutoFocusParametersStem()
        {
            AutoFocusCoarseStep = 3e-6;
            AutoFocusFineStep = 6e-7;
            AutoFocusNumberOfSteps = 10;
            AutoFocusDwellTime = 2e-6;
            AutoFocusFineSearchOnly = false;
        }
    }
}
