using Rendario.Applications.Common.Omp.Interface;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Provides the ability to acquire images from a microscope.
    /// </summary>
    public interface IAcquisition<T> where T : ITemAcquisitionParameters
    {
        /// <summary>
        /// Starts an acquisition and returns the acquired image on completion.
        /// </summary>
        /// <param name="acquisitionParams">Determines the acquisition settings.</param>
        RawImageResult Acquire(T acquisitionParams, CancellationToken cancelToken = default);

        /// <summary>
        /// Aborts an ongoing acquisition.
        /// </summary>
        void AbortAcquisition();

        /// <summary>
        /// Configures the microscope to support the specifed acquisition.
        ///
        /// NOTE: only use this if shifts or tilts are an issue - otherwise just acquire images as per normal.
        /// </summary>
        /// <param name="acquisitionParameters">Acquisition parameters to configure the microscope for</param>
        /// <param name="waitForSettlingTime">When true the function will wait for the necessary amount of time.</param>
        void SetOpticsAndNormalize(T acquisitionParams, bool waitForSettlingTime = false);

        /// <summary>
        /// Configures the users microscope to support the specified parameters.
        /// </summary>
        /// <param name="acquisitionParameters">The acquisition parameters</param>
        void SetParametersThatDoNotRequireNormalization(T acquisitionParameters);
    }
}
