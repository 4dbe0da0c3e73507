/*
 * Keeps the STEM acquisition settings of a tile set in one shared parameters object and keeps the
 * tile layer, the digital corrector and listeners in step with them. Most setters compare the new
 * value with the stored one, using a small tolerance for doubles. Only a real change is stored,
 * and the matching event is raised. Field-of-view, resolution and scan-rotation changes also push
 * the derived tile width, pixel size and orientation into the tile layer. ReadFromMicroscopeState
 * pulls live instrument values in through those same setters, and WriteToMicroscopeState pushes
 * detector, stage-Z, optics and focus values back out. Detector and analytics subscriptions made
 * in the constructor are removed by UnregisterEvents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ComponentModel;
using Rendario.Applications.Common.Omp;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using IFovModel = Rendario.Applications.Perseus.Plugin.TEM.Manager.IFovModel;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.AnalyticsService;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Model class for a TEM TileSet. Provides operations that modify all tiles of a TileSet.
    /// </summary>
    public class TileSetModelStem : ITileSetModelStem
    {
        #region Constructors

        /// <summary>
        /// acquisitionParameters is dereferenced without a check, so it must not be null. When
        /// acquisitionStem is null, the detector dictionary is neither filled nor subscribed to,
        /// and later detector reads and writes see only what the parameters object already held.
        /// </summary>
        public TileSetModelStem(IAcquisitionParametersStem acquisitionParameters,
                                IDigitalCorrectionModel corrector,
                                IAcquisitionStem acquisitionStem,
                                IStage stage, 
                                IFovModel fovModel,
                                IInstrumentConfigurationModel instrumentConfigurationModel,
                                ITileLayer tileLayer)
        {
            this.acquisitionParameters = acquisitionParameters;
            this.corrector = corrector;
            this.acquisitionStem = acquisitionStem;
            this.stage = stage;
            this.fovModel = fovModel;
            this.instrumentConfigurationModel = instrumentConfigurationModel;
            this.tileLayer = tileLayer;
            // Fixed to STEM here; every IsInstrumentModeAvailable guard in this class tests this
            // value.
            instrumentMode = InstrumentMode.Stem;
            // The auto-functions container wraps the same parameters object, so UpdateZHeight
            // reads autofocus settings that stay in step with this model.
            autoFunctionsContainer = new AutoFunctionsContainer(this.acquisitionParameters);

            // StageZ changes made on the parameters object itself, not only through this model's
            // StageZ setter, still reach FocussingParametersChanged through this subscription.
            acquisitionParameters.PropertyChanged += AcquisitionParameters_PropertyChanged;

            if (acquisitionStem != null)
            {
                // Initialization must run before registration. The defaults written during
                // initialization then raise no detector events, and any entries it adds are
                // included in the subscription loop.
                InitializeStemDetectorParameters();
                RegisterStemDetectorEvents();
            }

            if (tileLayer != null && tileLayer.IsAnalyticsAvailable())
            {
                // A flag already stored in the parameters wins; the analytics dataset only fills
                // it in when it is still unset.
                if (!EdsAcquisitionEnabled.HasValue)
                {
                    EdsAcquisitionEnabled = tileLayer.GetAnalyticsDataset().IsAcquisitionEnabled; 
                }
                // Later toggles on the dataset are mirrored into the parameters. UnregisterEvents
                // removes this subscription.
                tileLayer.GetAnalyticsDataset().IsAcquisitionEnabledChanged += OnIsAcquisitionEnabledChanged;
            }
        }

        /// <summary>
        /// Writes through the EdsAcquisitionEnabled setter, which stores the value but raises no
        /// event of its own.
        /// </summary>
        private void OnIsAcquisitionEnabledChanged(object sender, EventArgs e)
        {
            EdsAcquisitionEnabled = tileLayer.GetAnalyticsDataset().IsAcquisitionEnabled;
        }

        private void AcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // FocusPoints contains StageZ but Intensities are not included since their changes are raising events ok
            if (e.PropertyName == "StageZ")
            {
                // Other property names on the parameters object are ignored here.
                this.OnFocusingParametersChanged();
            }
        }

        /// <summary>
        /// Adds a parameters entry for each detector the backend reports that is not already in the
        /// dictionary, so entries restored earlier keep their values. When the default detector
        /// name is set and present, it then receives the stored default contrast and brightness and
        /// is marked selected.
        /// </summary>
        private void InitializeStemDetectorParameters()
        {
            foreach (string availableStemDetectorName in acquisitionStem.CurrentAvailableStemDetectorNames)
            {
                if (!StemDetectorParameters.ContainsKey(availableStemDetectorName))
                {
                    StemDetectorParameters.Add(availableStemDetectorName, acquisitionStem.GetStemDetectorParameters(availableStemDetectorName));
                }
            }

            if (!string.IsNullOrEmpty(DefaultStemDetectorName) && StemDetectorParameters.ContainsKey(DefaultStemDetectorName))
            {
                StemDetectorParameters[DefaultStemDetectorName].Contrast = acquisitionParameters.DefaultDetectorContrast;
                StemDetectorParameters[DefaultStemDetectorName].Brightness = acquisitionParameters.DefaultDetectorBrightness;
                StemDetectorParameters[DefaultStemDetectorName].IsSelected = true;
            }
        }

        /// <summary>
        /// Only entries present at this moment are subscribed; entries added to the dictionary
        /// later raise nothing here.
        /// </summary>
        private void RegisterStemDetectorEvents()
        {
            foreach (var stemDetectorParametersPair in StemDetectorParameters)
            {
                stemDetectorParametersPair.Value.PropertyChanged += StemDetectorParameters_PropertyChanged;
            }
        }

        /// <summary>
        /// The sender is not examined, so a change on any detector re-syncs the default detector's
        /// values into the stored defaults. Example: HAADF is the default with contrast 0.5 and the
        /// stored default is 0.4, so DefaultDetectorContrast becomes 0.5. IsSelected changes skip
        /// the sync but still raise DetectorParametersChanged.
        /// </summary>
        private void StemDetectorParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsSelected")
            {
                // The 1e-12 delta keeps floating-point noise from rewriting the stored default on
                // every detector event.
                if (DefaultStemDetectorName != null && StemDetectorParameters.ContainsKey(DefaultStemDetectorName) && !Maps.Common.Types.Decimal.DoubleEqualsWithDelta(StemDetectorParameters[DefaultStemDetectorName].Contrast, 
                    acquisitionParameters.DefaultDetectorContrast, 
                    1e-12))
                {
                    acquisitionParameters.DefaultDetectorContrast = StemDetectorParameters[DefaultStemDetectorName].Contrast;
                }

                if (DefaultStemDetectorName != null && StemDetectorParameters.ContainsKey(DefaultStemDetectorName) && !Maps.Common.Types.Decimal.DoubleEqualsWithDelta(StemDetectorParameters[DefaultStemDetectorName].Brightness,
                    acquisitionParameters.DefaultDetectorBrightness,
                    1e-12))
                {
                    acquisitionParameters.DefaultDetectorBrightness = StemDetectorParameters[DefaultStemDetectorName].Brightness;
                }
            }
            
            // Raised for every detector property change, whether or not a default was copied.
            OnDetectorParametersChanged();
        }

        #endregion

        #region Operations

        /// <summary>
        ///     <para>
        ///         InitLayer gets called after a neew tile layer has been created.
        ///     </para>
        /// </summary>
        public void InitLayer()
        {
            // Pixel size comes first because it throws when no resolution is stored. A missing
            // resolution therefore stops InitLayer before HFW, orientation or correction are
            // touched.
            UpdateTileLayerPixelSize();
            UpdateTileLayerHfw();
            UpdateTileLayerOrientation();

            // A null correction flag counts as disabled, here and in the two UpdateCorrection
            // helpers below.
            if (DigitalCorrectionEnabled != null && DigitalCorrectionEnabled.Value)
            {
                corrector.ApplyCorrectionToTileSet();
            }
        }

        /// <summary>
        /// HFW and orientation both depend on the field-of-view context, so both are refreshed
        /// before the corrector is told the magnification changed.
        /// </summary>
        private void RefreshLayerAfterFovChanged()
        {
            UpdateTileLayerHfw();
            UpdateTileLayerOrientation();
            UpdateCorrectionAfterFieldOfViewChanged();
        }

        /// <summary>
        /// A resolution change alters only pixel counts, so HFW and orientation are left as they
        /// are.
        /// </summary>
        private void RefreshLayerAfterResolutionChanged()
        {
            UpdateTileLayerPixelSize();
            UpdateCorrectionAfterResolutionChanged();
        }

        private void UpdateCorrectionAfterFieldOfViewChanged()
        {
            if (DigitalCorrectionEnabled != null && DigitalCorrectionEnabled.Value)
            {
                corrector.UpdateCorrectionAfterMagnificationChanged();
            }
        }

        private void UpdateCorrectionAfterResolutionChanged()
        {
            if (DigitalCorrectionEnabled != null && DigitalCorrectionEnabled.Value)
            {
                corrector.UpdateCorrectionAfterResolutionChanged();
            }
        }

        #endregion
        
        #region Properties

        #region Basic Parameters

        /// <summary>
        /// Tiles stacked vertically overlap by a fraction of one tile height at each of the rows −
        /// 1 seams. Example: 3 rows of 10 µm tiles with overlap 0.1 give 30 − 0.1 × 2 × 10 = 28 µm.
        /// </summary>
        public Length TotalVfw
        {
            get
            {
                return (tileLayer.Rows * tileLayer.TileVfw.ToBaseType()) - (tileLayer.VerticalOverlap * (tileLayer.Rows - 1) * tileLayer.TileVfw.ToBaseType());
            }
        }

        public InstrumentMode InstrumentMode
        {
            get
            {
                return instrumentMode;
            }
        }

        private void OnOpticsParametersChanged()
        {
            // Copying the delegate to a local first means a handler removed after the null check
            // cannot leave a null to invoke; the other raise methods use the same pattern.
            EventHandler eventHandler = OpticsParametersChanged;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        public Angle? ScanRotation
        {
            set
            {
                // Nullable comparison, so a change between null and a value also counts as a
                // change.
                if (acquisitionParameters.ScanRotation != value)
                {
                    acquisitionParameters.ScanRotation = value;
                    OnScanRotationChanged();
                }
            }
            get
            {
                return acquisitionParameters.ScanRotation;
            }
        }

        public event EventHandler ScanRotationChanged;

        private void OnScanRotationChanged()
        {
            // The tile-layer orientation is refreshed before subscribers run, so they see the
            // updated layer.
            UpdateTileLayerOrientation();

            var handler = ScanRotationChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Tile width in meters divided by its pixel count. Example: a 10 µm tile 1024 pixels wide
        /// gives about 9.77 nm per pixel.
        /// </summary>
        public double PixelSize
        {
            get
            {
                return tileLayer.TileHfw.Meters / tileLayer.TilePixelWidth;
            }
        }

        /// <summary>
        /// Same formula as PixelSize, for any tile layer, without needing a model instance.
        /// </summary>
        public static double GetPixelSize(ITileLayer tileLayer)
        {
            return tileLayer.TileHfw.Meters / tileLayer.TilePixelWidth;
        }

        public string DefaultStemDetectorName
        {
            set
            {
                // Changing the name only stores it and raises the event. It neither selects that
                // detector nor applies the stored default contrast and brightness to it;
                // InitializeStemDetectorParameters does that only at construction.
                if (acquisitionParameters.DefaultStemDetectorName != value)
                {
                    acquisitionParameters.DefaultStemDetectorName = value;
                    OnStemDetectorNameChanged();
                }
            }

            get
            {
                return acquisitionParameters.DefaultStemDetectorName;
            }
        }

        public event EventHandler DefaultStemDetectorChanged;

        private void OnStemDetectorNameChanged()
        {
            var handler = DefaultStemDetectorChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Every detector lookup in this class, including the DPC toggling and the microscope read
        /// and write, goes through this property.
        /// </summary>
        public IDictionary<string, IStemDetectorParameters> StemDetectorParameters
        {
            get
            {
                return acquisitionParameters.StemDetectorParameters;
            }
        }
        
        /// <summary>
        ///     <para>
        ///         Gets or sets whether the DPC Mode is enabled or not.
        ///     </para>
        /// </summary>
        public bool IsDpcModeEnabled
        {
            get
            {
                // An unset DPC flag reads as disabled.
                return acquisitionParameters.IsDpcModeEnabled.GetValueOrDefault();
            }

            // No equality check and no event: each assignment stores the value and reapplies the
            // detector locking below.
            set
            {
                acquisitionParameters.IsDpcModeEnabled = value;
                ToggleDpcMode(value); //does not need to differentiate between AdControl and EPU modes ...
            }
        }

        /// <summary>
        /// Enabling locks DF-S as selected and BF-S as deselected, then selects HAADF and makes it
        /// the default detector. HAADF's selection is left unlocked. Each step runs only if that
        /// detector name is present. Disabling unlocks every detector but leaves each selection as
        /// DPC mode set it.
        /// </summary>
        private void ToggleDpcMode(bool isEnabled)
        {
            if(isEnabled)
            {
                IStemDetectorParameters dfsParams;
                if(StemDetectorParameters.TryGetValue(DF_S_DETECTOR_NAME, out dfsParams))
                {
                    dfsParams.IsSelected = true;
                    dfsParams.IsSelectionAllowed = false;
                }

                IStemDetectorParameters bfsParams;
                if(StemDetectorParameters.TryGetValue(BF_S_DETECTOR_NAME, out bfsParams))
                {
                    bfsParams.IsSelected = false;
                    bfsParams.IsSelectionAllowed = false;
                }

                IStemDetectorParameters haafd;
                if(StemDetectorParameters.TryGetValue(HAAFD_DETECTOR_NAME, out haafd))
                {
                    haafd.IsSelected = true;
                    // Going through the property raises DefaultStemDetectorChanged when the
                    // default actually moves to HAADF.
                    DefaultStemDetectorName = HAAFD_DETECTOR_NAME;
                }
            }
            else
            {
                foreach(var detector in StemDetectorParameters.Values)
                {
                    detector.IsSelectionAllowed = true;
                }
            }
        }

        public bool IsDpcModeAvailable
        {
            get
            {
                // Both conditions are required: the DF-S detector must exist on this instrument
                // and the configuration must allow DPC.
                return StemDetectorParameters.ContainsKey(DF_S_DETECTOR_NAME) && TemConfiguration.Current.AllowDpcMode;
            }
        }

        public TimeSpan FrameTime
        {
            get
            {
                // Both nulls throw before the mode check, so a missing dwell time or resolution is
                // reported even when STEM is unavailable.
                if(DwellTime == null)
                {
                    throw new InvalidOperationException(Resources.TileSetModelStem_FrameTime_DwellTimeRequired);
                }

                if (ScanResolution == null)
                {
                    throw new InvalidOperationException(Resources.TileSetModel_ResolutionRequired);
                }

                // Without STEM available, a zero duration is returned instead of calling the
                // backend.
                if (!instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode))
                {
                    return new TimeSpan();
                }

                // The backend returns seconds for the given dwell time and scan size.
                return TimeSpan.FromSeconds(acquisitionStem.GetFrameTime(DwellTime.Value, 
                    new Size(ScanResolution.Value.Width, ScanResolution.Value.Height)));
            }
        }

        public double? CameraLength
        {
            set
            {
                // Tolerance comparison on nullable doubles, so tiny floating-point differences
                // neither overwrite the value nor raise OpticsParametersChanged.
                if (!acquisitionParameters.CameraLength.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.CameraLength = value;
                    OnOpticsParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.CameraLength;
            }
        }

        /// <summary>
        /// Reports two lenses only when both the convergence angle and its range are null; if
        /// either one is set, three lenses are reported. The result type is nullable, but null is
        /// never returned.
        /// </summary>
        public CondenserMode? CondenserMode
        {
            get
            {
                if (acquisitionParameters.BeamConvergenceAngle != null && acquisitionParameters.BeamConvergenceAngleRange != null)
                {
                    return Manager.MicroscopeAbstraction.CondenserMode.ThreeLenses;
                }

                if (acquisitionParameters.BeamConvergenceAngle != null && acquisitionParameters.BeamConvergenceAngleRange == null ||
                    acquisitionParameters.BeamConvergenceAngle == null && acquisitionParameters.BeamConvergenceAngleRange != null)
                {
                    // One thing is defined, the other is not. Should not occur.
                    return Manager.MicroscopeAbstraction.CondenserMode.ThreeLenses;
                }

                return Manager.MicroscopeAbstraction.CondenserMode.TwoLenses;
            }
        }

        public Angle? BeamConvergenceAngle
        {
            get
            {
                return acquisitionParameters.BeamConvergenceAngle;
            }
        }

        public BeamConvergenceAngleRange? BeamConvergenceAngleRange
        {
            get
            {
                return acquisitionParameters.BeamConvergenceAngleRange;
            }
        }

        /// <summary>
        /// Updates angle and range together and raises at most one OpticsParametersChanged, even
        /// when both values changed.
        /// </summary>
        private void SetBeamConvergenceAngleAndRange(Angle? beamConvergenceAngle, BeamConvergenceAngleRange? beamConvergenceAngleRange)
        {
            bool somethingChanged = false;

            if (acquisitionParameters.BeamConvergenceAngle != beamConvergenceAngle)
            {
                acquisitionParameters.BeamConvergenceAngle = beamConvergenceAngle;
                somethingChanged = true;
            }

            if (acquisitionParameters.BeamConvergenceAngleRange != beamConvergenceAngleRange)
            {
                acquisitionParameters.BeamConvergenceAngleRange = beamConvergenceAngleRange;
                somethingChanged = true;
            }

            if (somethingChanged)
            {
                OnOpticsParametersChanged();
            }
        }

        public double? DwellTime
        {
            set
            {
                if (!acquisitionParameters.DwellTime.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.DwellTime = value;
                    OnDwellTimeChanged();
                }
            }

            get
            {
                return acquisitionParameters.DwellTime;
            }
        }

        public event EventHandler DwellTimeChanged;

        private void OnDwellTimeChanged()
        {
            var handler = DwellTimeChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler DetectorParametersChanged;

        private void OnDetectorParametersChanged()
        {
            var handler = DetectorParametersChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public uint? SpotSize
        {
            set
            {
                if (acquisitionParameters.SpotSize != value)
                {
                    acquisitionParameters.SpotSize = value;
                    OnOpticsParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.SpotSize;
            }
        }

        public event EventHandler OpticsParametersChanged;

        #endregion

        #region Focusing Parameters

        /// <summary>
        /// AutoFocus is not offered here, although the getter, the read and write paths and
        /// FillFocusingParameterValues all handle it.
        /// </summary>
        public IEnumerable<FocusMethod> AvailableFocusMethods
        {
            get
            {
                yield return FocusMethod.None;
                yield return FocusMethod.Fixed;
                yield return FocusMethod.Interpolated;
            }
        }

        public FocusMethod FocusMethod
        {
            set
            {
                if (acquisitionParameters.FocusMethod != value)
                {
                    acquisitionParameters.FocusMethod = value;
                    OnFocusingParametersChanged();
                }
            }

            // Reading an unset focus method throws. Every path that tests FocusMethod therefore
            // requires it to be set, including reading and writing microscope state and
            // UpdateZHeight.
            get
            {
                if (acquisitionParameters.FocusMethod != null)
                {
                    return acquisitionParameters.FocusMethod.Value;
                }
                throw new InvalidOperationException(Resources.TileSetModel_FocusMethod_FocusMethodEmpty);
            }
        }

        public double? IntensityFocus
        {
            set
            {
                // Each focusing setter follows the same rule: store the value and raise
                // FocussingParametersChanged only when it differs beyond the tolerance.
                if (!acquisitionParameters.IntensityFocus.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.IntensityFocus = value;
                    OnFocusingParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.IntensityFocus;
            }
        }

        public double? IntensityLens
        {
            set
            {
                // Early-return form of the same compare-then-store rule.
                if (acquisitionParameters.IntensityLens.DoubleEqualsWithDelta(value))
                {
                    return;
                }
                acquisitionParameters.IntensityLens = value;
                OnFocusingParametersChanged();
            }

            get
            {
                return acquisitionParameters.IntensityLens;
            }
        }

        public double? ObjectiveFocus
        {
            set
            {
                if (!acquisitionParameters.ObjectiveFocus.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.ObjectiveFocus = value;
                    OnFocusingParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.ObjectiveFocus;
            }
        }

        public double? ObjectiveExcitation
        {
            set
            {
                if (acquisitionParameters.ObjectiveExcitation.DoubleEqualsWithDelta(value))
                {
                    return;
                }
                acquisitionParameters.ObjectiveExcitation = value;
                OnFocusingParametersChanged();
            }

            get
            {
                return acquisitionParameters.ObjectiveExcitation;
            }
        }

        public double? StageZ
        {
            set
            {
                if (!acquisitionParameters.StageZ.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.StageZ = value;
                    OnFocusingParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.StageZ;
            }
        }

        public int? StageSettlingTime
        {
            set
            {
                // Stored unconditionally, with no comparison and no event.
                acquisitionParameters.StageSettlingTime = value;
            }

            get
            {
                return acquisitionParameters.StageSettlingTime;
            }
        }

        /// <summary>
        /// Exact nullable comparison, since this value is a flag and not a floating-point value.
        /// </summary>
        public bool? AutoFocusFineSearchOnly
        {
            set
            {
                if (acquisitionParameters.AutoFocusFineSearchOnly != value)
                {
                    acquisitionParameters.AutoFocusFineSearchOnly = value;
                    OnFocusingParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.AutoFocusFineSearchOnly;
            }
        }

        public double? AutoFocusCoarseStep
        {
            set
            {
                if (!acquisitionParameters.AutoFocusCoarseStep.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.AutoFocusCoarseStep = value;
                    OnFocusingParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.AutoFocusCoarseStep;
            }
        }

        public double? AutoFocusFineStep
        {
            set
            {
                if (!acquisitionParameters.AutoFocusFineStep.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.AutoFocusFineStep = value;
                    OnFocusingParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.AutoFocusFineStep;
            }
        }

        public int? AutoFocusNumberOfSteps
        {
            set
            {
                if (acquisitionParameters.AutoFocusNumberOfSteps != value)
                {
                    acquisitionParameters.AutoFocusNumberOfSteps = value;
                    OnFocusingParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.AutoFocusNumberOfSteps;
            }
        }

        public double? AutoFocusDwellTime
        {
            set
            {
                if (!acquisitionParameters.AutoFocusDwellTime.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.AutoFocusDwellTime = value;
                    OnFocusingParametersChanged();
                }
            }

            get
            {
                return acquisitionParameters.AutoFocusDwellTime;
            }
        }

        /// <summary>
        /// Stores the focus point on the current stage position.
        /// </summary>
        public void StoreFocusPointAtCurrentStagePosition(int focusPointIndex)
        {
            // Captures the current view position and the live intensity and objective focus. This
            // backend read happens even when the index is already taken.
            var newFocusPoint = new FocusPoint(focusPointIndex,
                                               fovModel.CurrentPosition, 
                                               acquisitionStem.CurrentIntensityFocus,
                                               acquisitionStem.CurrentObjectiveFocus);

            var existingFocusPoint = acquisitionParameters.FocusPoints.Exists(fp => fp.Index == focusPointIndex);
            // An existing point with this index is kept as it is, not overwritten. Adding to the
            // list raises no focusing event from this model.
            if (!existingFocusPoint)
            {
                acquisitionParameters.FocusPoints.Add(newFocusPoint);
            }
        }

        /// <summary>
        /// Remove an existing focus point to the map.
        /// </summary>
        public void RemoveFocusPoint(int focusPointIndex)
        {
            // Looks the point up by index first, so Remove receives a value equal to the stored
            // one. If no point has that index, nothing is removed.
            var focusPoint = GetFocusPoint(focusPointIndex);

            if (acquisitionParameters.FocusPoints != null && focusPoint != null)
            {
                acquisitionParameters.FocusPoints.Remove(focusPoint.Value);
            } 
        }

        /// <summary>
        /// Raised by all focusing setters, the StageZ property-change handler and UpdateZHeight.
        /// </summary>
        public event EventHandler FocussingParametersChanged;

        private void OnFocusingParametersChanged()
        {
            var handler = FocussingParametersChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Other Acquisition Parameters

        public bool? DigitalCorrectionEnabled
        {
            set
            {
                if (acquisitionParameters.DigitalCorrectionEnabled != value)
                {
                    acquisitionParameters.DigitalCorrectionEnabled = value;
                    OnDigitalCorrectionEnabledChanged();
                }
            }

            get
            {
                return acquisitionParameters.DigitalCorrectionEnabled;
            }
        }

        /// <summary>
        /// Setting DigitalCorrectionEnabled to null is not allowed: the setter stores the null
        /// first, and this method then throws.
        /// </summary>
        private void OnDigitalCorrectionEnabledChanged()
        {
            if (DigitalCorrectionEnabled == null)
            {
                throw new InvalidOperationException(Resources.TileSetModel_DigitalCorrectionEnabledRequired);
            }

            // The tile-set correction is applied or reset before subscribers are notified, so they
            // observe the new correction state.
            if (DigitalCorrectionEnabled.Value)
            {
                corrector.ApplyCorrectionToTileSet();
            }
            else
            {
                corrector.ResetTileSetCorrection();
            }
            EventHandler eventHandler = DigitalCorrectionEnabledChanged;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        public event EventHandler DigitalCorrectionEnabledChanged;


        /// <summary>
        /// Stores the flag with no event. The analytics dataset handler also writes through this
        /// setter.
        /// </summary>
        public bool? EdsAcquisitionEnabled
        {
            set
            {
                if (acquisitionParameters.EdsAcquisitionEnabled != value)
                {
                    acquisitionParameters.EdsAcquisitionEnabled = value;
                }
            }

            get
            {
                return acquisitionParameters.EdsAcquisitionEnabled;
            }
        }
        
        /// <summary>
        /// Stored with no event and no effect on the tile layer.
        /// </summary>
        public bool? TilingCorrectionEnabled
        {
            set
            {
                if (acquisitionParameters.TilingCorrectionEnabled != value)
                {
                    acquisitionParameters.TilingCorrectionEnabled =  value;
                }
            }

            get
            {
                return acquisitionParameters.TilingCorrectionEnabled;
            }
        }

        public MagnificationModeStem? StemMagnificationMode
        {
            set
            {
                if (acquisitionParameters.StemMagnificationMode != value)
                {
                    // Three notifications fire in order. The mode event comes first, then the
                    // magnification event, then the field-of-view event. The last one rebuilds
                    // tile HFW and orientation from a context that includes the new mode.
                    acquisitionParameters.StemMagnificationMode = value;
                    OnStemMagnificationModeChanged();
                    OnStemMagnificationChanged();
                    OnScanFieldOfViewChanged();
                }
            }

            get
            {
                return acquisitionParameters.StemMagnificationMode;
            }
        }

        private void OnStemMagnificationModeChanged()
        {
            var handler = StemMagnificationModeChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler StemMagnificationModeChanged;

        public double? ScanFieldOfView
        {
            set
            {
                // Magnification listeners are notified before the tile layer is refreshed by
                // OnScanFieldOfViewChanged.
                if (!acquisitionParameters.ScanFieldOfView.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.ScanFieldOfView = value;
                    OnStemMagnificationChanged();
                    OnScanFieldOfViewChanged();
                }
            }

            get
            {
                return acquisitionParameters.ScanFieldOfView;
            }
        }

        private void OnScanFieldOfViewChanged()
        {       
            // The tile layer and the correction are refreshed before subscribers are notified.
            RefreshLayerAfterFovChanged();

            var handler = ScanFieldOfViewChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler StemMagnificationChanged;

        public double? StemMagnification
        {
            get
            {
                // Derived purely from the field of view, so it is null whenever the field of view
                // is null.
                return ScanFieldOfView == null ? null : (double?) FovContextStem.CalculateStemMagnification(ScanFieldOfView.Value);
            }
        }

        private void OnStemMagnificationChanged()
        {
            var handler = StemMagnificationChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void UpdateTileLayerHfw()
        {
            // The context is built from the stored parameters, so the new mode or field of view
            // must already be stored when this runs. Unlike the orientation update, this call is
            // not guarded by mode availability and always queries the backend.
            FovContextStem fovContext = new FovContextStem(acquisitionParameters);
            FieldSize fovSize = acquisitionStem.GetViewSize(fovContext);

            tileLayer.TileHfw = fovSize.Width.ToPluginType();
        }

        private void UpdateTileLayerOrientation()
        {
            // When STEM is unavailable, the layer keeps its previous orientation.
            if (instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode))
            {
                FovContextStem fovContext = new FovContextStem(acquisitionParameters);
                Angle fovOrientation = acquisitionStem.GetViewOrientation(fovContext);

                tileLayer.ScanRotation = fovOrientation.ToPluginType();
            }
        }

        public event EventHandler ScanFieldOfViewChanged;

        public ScanResolution? ScanResolution
        {
            set
            {
                // Nullable comparison. A change refreshes the tile pixel size and the correction
                // before the event fires.
                if (acquisitionParameters.Resolution != value)
                {
                    acquisitionParameters.Resolution = value;

                    OnScanResolutionChanged();
                }
            }

            get
            {
                return acquisitionParameters.Resolution;
            }
        }

        private void OnScanResolutionChanged()
        {
            RefreshLayerAfterResolutionChanged();

            var handler = ScanResolutionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler ScanResolutionChanged;

        public double? FinalStageAngle
        {
            set
            {
                // Stored with no event.
                if (!acquisitionParameters.FinalStageAngle.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.FinalStageAngle = value;
                }
            }

            get
            {
                return acquisitionParameters.FinalStageAngle;
            }
        }

        /// <summary>
        /// Exposes the parameters' MaximumZMoveDeviationFromExpectation under this name. The setter
        /// raises no event.
        /// </summary>
        public double? MaximumZHeightDeviation
        {
            get
            {
                return acquisitionParameters.MaximumZMoveDeviationFromExpectation;
            }

            set
            {
                if (!acquisitionParameters.MaximumZMoveDeviationFromExpectation.DoubleEqualsWithDelta(value))
                {
                    acquisitionParameters.MaximumZMoveDeviationFromExpectation = value;
                }
            }
        }

        /// <summary>
        /// Sets the size of a pixel in the tile layer given the resolution from the 
        /// acquisitionParameters.
        /// </summary>
        private void UpdateTileLayerPixelSize()
        {
            if (!acquisitionParameters.Resolution.HasValue)
            {
                // ArgumentNullException is thrown with the parameters object as the parameter
                // name, because the missing value lives inside it.
                throw new ArgumentNullException("acquisitionParameters", Resources.TileSetModel_ResolutionRequired);
            }

            tileLayer.SetScanResolution(
                acquisitionParameters.Resolution.Value.Width, 
                acquisitionParameters.Resolution.Value.Height);
        }

        /// <summary>
        ///     <para>
        ///         Gets the focus point at the specific index
        ///     </para>
        /// </summary>
        /// <param name="focusPointIndex">
        ///     <para> The index of the focus point</para>
        /// </param>
        /// <returns>
        ///     <para> The focus point</para>
        /// </returns>
        public FocusPoint? GetFocusPoint(int focusPointIndex)
        {
            FocusPoint? focusPointReturned = null;

            // A null or empty list leaves the result null without a search.
            if (acquisitionParameters.FocusPoints != null && acquisitionParameters.FocusPoints.Any())
            {
                // FocusPoint is a value type, so FirstOrDefault returns a default FocusPoint when
                // nothing matches, and the nullable result then holds a value.
                focusPointReturned = acquisitionParameters.FocusPoints.FirstOrDefault(fp => fp.Index == focusPointIndex);
            }

            // Turns the not-found default back into null. A stored point whose fields all equal
            // the default is therefore also reported as missing. When the result is already null,
            // Equals returns false and the null is kept.
            if (focusPointReturned.Equals(default(FocusPoint)))
            {
                focusPointReturned = null;
            }

            return focusPointReturned;
        }

        #endregion

        #endregion

        #region Microscope State Update
        
        #region Read from microscope

        public void ReadFromMicroscopeState()
        {
            // Throws before any value changes when the configured instrument mode is not STEM.
            ThrowIfInWrongInstrumentMode();

            // Each step assigns through this model's setters, so every changed value raises its
            // usual event and the tile-layer refreshes.
            ReadBasicParamsFromMicroscopeState();
            ReadOpticsParamsFromMicroscopeState();
            ReadDetectorParamsFromMicroscopeState();
            ReadFocusingParamsFromMicroscopeState();

            // Runs last, after focusing values are read, so StageZ reflects the stage's current
            // height.
            UpdateZHeight();
        }

        private void ReadBasicParamsFromMicroscopeState()
        {
            // Assigning the magnification mode triggers a tile-layer refresh that still uses the
            // old field of view. The field-of-view assignment just below refreshes it again.
            if (acquisitionStem != null)
            {
                //Update ViewSize according to the magnification mode and the current stem scan parameters
                StemMagnificationMode = acquisitionStem.CurrentMagnificationModeStem;
                // The context is built from live microscope values rather than the stored
                // parameters, because the stored field of view is not updated yet.
                var fovContext = new FovContextStem(acquisitionStem.CurrentMagnificationModeStem, acquisitionStem.CurrentFullScanFieldOfView, acquisitionStem.CurrentScanRotation);
                // The view width in meters, as the backend derives it from the full-scan context,
                // becomes the stored field of view.
                ScanFieldOfView = acquisitionStem.GetViewSize(fovContext).Width.Meters;

                ScanRotation = acquisitionStem.CurrentScanRotation;
            }
        }

        private void ReadOpticsParamsFromMicroscopeState()
        {
            if (acquisitionStem != null)
            {
                SpotSize = acquisitionStem.CurrentSpotSize;
                CameraLength = acquisitionStem.CurrentCameraLength;

                // In a two-lens configuration both values are cleared, so CondenserMode then
                // reports TwoLenses.
                if (instrumentConfigurationModel.CondenserMode == Manager.MicroscopeAbstraction.CondenserMode.ThreeLenses)
                {
                    SetBeamConvergenceAngleAndRange(acquisitionStem.CurrentBeamConvergenceAngle, acquisitionStem.CurrentBeamConvergenceAngleRange);
                }
                else
                {
                    SetBeamConvergenceAngleAndRange(null, null);
                }
            }
            else
            {
                // Without a backend, the optics values are cleared rather than left stale.
                SpotSize = null;
                CameraLength = null;
                SetBeamConvergenceAngleAndRange(null, null);
            }
        }

        private void ReadDetectorParamsFromMicroscopeState()
        {
            if (acquisitionStem != null)
            {
                // Only detectors already in the dictionary are refreshed; newly available detector
                // names are not added here.
                foreach (KeyValuePair<string, IStemDetectorParameters> stemDetectorParameterPair in StemDetectorParameters)
                {
                    stemDetectorParameterPair.Value.Contrast = acquisitionStem.GetContrast(stemDetectorParameterPair.Key);
                    stemDetectorParameterPair.Value.Brightness = acquisitionStem.GetBrightness(stemDetectorParameterPair.Key);
                    // Segment names come from a fresh parameters object fetched from the backend
                    // for each detector.
                    stemDetectorParameterPair.Value.SegmentNames = acquisitionStem.GetStemDetectorParameters(stemDetectorParameterPair.Key).SegmentNames;
                }
            }
        }

        /// <summary>
        ///     <para>
        ///         Reads the specific focus parameter from the microscope's state
        ///     </para>
        /// </summary>
        public void ReadFocusingParamsFromMicroscopeState()
        {
            // Skip reading focus parameters if focus method is none or autofocus
            if ((FocusMethod == FocusMethod.None) || 
                (FocusMethod == FocusMethod.AutoFocus))
            {
                // An unset focus method throws before this check, because the getter rejects null.
                return;
            }

            if (acquisitionStem != null)
            {
                IntensityFocus = acquisitionStem.CurrentIntensityFocus;
                IntensityLens = acquisitionStem.CurrentIntensityLens;
                ObjectiveFocus = acquisitionStem.CurrentObjectiveFocus;
                ObjectiveExcitation = acquisitionStem.CurrentObjectiveExcitation;
            }
            else
            {
                // Without a backend, the focus values are cleared so stale settings are not kept.
                IntensityFocus = null;
                IntensityLens = null;
                ObjectiveFocus = null;
                ObjectiveExcitation = null;
            }
        }

        #endregion

        #region Writing to Microscope

        public void WriteToMicroscopeState()
        {
            if (acquisitionStem == null)
            {
                // Without a backend, the method returns silently and the instrument-mode check is
                // not reached.
                return;
            }

            ThrowIfInWrongInstrumentMode();

            // Detector settings go first, then stage Z, then optics and focus.
            WriteDetectorAcqParamsToMicroscopeState();
            WriteStageAcqParamsToMicroscopeState();
            WriteOpticsAcqParamsToMicroscopeState();

            // Re-reads the view orientation from the backend after the writes so the tile layer
            // matches.
            UpdateTileLayerOrientation();
        }

        private void WriteStageAcqParamsToMicroscopeState()
        {
            // AutoFocus counts here as well, so its stored Z is applied before autofocusing.
            if (FocusMethod != FocusMethod.None && StageZ != null)
            {
                // Only Z is given; the null X and Y leave those axes unchanged.
                stage.MoveTo(new Position(null, null, StageZ.Value));
            }	
        }

        private void WriteDetectorAcqParamsToMicroscopeState()
        {
            // Only selected detectors are written. Contrast and brightness are each skipped
            // individually when null.
            IEnumerable<KeyValuePair<string, IStemDetectorParameters>> selectedDetectors = StemDetectorParameters.Where(detector => detector.Value.IsSelected);
            foreach (KeyValuePair<string, IStemDetectorParameters> selectedDetector in selectedDetectors)
            {
                if(selectedDetector.Value.Contrast != null)
                {
                    acquisitionStem.SetContrast(selectedDetector.Key, selectedDetector.Value.Contrast.Value);
                }

                if(selectedDetector.Value.Brightness != null)
                {
                    acquisitionStem.SetBrightness(selectedDetector.Key, selectedDetector.Value.Brightness.Value);
                }
            }
        }

        private void WriteOpticsAcqParamsToMicroscopeState()
        {
            // A fresh parameters object carries only the fields filled below; anything left unset
            // keeps its default.
            var acquisitionParametersStem =  new AcquisitionParametersStem();

            FillBasicParameterValues(acquisitionParametersStem);
            FillOpticsParameterValues(acquisitionParametersStem);
            FillFocusingParameterValues(acquisitionParametersStem);

            // The meaning of the false argument is defined by the backend and is not shown here.
            acquisitionStem.SetOpticsAndNormalize(acquisitionParametersStem, false);

            // For Fixed and Interpolated focus, a lens or excitation value that was never stored
            // is filled from the backend after the write. It goes through the setter, so a
            // focusing event follows.
            if (IntensityLens == null && FocusMethod != FocusMethod.None && FocusMethod != FocusMethod.AutoFocus)
            {
                double value = acquisitionStem.CurrentIntensityLens;
                IntensityLens = value;
            }
            if (ObjectiveExcitation == null && FocusMethod != FocusMethod.None && FocusMethod != FocusMethod.AutoFocus)
            {
                double value = acquisitionStem.CurrentObjectiveExcitation;
                ObjectiveExcitation = value;
            }
        }

        private void FillBasicParameterValues(AcquisitionParametersStem acquisitionParametersStem)
        {
            acquisitionParametersStem.DefaultStemDetectorName = DefaultStemDetectorName;
            acquisitionParametersStem.StemMagnificationMode = StemMagnificationMode;
            acquisitionParametersStem.ScanFieldOfView = ScanFieldOfView;
            acquisitionParametersStem.ScanRotation = ScanRotation;
        }

        private void FillOpticsParameterValues(AcquisitionParametersStem acquisitionParametersStem)
        {
            acquisitionParametersStem.SpotSize = SpotSize;
            acquisitionParametersStem.CameraLength = CameraLength;
            // In a two-lens configuration, the convergence angle and range stay unset on the
            // outgoing object.
            if (instrumentConfigurationModel.CondenserMode == Manager.MicroscopeAbstraction.CondenserMode.ThreeLenses)
            {
                acquisitionParametersStem.BeamConvergenceAngle = BeamConvergenceAngle;
                acquisitionParametersStem.BeamConvergenceAngleRange = BeamConvergenceAngleRange;
            }
        }

        private void FillFocusingParameterValues(AcquisitionParametersStem acquisitionParametersStem)
        {
            // Sets which focus values are sent. None sends no focus values and no Z. Fixed and
            // Interpolated send intensity focus, objective focus and Z. AutoFocus sends only Z,
            // leaving the focus values to the autofocus run.
            switch (FocusMethod)
            {
                case FocusMethod.None:
                    acquisitionParametersStem.IntensityFocus = null;
                    acquisitionParametersStem.ObjectiveFocus = null;
                    acquisitionParametersStem.StageZ = null;
                    break;
                case FocusMethod.Fixed:
                case FocusMethod.Interpolated:
                    acquisitionParametersStem.IntensityFocus = IntensityFocus;
                    acquisitionParametersStem.ObjectiveFocus = ObjectiveFocus;
                    acquisitionParametersStem.StageZ = StageZ;
                    break;
                case FocusMethod.AutoFocus:
                    acquisitionParametersStem.IntensityFocus = null;
                    acquisitionParametersStem.ObjectiveFocus = null;
                    acquisitionParametersStem.StageZ = StageZ;
                    break;
                default:
                    // Any focus method outside these four cases throws ArgumentException.
                    throw new ArgumentException(string.Format(Resources.TileSetModel_FocusMethod_FocusMethodIsUnknown, FocusMethod));
            }
        }

        #endregion

        #endregion

        #region Instrument mode

        private void ThrowIfInWrongInstrumentMode()
        {
            // Tests the configuration's current mode, which is stricter than the availability
            // checks used elsewhere.
            if (instrumentConfigurationModel.InstrumentMode != InstrumentMode.Stem)
            {
                throw new ArgumentException(string.Format(Resources.TileSetModel_ThrowIfInWrongInstrumentMode_MicroscopeIsNotInInstrumentMode, "STEM", "STEM"));
            }
        }

        #endregion

        #region Available Enumerations

        public IEnumerable<string> CurrentAvailableStemDetectorNames
        {
            get
            {
                // With STEM unavailable, an empty list is returned instead of querying the
                // backend; the other availability-guarded members below do the same.
                return instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode) ? acquisitionStem.CurrentAvailableStemDetectorNames : new List<string>(0);
            }
        }

        public void GetDwellTimeMinMax(out double min, out double max)
        {
            // Both outputs start at zero so callers get zeros when STEM is unavailable.
            min = 0;
            max = 0;

            if (instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode))
            {
                acquisitionStem.GetDwellTimeMinMax(out min, out max);
            }
        }

        public double GetMaximumFullScanFieldOfView(MagnificationModeStem magnificationModeStem)
        {
            // Zero is the fallback when STEM is unavailable.
            return instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode) ? acquisitionStem.GetMaximumFullScanFieldOfView(magnificationModeStem) : 0;
        }  
        
        public double GetMinimumFullScanFieldOfView(MagnificationModeStem magnificationModeStem)
        {
            return instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode) ? acquisitionStem.GetMinimumFullScanFieldOfView(magnificationModeStem) : 0;
        }

        public IEnumerable<MagnificationModeStem> AvailableMagnificationModeStems
        {
            get
            {
                return instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode) ? acquisitionStem.AvailableMagnificationModeStems : new List<MagnificationModeStem>(0);
            }
        }
        #endregion

        #region ITileSetModelStem Members
        public Guid? MaskSelected
        {
            get
            {
                return acquisitionParameters.MaskSelected;
            }

            set
            {
                // Stored only on change, with no event.
                if (acquisitionParameters.MaskSelected != value)
                {
                    acquisitionParameters.MaskSelected = value;
                }
            }
        }
        #endregion

        public IEnumerable<uint> AvailableSpotSizes
        {
            get
            {
                return instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode)
                    ? acquisitionStem.CurrentAvailableSpotSizes
                    : new List<uint>(0);
            }
        }

        public IEnumerable<ScanResolution> AvailableResolutions
        {
            get
            {
                return instrumentConfigurationModel.IsInstrumentModeAvailable(instrumentMode)
                    ? acquisitionStem.GetSupportedResolutions()
                    : new List<ScanResolution>(0);
            }
        }

        public IAutoFunctionsContainer AutoFunctionsContainer
        {
            get
            {
                return autoFunctionsContainer;
            }
        }

        public void UpdateAcquisitionParameters(IAcquisitionParameters acqParams)
        {
            // The cast uses as, so an argument that is not AcquisitionParametersStem reaches
            // CopyFrom as null. The copy bypasses this model's setters, so no tile-layer refresh
            // runs directly from here.
            acquisitionParameters.CopyFrom(acqParams as AcquisitionParametersStem);
        }

        public void UpdateZHeight()
        {
            // Looks for the first auto-function of type AutoFocus. If there is none, the ?. chain
            // yields null and the mode falls back to None.
            AutoFunctionMode autofocusMode = (AutoFunctionMode?)AutoFunctionsContainer
                                                    .AutoFunctions
                                                    .FirstOrDefault(af => af.Definition.Type == AutoFunctionType.AutoFocus)?
                                                    .Settings
                                                    .Mode ?? AutoFunctionMode.None;
            // Both must be off for the update to be skipped. Example: FocusMethod None with the
            // autofocus mode set to anything other than None still refreshes Z.
            bool autofocusDisabled = FocusMethod == FocusMethod.None && autofocusMode == AutoFunctionMode.None;

            // No need to update Z height if autofocus is disabled as the stage state did not changed
            if (autofocusDisabled)
            {
                return;
            }

            // With no stage, StageZ becomes null.
            StageZ = stage?.StageZ;

            // Raised even when the StageZ setter already raised it, so listeners are told at least
            // once per call.
            OnFocusingParametersChanged(); 
        }

        #region Private Members

        /// <summary>
        /// These names must match the keys in StemDetectorParameters exactly, or the DPC toggling
        /// silently skips that detector.
        /// </summary>
        private const string BF_S_DETECTOR_NAME = "BF-S";
        private const string DF_S_DETECTOR_NAME = "DF-S";
        private const string HAAFD_DETECTOR_NAME = "HAADF";

        #endregion

        #region Fields
        /// <summary>
        /// The parameters object is the single backing store for nearly every property of this
        /// model.
        /// </summary>
        private readonly IAcquisitionParametersStem acquisitionParameters;
        private readonly IDigitalCorrectionModel corrector;
        private readonly IInstrumentConfigurationModel instrumentConfigurationModel;
        private readonly IAcquisitionStem acquisitionStem;
        private readonly IStage stage;
        private readonly IFovModel fovModel;
        private readonly ITileLayer tileLayer;
        /// <summary>
        /// Built once in the constructor over the same parameters object.
        /// </summary>
        private readonly IAutoFunctionsContainer autoFunctionsContainer;
        /// <summary>
        /// Always InstrumentMode.Stem; it decides whether availability-guarded members query the
        /// backend.
        /// </summary>
        private readonly InstrumentMode instrumentMode;

        #endregion
        
        #region IUnregisterable Members

        public void UnregisterEvents()
        {
            // Removes the handler only from entries currently in the dictionary, mirroring
            // RegisterStemDetectorEvents.
            foreach (var stemDetectorParametersPair in StemDetectorParameters)
            {
                stemDetectorParametersPair.Value.PropertyChanged -= StemDetectorParameters_PropertyChanged;
            }

            // The analytics handler is removed only when analytics is available at this point,
            // matching the constructor's condition.
            if (tileLayer.IsAnalyticsAvailable())
            {
                tileLayer.GetAnalyticsDataset().IsAcquisitionEnabledChanged -= OnIsAcquisitionEnabledChanged;
            }
        }

        #endregion
    }
}
