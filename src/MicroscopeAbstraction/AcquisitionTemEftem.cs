using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Calibrations.BusinessLogic.Tasks;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Imaging;
using Rendario.SharedObjects;
using Maps.Common.Types;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using AperturedCfegMode = Rendario.Applications.Common.Omp.Interface.AperturedCfegMode;
using Gun = Rendario.Applications.Common.Omp.Interface.Gun;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using OpticsFilter = Rendario.Applications.Common.Omp.Interface.OpticsFilter;
using ProbeMode = Rendario.SharedObjects.ProbeMode;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Interface to the TEM's imaging camera (note that a "Camera" does not refer to the readout/ccd device, but to the whole camera chamber with potential distinct modes and illumination).
    /// </summary>
    /// <remarks>Most of the microscope functions are taken from OMP.
    /// Important OMP concept: camera <> modes <> normalization <> OpticsFilter "linkage"
    ///
    /// In order to setup a camera some magnification related parameter must be linked to a camera,
    /// so that the microscope can change the lens currents accordingly; both the systems CCD camera and the CetaCamera
    /// have their own physical sensor device with its own FOV. Also, CetaCamera has a light optics part, that could introduce a different magnification
    /// than the CCD camera.
    ///
    /// => Different magnifications for cameras and modes are provided always by OMP files
    /// - OMP MagsCcd.xml, MagsCetaCam.xml define the magnifications for the respective sensors (and their modes in some cases)
    /// - OMP/Perseus MagCalibrations.xml define the nominal high-tension mag value dependent on the camera type/model, etc.
    /// #KNOWN-ISSUE CC-16522: the following is not implemented in Maps
    /// - OMP TemOptics.xml define the magnification offset limits for each camera (currently not used by Maps, but still there, should be scaled if the HV changes)
    /// - #KNOWN-ISSUE CC-16522: OMP\TemPreferences.xml define the subset of magnifications to be shown for each camera
    ///
    /// =>Normalization
    /// - once a camera is selected, a magnification index for this camera must be selected as well
    /// - once a camera is selected and an optics filter, the microscope optics can be normalized to account for the lens hysteresis curves
    ///
    /// Important OMP concept: Calibration dependency:
    ///
    /// The calibrations depend on the following cameras:
    /// - CCD Camera:
    ///   * all optics modes defined in the MagsCcd.xml
    ///   * mag-index-to-physical-size calibration
    /// - CetaCamera:
    ///   * all optics modes defined in MagsCetaCam.xml
    ///   * mag-index-to-physical-size calibration
    /// - FalconCamera:
    ///   * all optics modes defined in MagsCcd.xml
    ///   * mag-index-to-physical-size calibration
    /// - OpticsFilter (CF):
    ///   * loading calibration files depending on the magnifications defined by the camera
    /// - OpticsFilter (TF and PF):
    ///   * ... none?
    /// </remarks>
    internal abstract class AcquisitionTemEftem : AbstractionBase,
                                                  IAcquisitionTemEftem,
                                                  IImageAcquisitionTemEftem,
                                                  IAcquisition<IAcquisitionParametersTemEftem>,
                                                  IOpticsFovTemEftem,
                                                  IOpticsControlTemEftem,
                                                  ISetOpticsInternal<IAcquisitionParametersTemEftem>
    {
        /// <summary>
        /// Lambda that can filter the cameras that CAA provides to this maps instance. CAA can provide cameras for both modes STEM and TEM.
        /// </summary>
        private readonly Func<ICameraDetector, bool> cameraFilter;

        /// <summary>
        /// Cameras available on the instrument.
        /// </summary>
        private readonly IEnumerable<ICameraDetector> availableCameras;

        /// <summary>
        /// Calibrations singleton
        /// </summary>
        private readonly ICalibrations calibrations;

        /// <summary>
        /// Acquisition interface in OMP.
        /// </summary>
        private readonly LoggingAcquisition acquisition;

        /// <summary>
        /// The physical phosphor screen in front of the cameras, allowing for x-ray blocking and for situating
        /// holding the electrons until there is an exposure.
        /// </summary>
        private readonly LoggingScreen screen;

        /// <summary>
        /// The lens configuration dominating the magnification and other lens elements.
        /// </summary>
        private readonly LoggingProjection projection;

        /// <summary>
        /// Illumination-related microscope settings
        /// </summary>
        private readonly LoggingIllumination illumination;

        /// <summary>
        /// Handles OMP specific settings
        /// </summary>
        private readonly LoggingOmpConfiguration ompConfiguration;

        private readonly LoggingColumn column;

        /// <summary>
        /// Allows handling the beam respecting its "Bypass Blanking" state.
        /// </summary>
        private readonly IBeamBlanker beamBlanker;

        /// <summary>
        /// Helps to operate the energy filter over its possibility of simulated mode and its whole state machine.
        /// </summary>
        private readonly IEnergyFilter energyFilter;

        /// <summary>
        /// Holds the defocus value when changed relative to working distance/focus
        /// </summary>
        private double? preserveDefocus;

        private readonly NormalizedOpticsSetter<IAcquisitionParametersTemEftem> normalizedOpticsSetter;
        protected InstrumentMode instrumentMode;
        private readonly IHealthMonitoringAcquisitionReporter acquisitionReporter;

        protected AcquisitionTemEftem(ICalibrations calibrations, ITacFactory tacFactory, Func<ICameraDetector, bool> cameraFilter, LoggingIllumination illumination, LoggingProjection projection, LoggingAcquisition acquisition, LoggingScreen screen, LoggingOptics optics, LoggingOmpConfiguration ompConfiguration, LoggingColumn column, IHealthMonitoringAcquisitionReporter acquisitionReporter)
        {
            this.calibrations = calibrations;
            this.cameraFilter = cameraFilter;
            this.illumination = illumination;
            this.projection = projection;
            this.acquisition = acquisition;
            this.screen = screen;
            this.column = column;
            this.ompConfiguration = ompConfiguration;
            this.acquisitionReporter = acquisitionReporter;
            // Blanker and energy filter share the same optics object, so their states act on one
            // instrument connection.
            beamBlanker = new BeamBlanker(optics);
            energyFilter = new EnergyFilter(optics);
            normalizedOpticsSetter = new NormalizedOpticsSetter<IAcquisitionParametersTemEftem>(tacFactory, this);
            // The camera list is read once at construction; cameras added later are not seen.
            availableCameras = this.acquisition.AvailableCameras;
            // The mode starts Unknown and is only updated by derived classes.
            instrumentMode = InstrumentMode.Unknown;
        }

        /// <summary>
        /// Get the energy filter, which could implement different internal state machines.
        /// </summary>
        public IEnergyFilter EnergyFilter
        {
            get { return energyFilter; }
        }

        /// <summary>
        /// Returns the current camera, if it is available for Maps; otherwise the first available camera.
        /// </summary>
        /// <returns>Camera name</returns>
        public string CurrentCameraWithFallback
        {
            get
            {
                string currentCamera = CurrentCamera;
                // First() throws when no camera passes the filter, even if the current camera
                // itself is valid, because the fallback is computed before the check.
                string firstCamera = CurrentAvailableCameras.First().CameraName;
                // A null, empty or filtered-out current camera is replaced by the first camera
                // available in the current mode.
                if (string.IsNullOrEmpty(currentCamera) || !IsCameraAvailableForMaps(currentCamera)) { return firstCamera; }

                return currentCamera;
            }
        }

        /// <summary>
        /// Get possible resolutions for a given camera.
        /// </summary>
        /// <param name="cameraName">Camera name</param>
        /// <returns>Possible resolutions, or empty list, if camera is not present.</returns>
        public IEnumerable<ScanResolution> GetSupportedResolutions(string cameraName)
        {
            ICameraDetector camera = GetCameraByName(cameraName);
            if (camera == null) { return new List<ScanResolution>(); }

            ICameraAcqParams ompAcqParams = camera.GetDefaultAcqParams();
            return
                ompAcqParams.Readout.SupportedBinnings
                            .Select(binning => CameraUtils.ToScanResolution((int)binning.X, ompAcqParams.Readout.MaxArea))
                            .ToList();
        }

        public void AssureBeamBlanked()
        {
            beamBlanker.AssureBlanked();
        }

        public void AssureBeamUnblanked()
        {
            beamBlanker.AssureUnblanked();
        }

        protected void RestoreBeamState()
        {
            beamBlanker.RestoreState();
        }

        public RawImageResult Acquire(IAcquisitionParametersTemEftem acquisitionParams, CancellationToken cancelToken)
        {
            // Validation runs before the cancellation check, so invalid parameters throw even if
            // the token is already cancelled.
            ThrowIfInvalidAcquisitionParameters(acquisitionParams);
            // A null result means the request was cancelled, not that acquisition failed.
            if (cancelToken.IsCancellationRequested) { return null; }

            return AcquireImage(acquisitionParams, cancelToken);
        }

        // The RENDARIO Omp-Interface throws generic exceptions. Handle in detail here.
        // The RENDARIO SharedObjects-Usage-Guide recommends to read known error descriptions from specific catch clauses (TimeoutException, AcquisitionException)
        // and log a generic exception at last.
        /// <summary>
        /// Generates an image with the selected camera. Cancelation is not available in Omp, therefore not used here.
        /// </summary>
        /// <param name="acquisitionParams">Camera with acquisition parameters.</param>
        /// <param name="cancelToken">Cancellation token.</param>
        /// <returns>Raw image.</returns>
        /// <exception cref="ArgumentException">In case of invalid parameters.</exception>
        /// <exception cref="ArgumentNullException">In case of invalid parameters.</exception>
        /// <exception cref="AcquisitionException">Error during image acquisition.</exception>
        /// <exception cref="COMException">System error.</exception>
        private RawImageResult AcquireImage(IAcquisitionParametersTemEftem acquisitionParams, CancellationToken cancelToken)
        {
            // Convert acquisitionParams to OMP.
            ICameraAcqParams ompAcqParams = ConvertToOmpAcquisitionParameters(acquisitionParams);

            // Assemble the camera settings.
            CameraSetting ompCamSettings = new CameraSetting(GetCameraByName(acquisitionParams.CameraName), ompAcqParams);

            try
            {
                // Health reporting brackets only the OMP acquisition; parameter conversion errors
                // above are not reported as failed acquisitions.
                acquisitionReporter.ReportAcquisitionStarted();
                // Generate rawImage with OMP.
                RawImageResult rawImageResult = AcquireImageViaOmp(ompCamSettings);
                acquisitionReporter.ReportAcquisitionCompleted();
                ImageHelper.LogImage(rawImageResult.RawImage, "TemAcquisition" + "_" + nameof(AcquireImage), rawImageResult.Metadata as Rendario.Common.Metadata.Interfaces.Quantified.IMetadataQuantified);
                // Return the image.
                if (!cancelToken.IsCancellationRequested) { return rawImageResult; }
            }
            // Handle known exceptions explicitly; let the caller handle further exceptions.
            catch (AcquisitionException ex)
            {
                // Only AcquisitionException is reported as failed; other exceptions propagate
                // without a failure report.
                acquisitionReporter.ReportAcquisitionFailed();
                // Rethrows a wrapped exception with help text when the camera is held by another
                // application; otherwise the original exception is rethrown unchanged below.
                ThrowWrappedExceptionIfCausedByExclusiveUse(ex);
                throw;
            }

            return null;
        }

        // In case of missing exclusive use by OMP: use the exception InnerException and give MAPS a TEMCameraException, containing help text.
        //   a) Select another camera that is not in use by another user,
        //   b) Un-mount the camera from another project or close another project before.
        private static void ThrowWrappedExceptionIfCausedByExclusiveUse(Exception ex)
        {
            // Exclusive use not possible. Check if cause by device in use (InnerException of type COMException).
            if (ex.InnerException is COMException)
            {
                // Devicein use
                if ((ex.InnerException.Message.Contains("Device in use")) || (ex.InnerException.Message.Contains("Resource in use")) || ex.InnerException.Message.Contains("is already in use"))
                {
                    throw new AcquisitionException(Resources.AcquisitionTemEftem_ThrowWrappedExceptionIfCausedByExclusiveUse_CameraIsUsedByAnotherApplication, ex);
                }
            }
        }

        // Using the screen is more simple with just one question: Choose screen position "Screen Down" and Close Delay (3, 4, or 5 seconds), if the beam is blanked or not.
        //  Acquisition is only possible with screen position set to "Screen Down" - if screen position is set to "up", acquisition will fail.
        //  screen may be set to another position;
        //  after an image acquisition, the screen-position is in "Screen Up" position and after <close delay> moves down.
        // Before an image acquisition is necessary to ensure that the screenPositon is set to "ScreenDown"..
        private RawImageResult AcquireImageViaOmp(ICameraSetting ompCamSettings)
        {
            // Acquisition fails with the screen up, so the screen is lowered before every
            // exposure.
            screen.SetScreenPosition(ScreenPosition.Down);
            // The settling time must be handed to OMP before unblanking so that the unblank waits
            // that long.
            ompConfiguration.BeamBlankerUnblankSettingTime = TemConfiguration.Current.MicroscopeSettings.BeamBlankerUnblankSettingTime;
            // The beam is left unblanked after the acquisition; nothing here restores the previous
            // blanking state.
            AssureBeamUnblanked();

            // OMP (wegen SharedObjects AcquireCcdImage contract) requires to call Dispose for CetaCamera to relase memory buffer - not required for CCD camera. 
            using (RawImageResult ompRawImage = acquisition.AcquireCcdImage(ompCamSettings))
            {
                ImageHelper.LogImage(ompRawImage.RawImage, "TemAcquisition" + "_" + nameof(AcquireImageViaOmp) + "_Raw", ompRawImage.Metadata as Rendario.Common.Metadata.Interfaces.Quantified.IMetadataQuantified);

                // Recode image, as the OMP sometimes gets this wrong.
                RawImage recodedRawImage = new RecodingService(ompCamSettings.ToSharedAcquisition().Camera).RecodeImage(ompRawImage.RawImage);
                ImageHelper.LogImage(recodedRawImage, "TemAcquisition" + "_" + nameof(AcquireImageViaOmp) + "_Recoded", ompRawImage.Metadata as Rendario.Common.Metadata.Interfaces.Quantified.IMetadataQuantified);
                return new RawImageResult
                {
                    RawImage = recodedRawImage,
                    Metadata = ompRawImage.Metadata
                };
            }
        }

        /// <summary>
        /// Does nothing; acquisitions already running in OMP finish regardless.
        /// </summary>
        public void AbortAcquisition()
        {
        }

        /// <summary>
        /// Converts Maps acquisition parameters to OMP acquisition parameters. If parameters are invalid, a suitable exception is thrown.
        /// </summary>
        /// <param name="mapsAcqParams">Parameters used on the Maps instance.</param>
        /// <returns>Parameters used by OMP.</returns>
        /// <exception cref="ArgumentNullException">Required parameter not given.</exception>
        public ICameraAcqParams ConvertToOmpAcquisitionParameters(IAcquisitionParametersTemEftem mapsAcqParams)
        {
            // Find camera by name.
            ICameraDetector camera = GetCameraByName(mapsAcqParams.CameraName);
            // A camera name unknown to the instrument gives a null camera here, and
            // GetDefaultAcqParams below then throws.
            CameraType cameraType = GetCameraType(camera);

            // Get default values from OMP.
            ICameraAcqParams defaultOmpAcqParams = camera.GetDefaultAcqParams();

            // Initialize.
            FillExposureParameters(defaultOmpAcqParams, mapsAcqParams);
            // Readout must see the default MaxArea of this camera, since binning is derived from
            // the requested resolution relative to that area.
            FillReadoutParameters(defaultOmpAcqParams, mapsAcqParams);
            FillCameraParameters(defaultOmpAcqParams, cameraType, mapsAcqParams);

            return defaultOmpAcqParams;
        }

        protected abstract void FillCameraParameters(object ompAcqParams, CameraType cameraType, IAcquisitionParametersTemEftem mapsAcqParams);
        protected abstract Dictionary<string, object> GetCameraSpecificParametersSet(CameraType cameraType, IAcquisitionParametersTemEftem acquisitionParameters);

        public Dictionary<string, object> GetCameraSpecificParameters(IAcquisitionParametersTemEftem mapsAcqParams)
        {
            var cameraType = GetCameraType(GetCameraByName(mapsAcqParams.CameraName));
            var cameraSpecificSet = GetCameraSpecificParametersSet(cameraType, mapsAcqParams);
            var cameraSpecificParameters = new Dictionary<string, object>();
            // Copies the set into a fresh dictionary so callers may change the result without
            // touching the subclass's set; a duplicate key would throw on Add.
            foreach (var item in cameraSpecificSet)
            {
                cameraSpecificParameters.Add(item.Key, item.Value);
            }

            return cameraSpecificParameters;
        }

        /// <summary>
        /// Fills exposure parameters in the OMP ICameraAcqParams object with those coming from IAcquisitionParametersTemEftem.
        /// </summary>
        /// <param name="ompAcqParams">OMP object to be filled.</param>
        /// <param name="mapsAcqParams">MAPS object to copy values from.</param>
        /// <exception cref="ArgumentNullException">Required parameter not given.</exception>
        private static void FillExposureParameters(ICameraAcqParams ompAcqParams,
                                                   IAcquisitionParametersTemEftem mapsAcqParams)
        {
            if (mapsAcqParams.ExposureTime == null)
            {
                throw new ArgumentNullException("mapsAcqParams", Resources.AcquisitionTemEftem_FillExposureParameters_ExposureTimeRequired);
            }

            // Exposure is always manual so the requested time is used as given.
            ompAcqParams.Exposure.ExposureMode = ExposureMode.ManualExposure;
            ompAcqParams.Exposure.ExposureTime = (double)mapsAcqParams.ExposureTime;
        }

        private static void FillReadoutParameters(ICameraAcqParams ompAcqParams,
                                                  IAcquisitionParametersTemEftem mapsAcqParams)
        {
            if (mapsAcqParams.Resolution == null)
            {
                throw new ArgumentNullException("mapsAcqParams", Resources.AcquisitionTemEftem_FillReadoutParameters_ResolutionRequired);
            }

            Rectangle deviceBinningMaxArea = ompAcqParams.Readout.MaxArea;

            try
            {
                // Binning is derived from the ratio of sensor area to requested resolution; a
                // resolution that does not fit the sensor throws inside ToBinning.
                var (binningX, binningY) =
                CameraUtils.ToBinning((ScanResolution)mapsAcqParams.Resolution, deviceBinningMaxArea);

                ompAcqParams.Readout.Binning = new Resolution(binningX, binningY);
            }
            catch (Exception e)
            {
                // Any binning conversion failure is reported as an invalid camera state, keeping
                // the original message text but not the original exception.
                throw new TEMCameraException(string.Format(Resources.Acquisition_CameraIsInInvalidState, e.Message));
            }

            // The readout area always starts at the origin and has the requested resolution size.
            Rectangle cameraArea = new Rectangle(0, 0, mapsAcqParams.Resolution.Value.Width, mapsAcqParams.Resolution.Value.Height);
            ompAcqParams.Readout.Area = cameraArea;
        }

        /// <summary>
        /// Reads the name of the currently selected camera from OMP.
        /// </summary>
        private string ReadCurrentCameraFromInstrument()
        {
            ICameraDetector ompCam;
            // Logging is suspended around this read because the current camera is polled often,
            // through CurrentCamera.
            using (acquisition.SuspendLogging())
            {
                ompCam = acquisition.CurrentCamera;
            }

            // A null camera counts as available, so the method can return null when the instrument
            // reports no current camera.
            bool isCameraAvailableInCurrentMode = ompCam == null || cameraFilter(ompCam);
            if (!isCameraAvailableInCurrentMode)
            {
                // When the instrument's camera belongs to another mode, the first camera that
                // passes the filter is reported instead; with none available a
                // NoCameraForSelectedModeException names the current instrument mode.
                ICameraDetector cameraDetector = availableCameras.FirstOrDefault(cameraFilter);
                ompCam = cameraDetector ?? throw new NoCameraForSelectedModeException(instrumentMode.GetEnumDescription());
            }

            return ompCam?.Name;
        }

        /// <summary>
        /// Availability is checked against the cameras passing the mode filter, not against all
        /// cameras of the instrument.
        /// </summary>
        private bool IsCameraAvailableForMaps(string cameraName) => CurrentAvailableCameras.Any(cameraKey => cameraKey.CameraName == cameraName);

        private static CameraType GetCameraType(ICameraDetector camera)
        {
            // Unrecognised detector types are treated as Generic; order matters only if a detector
            // implements more than one of these interfaces.
            switch (camera)
            {
                case ICetaCameraDetector _: { return CameraType.Ceta16M; }
                case IFalconECCameraDetector _: { return CameraType.FalconEc; }
                case IBioQuantumCameraDetector _: { return CameraType.BioQuantum; }
                default:
                {
                    return CameraType.Generic;
                }
            }
        }

        /// <summary>
        /// Get the camera for the give name.
        /// </summary>
        /// <param name="cameraName">Camera name in question.</param>
        /// <returns>The camera or null, if not available.</returns>
        private ICameraDetector GetCameraByName(string cameraName)
        {
            // Names are compared exactly and case-sensitively; with duplicate names the first
            // camera wins.
            ICameraDetector result = availableCameras.FirstOrDefault(cam => cam.Name == cameraName);
            if (result == null)
            {
                Maps.LoggingService.Log.Warning(this, string.Format(Resources.AcquisitionTemEftem_GetCameraByName_CameraNotAvailableOnInstrument, cameraName));
            }

            return result;
        }

        private void ThrowIfInvalidAcquisitionParameters(IAcquisitionParametersTemEftem acquisitionParams)
        {
            // Order matters: the null check must run before the camera and bit-depth checks
            // dereference the parameters.
            ThrowIfNullAcquisitionParameters(acquisitionParams);
            ThrowIfCameraIsNotPresent(acquisitionParams);
            ThrowIfInvalidBitDepth(acquisitionParams);
        }

        private static void ThrowIfNullAcquisitionParameters(IAcquisitionParametersTemEftem acquisitionParams)
        {
            if (acquisitionParams == null) { throw new ArgumentNullException(nameof(acquisitionParams)); }
        }

        private void ThrowIfCameraIsNotPresent(IAcquisitionParametersTemEftem acquisitionParams)
        {
            // check for null and empty
            if (string.IsNullOrEmpty(acquisitionParams.CameraName)) 
            {
                throw new ArgumentException(Resources.AcquisitionTemEftem_ThrowIfCameraIsNotPresent_NoCameraSpecified, nameof(acquisitionParams));
            }

            // check with OMP
            if (GetCameraByName(acquisitionParams.CameraName) == null)
            {
                throw new ArgumentException(string.Format(Resources.AcquisitionTemEftem_ThrowIfCameraIsNotPresent_SpecifiedCameraNotPresent, acquisitionParams.CameraName),
                                            nameof(acquisitionParams));
            }
        }

        private static void ThrowIfInvalidBitDepth(IAcquisitionParametersTemEftem acquisitionParams)
        {
            if (acquisitionParams.BitDepth == null) { throw new ArgumentNullException("acquisitionParams", Resources.Acquisition_BitDepthRequired); }

            // Only 8 and 16 bit acquisitions are accepted.
            if (acquisitionParams.BitDepth != 8 && acquisitionParams.BitDepth != 16)
            {
                throw new ArgumentException(Resources.Acquisition_ThrowIfInvalidBitDepth_Only8Or16BitAcquisitionSupported,
                                            nameof(acquisitionParams));
            }
        }

        /// <summary>
        /// Gets the current context from OMP, taking the omp camera name and the microscope optics into consideration
        /// </summary>
        /// <returns>The context or null, if one of the required properties could not be determined</returns>
        public FovContextTemEftem GetCurrentFovContext()
        {
            MagnificationTem currentMagnification = GetCurrentMagnification();

            // Uses the current camera, which may be null when the instrument reports none.
            return new FovContextTemEftem(instrumentMode, CurrentCamera, currentMagnification.MagnificationMode, currentMagnification.MagnificationValue);
        }

        /// <summary>
        /// Gets the current view size from OMP
        /// </summary>    
        public FieldSize GetViewSize(FovContextTemEftem fovContext)
        {
            return GetViewSize(fovContext.CameraName, fovContext.MagnificationMode, fovContext.Magnification);
        }

        private FieldSize GetViewSize(string cameraName, MagnificationModeTem magnificationMode, double magnification)
        {
            // The view size is only calibrated when the camera lists a magnification that matches
            // both mode and value; any other combination falls back to the nominal estimate.
            MagnificationTem magnificationTem = GetFirstMagnificationOrNull(cameraName, tem => tem.Equals(magnificationMode, magnification));
            if (magnificationTem == null)
            {
                return GetUnCalibratedViewSize(magnification);
            }

            // GetCameraByName returns null for an unknown camera, but the calibrated lookup above
            // only succeeds for a name known to the calibrations, so the camera is expected to
            // exist here.
            Rectangle maxArea = GetCameraByName(cameraName).GetDefaultAcqParams().Readout.MaxArea;

            MicroscopeImagingContext ctx = CreateMicroscopeContextForPhysicalSizes(cameraName, magnificationTem);
            SizeF physicalPixelSize = calibrations.GetPhysicalPixelSize(ctx);
            // Field width is pixel pitch times the full sensor width, e.g. 1.4E-10 m * 4096 px =
            // 5.7E-07 m, independent of the binning or readout area actually requested.
            double width = physicalPixelSize.Width * maxArea.Width;   // meters
            double height = physicalPixelSize.Height * maxArea.Height; // meters
            Maps.LoggingService.Log.Info(this, $"GetViewSize: size = ({width}x{height}), camera ={cameraName}, mag = {magnification}, pixelSize = ({physicalPixelSize.Width},{physicalPixelSize.Height})");
            return new FieldSize(width, height);
        }

        /// <summary>
        /// Get FOV size even if the system is not calibrated
        /// </summary>
        private FieldSize GetUnCalibratedViewSize(double magnification)
        {
            Length lengthMeters;
            if (magnification > 0)
            {
                // Uncalibrated estimate of the field as 0.1 m divided by the nominal
                // magnification, e.g. 0.1 / 50000 = 2E-06 m on each side.
                lengthMeters = Length.FromMeters(0.1 / magnification);
            }
            else
            {
                // A zero or negative magnification would divide by zero or give a negative size,
                // so a fixed 3E-06 m field is used instead and logged as an error.
                lengthMeters = Length.FromMeters(3E-06);
                Maps.LoggingService.Log.Error(this, string.Format(Resources.AcquisitionTemEftem_GetUnCalibratedViewSize_NominalMagnificationIsZero, lengthMeters));
            }

            return new FieldSize(lengthMeters, lengthMeters); // fov stays the same for both directions
        }

        /// <summary>
        /// Gets the current image orientation from OMP
        /// </summary>
        /// <returns>The current orientation in radians</returns> 
        public Angle GetViewOrientation(FovContextTemEftem fovContext)
        {
            return GetViewOrientation(fovContext.CameraName, fovContext.MagnificationMode, fovContext.Magnification);
        }

        private Angle GetViewOrientation(string cameraName, MagnificationModeTem magnificationMode, double magnification)
        {
            MagnificationTem magnificationTem = GetFirstMagnificationOrNull(cameraName, tem=> tem.Equals(magnificationMode, magnification));
            if (magnificationTem == null)
            {
                return GetUncalibratedViewOrientation();
            }

            var ctx = CreateMicroscopeContextForPhysicalSizes(cameraName, magnificationTem);
            // The angle conversion is evaluated at the origin point of the detector coordinates.
            var oriPt = new PointF(0, 0);
            var orientation = Angle.FromRadians(calibrations.ConvertAngle(ctx, oriPt, CoordinateSystem.OpticalDetector, CoordinateSystem.LogicalImage));
            // The configured angular offset is added on top of the calibrated detector-to-image
            // angle; the uncalibrated path returns Angle.Empty without that offset.
            return orientation + TemConfiguration.Current.OpticsOrientationAngularOffset;
        }

        private static Angle GetUncalibratedViewOrientation()
        {
            // We cannot find out based on OMP data.
            return Angle.Empty;
        }

        /// <summary>
        /// Get calibrated FOV. 
        /// </summary>   
        /// 
        public bool IsScanFieldOfViewCalibrated(FovContextTemEftem fovContext)
        {
            // A context is calibrated only if the camera lists a magnification matching both its
            // mode and value.
            return null != GetCalibratedMagnification(fovContext.CameraName, fovContext.MagnificationMode, fovContext.Magnification);
        }

        /// <summary>
        /// Returns the name of the current camera.
        /// </summary>
        public string CurrentCamera
        {
            get => ReadCurrentCameraFromInstrument();
        }

        public System.Collections.Generic.IEnumerable<CameraKey> CurrentAvailableCameras
        {
            get => availableCameras.Where(cameraFilter).Select(camera =>
                                                                   new CameraKey(camera.Name, GetCameraType(camera))).ToArray();
        }

        /// <summary>
        /// Each read queries mode, value, index and camera from the instrument, so repeated reads
        /// are not cached.
        /// </summary>
        public MagnificationTem CurrentMagnification => GetCurrentMagnification();

        protected MagnificationTem GetCurrentMagnification()
        {
            // Omp.MagnificationMode and tia.MagnificationMode have identical named values.
            var mode = ReadMagnificationModeFromInstrument();

            // one view field for both directions
            double mag = ReadMagnificationFromInstrument();

            int magIndex = ReadMagnificationIndexFromInstrument();

            // update with calibrated info. This needs physical size calibration for the given camera, otherwise unusable as calibration relies on FOV
            var nameOfCurrentCamera = CurrentCamera;

            // CurrentCamera is read a second time here, which queries the instrument again; the
            // lookup matches by magnification index only, not by mode or value.
            var result = nameOfCurrentCamera != null ?
                            GetFirstMagnificationOrNull(CurrentCamera, tem => tem.MagnificationIndex == magIndex) :
                            null;

            // not found in mags xml -> default FOM calibration
            if (result == null)
            {
                // Magnifications missing from the calibration list are still returned from the raw
                // instrument readings, flagged IsCalibrated = false.
                result = new MagnificationTem(magIndex, mag, mode) { IsCalibrated = false };
            }

            return result;
        }

        /// <summary>
        /// Get current magnification from Omp
        /// </summary>
        private double ReadMagnificationFromInstrument()
        {
            return projection.Magnification;
        }

        /// <summary>
        /// Get current magnification index from Omp
        /// </summary>
        private int ReadMagnificationIndexFromInstrument()
        {
            return (int)projection.MagnificationIndex;
        }

        /// <summary>
        /// Get current magnification mode from Omp.
        /// </summary>
        private MagnificationModeTem ReadMagnificationModeFromInstrument()
        {
            OpticalMode? mode = projection.OpticalMode;
            OpticalSubMode? subMode = projection.OpticalSubMode;
            return mode.ToMagnificationModeTem(subMode);
        }

        /// <summary>
        /// Discover list of magnifications from Omp per camera.
        /// </summary>
        public IEnumerable<MagnificationTem> GetMagnificationsForCamera(string cameraName)
        {
            return GetCalibratedMagnifications(cameraName);
        }

        /// <summary>
        /// Return best fitting magnification for requested microscope fov
        /// </summary>
        public MagnificationTem GetClosestMagnification(string cameraName, double requiredFieldSize)
        {
            var allMags = GetMagnificationsForCamera(cameraName).ToList();
            // First() throws InvalidOperationException when the camera has no calibrated
            // magnifications, so an empty list never reaches the loop.
            MagnificationTem bestMag = allMags.First();
            MagnificationTem prev = allMags.First();
            // Assumes the list runs from the widest field to the narrowest; the first
            // magnification whose width falls below the required size ends the search and the one
            // before it is returned, so the result is always at least as wide as requested where
            // such a mag exists.
            foreach (MagnificationTem mag in allMags)
            {
                if (GetViewSize(cameraName, mag.MagnificationMode, mag.MagnificationValue).Width.Meters < requiredFieldSize)
                {
                    // If the very first entry is already too narrow, prev is still the first
                    // entry, so that entry is returned.
                    bestMag = prev;
                    break;
                }

                prev = mag;
            }

            // When no magnification is narrower than the required size, bestMag stays the first
            // entry rather than the narrowest one.
            return bestMag;
        }

        private MagnificationTem GetCalibratedMagnification(string cameraName, MagnificationModeTem magnificationMode, double magnification)
        {
            return GetFirstMagnificationOrNull(cameraName, tem => tem.Equals(magnificationMode, magnification));
        }

        /// <summary>
        /// Get the calibrated magnification stored in the given parameters.
        /// </summary>
        /// <param name="acquisitionParams">Parameters, that refer to a magnification.</param>
        /// <exception cref="ArgumentException">Magnification or magnification mode not given.</exception>
        /// <exception cref="InvalidOperationException">Given magnification (by index) is not supported by the requested camera or the camera is not calibrated.</exception>
        /// <returns>The calibrated magnification.</returns>
        private MagnificationTem GetAndCheckCalibratedMagnification(IAcquisitionParametersTemEftem acquisitionParams)
        {
            if (acquisitionParams.Magnification == null)
            {
                throw new ArgumentNullException("acquisitionParams", Resources.AcquisitionTemEftem_GetAndCheckCalibratedMagnification_MagnificationRequired);
            }

            if (acquisitionParams.MagnificationMode == null)
            {
                throw new ArgumentNullException("acquisitionParams", Resources.AcquisitionTemEftem_GetAndCheckCalibratedMagnification_MagnificationModeRequired);
            }

            // The casts are valid because both values were checked for null above.
            MagnificationTem result = GetCalibratedMagnification(acquisitionParams.CameraName, (MagnificationModeTem)acquisitionParams.MagnificationMode, (double)acquisitionParams.Magnification);
            if (result == null)
            {
                // This call always throws, so a null result never reaches the return.
                ThrowUncalibratedCameraOrMagnification(acquisitionParams.CameraName, (double)acquisitionParams.Magnification);
            }

            return result;
        }

        private static void ThrowUncalibratedCameraOrMagnification(string cameraName, double magnification)
        {
            // we do not catch this exception for logging, assuming that the GUI always provides the right mags, because
            // - calibrated mags are read from OMP
            // - other mags are lacking a calibration function, which we cannot convert meaningful.
            throw new InvalidOperationException(string.Format(Resources.AcquisitionTemEftem_ThrowUncalibratedCameraOrMagnification_CameraOrMagnificationNotCalibrated, cameraName, magnification));
        }

        private MagnificationTem GetFirstMagnificationOrNull(string cameraName, Func<MagnificationTem, bool> predicate)
        {
            return GetCalibratedMagnifications(cameraName).FirstOrDefault(predicate);
        }

        private IEnumerable<MagnificationTem> GetCalibratedMagnifications(string cameraName)
        {
            var ctx = CreateMicroscopeContextForMagnificationsLookup(cameraName);
            return
                (calibrations.GetCalibratedMagnifications(ctx).Select(mag => OmpConvert.CopyFrom(mag)))
                .ToList();
        }

        private MicroscopeImagingContext CreateMicroscopeContextForMagnificationsLookup(string cameraName)
        {
            var ctx = CreateMicroscopeContextBaseTem(cameraName);
            // Magnification lookups always use the TEM magnification optical mode, whatever the
            // instrument currently uses.
            ctx.OpticalMode = OpticalMode.TEMMag;
            return ctx;
        }

        private MicroscopeImagingContext CreateMicroscopeContextBaseTem(string cameraName)
        {
            // get the current magnification to copy microscope state setting, values to be overridden
            var currentCtx = calibrations.GetCurrentContext(false);
            // Only high tension, lens series and Lorentz mode are taken from the live state;
            // camera and instrument mode are forced so lookups for another camera work.
            return new MicroscopeImagingContext
            {
                CameraName = cameraName,
                InstrumentMode = Common.Omp.Interface.InstrumentMode.TEM,
                HighTension = currentCtx.HighTension,
                LensSeries = currentCtx.LensSeries,
                LorentzMode = currentCtx.LorentzMode
            };
        }

        private MicroscopeImagingContext CreateMicroscopeContextForPhysicalSizes(string cameraName, MagnificationTem magnification)
        {
            MicroscopeImagingContext ctx = CreateMicroscopeContextBaseTem(cameraName);
            ctx.MagnificationIndex = magnification.MagnificationIndex;

            magnification.MagnificationMode.ToOmpOpticalMode(out var ompOpticalMode, out var ompOpticalSubMode);
            ctx.OpticalMode = ompOpticalMode;
            // The sub mode is set only when the magnification mode defines one; otherwise the
            // context keeps its default.
            if (ompOpticalSubMode != null) { ctx.OpticalSubMode = (OpticalSubMode)ompOpticalSubMode; }

            return ctx;
        }

     

        /// <summary>
        /// Get available spot sizes from Omp.
        /// </summary>
        public IEnumerable<uint> CurrentAvailableSpotSizes
        {
            get
            {
                RangeData<int> spotSizeRange = illumination.GetSpotSizeRange();
                // Enumerable.Range takes a start and a count, not an upper bound, so Maximum is
                // used as the number of entries; for a range 1..11 this yields 1..11, for 3..11 it
                // yields 3..13.
                return Enumerable.Range(spotSizeRange.Minimum, spotSizeRange.Maximum).Select(i => (uint)i).ToList();
            }
        }

        /// <summary>
        /// Get current spot size from Omp.
        /// </summary>
        public uint CurrentSpotSize
        {
            get => illumination.SpotSizeIndex;
        }

        /// <summary>
        /// Get current intensity from Omp (in case of condenser 2-mode).
        /// </summary>
        public double CurrentIntensity
        {
            get
            {
                // Intensity is only defined in two-condenser mode; in three-condenser mode the
                // illuminated area must be used instead.
                if (illumination.CondenserMode == Common.Omp.Interface.CondenserMode.ThreeCondenser)
                    throw new InvalidOperationException(Resources.AcquisitionTemEftem_CurrentIntensity_UseCurrentIlluminatedAreaInThreeCondenserMode);
                return illumination.Intensity;
            }
        }

        public double CurrentIlluminatedArea
        {
            get
            {
                // Illuminated area is only defined outside two-condenser mode.
                if (illumination.CondenserMode == Common.Omp.Interface.CondenserMode.TwoCondenser) throw new InvalidOperationException(Resources.AcquisitionTemEftem_CurrentIlluminatedArea_CurrentIlluminatedAreaNotAvailableInTwoCondenserMode);
                return illumination.IlluminatedAreaDiameter;
            }
        }

        public ProbeModeTem CurrentProbeMode
        {
            get => ProbeModeTemConverter.FromSharedObject(illumination.ProbeMode);
        }

        /// <summary>
        /// Get or set the defocus in meters in OMP.
        /// </summary>
        public double CurrentFocus
        {
            get => projection.Focus;
            set
            {
                // The focus is written only when it differs beyond the delta, avoiding needless
                // lens changes for equal values.
                if (!projection.Focus.DoubleEqualsWithDelta(value))
                {
                    projection.Focus = value;
                }
            }
        }

        public double CurrentObjectiveExcitation
        {
            get => projection.ObjectiveExcitation;
        }

        internal bool HasDefocusApplied
        {
            get => preserveDefocus != null;
        }

        /// <summary>
        /// Get the currently selected aperture name for the C2 aperture mechanism in OMP.
        /// </summary>
        public double? CurrentC2ApertureDiameter
        {
            get
            {
                // Dereferences the mechanism before the null-conditional below, so a missing
                // mechanism throws here rather than returning null.
                if (column.C2ApertureMechanism.ApertureMechanismState != ApertureMechanismState.Inserted)
                {
                    return null;
                }

                return  column.C2ApertureMechanism?.SelectedAperture.Diameter;
            }
        }

        /// <summary>
        /// Apply a defocus. This must be subsequently followed by a call to RestoreDefocus.
        /// </summary>
        /// <param name="defocusInMeters">Defocus to apply in meters.</param>
        /// <exception cref="InvalidOperationException">Defocus is already applied.</exception>
        /// <exception cref="COMException">OMP not reachable.</exception>
        public void ApplyDefocus(double defocusInMeters)
        {
            // Only one relative defocus may be active; applying a second would lose the original
            // value needed for restoring.
            if (preserveDefocus != null) { throw new InvalidOperationException(Resources.AcquisitionTemEftem_ApplyDefocus_RelativeDefocusAlreadyApplied); }

            // The current defocus is saved first so RestoreDefocus can return to it; ApplyDefocus
            // and RestoreDefocus must be paired.
            preserveDefocus = projection.Defocus;
            projection.Defocus = (double)(preserveDefocus + defocusInMeters);
        }

        /// <summary>
        /// Restore a previously applied defocus.
        /// </summary>
        /// <exception cref="InvalidOperationException">No relative focus calculation or defocus already applied.</exception>
        public void RestoreDefocus()
        {
            if (preserveDefocus == null)
            {
                throw new InvalidOperationException(Resources.AcquisitionTemEftem_RestoreDefocus_CannotRestoreDefocus);
            }

            // Restores the saved value and clears it so a new defocus can be applied.
            projection.Defocus = (double)preserveDefocus;
            preserveDefocus = null;
        }

        public void SetOpticsAndNormalize(IAcquisitionParametersTemEftem acquisitionParams, bool waitForSettling = true)
        {
            ThrowIfNullAcquisitionParameters(acquisitionParams);
            ThrowIfCameraIsNotPresent(acquisitionParams);

            // Normalization runs before the objective excitation is read back, since normalizing
            // may change it.
            SetOpticsWithNormalizationStrategy(acquisitionParams, waitForSettling);

            // If we normalize, the objective excitation value has to be synced back, because it will be stored in the metadata.
            if (acquisitionParams.ObjectiveExcitation != null && !acquisitionParams.ObjectiveExcitation.DoubleEqualsWithDelta(CurrentObjectiveExcitation))
            {
                acquisitionParams.ObjectiveExcitation = CurrentObjectiveExcitation;
            }

            LoggingApertureMechanism apertureMechanism = column.C2ApertureMechanism;
            if(acquisitionParams.SelectedC2ApertureDiameter != null)
            {
                // The C2 aperture is selected after normalization and only when a diameter is
                // requested.
                apertureMechanism.SelectApertureWithDiameter(acquisitionParams.SelectedC2ApertureDiameter.Value);
            }
        }

        /// <summary>
        /// Normalize microscope optics, if necessary. Make sure, that all other relevant parameters are set at this point in OMP, 
        /// which affect normalization (convergence mode, optics filter).
        /// </summary>
        /// <exception cref="ArgumentNullException">Required parameter not given.</exception>
        /// <exception cref="ArgumentException">Given magnification does not fit the set projection mode (Illumination or Imaging) or is not supported.</exception>
        /// <exception cref="InvalidOperationException">Camera is in simulated mode or without exclusive use for real microscope.</exception>
        private void SetOpticsWithNormalizationStrategy(IAcquisitionParametersTemEftem acquisitionParams, bool waitForSettling)
        {
            var normalizationStrategy = TemConfiguration.Current.NormalizationStrategy;

            // it is fundamentally important to blank the beam, as firing up excitation coils, which were used for blanking the
            // beam, may introduce artifacts and wrong measurements during normalization
            AssureBeamBlanked();
            normalizedOpticsSetter.SetOpticsAndNormalize(acquisitionParams, normalizationStrategy, waitForSettling);
            // Puts the blanker back to the state saved by the blanking call; if normalization
            // throws, this line is skipped and the beam stays blanked.
            RestoreBeamState();
        }

        /// <summary>
        /// Set optics parameters that do not require OMP to perform normalization (e.g. brightness).
        /// </summary>
        /// <exception cref="ArgumentNullException">No beam intensity provided.</exception>
        public void SetOpticsThatShouldBeSetAfterNormalization(IAcquisitionParametersTemEftem acquisitionParams)
        {
            // Focus is applied before intensity; setting focus also drops any pending relative
            // defocus.
            SetOmpFocusIfRequired(acquisitionParams);
            SetOmpIntensityIfRequired(acquisitionParams);
        }

        /// <summary>
        /// Set optics parameters that do not require OMP to perform normalization (e.g. brightness).
        /// </summary>
        /// <exception cref="ArgumentNullException">No beam intensity provided.</exception>
        public void SetParametersThatDoNotRequireNormalization(IAcquisitionParametersTemEftem acquisitionParams)
        {
            SetOpticsThatShouldBeSetAfterNormalization(acquisitionParams);
        }


        /// <summary>
        /// Set optics parameters that cause OMP to perform normalization (e.g. magnification).
        /// </summary>
        /// <exception cref="ArgumentNullException">No magnification provided.</exception>
        /// <exception cref="ArgumentException">Magnification does not fit to the set optics mode (illumination or imaging).</exception>
        /// <exception cref="InvalidOperationException">Camera is in simulated mode.</exception>
        /// <exception cref="InvalidOperationException">Camera is not uniquely used for Maps, when using a real microscope.</exception>
        public void SetOpticsThatRequireNormalization(IAcquisitionParametersTemEftem acquisitionParams)
        {
            // Magnification goes first; a probe mode change below resets the magnification again
            // because switching probe mode can change it.
            SetOmpCalibratedMagnification(acquisitionParams);
            SetOmpProbeModeIfRequired(acquisitionParams);
            SetOmpSpotSizeIfRequired(acquisitionParams);
            SetOmpIlluminatedAreaIfRequired(acquisitionParams);
            // Focus is set last so later lens changes in this sequence do not alter it.
            SetOmpFocusIfRequired(acquisitionParams);
        }

        /// <summary>
        /// Set magnification in OMP to the requested calibrated mag index.<para />. Use of the projection magnification value can lead to inconsistencies due to rounding errors.
        /// </summary>
        /// <param name="acquisitionParams">Parameters, which refer to a magnification.</param>
        /// <exception cref="ArgumentException">Magnification does not fit to the optics mode (Illumination or Imaging).</exception>
        /// <exception cref="InvalidOperationException">Camera is in simulated mode.</exception>
        /// <exception cref="InvalidOperationException">Camera is not uniquely used for Maps, when using a real microscope.</exception>
        protected void SetOmpCalibratedMagnification(IAcquisitionParametersTemEftem acquisitionParams)
        {
            MagnificationTem calibratedMag = GetAndCheckCalibratedMagnification(acquisitionParams);
            // The calibrated index is set rather than the magnification value, avoiding rounding
            // mismatches between values.
            projection.MagnificationIndex = (uint)calibratedMag.MagnificationIndex;
        }

        /// <summary>
        /// Set spot size if also provided in acquisition parameters.
        /// </summary>
        protected void SetOmpSpotSizeIfRequired(IAcquisitionParametersTemEftem acquisitionParams)
        {
            if (acquisitionParams.SpotSize != null)
            {
                illumination.SpotSizeIndex = (uint)acquisitionParams.SpotSize;
            }
        }

        /// <summary>
        /// Set intensity in OMP - only if given in acquisition parameters.
        /// </summary>
        protected void SetOmpIntensityIfRequired(IAcquisitionParametersTemEftem acquisitionParams)
        {
            if (acquisitionParams.Intensity != null)
            {
                illumination.Intensity = (double)acquisitionParams.Intensity;
            }
        }

        protected void SetOmpIlluminatedAreaIfRequired(IAcquisitionParametersTemEftem acquisitionParams)
        {
            if (acquisitionParams.IlluminatedArea != null)
            {
                illumination.IlluminatedAreaDiameter = (double)acquisitionParams.IlluminatedArea;
            }
        }

        protected void SetOmpProbeModeIfRequired(IAcquisitionParametersTemEftem acquisitionParams)
        {
            if (acquisitionParams.ProbeMode == null)
            {
                return;
            }
         
            ProbeMode probeMode = ProbeModeTemConverter.ToSharedObject((ProbeModeTem)acquisitionParams.ProbeMode);
            // The probe mode is written only when it changes, and only then is the magnification
            // applied again.
            if (probeMode != illumination.ProbeMode)
            {
                illumination.ProbeMode = probeMode;
                SetOmpCalibratedMagnification(acquisitionParams);
            }
        }

        /// <summary>
        /// Set focus in OMP, if defined in access parameters. 
        /// Deletes a previously applied defocus, as a new absolute focus value overrides the old one.
        /// </summary>
        /// <param name="acquisitionParams">Parameters referring to an intended focus value.</param>
        protected void SetOmpFocusIfRequired(IAcquisitionParametersTemEftem acquisitionParams)
        {
            if (acquisitionParams.Focus == null)
            {
                return;
            }
            // An absolute focus replaces any relative defocus, so the saved value is dropped and
            // RestoreDefocus will then throw.
            CurrentFocus = (double) acquisitionParams.Focus;
            preserveDefocus = null;
        }
    }
}
