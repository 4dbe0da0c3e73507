namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum FocusMethod
    {
        /// <summary>
        /// Tells how a focus point's value was obtained.
        /// </summary>
        None = 0, //Focus point result from working out focus by any means, not set or too soon to be calculated
        Fixed = 1, //Focus point result from working out focus one time, set and then never changed
        Interpolated = 2, //Focus point result from a series of measurements and the interpolation
        AutoFocus = 3  //Focus point result from the actual change (also set throug AutoFocus Service)
    }
}
