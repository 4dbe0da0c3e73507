/*
 * Validation outcome; Passed is the default value, zero.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum ValidationState
    {
        Passed,
        Failed
    }
}
