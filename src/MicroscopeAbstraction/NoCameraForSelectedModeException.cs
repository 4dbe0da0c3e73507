/*
 * Exception raised when no camera exists for a selected mode; its message comes from a resource
 * format string filled in with the mode.
 */
using System;

using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{

    public class NoCameraForSelectedModeException : Exception
    {
        public NoCameraForSelectedModeException(string mode)
            :base(string.Format(Resources.NoCameraForSelectedModeException_NoCameraForSelectedModeException_NoCameraForSelectedModeAvailable, mode, mode))
        {

        }
    }
}
