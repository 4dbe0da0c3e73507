using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Immutable chain of checks: each Check method returns a new checker and leaves the receiver
    /// as it was. Chain the calls and read GetResult on the last instance, since calling a Check
    /// method on its own and discarding the return value has no effect. Reset clears the results so
    /// that all checks can be run again.
    /// </summary>
    public interface IRegistrationQualityChecker
    {
        /// <summary>
        /// Retrieves the evaluated quality of the measured registration parameters
        /// </summary>
        /// <returns></returns>
        RegistrationQuality GetResult();

        /// <summary>
        /// Resets the checker to retry all checks again
        /// </summary>
        void Reset();

        /// <summary>
        /// Returns a new instance of itself and checks for the given condition. Doesn't alter itself!
        /// </summary>
        /// <param name="failedRegistrations"></param>
        RegistrationQualityChecker CheckInvalidRegistrationCount(int failedRegistrations);

        /// <summary>
        /// Returns a new instance of itself and checks for the given condition. Doesn't alter itself!
        /// </summary>
        RegistrationQualityChecker CheckTileSetOverlapSize(ITileLayer tileLayer);

        /// <summary>
        /// Returns a new instance of itself and checks for the given condition. Doesn't alter itself!
        /// </summary>
        RegistrationQualityChecker CheckTileSetDimensions(ITileLayer tileLayer);

        /// <summary>
        /// Returns a new instance of itself and checks for the given condition. Doesn't alter itself!
        /// </summary>
        RegistrationQualityChecker CheckCorrectionErrorMargin(ITileLayer tileLayer, double errorMargin);

        /// <summary>
        /// Returns a new instance of itself and checks for the given condition. Doesn't alter itself!
        /// </summary>
        RegistrationQualityChecker CheckTilingErrorSize(ITileLayer tileLayer, double averageTilingError);
    }
}
