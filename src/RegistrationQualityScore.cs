/*
 * Three quality levels, ordered so that a higher value means higher quality.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum RegistrationQualityScore
    {
        Low,
        Medium,
        High
    }
}
