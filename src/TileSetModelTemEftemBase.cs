/*
 * Keeps the acquisition settings for a tile set on a TEM/EFTEM instrument, and keeps the tile
 * layer and digital correction in step with them. Almost every property reads and writes the
 * shared acquisitionParameters object. A setter that changes a value pushes the effects on: the
 * tile size, orientation or pixel size, the corrector, and then one of the change events.
 * ReadFromMicroscopeState copies the live instrument state into the parameters, and
 * WriteToMicroscopeState pushes it back through the stage and the abstract optics writer. Both
 * first check that the instrument is in this model's instrumentMode. Lists of what can be chosen
 * are empty while that mode is not available.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using Rendario.Applications.AutoFunctions.Datamodel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public abstract class TileSetModelTemEftemBase : ITileSetModelTemEftem
    {
        /// <summary>
        /// Backing store for nearly every property below. The constructor also subscribes to its
        /// PropertyChanged, so changes made to it directly can reach FocusingParametersChanged.
        /// </summary>
        protected readonly IAcquisitionParametersTemEftem acquisitionParameters;
        protected readonly IDigitalCorrectionModel corrector;
        protected readonly IAcquisitionTemEftem acquisition;
        protected readonly IStage stage;
        protected readonly IFovModel fovModel;
        protected readonly IInstrumentConfigurationModel instrumentModel;
        /// <summary>
        /// Candidate cameras. The Camera getter returns the single one whose IsSelected is set, or
        /// unavailableCamera if none is.
        /// </summary>
        protected readonly ICameraModel[] availableCameras;
        protected readonly ICameraModel unavailableCamera;
        protected readonly ITileLayer tileLayer;
        protected readonly IAutoFunctionsContainer autoFunctionsContainer;
        /// <summary>
        /// Starts as Unknown, and this class never reassigns it. Every Available* list and every
        /// tile-layer update checks it against IsInstrumentModeAvailable.
        /// </summary>
        protected InstrumentMode instrumentMode;
        protected double? tempDefocus;
        /// <summary>
        /// Raised only after the corrector has been applied or reset for the new setting.
        /// </summary>
        public event EventHandler DigitalCorrectionEnabledChanged;
        /// <summary>
        /// Raised after the tile width, scan rotation and both correction updates have been done
        /// for the new camera.
        /// </summary>
        public event EventHandler CameraChanged;
        /// <summary>
        /// Raised by the focus-related setters, by UpdateZHeight, and when acquisitionParameters
        /// reports a change to StageZ or ObjectiveExcitation. One edit can therefore raise it more
        /// than once.
        /// </summary>
        public event EventHandler FocusingParametersChanged;
        public event EventHandler ExposureTimeChanged;
        /// <summary>
        /// Raised for changes to spot size, probe mode, C2 aperture, and intensity or illuminated
        /// area.
        /// </summary>
        public event EventHandler OpticsParametersChanged;
        /// <summary>
        /// Raised after the tile layer's scan resolution and the corrector have been updated.
        /// </summary>
        public event EventHandler ResolutionChanged;
        /// <summary>
        /// Raised after the tile width, orientation and magnification correction have been
        /// refreshed.
        /// </summary>
        public event EventHandler MagnificationChanged;

        protected TileSetModelTemEftemBase(IAcquisitionParametersTemEftem acquisitionParameters,
            IDigitalCorrectionModel corrector, IAcquisitionTemEftem acquisition,
            ICameraModel[] availableCameras, ICameraModel unavailableCamera, IStage stage, IFovModel fovModel,
            IInstrumentConfigurationModel instrumentModel, ITileLayer tileLayer)
        {
            this.acquisitionParameters = acquisitionParameters;
            this.corrector = corrector;
            this.acquisition = acquisition;
            this.availableCameras = availableCameras;
            this.unavailableCamera = unavailableCamera;
            this.stage = stage;
            this.fovModel = fovModel;
            this.instrumentModel = instrumentModel;
            this.tileLayer = tileLayer;
            this.instrumentMode = InstrumentMode.Unknown;
            // The auto-function container gets the same parameters instance, so both objects see
            // each other's edits.
            this.autoFunctionsContainer = new AutoFunctionsContainer(this.acquisitionParameters);
            this.acquisitionParameters.PropertyChanged += AcquisitionParameters_PropertyChanged;
        }

        private void AcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to StageZ made through the StageZ setter can raise
            // FocusingParametersChanged both here and in the setter, if the parameters object
            // raises PropertyChanged for it.
            if (e.PropertyName == nameof(ITemAcquisitionParameters.StageZ) ||
                e.PropertyName == nameof(IAcquisitionParametersTemEftem.ObjectiveExcitation))
            {
                this.OnFocusingParametersChanged();
            }
        }

        public InstrumentMode InstrumentMode
        {
            get { return this.instrumentMode; }
        }

        public Length TotalVfw
        {
            get
            {
                // The height of the whole grid, with VerticalOverlap taken as a fraction of one
                // tile's height. For example, 3 rows of 10 µm tiles with 0.1 overlap give 3·10 −
                // 0.1·2·10 = 28 µm, because each of the 2 inner seams loses 1 µm.
                return this.tileLayer.Rows * this.tileLayer.TileVfw.ToBaseType()
                    - this.tileLayer.VerticalOverlap * (this.tileLayer.Rows - 1) * this.tileLayer.TileVfw.ToBaseType();
            }
        }

        public double PixelSize
        {
            get
            {
                // Metres per pixel across one tile. For example, a 20 µm wide tile at 4096 pixels
                // gives about 4.88 nm.
                return this.tileLayer.TileHfw.Meters / this.tileLayer.TilePixelWidth;
            }
        }

        public IEnumerable<ICameraModel> AvailableCameras
        {
            // Built lazily on each enumeration, asking acquisition once per camera.
            get { return this.FilterOutUncalibratedCameras(this.availableCameras); }
        }

        public IAutoFunctionsContainer AutoFunctionsContainer
        {
            get { return this.autoFunctionsContainer; }
        }

        public IEnumerable<ScanResolution> AvailableResolutions
        {
            get
            {
                // While the instrument mode is not available, every Available* list is empty, so
                // the UI offers no choices.
                if (!this.instrumentModel.IsInstrumentModeAvailable(this.instrumentMode))
                {
                    return new List<ScanResolution>();
                }

                // Supported resolutions depend on the camera, so this follows the current
                // selection or the unavailable-camera fallback.
                return this.acquisition.GetSupportedResolutions(this.Camera.CameraName);
            }
        }

        public IEnumerable<uint> AvailableSpotSizes
        {
            get
            {
                if (!this.instrumentModel.IsInstrumentModeAvailable(this.instrumentMode))
                {
                    return new List<uint>();
                }

                return this.acquisition.CurrentAvailableSpotSizes;
            }
        }

        public IEnumerable<MagnificationTem> AvailableMagnifications
        {
            get
            {
                if (!this.instrumentModel.IsInstrumentModeAvailable(this.instrumentMode))
                {
                    return new List<MagnificationTem>();
                }

                return this.acquisition.GetMagnificationsForCamera(this.Camera.CameraName);
            }
        }

        public IEnumerable<ProbeModeTem> AvailableProbeModes
        {
            // Every value of ProbeModeTem, whatever the instrument mode.
            get { return Enum.GetValues(typeof(ProbeModeTem)).Cast<ProbeModeTem>().ToList(); }
        }

        public IList<IAperture> AvailableC2Values
        {
            get { return this.instrumentModel.C2Apertures; }
        }

        public double? SelectedC2Diameter
        {
            get { return this.acquisitionParameters.SelectedC2ApertureDiameter; }
            set
            {
                // Equals on a nullable gives true when both are null, so clearing an already empty
                // value raises no event.
                if (this.acquisitionParameters.SelectedC2ApertureDiameter.Equals(value))
                {
                    return;
                }

                this.acquisitionParameters.SelectedC2ApertureDiameter = value;
                this.OnOpticsParametersChanged();
            }
        }

        public FocusMethod FocusMethod
        {
            get
            {
                if (this.acquisitionParameters.FocusMethod.HasValue)
                {
                    return this.acquisitionParameters.FocusMethod.Value;
                }

                // The setting must have been set first. Many members, such as
                // ReadFromMicroscopeState, WriteToMicroscopeState and AutoFocusFocusMethod, read
                // this getter and will throw through it.
                throw new InvalidOperationException(Resources.TileSetModel_FocusMethod_FocusMethodEmpty);
            }

            set
            {
                if (this.acquisitionParameters.FocusMethod == value)
                {
                    return;
                }

                this.acquisitionParameters.FocusMethod = value;
                this.OnFocusingParametersChanged();
            }
        }

        public ICameraModel Camera
        {
            get
            {
                // SingleOrDefault throws if more than one available camera is marked selected. At
                // most one may carry IsSelected.
                var availableCameraSelected = this.availableCameras.SingleOrDefault(m => m.IsSelected);
                // Default to unavailable camera, if none available are selected
                return availableCameraSelected ?? this.unavailableCamera;
            }

            set
            {
                // This must happen before the two calls below, because they read this.Camera,
                // which resolves through IsSelected. A null value throws here, before any state
                // changes.
                value.IsSelected = true;

                // The magnification and resolution might not be available
                this.SelectMatchingMagnification();
                // Either call may change the value through SetMagnification or the Resolution
                // setter. That raises MagnificationChanged or ResolutionChanged ahead of
                // CameraChanged.
                this.SelectMatchingResolution();

                this.OnCameraChanged();
            }
        }

        public MagnificationModeTem? MagnificationMode
        {
            get { return this.acquisitionParameters.MagnificationMode; }
        }

        public double? Magnification
        {
            get { return this.acquisitionParameters.Magnification; }
        }

        public double? Intensity
        {
            get { return this.acquisitionParameters.Intensity; }
        }

        public double? IlluminatedArea
        {
            get { return this.acquisitionParameters.IlluminatedArea; }
        }

        public bool? DigitalCorrectionEnabled
        {
            get { return this.acquisitionParameters.DigitalCorrectionEnabled; }
            set
            {
                // Setting null stores null, and then OnDigitalCorrectionEnabledChanged throws
                // InvalidOperationException.
                if (this.acquisitionParameters.DigitalCorrectionEnabled == value)
                {
                    return;
                }

                this.acquisitionParameters.DigitalCorrectionEnabled = value;
                this.OnDigitalCorrectionEnabledChanged();
            }
        }

        public bool? TilingCorrectionEnabled
        {
            get { return this.acquisitionParameters.TilingCorrectionEnabled; }
            set
            {
                if (this.acquisitionParameters.TilingCorrectionEnabled == value)
                {
                    return;
                }

                // The value is stored but no event is raised, and the corrector is not touched.
                acquisitionParameters.TilingCorrectionEnabled = value;
            }
        }

        public uint? SpotSize
        {
            get { return this.acquisitionParameters.SpotSize; }
            set
            {
                if (this.acquisitionParameters.SpotSize == value)
                {
                    return;
                }

                this.acquisitionParameters.SpotSize = value;
                this.OnOpticsParametersChanged();
            }
        }

        public double? Focus
        {
            get { return this.acquisitionParameters.Focus; }
            set
            {
                // DoubleEqualsWithDelta compares within the extension's tolerance, so tiny changes
                // store nothing and raise no event. The same holds for the other double setters.
                if (this.acquisitionParameters.Focus.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                this.acquisitionParameters.Focus = value;
                this.OnFocusingParametersChanged();
            }
        }

        public double? ObjectiveExcitation
        {
            get { return this.acquisitionParameters.ObjectiveExcitation; }
            set
            {
                if (this.acquisitionParameters.ObjectiveExcitation.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                this.acquisitionParameters.ObjectiveExcitation = value;
                this.OnFocusingParametersChanged();
            }
        }

        public double? StageZ
        {
            get { return this.acquisitionParameters.StageZ; }
            set
            {
                if (this.acquisitionParameters.StageZ.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                this.acquisitionParameters.StageZ = value;
                this.OnFocusingParametersChanged();
            }
        }

        public int? StageSettlingTime
        {
            get { return this.acquisitionParameters.StageSettlingTime; }
            // Written without a change check or event.
            set { this.acquisitionParameters.StageSettlingTime = value; }
        }

        public double? Defocus
        {
            get { return this.acquisitionParameters.Defocus; }
            set
            {
                if (this.acquisitionParameters.Defocus.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                this.acquisitionParameters.Defocus = value;
                this.OnFocusingParametersChanged();
            }
        }

        public double? ExposureTime
        {
            get { return this.acquisitionParameters.ExposureTime; }
            set
            {
                if (this.acquisitionParameters.ExposureTime.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                this.acquisitionParameters.ExposureTime = value;
                this.OnExposureTimeChanged();
            }
        }

        public ProbeModeTem? ProbeMode
        {
            get { return this.acquisitionParameters.ProbeMode; }
            set
            {
                if (this.acquisitionParameters.ProbeMode == value)
                {
                    return;
                }

                this.acquisitionParameters.ProbeMode = value;
                this.OnOpticsParametersChanged();
            }
        }

        public Guid? MaskSelected
        {
            get { return this.acquisitionParameters.MaskSelected; }
            set
            {
                if (this.acquisitionParameters.MaskSelected == value)
                {
                    return;
                }

                this.acquisitionParameters.MaskSelected = value;
            }
        }

        public ScanResolution? Resolution
        {
            get { return this.acquisitionParameters.Resolution; }
            set
            {
                // Setting null stores it, and then OnResolutionChanged throws
                // ArgumentNullException from UpdateTileLayerPixelSize.
                if (this.acquisitionParameters.Resolution == value)
                {
                    return;
                }

                this.acquisitionParameters.Resolution = value;
                this.OnResolutionChanged();
            }
        }

        public CondenserMode? CondenserMode
        {
            // Worked out from which value is present, since the two are kept exclusive.
            // SetIntensityOrIlluminatedArea always leaves one of them null.
            get
            {
                // Illuminated area is not available in intensity mode and vice versa
                if (this.acquisitionParameters.IlluminatedArea.HasValue &&
                    this.acquisitionParameters.Intensity.HasValue)
                {
                    throw new InvalidOperationException(
                        Resources.TileSetModelTemEftemBase_CondenserMode_BothIlluminatedAreaAndIntensityAcquisitionParametersHaveValue);
                }

                if (this.acquisitionParameters.IlluminatedArea.HasValue)
                {
                    return Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.CondenserMode.ThreeLenses;
                }

                if (this.acquisitionParameters.Intensity.HasValue)
                {
                    return Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.CondenserMode.TwoLenses;
                }

                // Neither value set yet, so the mode is not known.
                return null;
            }
        }

        public double? FinalStageAngle
        {
            get { return this.acquisitionParameters.FinalStageAngle; }
            set
            {
                if (this.acquisitionParameters.FinalStageAngle.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                // Stored with no event. The remaining plain settings below work the same way.
                this.acquisitionParameters.FinalStageAngle = value;
            }
        }

        public double? MaximumZHeightDeviation
        {
            get { return this.acquisitionParameters.MaximumZMoveDeviationFromExpectation; }
            set
            {
                if (this.acquisitionParameters.MaximumZMoveDeviationFromExpectation.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                this.acquisitionParameters.MaximumZMoveDeviationFromExpectation = value;
            }
        }

        public double? DesiredDefocus
        {
            get { return this.acquisitionParameters.DesiredDefocus; }
            set
            {
                if (this.acquisitionParameters.DesiredDefocus.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                this.acquisitionParameters.DesiredDefocus = value;
            }
        }

        public double? IterateToDefocus
        {
            get { return this.acquisitionParameters.IterateToDefocus; }
            set
            {
                if (this.acquisitionParameters.IterateToDefocus.DoubleEqualsWithDelta(value))
                {
                    return;
                }

                this.acquisitionParameters.IterateToDefocus = value;
            }
        }

        public FocusAdjustmentMethod? AutoFocusFocusMethod
        {
            get { return this.acquisitionParameters.AutoFocusFocusMethod; }
            set
            {
                if (this.acquisitionParameters.AutoFocusFocusMethod == value)
                {
                    return;
                }

                // The value is stored before FocusMethod is read, so an unset FocusMethod throws
                // after the change has already taken effect.
                this.acquisitionParameters.AutoFocusFocusMethod = value;

                if (this.FocusMethod == FocusMethod.AutoFocus)
                {
                    // UpdateZHeight raises FocusingParametersChanged, so in auto-focus mode this
                    // setter raises it twice.
                    this.UpdateZHeight();
                }

                this.OnFocusingParametersChanged();
            }
        }

        public IEnumerable<FocusAdjustmentMethod> AvailableAutoFocusFocusMethods
        {
            get
            {
                // A new sequence of these two methods on every enumeration.
                yield return FocusAdjustmentMethod.TwoImageMethod;
                yield return FocusAdjustmentMethod.ObjectiveExcitation;
            }
        }

        public bool? UseAutoStigmate
        {
            get { return this.acquisitionParameters.UseAutoStigmate; }
            set
            {
                if (this.acquisitionParameters.UseAutoStigmate == value)
                {
                    return;
                }

                this.acquisitionParameters.UseAutoStigmate = value;
            }
        }

        public bool? UseThreeImageMethod
        {
            get { return this.acquisitionParameters.UseThreeImageMethod; }
            set
            {
                if (this.acquisitionParameters.UseThreeImageMethod == value)
                {
                    return;
                }

                this.acquisitionParameters.UseThreeImageMethod = value;
            }
        }

        public bool UseImageFilteringForFocus
        {
            get { return this.acquisitionParameters.UseImageFilteringForFocus; }
            set
            {
                if (acquisitionParameters.UseImageFilteringForFocus == value)
                {
                    return;
                }

                acquisitionParameters.UseImageFilteringForFocus = value;
            }
        }

        public bool UseImageFilteringForEucentric
        {
            get { return this.acquisitionParameters.UseImageFilteringForEucentric; }
            set
            {
                if (acquisitionParameters.UseImageFilteringForEucentric == value)
                {
                    return;
                }

                acquisitionParameters.UseImageFilteringForEucentric = value;
            }
        }

        private void OnDigitalCorrectionEnabledChanged()
        {
            // Checked after the setter has already stored the value, so a null is kept even though
            // this throws.
            if (!this.DigitalCorrectionEnabled.HasValue)
            {
                throw new InvalidOperationException(Resources.TileSetModel_DigitalCorrectionEnabledRequired);
            }

            if (this.DigitalCorrectionEnabled.Value)
            {
                // Applying or resetting happens before the event, so handlers see the corrected
                // tile set.
                this.corrector.ApplyCorrectionToTileSet();
            }
            else
            {
                this.corrector.ResetTileSetCorrection();
            }

            this.DigitalCorrectionEnabledChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCameraChanged()
        {
            // Uses the newly selected camera for the width and orientation lookup. The correction
            // updates are skipped unless digital correction is explicitly true.
            this.UpdateCurrentTileLayerHfwAndOrientation(this.Camera.CameraName);
            this.UpdateCorrectionAfterMagnificationChanged();
            this.UpdateCorrectionAfterResolutionChanged();

            this.CameraChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void OnFocusingParametersChanged()
        {
            this.FocusingParametersChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnExposureTimeChanged()
        {
            this.ExposureTimeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnOpticsParametersChanged()
        {
            this.OpticsParametersChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnResolutionChanged()
        {
            // The tile layer must already have the new pixel dimensions before the corrector is
            // told about the resolution.
            this.UpdateTileLayerPixelSize();
            this.UpdateCorrectionAfterResolutionChanged();
            this.ResolutionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnMagnificationChanged()
        {
            // Width and orientation depend on magnification, so they are refreshed before the
            // corrector and the event.
            this.UpdateCurrentTileLayerHfwAndOrientation(this.Camera.CameraName);
            this.UpdateCorrectionAfterMagnificationChanged();

            this.MagnificationChanged?.Invoke(this, EventArgs.Empty);
        }

        public void InitLayer()
        {
            // Throws if Resolution is unset. It must come first so the layer has its pixel grid
            // before the width is set.
            this.UpdateTileLayerPixelSize();
            // Takes the camera name stored in the parameters, not the selection that this.Camera
            // resolves.
            this.UpdateCurrentTileLayerHfwAndOrientation(this.acquisitionParameters.CameraName);
            if (this.DigitalCorrectionEnabled.HasValue)
            {
                // Only applies correction. A false or null setting leaves the tile set as it is
                // and does not reset it.
                if (this.DigitalCorrectionEnabled.Value)
                {
                    this.corrector.ApplyCorrectionToTileSet();
                }
            }
        }

        public void SetMagnification(MagnificationModeTem? magnificationMode, double? magnification)
        {
            // Magnification is compared to Precisions.NominalMagnification, so values that differ
            // only below that precision count as unchanged and trigger nothing.
            if (this.acquisitionParameters.MagnificationMode != magnificationMode
                || !this.acquisitionParameters.Magnification.DoubleEqualsWithPrecision(magnification, Precisions.NominalMagnification))
            {
                // Mode and value are written together before the update, so
                // UpdateCurrentTileLayerHfwAndOrientation reads a consistent pair. While the mode
                // is available, both must be non-null, or their .Value access throws.
                this.acquisitionParameters.MagnificationMode = magnificationMode;
                this.acquisitionParameters.Magnification = magnification;
                this.OnMagnificationChanged();
            }
        }

        public IEnumerable<FocusMethod> AvailableFocusMethods
        {
            get
            {
                // Only these three are offered. AutoFocus can still be set through FocusMethod,
                // and the write and fill paths handle it.
                yield return FocusMethod.None;
                yield return FocusMethod.Fixed;
                yield return FocusMethod.Interpolated;
            }
        }

        public FocusPoint? GetFocusPoint(int focusPointIndex)
        {
            // A null or empty FocusPoints list gives null.
            FocusPoint? result = null;
            if (this.acquisitionParameters.FocusPoints != null &&
                this.acquisitionParameters.FocusPoints.Any())
            {
                result = this.acquisitionParameters.FocusPoints.FirstOrDefault(fp => fp.Index == focusPointIndex);
            }

            // FirstOrDefault on the struct gives default(FocusPoint) when nothing matches, and
            // that becomes null here. A null result stays null, since a nullable without a value
            // is never equal to a boxed default. A stored point equal to default(FocusPoint) is
            // also reported as absent.
            if (result.Equals(default(FocusPoint)))
            {
                result = null;
            }

            return result;
        }

        public void RemoveFocusPoint(int focusPointIndex)
        {
            var focusPointUnderConsideration = GetFocusPoint(focusPointIndex);
            if (this.acquisitionParameters.FocusPoints != null &&
                focusPointUnderConsideration.HasValue)
            {
                // List Remove drops the first element equal to the found value, which is the first
                // point with this index.
                this.acquisitionParameters.FocusPoints.Remove(focusPointUnderConsideration.Value);
            }
        }

        public void UpdateZHeight()
        {
            // With no stage, StageZ becomes null. The setter may raise the event if the value
            // changed, and the next line raises it regardless, so every call raises it at least
            // once.
            this.StageZ = this.stage?.StageZ;
            this.OnFocusingParametersChanged();
        }

        public void StoreFocusPointAtCurrentStagePosition(int focusPointIndex)
        {
            // Records the field-of-view position with the instrument's current focus, not the
            // stored Focus value.
            var focusPointConstructed = new FocusPoint(focusPointIndex, this.fovModel.CurrentPosition,
                this.acquisition.CurrentFocus);
            // An existing index is never overwritten; call RemoveFocusPoint first to replace one.
            // FocusPoints must be non-null here, unlike in GetFocusPoint.
            if (!this.acquisitionParameters.FocusPoints.Exists(fp => fp.Index == focusPointIndex))
            {
                this.acquisitionParameters.FocusPoints.Add(focusPointConstructed);
            }
        }

        public virtual void WriteToMicroscopeState()
        {
            if (this.acquisition == null)
            {
                // With no acquisition, nothing is written and no instrument-mode check is made.
                return;
            }

            this.ThrowIfInWrongInstrumentMode();
            // Stage Z is moved before the derived type writes the optics.
            this.WriteStageAcqParamsToMicroscopeState();
            this.WriteOpticsAcqParamsToMicroscopeState();
        }

        protected abstract void WriteOpticsAcqParamsToMicroscopeState();

        public virtual void ReadFromMicroscopeState()
        {
            // Throws ArgumentException when the instrument is in a different mode, before any
            // parameter is touched.
            this.ThrowIfInWrongInstrumentMode();
            // Goes through SetMagnification, so a change here refreshes the tile layer and raises
            // MagnificationChanged.
            this.ReadBasicParamsFromMicroscopeState();
            this.ReadOpticsParamsFromMicroscopeState();
            // Throws if FocusMethod is unset. With None, the stored focus and Z are left as they
            // were.
            if (this.FocusMethod != FocusMethod.None)
            {
                this.UpdateFocus();
                this.UpdateZHeight();
            }
        }

        /// <summary>
        /// Copies into a separate parameters object, reading through this model's properties. The
        /// Camera name may come from the unavailable-camera fallback.
        /// </summary>
        protected void FillBasicParameterValuesForMicroscope(
            IAcquisitionParametersTemEftem acquisitionParametersTem)
        {
            acquisitionParametersTem.CameraName = this.Camera.CameraName;
            acquisitionParametersTem.MagnificationMode = this.MagnificationMode;
            acquisitionParametersTem.Magnification = this.Magnification;
        }

        protected void FillOpticsParameterValuesForMicroscope(
            IAcquisitionParametersTemEftem acquisitionParametersTem)
        {
            // Chosen by the instrument's condenser mode, not by the CondenserMode property. Only
            // one of the two target fields is written; the other is left as it was.
            if (this.instrumentModel.CondenserMode == Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.CondenserMode.ThreeLenses)
            {
                acquisitionParametersTem.IlluminatedArea = this.IlluminatedArea;
            }
            else
            {
                acquisitionParametersTem.Intensity = this.Intensity;
            }

            acquisitionParametersTem.SpotSize = this.SpotSize;
            acquisitionParametersTem.ProbeMode = this.ProbeMode;
            // The target's C2 diameter stays untouched when nothing is selected here.
            if (this.SelectedC2Diameter.HasValue)
            {
                acquisitionParametersTem.SelectedC2ApertureDiameter = this.SelectedC2Diameter.Value;
            }
        }

        protected void FillFocusingParameterValuesForMicroscope(
            IAcquisitionParametersTemEftem acquisitionParametersTem)
        {
            switch (this.FocusMethod)
            {
                case FocusMethod.None:
                    acquisitionParametersTem.Focus = null;
                    acquisitionParametersTem.StageZ = null;
                    break;
                case FocusMethod.Fixed:
                case FocusMethod.Interpolated:
                    acquisitionParametersTem.Focus = this.Focus;
                    acquisitionParametersTem.StageZ = this.StageZ;
                    break;
                // Focus is left null so it can be found during acquisition, while Z still starts
                // from the stored height.
                case FocusMethod.AutoFocus:
                    // this applies only in first pass
                    acquisitionParametersTem.Focus = null;
                    acquisitionParametersTem.StageZ = this.StageZ;
                    break;
                default:
                    // Reached only for a FocusMethod value outside the four handled cases.
                    throw new ArgumentException(string.Format(
                        Resources.TileSetModel_FocusMethod_FocusMethodIsUnknown,
                        this.FocusMethod));
            }
        }

        private void SetIntensityOrIlluminatedArea(double? intensity, double? illuminatedArea)
        {
            // Both values are written together whenever either differs, which keeps the one-of-two
            // rule that the CondenserMode getter relies on.
            if (!this.acquisitionParameters.Intensity.DoubleEqualsWithDelta(intensity)
                || !this.acquisitionParameters.IlluminatedArea.DoubleEqualsWithDelta(illuminatedArea))
            {
                this.acquisitionParameters.Intensity = intensity;
                this.acquisitionParameters.IlluminatedArea = illuminatedArea;
                this.OnOpticsParametersChanged();
            }
        }

        private void UpdateCorrectionAfterResolutionChanged()
        {
            // Does nothing when correction is null or false. The magnification variant below
            // follows the same rule.
            if (this.DigitalCorrectionEnabled.HasValue)
            {
                if (this.DigitalCorrectionEnabled.Value)
                {
                    this.corrector.UpdateCorrectionAfterResolutionChanged();
                }
            }
        }

        private void UpdateCorrectionAfterMagnificationChanged()
        {
            if (this.DigitalCorrectionEnabled.HasValue)
            {
                if (this.DigitalCorrectionEnabled.Value)
                {
                    this.corrector.UpdateCorrectionAfterMagnificationChanged();
                }
            }
        }

        private void UpdateTileLayerPixelSize()
        {
            if (!this.acquisitionParameters.Resolution.HasValue)
            {
                throw new ArgumentNullException(nameof(this.acquisitionParameters),
                    Resources.TileSetModel_ResolutionRequired);
            }

            // The resolution width and height become the tile layer's pixel grid, which PixelSize
            // divides by.
            this.tileLayer.SetScanResolution(this.acquisitionParameters.Resolution.Value.Width,
                this.acquisitionParameters.Resolution.Value.Height);
        }

        private void UpdateCurrentTileLayerHfwAndOrientation(string cameraName)
        {
            // When the mode is available, both MagnificationMode and Magnification must have
            // values, or .Value throws.
            if (this.instrumentModel.IsInstrumentModeAvailable(this.instrumentMode))
            {
                // Width and rotation both come from the acquisition for this exact mode, camera
                // and magnification.
                var fovContext = new FovContextTemEftem(this.instrumentMode, cameraName,
                    this.MagnificationMode.Value, this.Magnification.Value);
                this.tileLayer.TileHfw = this.acquisition.GetViewSize(fovContext).Width.ToPluginType();
                this.tileLayer.ScanRotation = this.acquisition.GetViewOrientation(fovContext).ToPluginType();
            }
            else
            {
                // Falls back to the fallback field-of-view width and an empty rotation, so the
                // layer still has a size.
                this.tileLayer.TileHfw = FovModel.UnknownFovSizeFallback.Width.ToPluginType();
                this.tileLayer.ScanRotation = Angle.Empty.ToPluginType();
            }
        }

        private IEnumerable<ICameraModel> FilterOutUncalibratedCameras(
            IEnumerable<ICameraModel> cameras)
        {
            // A camera counts as calibrated if it reports at least one magnification. The check
            // runs again on every enumeration.
            return cameras.Where(
                item => this.acquisition.GetMagnificationsForCamera(item.CameraName).Any());
        }

        private void ThrowIfInWrongInstrumentMode()
        {
            // Compares the instrument's live mode with the mode this model was set up for.
            if (this.instrumentModel.InstrumentMode != this.instrumentMode)
            {
                throw new ArgumentException(
                    string.Format(
                        Resources.TileSetModel_ThrowIfInWrongInstrumentMode_MicroscopeIsNotInInstrumentMode,
                        this.instrumentMode.GetEnumDescription()));
            }
        }

        private void WriteStageAcqParamsToMicroscopeState()
        {
            // Throws if FocusMethod is unset. Nothing moves when focusing is None or no Z is
            // stored.
            if (this.FocusMethod != FocusMethod.None && this.StageZ.HasValue)
            {
                // Only the Z component is given; every other component is passed as null.
                this.stage.MoveTo(
                    new Position(null, null, this.StageZ.Value, null, null, null));
            }
        }

        private void ReadBasicParamsFromMicroscopeState()
        {
            this.SetMagnification(this.acquisition.CurrentMagnification.MagnificationMode,
                this.acquisition.CurrentMagnification.MagnificationValue);
        }

        private void ReadOpticsParamsFromMicroscopeState()
        {
            // CondenserMode is read-only
            if (this.instrumentModel.CondenserMode == Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.CondenserMode.ThreeLenses)
            {
                // The inactive value is passed as null, so the stored parameters keep only the one
                // the condenser mode uses.
                this.SetIntensityOrIlluminatedArea(null, this.acquisition.CurrentIlluminatedArea);
            }
            else
            {
                this.SetIntensityOrIlluminatedArea(this.acquisition.CurrentIntensity, null);
            }

            // These go through the setters, so each real change raises OpticsParametersChanged.
            this.SpotSize = this.acquisition.CurrentSpotSize;
            this.ProbeMode = this.acquisition.CurrentProbeMode;
            // When the instrument reports no C2 aperture, 0.0 is stored instead of null.
            this.SelectedC2Diameter = this.acquisition.CurrentC2ApertureDiameter ?? 0.0d;
        }

        private void SelectMatchingMagnification()
        {
            // While the mode is unavailable, nothing is checked or changed.
            if (!this.instrumentModel.IsInstrumentModeAvailable(this.instrumentMode))
            {
                return;
            }

            if (!this.Magnification.HasValue)
            {
                throw new InvalidOperationException(
                    Resources.TileSetModelTemEftem_SelectMatchingMagnification_MagnificationRequired);
            }

            if (!this.MagnificationMode.HasValue)
            {
                throw new InvalidOperationException(
                    Resources.TileSetModelTemEftem_SelectMatchingMagnification_MagnificationModeRequired);
            }

            // The pair is looked up for the newly selected camera. For example, a value the old
            // camera offered but this one lacks is replaced by the first listed entry.
            var availableMagnificationValues = this.acquisition.GetMagnificationsForCamera(this.Camera.CameraName)
                .ToList();
            if (availableMagnificationValues.Any(p =>
                p.Equals(this.MagnificationMode.Value, this.Magnification.Value)))
            {
                return;
            }

            // Select the first one in the list if the current one is not available for the selected camera
            var newMagnification = availableMagnificationValues.First();
            // First throws when the camera has no magnifications. Every camera that
            // AvailableCameras offers has at least one.
            this.SetMagnification(newMagnification.MagnificationMode, newMagnification.MagnificationValue);
        }

        private void UpdateFocus()
        {
            // Both go through setters, so each changed value raises FocusingParametersChanged on
            // its own.
            this.Focus = this.acquisition.CurrentFocus;
            this.ObjectiveExcitation = this.acquisition.CurrentObjectiveExcitation;
        }

        private void SelectMatchingResolution()
        {
            // Unlike the magnification check, this runs before the instrument-mode test, so a
            // resolution is needed even in an unavailable mode.
            if (!this.Resolution.HasValue)
            {
                throw new InvalidOperationException(Resources.TileSetModel_ResolutionRequired);
            }

            if (!this.instrumentModel.IsInstrumentModeAvailable(this.instrumentMode))
            {
                return;
            }

            var availableResolutions = this.acquisition.GetSupportedResolutions(this.Camera.CameraName);
            // Keeps the current resolution if the camera supports it. Otherwise it switches to the
            // first supported one through the setter, which updates the tile layer and corrector
            // and raises ResolutionChanged. An empty list makes First throw.
            if (availableResolutions.All(resolution => resolution != this.Resolution.Value))
            {
                // Select the first one in the list if the current one is not available for the selected camera
                this.Resolution = availableResolutions.First();
            }
        }
    }
}
