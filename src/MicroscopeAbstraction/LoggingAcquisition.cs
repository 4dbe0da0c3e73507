/*
 * Wraps an IAcquisition so that camera listing and selection, CCD and STEM acquisition,
 * deactivation and scan-setting queries each run through CallFunc or CallAction with the member
 * name. Results come back from those calls.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Forwards camera access and acquisitions to the wrapped acquisition, with each call passing
    /// through the base logging calls.
    /// </summary>
    public class LoggingAcquisition : AbstractionBase
    {
        /// <summary>
        /// The wrapped acquisition; every member calls it on each use and caches nothing.
        /// </summary>
        private readonly IAcquisition next;

        public LoggingAcquisition(IAcquisition next) => this.next = next;

        public IList<ICameraDetector> AvailableCameras =>
            CallFunc(nameof(AvailableCameras), (() => this.next.AvailableCameras));

        public ICameraDetector CurrentCamera
        {
            get => CallFunc(nameof(CurrentCamera), (() => this.next.CurrentCamera));
            // The setter hands the value to CallAction as an argument rather than capturing it in
            // the lambda.
            set => CallAction(nameof(CurrentCamera),
                new Action<ICameraDetector>((v => this.next.CurrentCamera = v)), value);
        }

        /// <summary>
        /// Passing a method group plus explicit arguments gives CallFunc the camera setting, or the
        /// detectors and scan parameters, as arguments, unlike the capturing lambdas used for
        /// properties.
        /// </summary>
        public RawImageResult AcquireCcdImage(ICameraSetting cameraSetting) =>
            CallFunc(nameof(AcquireCcdImage), this.next.AcquireCcdImage, cameraSetting);

        public Dictionary<string, RawImageResult> AcquireImagesWithMetadata(IEnumerable<IStemDetector> detectors, IRasterScanParams rasterScanParams) =>
            CallFunc(nameof(AcquireImagesWithMetadata), this.next.AcquireImagesWithMetadata, detectors, rasterScanParams);

        public void DeactivateAcquisition() => CallAction(nameof(DeactivateAcquisition), this.next.DeactivateAcquisition);

        public void GetDwellTimeMinMax(out double min, out double max)
        {
            // Out arguments cannot reach the lambda, so both values come back as one pair.
            (min, max) = CallFunc(nameof(GetDwellTimeMinMax), () =>
            {
                this.next.GetDwellTimeMinMax(out double nextMin, out double nextMax);
                return (nextMin, nextMax);
            });
        }

        public IList<IResolution> GetSupportedScanningResolutions() =>
            CallFunc(nameof(GetSupportedScanningResolutions), this.next.GetSupportedScanningResolutions);
    }
}
