// Stand-in for the maker's licensing library: a licence-server client that always refuses (no dongle here).
namespace Rendario.Licensing.TEM
{
    public enum FeatureListTEM
    {
        Feature_Applications_Service_mode
    }

    /// <summary>
    /// Handle on one licensed feature. There is no licence server in this build: LogIn always fails
    /// and no feature is ever valid; there is no key or override.
    /// </summary>
    public class LicensedFeatureNet
    {
        public LicensedFeatureNet(FeatureListTEM feature)
        {
        }

        /// <summary>Tries to reach the licence server; there is none, so this returns false.</summary>
        public bool LogIn() => false;

        public void LogOut()
        {
        }

        /// <summary>Whether the feature's licence is present: never.</summary>
        public bool IsFeatureValid() => false;
    }
}
