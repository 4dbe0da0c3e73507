/*
 * Starts performance log entries for the TEM Manager: each call tags the entry with the TemManager
 * originator and hands it to the logging service.
 */
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Maps.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

internal static class Performance
{
    /// <summary>
    /// The service is fetched from MapsServices on every access, not cached.
    /// </summary>
    private static IPerformanceLoggingService PerformanceLoggingService => MapsServices.GetService<IPerformanceLoggingService>();

    public static IPerformanceLog Log(string tag, params string[] param) => PerformanceLoggingService.Log(tag, Originator.TemManager, param);
}
