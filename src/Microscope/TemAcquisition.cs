/*
 * Wraps the instrument's acquisition, projection and illumination interfaces for TEM use. It polls
 * for the current camera, acquires images (optionally reduced to 8 bit), and derives view size and
 * orientation from calibration data. Acquire validates its parameters, builds camera settings from
 * the named camera's defaults with exposure and readout filled in, then grabs the image. Optics
 * are set through one of four configured normalization strategies, each applying magnification and
 * the illumination values before focus and defocus. The constructor subscribes to instrument
 * magnification changes and starts the camera polling timer, and Dispose removes that subscription
 * and stops the timer.
 */
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Interfaces.Logging;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Base.Logging;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.SharedObjects;
using Rendario.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Timers;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
    /// <summary>
    /// Holds two pieces of shared state: the cached current camera, which is written from the
    /// polling timer, and the calibration service used by every magnification and geometry lookup.
    /// </summary>
    internal class TemAcquisition : TemAbstractionBase, ITemAcquisition, IDisposable
    {

        #region Construction and Destruction

        /// <summary>
        /// The calibration service is created before polling starts. InitCurrentCameraPolling reads
        /// the camera once right away, so CurrentCamera is usable as soon as construction finishes.
        /// </summary>
        public TemAcquisition() : base(typeof(TemAcquisition).Name)
        {
            Calibrations = new CalibrationService();
            InitCurrentCameraPolling();
            InitInstrumentEventsListening();
        }

        private void InitInstrumentEventsListening()
        {
            // Instrument magnification changes are forwarded as CurrentMagnificationChanged.
            // Dispose(true) removes this handler.
            OmpFactory.Instrument.Column.Optics.Projection.MagnificationChanged += OmpProjection_MagnificationChanged;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~TemAcquisition()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the managed path (disposing true) does work: it unsubscribes from the instrument
        /// and stops the timer. When called from the finalizer, nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                OmpFactory.Instrument.Column.Optics.Projection.MagnificationChanged -= OmpProjection_MagnificationChanged;
                currentCameraPollingTimer.Stop();
            }
        }

        #endregion

        #region Current Camera

        /// <summary>
        /// Materialized with ToList, so callers get a snapshot of the names and do not query the
        /// instrument again on each enumeration.
        /// </summary>
        public IEnumerable<string> AvailableCameras => OmpFactory.Instrument.Acquisition.AvailableCameras.Select(camera => camera.Name).ToList();

        /// <summary>
        /// The setter is private and is only reached from the polling callback. Because the
        /// property is interface-typed, != compares references, so the event fires only when the
        /// instrument hands back a different camera object.
        /// </summary>
        public ICameraDetector CurrentCamera
        {
            get { return currentCamera; }
            private set
            {
                if (currentCamera != value)
                {
                    currentCamera = value;
                    OnCurrentCameraChanged();
                }
            }
        }

        /// <summary>
        /// Initialized with an empty delegate so it can be raised without a null check even when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler CurrentCameraChanged = delegate { };

        protected void OnCurrentCameraChanged()
        {
            // May run on a thread-pool thread, because System.Timers.Timer raises Elapsed there
            // when no synchronizing object is set. Subscribers must not assume the UI thread.
            CurrentCameraChanged(this, new EventArgs());
        }

        /// <summary>
        /// The initial read assigns the backing field directly, so no CurrentCameraChanged event
        /// fires during construction. The interval comes from configuration in milliseconds.
        /// </summary>
        private void InitCurrentCameraPolling()
        {
            currentCamera = ReadCurrentCameraFromInstrument();

            currentCameraPollingTimer = new Timer(TemConfiguration.Current.CurrentCameraPollingInterval.TotalMilliseconds);
            currentCameraPollingTimer.Elapsed += OnElapsed;
            currentCameraPollingTimer.Start();
        }

        /// <summary>
        /// Exceptions from the instrument are logged instead of propagated, so a failed read leaves
        /// the last known camera in place and the next tick tries again.
        /// </summary>
        private void OnElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                CurrentCamera = ReadCurrentCameraFromInstrument();
            }
            catch(Exception ex)
            {
                LogException("Exception during polling of current camera.", ex);
            }
        }

        private ICameraDetector ReadCurrentCameraFromInstrument()
        {
            return OmpFactory.Instrument.Acquisition.CurrentCamera;
        }

        /// <summary>
        /// Guards operations that need a current camera, such as SetMagnification, which takes the
        /// camera name from it.
        /// </summary>
        private void ThrowIfNoCurrentCamera()
        {
            if(CurrentCamera == null)
            {
                throw new InvalidOperationException("There is no current camera.");
            }
        }

        #endregion

        #region Camera Specific Functions

        /// <summary>
        /// Looks up the camera by exact, case-sensitive name among the instrument's available
        /// cameras. It returns null and logs a warning when no camera matches, so callers must
        /// handle null.
        /// </summary>
        private ICameraDetector GetCameraByName(String cameraName)
        {
            var camera = OmpFactory.Instrument.Acquisition.AvailableCameras.FirstOrDefault(cam => cam.Name == cameraName);
            if(camera == null)
            {
                LogWarning(string.Format("The camera '{0}' is (currently) not available on the instrument", cameraName));
            }
            return camera;
        }

        /// <summary>
        /// An unknown camera name yields an empty list rather than an exception. For a known
        /// camera, each supported binning becomes one resolution relative to the camera's maximum
        /// readout area.
        /// </summary>
        public IEnumerable<ScanResolution> GetSupportedResolutions(string cameraName)
        {
            IEnumerable<ScanResolution> resolutionsList;
            var camera = GetCameraByName(cameraName);
            if (null != camera)
            {
                var cameraParams = camera.GetDefaultAcqParams();              
                resolutionsList = cameraParams.Readout.SupportedBinnings.Select(delegate(IResolution binningXY)
                              {
                                  // Only the X component of the binning is used, truncated to int,
                                  // so a binning pair is treated as square.
                                  int binning = (int) binningXY.X;
                                  ScanResolution res = CameraBinning.ToScanResolution(binning, cameraParams.Readout.MaxArea);
                                  return res;
                              });
            }
            else
            {
                resolutionsList = Enumerable.Empty<ScanResolution>();
            }

            // ToList forces the lazy Select to run now, while the captured default parameters are
            // still the ones just read.
            return resolutionsList.ToList();
        }

        /// <summary>
        /// Supplies the histogram tail percentages for 8-bit conversion. When left null, both tails
        /// are zero.
        /// </summary>
        public Func<IHistogramSettings> HistogramSettingsCallback { get; set; }

        #endregion

        #region Acquisition Methods

        /// <summary>
        /// Validation runs first, so a null parameter set, an empty camera name or a bit depth
        /// other than 8 or 16 throws before the instrument is touched.
        /// </summary>
        public Imaging.RawImage Acquire(TemAcquisitionParameters acquisitionParams)
        {
            ThrowIfInvalidAcquisitionParameters(acquisitionParams);
            return AcquireImage(acquisitionParams);
        }

        /// <summary>
        /// Builds the camera settings from the converted parameters and the named camera, acquires
        /// through the instrument interface, and logs the raw image before any conversion.
        /// </summary>
        private Imaging.RawImage AcquireImage(TemAcquisitionParameters acquisitionParams)
        {
            var ompCamParams = ConvertToOmpAcquisitionParameters(acquisitionParams);
            var camera = GetCameraByName(acquisitionParams.CameraName);
            var ompCamSettings = new CameraSetting(camera, ompCamParams);
            Imaging.RawImage acquiredImage = AcquireImageViaOmp(ompCamSettings);
            AcquisitionHelper.LogImage(acquiredImage, "TemAcquisition_AcquireImage_OmpImage16Bit");

            // A bit depth of 16 returns the acquired image unchanged. For 8 bit, the converted
            // copy replaces it, and the original is disposed so only one image is returned for the
            // caller to own.
            if (acquisitionParams.BitDepth == 8)
            {
                var image8Bit = SafeConvertTo8Bit(acquiredImage);
                acquiredImage.Dispose();
                acquiredImage = image8Bit;
                AcquisitionHelper.LogImage(acquiredImage, "TemAcquisition_AcquireImage_OmpImage8Bit");
            }
            return acquiredImage;
        }

        /// <summary>
        /// Reads the callback once per conversion, so histogram setting changes take effect on the
        /// next acquisition. The tails are passed straight to the normalizing conversion.
        /// </summary>
        private Imaging.RawImage SafeConvertTo8Bit(Imaging.RawImage image)
        {
            var blackTailPercent = 0.0;
            var whiteTailPercent = 0.0;
            if(HistogramSettingsCallback != null)
            {
                var histogramSettings = HistogramSettingsCallback();
                blackTailPercent = histogramSettings.BlackTailPercent;
                whiteTailPercent = histogramSettings.WhiteTailPercent;
            }
            return AcquisitionHelper.ConvertToNormalized8Bit(image, blackTailPercent, whiteTailPercent);
        }

        private Imaging.RawImage AcquireImageViaOmp(ICameraSetting ompCamSettings)
        {
            // Important: NOT deactivating camera aquisition triggers a 'process-is-busy'
            OmpFactory.Instrument.Acquisition.DeactivateCcdAcquisition(OmpFactory.Instrument.Acquisition.CurrentCamera);
            // Acquires using the requested camera settings and returns only the raw image from the
            // result.
            RawImageResult result = OmpFactory.Instrument.Acquisition.AcquireCcdImage(ompCamSettings);
            return result.RawImage;
        }

        private Imaging.RawImage AcquireImageViaTask(ICameraSetting ompCamSettings)
        {
            var acquisitionTask = new AcquireImageTask();
            acquisitionTask.AcquisitionSettings = ompCamSettings.ToSharedAcquisition();
            acquisitionTask.ContinuousAcquisition = false;
            acquisitionTask.DriftCorrectedFrameIntegration = false;
            acquisitionTask.Execute();

            var microscopeImage = acquisitionTask.Image;
            Imaging.RawImage acquiredImage = microscopeImage.RawImage.Clone(Imaging.RawImage.Access.Copy);
            return acquiredImage;
        }

        #endregion

        #region Acquisition Parameters

        /// <summary>
        /// Starts from the camera's own default acquisition parameters and overwrites only exposure
        /// and readout, so any other defaults carry through unchanged.
        /// </summary>
        private ICameraAcqParams ConvertToOmpAcquisitionParameters(TemAcquisitionParameters mapsAcqParams)
        {
            var ompCam = GetCameraByName(mapsAcqParams.CameraName);
            var ompAcqParams = ompCam.GetDefaultAcqParams();
            FillExposureParameters(mapsAcqParams, ompAcqParams);
            FillReadoutParameters(ref ompAcqParams, mapsAcqParams);
            return ompAcqParams;
        }

        private void FillExposureParameters(TemAcquisitionParameters mapsAcqParams, ICameraAcqParams ompAcqParams)
        {
            // Forces time-based exposure so that the ExposureTime taken from the request is the
            // value that controls the exposure.
            ompAcqParams.Exposure.ExposureMode = ExposureMode.TimeBased;
            ompAcqParams.Exposure.ExposureTime = mapsAcqParams.ExposureTime;
        }

        /// <summary>
        /// The binning is derived from the requested resolution and the camera's maximum area, and
        /// the same value is used for both axes.
        /// </summary>
        private void FillReadoutParameters(ref ICameraAcqParams ompAcqParams, TemAcquisitionParameters mapsAcqParams)
        {
            var maxArea = ompAcqParams.Readout.MaxArea;
            var binning = CameraBinning.ToBinning(mapsAcqParams.Resolution, maxArea);
            ompAcqParams.Readout.Binning = new Resolution(binning, binning);
            // The readout area is anchored at the origin with the requested width and height. For
            // example, a 1024×1024 request gives Rectangle(0, 0, 1024, 1024).
            var area = new Rectangle(0, 0, mapsAcqParams.Resolution.Width, mapsAcqParams.Resolution.Height);
            ompAcqParams.Readout.Area = area;
        }

        /// <summary>
        /// The order matters: the null check must run first because the other two checks
        /// dereference the parameters.
        /// </summary>
        private void ThrowIfInvalidAcquisitionParameters(TemAcquisitionParameters acquisitionParams)
        {
            ThrowIfNullAcquisitionParameters(acquisitionParams);
            ThrowIfNoCameraName(acquisitionParams);
            ThrowIfInvalidBitDepth(acquisitionParams);
        }

        private static void ThrowIfNullAcquisitionParameters(TemAcquisitionParameters acquisitionParams)
        {
            if (acquisitionParams == null)
            {
                throw new ArgumentNullException(nameof(acquisitionParams));
            }
        }

        private static void ThrowIfNoCameraName(TemAcquisitionParameters acquisitionParams)
        {
            if (String.IsNullOrEmpty(acquisitionParams.CameraName))
            {
                throw new ArgumentException("No camera has been specified", nameof(acquisitionParams.CameraName));
            }
        }

        private static void ThrowIfInvalidBitDepth(TemAcquisitionParameters acquisitionParams)
        {
            // Any value other than 8 or 16 throws, for example 12 or 0.
            if (acquisitionParams.BitDepth != 8 && acquisitionParams.BitDepth != 16)
            {
                throw new ArgumentException("Only 8 or 16 bit acquisition is supported", nameof(acquisitionParams.BitDepth));
            }
        }

        #endregion

        #region View Field Geomentry

        /// <summary>
        /// Uses the instrument's current magnification mode and value. This includes an
        /// uncalibrated reading, which then makes the overload below throw.
        /// </summary>
        public FieldSize GetViewSize(ICameraDetector camera)
        {
            var mag = CurrentMagnification;
            return this.GetViewSize(camera, mag.MagnificationMode, mag.MagnificationValue);
        }

        /// <summary>
        /// The result is the physical pixel size at the calibrated magnification index for this
        /// camera, multiplied by the camera's full readout area, whatever binning is in use. For
        /// example, a pixel width of 0.002 and a maximum width of 4096 give 8.192.
        /// </summary>
        public FieldSize GetViewSize(ICameraDetector camera, TemMagnificationMode magnificationMode, double magnification)
        {
            var calibratedMagnfications = GetCalibratedMagnifications(camera.Name);
            var calibratedMag = calibratedMagnfications.FirstOrDefault(temMag => temMag.Equals(magnificationMode, magnification));
            // The throw helper always throws, so calibratedMag is non-null from here on.
            if (calibratedMag == null)
            {
                ThrowUncalibratedCameraOrMagnification(camera.Name, magnification);
            }

            var cameraParams = camera.GetDefaultAcqParams();
            var maxArea = cameraParams.Readout.MaxArea;

            //NOTE: Clone, because in TEM Intensity(etc.) changes even with to current magnification value.
            var mciClone = MicroscopeImagingContext.GetCurrentContext(true);
            // Only the magnification index and camera name are overridden in the cloned context.
            // All other context values stay as currently read.
            mciClone.MagnificationIndex = calibratedMag.MagnificationIndex;
            mciClone.CameraName = camera.Name;
            var physicalPixelSize = Calibrations.CameraCalibration.GetPhysicalPixelSize(mciClone);

            var widthInMicrometers = physicalPixelSize.Width * maxArea.Width;
            var heightInMicrometers = physicalPixelSize.Height * maxArea.Height;

            LogInfo(string.Format("GetViewSize: size = ({0}x{1}), camera ={2}, mag = {3}, pixelSize = ({4},{5})",
                widthInMicrometers, heightInMicrometers, camera.Name, magnification, physicalPixelSize.Width, physicalPixelSize.Height));
            return new FieldSize(widthInMicrometers, heightInMicrometers);
        }

        public Angle GetViewOrientation(ICameraDetector camera)
        {
            var mag = CurrentMagnification;
            return GetViewOrientation(camera, mag.MagnificationMode, mag.MagnificationValue);
        }

        /// <summary>
        /// Follows the same calibration check and cloned-context setup as GetViewSize.
        /// </summary>
        public Angle GetViewOrientation(ICameraDetector camera, TemMagnificationMode magnificationMode, double magnification)
        {
            var calibratedMagnfications = GetCalibratedMagnifications(camera.Name);
            var calibratedMag = calibratedMagnfications.FirstOrDefault(temMag => temMag.Equals(magnificationMode, magnification));
            if (calibratedMag == null)
            {
                ThrowUncalibratedCameraOrMagnification(camera.Name, magnification);
            }

            var mciClone = MicroscopeImagingContext.GetCurrentContext(true);
            mciClone.MagnificationIndex = calibratedMag.MagnificationIndex;
            mciClone.CameraName = camera.Name;

            // Converts an angle of zero at the origin from physical image coordinates to physical
            // microscope coordinates. This gives the image's rotation relative to the microscope
            // frame.
            var offset = new PointF(0.0f, 0.0f);
            var radians = Calibrations.BasicCalibration.ConvertAngle(mciClone, offset,
                CoordinateSystem.PhysicalImage, CoordinateSystem.PhysicalMicroscope, 0.0);
            var rotation = Angle.FromRadians(radians);

            // The configured angular offset is added to the calibrated rotation. For example, a
            // calibrated 10° plus an offset of −2° gives 8°.
            var configOffset = TemConfiguration.Current.OpticsOrientationAngularOffset;
            return rotation + configOffset;
        }

        /// <summary>
        /// Created once in the constructor and shared by the camera-calibration and
        /// basic-calibration lookups.
        /// </summary>
        private CalibrationService Calibrations { get; set; }

        #endregion

        #region Magnification

        /// <summary>
        /// Evaluated fresh on every access from instrument readings. It is never cached.
        /// </summary>
        public TemMagnification CurrentMagnification => GetCurrentMagnification();

        public event EventHandler CurrentMagnificationChanged = delegate { };

        protected void OnCurrentMagnificationChanged()
        {
            CurrentMagnificationChanged(this, new EventArgs());
        }

        /// <summary>
        /// Raised on whatever thread the instrument uses to signal the change.
        /// </summary>
        private void OmpProjection_MagnificationChanged(object sender, EventArgs e)
        {
            OnCurrentMagnificationChanged();
        }

        public void GetMagnification(out double magnification, out TemMagnificationMode magnificationMode)
        {
            var temMag = GetCurrentMagnification();
            magnification = temMag.MagnificationValue;
            magnificationMode = temMag.MagnificationMode;
        }

        /// <summary>
        /// Builds a parameter set that carries only the camera name, magnification and mode. All
        /// other optics stay null, so the normalization strategy changes only the magnification. It
        /// throws when no current camera is known.
        /// </summary>
        public void SetMagnification(double magnification, TemMagnificationMode magnificationMode)
        {
            ThrowIfNoCurrentCamera();

            var params_ = new TemAcquisitionParameters();
            params_.CameraName = currentCamera.Name;
            params_.Magnification = magnification;
            params_.MagnificationMode = magnificationMode;
            SetOpticsAndNormalize(params_);
        }

        public IEnumerable<TemMagnification> GetMagnificationsForCamera(string cameraName)
        {
            return GetCalibratedMagnifications(cameraName);
        }

        private double ReadMagnificationFromInstrument()
        {
            return OmpFactory.Instrument.Column.Optics.Projection.Magnification;
        }

        /// <summary>
        /// The instrument index is cast to int to match the index type used in the calibration
        /// entries.
        /// </summary>
        private int ReadMagnificationIndexFromInstrument()
        {
            return (int)OmpFactory.Instrument.Column.Optics.Projection.MagnificationIndex;
        }

        private TemMagnificationMode ReadMagnificationModeFromInstrument()
        {
            var opticalMode = OmpFactory.Instrument.Column.Optics.Projection.OpticalMode;
            var opticalSubMode = OmpFactory.Instrument.Column.Optics.Projection.OpticalSubMode;
            return TemMagnification.FromOpticalMode(opticalMode, opticalSubMode);
        }

        /// <summary>
        /// Prefers a calibrated entry for the current camera whose index matches the instrument's
        /// index. The match is by index only, not by mode or value.
        /// </summary>
        private TemMagnification GetCurrentMagnification()
        {
            var magMode = ReadMagnificationModeFromInstrument();
            var mag = ReadMagnificationFromInstrument();
            var magIndex = ReadMagnificationIndexFromInstrument();

            TemMagnification calibratedMag = null;

            var camera = CurrentCamera;
            if(camera != null)
            {
                var temMags = GetCalibratedMagnifications(camera.Name);
                calibratedMag = temMags.FirstOrDefault(temMag => temMag.MagnificationIndex == magIndex);
            }

            // Falls back to a magnification built from the raw instrument readings and marked
            // uncalibrated. This happens when no camera is known or the index has no calibration.
            if(calibratedMag == null)
            {
                calibratedMag = new TemMagnification(magIndex, mag, magMode);
                calibratedMag.IsCalibrated = false;
            }
            return calibratedMag;
        }

        /// <summary>
        /// Returns only a calibrated entry. Otherwise the throw helper raises
        /// InvalidOperationException.
        /// </summary>
        private TemMagnification GetAndCheckCalibratedMagnification(TemAcquisitionParameters acquisitionParams)
        {
            var calibratedMag = GetCalibratedMagnification(acquisitionParams.CameraName,
                                                           acquisitionParams.MagnificationMode, acquisitionParams.Magnification);
            if (calibratedMag == null)
            {
                ThrowUncalibratedCameraOrMagnification(acquisitionParams.CameraName, acquisitionParams.Magnification);
            }
            return calibratedMag;
        }

        private TemMagnification GetCalibratedMagnification(string cameraName, TemMagnificationMode magnificationMode, double magnification)
        {
            var calibratedMag = GetCalibratedMagnifications(cameraName);
            // Matches on both mode and value through TemMagnification.Equals, unlike
            // GetCurrentMagnification, which matches by index.
            return calibratedMag.FirstOrDefault(temMag => temMag.Equals(magnificationMode, magnification));
        }

        private List<TemMagnification> GetCalibratedMagnifications(string cameraName)
        {
            // The cloned context has its camera name replaced, so calibrations are looked up for
            // the requested camera rather than the current one.
            var context = MicroscopeImagingContext.GetCurrentContext(true);
            context.CameraName = cameraName;
            var calibratedMags = Calibrations.CameraCalibration.GetCalibratedMagnifications(context);
            // Each calibration entry is copied into a new TemMagnification list, so callers such
            // as GetCurrentMagnification can set properties on the result.
            return calibratedMags.Select(calibMag => TemMagnification.CopyFrom(calibMag)).ToList();
        }

        private void ThrowUncalibratedCameraOrMagnification(string cameraName, double magnification)
        {
            throw new InvalidOperationException(
                string.Format("The camera {0} and/or magnifcation {1} is not calibrated", cameraName, magnification));
        }

        #endregion

        #region Optics

        public IEnumerable<UInt32> AvailableSpotSizes
        {
            get
            {
                int min, max;
                OmpFactory.Instrument.Column.Optics.Illumination.GetSpotSizeRange(out min, out max);
                // Builds an inclusive range. For example, min 1 and max 11 give a count of 11,
                // yielding 1 through 11. Math.Max clamps the count to zero when max is below min,
                // which yields an empty list.
                var range = Enumerable.Range(min, Math.Max(0, max - min + 1));
                return range.Select(i => (UInt32)i).ToList();
            }
        }

        public double Focus
        {
            get { return OmpFactory.Instrument.Column.Optics.Projection.Focus; }
            set { OmpFactory.Instrument.Column.Optics.Projection.Focus = value; }
        }

        public double Defocus
        {
            get { return OmpFactory.Instrument.Column.Optics.Projection.Defocus; }
            set { OmpFactory.Instrument.Column.Optics.Projection.Defocus = value; }
        }

        /// <summary>
        /// Validates the parameters and camera name but not the bit depth, since no image is
        /// acquired here.
        /// </summary>
        public void SetOpticsAndNormalize(TemAcquisitionParameters acquisitionParams)
        {
            ThrowIfNullAcquisitionParameters(acquisitionParams);
            ThrowIfNoCameraName(acquisitionParams);
            SetOpticsUsingNormalizationStrategy(acquisitionParams);
        }

        private void SetOpticsUsingNormalizationStrategy(TemAcquisitionParameters acquisitionParams)
        {
            // Read on every call, so a configuration change applies to the next optics update.
            var normalizationStrategy = TemConfiguration.Current.NormalizationStrategy;

            switch (normalizationStrategy)
            {

                case TemNormalizationStrategy.Auto:
                    SetOpticsWithUserNormalizations(acquisitionParams);
                    break;

                case TemNormalizationStrategy.Forced:
                    SetOpticsForcedNormalizations(acquisitionParams);
                    break;

                case TemNormalizationStrategy.Off:
                    SetOpticsNoNormalizations(acquisitionParams);
                    break;

                case TemNormalizationStrategy.Optimistic:
                    SetOpticsWithSmartNormalization(acquisitionParams);
                    break;

                default:
                    throw new NotSupportedException(
                        string.Format("Unsupported or unknown normalization strategy '{0}'", normalizationStrategy));
            }
        }

        /// <summary>
        /// Applies the magnification and illumination settings and normalizes. The finally block
        /// restores the normalizer's settings even if applying or normalizing throws. Focus and
        /// defocus are set only after a successful run.
        /// </summary>
        private void SetOpticsForcedNormalizations(TemAcquisitionParameters acquisitionParams)
        {
            var threeSeconds = 4.6;
            var normalizer = new Normalizer(threeSeconds);
            try
            {
                SetNormalizationSensitiveOptics(acquisitionParams);
                normalizer.Normalize();
            }
            finally
            {
                normalizer.RestoreSettings();
            }
            SetNormalizationInsensitiveOptics(acquisitionParams);
        }

        /// <summary>
        /// Identical to the forced path except that Normalize is never called. The normalizer still
        /// restores its settings afterwards.
        /// </summary>
        private void SetOpticsNoNormalizations(TemAcquisitionParameters acquisitionParams)
        {
            var threeSeconds = 4.6;
            var normalizer = new Normalizer(threeSeconds);
            try
            {
                SetNormalizationSensitiveOptics(acquisitionParams);
            }
            finally
            {
                normalizer.RestoreSettings();
            }
            SetNormalizationInsensitiveOptics(acquisitionParams);
        }

        /// <summary>
        /// Applies all settings directly without a normalizer object.
        /// </summary>
        private void SetOpticsWithUserNormalizations(TemAcquisitionParameters acquisitionParams)
        {
            
            SetNormalizationSensitiveOptics(acquisitionParams);
            SetNormalizationInsensitiveOptics(acquisitionParams);
        }

        /// <summary>
        /// Delegates the magnification and illumination settings to a task that normalizes the
        /// lenses, then applies focus and defocus directly.
        /// </summary>
        private void SetOpticsWithSmartNormalization(TemAcquisitionParameters acquisitionParams)
        {
            SetNormalizationSensitiveOpticsViaTask(acquisitionParams);
            SetNormalizationInsensitiveOptics(acquisitionParams);
        }

        /// <summary>
        /// Focus and defocus are applied last in every strategy, each only when its value is
        /// non-null.
        /// </summary>
        private static void SetNormalizationInsensitiveOptics(TemAcquisitionParameters acquisitionParams)
        {
            SetOmpFocusIfRequired(acquisitionParams);
            SetOmpDefocusIfRequired(acquisitionParams);
        }

        /// <summary>
        /// Magnification is mandatory and must be calibrated, otherwise this throws before any
        /// illumination value changes. Spot size, intensity and illuminated area are applied only
        /// when present, in that order.
        /// </summary>
        private void SetNormalizationSensitiveOptics(TemAcquisitionParameters acquisitionParams)
        {
            SetOmpCalibratedMagnification(acquisitionParams);
            SetOmpSpotSizeIfRequired(acquisitionParams);
            SetOmpIntensityIfRequired(acquisitionParams);
            SetOmpIlluminatedAreaIfRequired(acquisitionParams);
        }

        private void SetNormalizationSensitiveOpticsViaTask(TemAcquisitionParameters acquisitionParams)
        {
            // Throws for an uncalibrated camera or magnification before the task is created.
            var calibratedMag = GetAndCheckCalibratedMagnification(acquisitionParams);
            var task = new SetOpticsTask()
            {
                NormalizeLenses = true,
                ApplyCalibratedImageShift = false
            };
            // A missing spot size falls back to the instrument's current spot index, and the probe
            // mode is always taken from the instrument. Beam diameter and intensity pass through
            // as given and may be null.
            var optics = new Optics
            {
                TemMagnification = calibratedMag.ToOmpMagnification(),
                SpotIndex = (int?)(acquisitionParams.SpotSize ?? OmpFactory.Instrument.Column.Optics.Illumination.SpotSizeIndex),
                BeamDiameter = acquisitionParams.IlluminatedArea,
                Intensity = acquisitionParams.Intensity,
                ProbeMode = OmpFactory.Instrument.Column.Optics.Illumination.ProbeMode
            };
            task.OpticsSettings = optics;
            task.Execute();
        }

        private void SetOmpCalibratedMagnification(TemAcquisitionParameters acquisitionParams)
        {
            var calibratedMag = GetAndCheckCalibratedMagnification(acquisitionParams);
            // Switches magnification by calibrated index rather than by value, so the instrument
            // lands exactly on the calibrated step.
            OmpFactory.Instrument.Column.Optics.Projection.MagnificationIndex = (UInt32)calibratedMag.MagnificationIndex;
        }

        private static void SetOmpSpotSizeIfRequired(TemAcquisitionParameters acquisitionParams)
        {
            if (acquisitionParams.SpotSize != null)
            {
                OmpFactory.Instrument.Column.Optics.Illumination.SpotSizeIndex = acquisitionParams.SpotSize.Value;
            }
        }

        private static void SetOmpIntensityIfRequired(TemAcquisitionParameters acquisitionParams)
        {
            if (acquisitionParams.Intensity != null)
            {
                OmpFactory.Instrument.Column.Optics.Illumination.Intensity = acquisitionParams.Intensity.Value;
            }
        }

        private static void SetOmpIlluminatedAreaIfRequired(TemAcquisitionParameters acquisitionParams)
        {
            if (acquisitionParams.IlluminatedArea != null)
            {
                OmpFactory.Instrument.Column.Optics.Illumination.IlluminatedAreaDiameter = acquisitionParams.IlluminatedArea.Value;
            }
        }

        private static void SetOmpFocusIfRequired(TemAcquisitionParameters acquisitionParams)
        {
            if (acquisitionParams.Focus != null)
            {
                OmpFactory.Instrument.Column.Optics.Projection.Focus = acquisitionParams.Focus.Value;
            }
        }

        private static void SetOmpDefocusIfRequired(TemAcquisitionParameters acquisitionParams)
        {
            if (acquisitionParams.Defocus != null)
            {
                OmpFactory.Instrument.Column.Optics.Projection.Defocus = acquisitionParams.Defocus.Value;
            }
        }
        private bool IsThreeLensCondensorMode => OmpFactory.Instrument.Column.Optics.Illumination.CondenserMode == CondenserMode.ThreeLences;

        #endregion

        #region Fields

        /// <summary>
        /// Created in InitCurrentCameraPolling and stopped in Dispose(true).
        /// </summary>
        private Timer currentCameraPollingTimer;
        /// <summary>
        /// Backing field for CurrentCamera. It is written by the constructor directly and by the
        /// polling callback through the property setter.
        /// </summary>
        private ICameraDetector currentCamera;

        #endregion
    }
}
