namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal static class VersionCompatibility
    {
        /// <summary>
        /// The current plugin version, used for data serialization/deserialization version check.
        /// </summary>
        public static readonly System.Version CurrentVersion = typeof(VersionCompatibility).Assembly.GetName().Version;
    }
}
