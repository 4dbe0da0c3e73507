/*
 * Presets TEM autofocus with a desired defocus of 0, an iterate-to defocus of -5e-6 and main-lens
 * adjustment, with auto-stigmation and the three-image method both off.
 */
using Rendario.Applications.AutoFunctions.Datamodel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public class DefaultAutoFocusParameters : AutoFocusParameters
    {
        public DefaultAutoFocusParameters()
        {
            DesiredDefocus = 0.0;
            IterateToDefocus = -5e-6;
            AutoFocusFocusMethod = FocusAdjustmentMethod.MainLens;
            UseAutoStigmate = false;
            UseThreeImageMethod = false;
        }
    }
}
