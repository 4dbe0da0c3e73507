using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Licensing.TEM;
using Maps.Common.Utils.Logging;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Service to store the information if a dongle is installed and some higher level functions based on that state.
    /// </summary>
    public class Dongle : IDongle
    {
        /// <summary>
        /// Returns the status of the dongle. The default is false. If there is a problem when trying to find or verify the dongle, false
        /// is returned.
        /// </summary>
        public bool IsDonglePresent
        {
            get
            {
                // A new feature handle is opened on each read, so every access checks the dongle
                // again and is not cached.
                var feature = new LicensedFeatureNet(FeatureListTEM.Feature_Applications_Service_mode);
                bool present;
                bool loggedIn = feature.LogIn();
                // The validity check runs only after a successful login, and logout happens only
                // on that path; a failed login counts as absent.
                if (loggedIn)
                {
                    present = feature.IsFeatureValid();
                    feature.LogOut();
                }
                else
                    present = false;

                // Each read writes a log entry, so frequent polling adds log volume.
                Log.Write($"IsDonglePresent: {present}", LogSeverity.Information, "Developer2", "Dongle");

                return present;
            }
        }
    }
}
