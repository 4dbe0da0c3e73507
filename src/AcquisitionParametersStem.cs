/*
 * Holds one set of STEM acquisition settings as nullable fields, where null means the value is not
 * defined, and stores them with DataContractSerializer under fixed member names. Besides the
 * setters, values come from three places: DeriveValuesFrom reads a microscope preset and converts
 * detector gain and offset through the microscope, CopyFrom and SetDefaults copy another STEM
 * instance, and deserialization followed by OnDeserialized migrates older stored data. The default
 * detector's contrast and brightness live both in their own fields and in that detector's
 * dictionary entry, and the setters keep the two in step. Clear and CopyFrom write fields directly
 * and raise no property-change notifications.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;

using Rendario.Applications.Common.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.SharedObjects;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

#pragma warning disable CS0612

/// <summary>
/// Acquisition parameters for STEM imaging.
/// </summary>
[DataContract(Name = "StemAcquisitionParameters", IsReference = true)]
[KnownType(typeof(DefaultSnapshotAcquisitionParametersStem))]
[KnownType(typeof(StemDetectorParameters))]
public class AcquisitionParametersStem : AcquisitionParametersBase, IAcquisitionParametersStem, IAutoFunctionsCommonLists, IAutoFocusParametersStem, IAutoEucentricParameters
{
    #region Constructors

    /// <summary>
    /// DataContractSerializer creates deserialized instances without running this constructor or
    /// any field initializer, so those instances depend on the stored data and on OnDeserialized
    /// for their starting values.
    /// </summary>
    public AcquisitionParametersStem()
    {
    }

    #endregion

    #region General settings

    /// <summary>Default stage settling time in milliseconds</summary>
    public const int DefaultStageSettlingTime = 0;

    /// <summary>
    /// New instances record the current version here. A deserialized instance carries the stored
    /// version only until OnDeserialized overwrites it, so after loading, Version reports the
    /// current version rather than the stored one.
    /// </summary>
    [DataMember]
    private System.Version version = VersionCompatibility.CurrentVersion;

    /// <summary>
    /// Version of the object at the moment of serialization
    /// </summary>
    internal Version Version => this.version;

    /// <summary>
    /// Deserialize callback, runs after a new instance is created through deserialization
    /// </summary>
    /// <param name="context"></param>
    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
    {
        // Deserializing a old version object, apply migrations where necessary
        if (this.version < new Version(3, 2))
        {
            // The checks below are cumulative, so one object can pass through several blocks. An
            // object stored at 3.10 skips the 3.2 and 3.4 blocks, because minor 10 is not below 2
            // or 4, and then runs the 3.12, 3.14, 3.18 and 3.22 blocks in that order. Data older
            // than 3.2 loses its alignment and lens focus values, and its focus method becomes
            // None.
            this.alignmentCorrection = null;

            // The global-qualified name is needed because inside this class FocusMethod resolves
            // to the nullable property, whose type differs from the enum, so an unqualified name
            // would not reach the enum value.
            this.focusMethod = global::Rendario.Applications.Perseus.Plugin.TEM.Manager.FocusMethod.None;
            this.intensityFocus = null;
            this.objectiveFocus = null;
            this.objectiveExcitation = null;
            this.intensityLens = null;
            this.stageZ = null;
        }
        if (this.version < new Version(3, 4))
        {
            // Field initializers do not run on deserialization, so a field missing from older data
            // would stay null. Each block gives such a field a usable empty or default value.
            this.focusPoints = new List<FocusPoint>();
        }
        if (this.version < new Version(3, 12))
        {
            // Default stage settling time in milliseconds
            this.stageSettlingTime = DefaultStageSettlingTime;
        }
        if (this.version < new Version(3, 14))
        {
            // Data stored before 3.14 starts with empty auto-function and selected-tile lists.
            this.autoFunctions = new List<IAutoFunction>();
            this.autoFunctionSelectedTileLists = new List<ISelectedTileList>();
        }

        if (this.version < new Version(3, 18))
        {
            // Data stored before 3.18 receives the default Z deviation tolerance and a new
            // template settings object.
            this.maximumZMoveDeviationFromExpectation = maximumZHeightDeviationDefaultValue;
            this.autoFunctionTemplatesSettings = new AutoFunctionTemplatesSettings();
        }

        if (this.version < new Version(3, 22))
        {
            // Without this block, data stored before 3.22 would keep a null dictionary, and
            // SelectedStemDetectors, the default-detector setters and
            // IsMultiSegmentDetectorSelected would then fail on it.
            this.stemDetectorParameters = new Dictionary<string, IStemDetectorParameters>();
        }
        // The version is stamped last, after every migration has run, so that the next
        // serialization writes the current version and the migrations are not applied again.
        this.version = VersionCompatibility.CurrentVersion;
    }

    [DataMember]
    private Nullable<MagnificationModeStem> stemMagnificationMode;

    /// <summary>
    /// The stored name differs from the field name. Renaming the field is harmless, but changing
    /// the Name would stop older stored data from loading into this field.
    /// </summary>
    [DataMember(Name = "fieldOfView")]
    private Nullable<double> scanFieldOfView;

    [DataMember]
    private Nullable<ScanResolution> resolution;

    [DataMember]
    private Nullable<int> bitDepth;

    /// <summary>
    /// Dictionary with STEM detector parameters.
    /// Key is name of detector defined in the preset.
    /// </summary>
    public IDictionary<string, IStemDetectorParameters> StemDetectorParameters
    {
        // Returns the live dictionary, not a copy, so edits made through it change this instance.
        // Clear and CopyFrom replace the dictionary object, so a reference held from before either
        // call no longer belongs to this instance.
        get { return this.stemDetectorParameters; }
    }

    /// <summary>
    /// List with selected STEM detector names from the preset. Selected detectors are visible
    /// in StemDetectorParameters dictionary with parameter IsSelected set to true. Default detector name
    /// always comes at the beginning of this list.
    /// </summary>
    public IList<string> SelectedStemDetectors
    {
        get
        {
            // A new list is built on every read, so changing the returned list has no effect on
            // the detector state.
            List<string> result = new List<string>();
            if (this.defaultStemDetectorName != null)
            {
                // The default name comes first even when it has no entry or its entry is not
                // selected.
                result.Add(this.defaultStemDetectorName);
            }
            // The remaining names follow the dictionary's enumeration order, and the default name
            // is excluded so it is not listed twice. With default "A" and entries A selected, B
            // selected and C not selected, the result is [A, B].
            result.AddRange(this.stemDetectorParameters.Where(x => x.Value.IsSelected && x.Key != this.defaultStemDetectorName).Select(x => x.Key));
            return result;
        }
    }

    /// <summary>
    /// States if the digital correction (BIF, mask) is enabled
    /// </summary>
    public Nullable<bool> DigitalCorrectionEnabled
    {
        get
        {
            return this.digitalCorrectionEnabled;
        }
        set
        {
            if (this.digitalCorrectionEnabled != value)
            {
                this.digitalCorrectionEnabled = value;
                this.OnPropertyChanged(nameof(this.DigitalCorrectionEnabled));
            }
        }
    }

    /// <summary>
    /// States if the tiling correction is enabled for the acquisition
    /// </summary>
    public Nullable<bool> TilingCorrectionEnabled
    {
        get
        {
            return this.tilingCorrectionEnabled;
        }
        set
        {
            if (this.tilingCorrectionEnabled != value)
            {
                this.tilingCorrectionEnabled = value;
                this.OnPropertyChanged(nameof(this.TilingCorrectionEnabled));
            }
        }
    }

    /// <summary>
    /// Specifies type of alignment correction - None, Tilt or Beam.
    /// </summary>
    public Nullable<AlignmentCorrection> AlignmentCorrection
    {
        get
        {
            return this.alignmentCorrection;
        }
        set
        {
            if (this.alignmentCorrection != value)
            {
                this.alignmentCorrection = value;
                // nameof(AlignmentCorrection) yields the same text as
                // nameof(this.AlignmentCorrection), so listeners receive the property name either
                // way.
                this.OnPropertyChanged(nameof(AlignmentCorrection));
            }
        }
    }

    /// <summary>
    /// Scanning resolution - width and height in pixels
    /// </summary>
    public Nullable<ScanResolution> Resolution
    {
        get { return this.resolution; }
        set
        {
            if (this.resolution != value)
            {
                this.resolution = value;
                this.OnPropertyChanged(nameof(this.Resolution));
            }
        }
    }


    /// <summary>Number of bits per pixel to consider whether we're saving 8-bit or 16-bit images.</summary>
    public Nullable<int> BitDepth
    {
        get { return this.bitDepth; }
        set
        {
            if (this.bitDepth != value)
            {
                this.bitDepth = value;
                this.OnPropertyChanged(nameof(this.BitDepth));
            }
        }
    }

    /// <summary>
    /// STEM magnification mode.
    /// </summary>
    public Nullable<MagnificationModeStem> StemMagnificationMode
    {
        get { return this.stemMagnificationMode; }
        set
        {
            if (this.stemMagnificationMode != value)
            {
                this.stemMagnificationMode = value;
                this.OnPropertyChanged(nameof(this.StemMagnificationMode));
            }
        }
    }

    /// <summary>
    /// Scan field of view.
    /// </summary>
    public Nullable<double> ScanFieldOfView
    {
        get { return this.scanFieldOfView; }
        set
        {
            // Unlike most setters here, this one has no equality check, so it raises a
            // notification on every assignment. DwellTime, CameraLength, StageZ, the four lens
            // values, the auto-focus steps and dwell time, and StageSettlingTime behave the same
            // way.
            this.scanFieldOfView = value;
            this.OnPropertyChanged(nameof(this.ScanFieldOfView));
        }
    }

    [DataMember]
    private Nullable<double> dwellTime;

    /// <summary>
    /// Stored under the name "stemDetectorName", which must stay unchanged so older data keeps
    /// loading.
    /// </summary>
    [DataMember(Name = "stemDetectorName")]
    private string defaultStemDetectorName;

    /// <summary>
    /// Name of default STEM detector. Used for UI purposes.
    /// </summary>
    public string DefaultStemDetectorName
    {
        get
        {
            return this.defaultStemDetectorName;
        }
        set
        {
            // Any change, including a change to null, is stored and raises notifications for this
            // property and for SelectedStemDetectors, because that list's first element depends on
            // the default name.
            if (this.defaultStemDetectorName != value)
            {
                this.defaultStemDetectorName = value;
                if (this.defaultStemDetectorName != null
                    && this.stemDetectorParameters.ContainsKey(this.defaultStemDetectorName))
                {
                    // When the new name has an entry, its contrast and brightness are pulled into
                    // the default fields through their setters. Those setters write the same
                    // values back into the entry and raise their own notifications. When the name
                    // has no entry, the previous default contrast and brightness stay as they
                    // were.
                    this.DefaultDetectorContrast = this.stemDetectorParameters[this.defaultStemDetectorName].Contrast;
                    this.DefaultDetectorBrightness = this.stemDetectorParameters[this.defaultStemDetectorName].Brightness;
                }
                this.OnPropertyChanged(nameof(this.DefaultStemDetectorName));
                this.OnPropertyChanged(nameof(this.SelectedStemDetectors));
            }
        }
    }

    /// <summary>
    /// Dwell time for scanning mode (s).
    /// </summary>
    public Nullable<double> DwellTime
    {
        get { return this.dwellTime; }
        set
        {
            this.dwellTime = value;
            this.OnPropertyChanged(nameof(this.DwellTime));
        }
    }

    /// <summary>
    /// The stored names "contrast" and "brightness" differ from the field names and must stay fixed
    /// for older data to load.
    /// </summary>
    [DataMember(Name = "contrast")]
    private Nullable<double> defaultDetectorContrast;

    [DataMember(Name = "brightness")]
    private Nullable<double> defaultDetectorBrightness;

    /// <summary>
    /// Contrast to used for a default detector. Used for UI purposes.
    /// </summary>
    public Nullable<double> DefaultDetectorContrast
    {
        get { return this.defaultDetectorContrast; }
        set
        {
            this.defaultDetectorContrast = value;
            // Mirrors the value into the default detector's entry, changing that object in place,
            // so the field and the dictionary agree. When there is no default name or no matching
            // entry, only the field changes.
            if (this.defaultStemDetectorName != null && this.stemDetectorParameters.ContainsKey(this.defaultStemDetectorName))
            {
                this.stemDetectorParameters[this.defaultStemDetectorName].Contrast = value;
            }
            this.OnPropertyChanged(nameof(this.DefaultDetectorContrast));
        }
    }

    /// <summary>
    /// Brightness to used for a default detector. Used for UI purposes.
    /// </summary>
    public Nullable<double> DefaultDetectorBrightness
    {
        get { return this.defaultDetectorBrightness; }
        set
        {
            this.defaultDetectorBrightness = value;
            // Same mirroring as DefaultDetectorContrast, applied to brightness.
            if (this.defaultStemDetectorName != null && this.stemDetectorParameters.ContainsKey(this.defaultStemDetectorName))
            {
                this.stemDetectorParameters[this.defaultStemDetectorName].Brightness = value;
            }
            this.OnPropertyChanged(nameof(this.DefaultDetectorBrightness));
        }
    }

    /// <summary>
    /// SpotSize
    /// </summary>
    public Nullable<UInt32> SpotSize
    {
        get { return this.spotSize; }
        set
        {
            // Nullable comparison treats null and a value as different, so moving from null to 0
            // counts as a change and raises a notification.
            if (this.spotSize != value)
            {
                this.spotSize = value;
                this.OnPropertyChanged(nameof(this.SpotSize));
            }
        }
    }

    [DataMember]
    private Nullable<UInt32> spotSize;

    /// <summary>
    /// Camera length in m.
    /// </summary>
    public Nullable<double> CameraLength
    {
        get { return this.cameraLength; }
        set
        {
            this.cameraLength = value;
            this.OnPropertyChanged(nameof(this.CameraLength));
        }
    }
    [DataMember]
    private Nullable<double> cameraLength;

    /// <summary>
    /// Beam convergence angle in angular units.
    /// </summary>
    public Nullable<Angle> BeamConvergenceAngle
    {
        get { return this.beamConvergenceAngle; }
        set
        {
            if (this.beamConvergenceAngle != value)
            {
                this.beamConvergenceAngle = value;
                this.OnPropertyChanged(nameof(this.BeamConvergenceAngle));
            }
        }
    }

    [DataMember]
    private Nullable<Angle> beamConvergenceAngle;

    /// <summary>
    /// BeamConvergenceAngle range
    /// </summary>
    public Nullable<BeamConvergenceAngleRange> BeamConvergenceAngleRange
    {
        get { return this.beamConvergenceAngleRange; }
        set
        {
            if (this.beamConvergenceAngleRange != value)
            {
                this.beamConvergenceAngleRange = value;
                this.OnPropertyChanged(nameof(this.BeamConvergenceAngleRange));
            }
        }
    }

    [DataMember]
    private Nullable<BeamConvergenceAngleRange> beamConvergenceAngleRange;

    /// <summary>
    /// STEM image shift X.
    /// </summary>
    public Nullable<double> ImageShiftX
    {
        get { return this.imageShiftX; }
        set
        {
            if (this.imageShiftX != value)
            {
                this.imageShiftX = value;
                this.OnPropertyChanged(nameof(this.ImageShiftX));
            }
        }
    }

    /// <summary>
    /// STEM image shift Y.
    /// </summary>
    public Nullable<double> ImageShiftY
    {
        get { return this.imageShiftY; }
        set
        {
            if (this.imageShiftY != value)
            {
                this.imageShiftY = value;
                this.OnPropertyChanged(nameof(this.ImageShiftY));
            }
        }
    }

    [DataMember]
    private Nullable<double> imageShiftX;

    [DataMember]
    private Nullable<double> imageShiftY;

    /// <summary>
    /// The focus method and intensity focus are stored under the names "focusMethod" and "focus".
    /// These names must stay fixed for older data to load.
    /// </summary>
    [DataMember(Name = "focusMethod")]
    private Nullable<FocusMethod> focusMethod;

    [DataMember(Name = "focus")]
    private Nullable<double> intensityFocus;

    [DataMember]
    private Nullable<double> intensityLens;

    [DataMember]
    private Nullable<double> objectiveFocus;

    [DataMember]
    private Nullable<double> objectiveExcitation;

    [DataMember]
    private Nullable<double> stageZ;

    /// <summary>
    /// Backing fields whose properties appear further down. Each is a DataMember, so renaming one
    /// changes its stored name and older data would no longer fill it.
    /// </summary>
    [DataMember]
    private Nullable<Guid> maskSelected;

    [DataMember]
    private List<FocusPoint> focusPoints;

    [DataMember]
    private Nullable<Angle> scanRotation;

    [DataMember]
    private Nullable<bool> digitalCorrectionEnabled;

    [DataMember]
    private Nullable<bool> tilingCorrectionEnabled;

    [DataMember]
    private Nullable<AlignmentCorrection> alignmentCorrection;

    [DataMember]
    private Nullable<bool> autoFocusFineSearchOnly;

    [DataMember]
    private Nullable<double> autoFocusCoarseStep;

    [DataMember]
    private Nullable<double> autoFocusFineStep;

    [DataMember]
    private Nullable<int> autoFocusNumberOfSteps;

    [DataMember]
    private Nullable<double> autoFocusDwellTime;

    [DataMember]
    private Nullable<bool> autoEucentricEnabled;

    [DataMember]
    private Nullable<double> finalStageAngle;

    [DataMember]
    private Nullable<int> maximumIterations;

    [DataMember]
    private Nullable<double> minimumCrossCorrelationQuality;

    [DataMember]
    private Nullable<int> stageSettlingTime;

    [DataMember]
    private Nullable<double> maximumZMoveDeviationFromExpectation;

    /// <summary>
    /// Unlike the other settings this flag is not nullable, so it has no undefined state, and Clear
    /// sets it to false rather than null.
    /// </summary>
    [DataMember]
    private bool useImageFilteringForEucentric;

    /// <summary>
    /// Scan rotation to be applied.
    /// </summary>
    public Nullable<Angle> ScanRotation
    {
        get
        {
            return this.scanRotation;
        }
        set
        {
            if (this.scanRotation != value)
            {
                this.scanRotation = value;
                this.OnPropertyChanged(nameof(this.ScanRotation));
            }
        }
    }

    [DataMember]
    private Nullable<bool> edsAcquisitionEnabled;

    [DataMember]
    private Nullable<bool> isDpcModeEnabled;

    /// <summary>
    /// Holds which tiling correction was applied after acquisition. It differs from
    /// TilingCorrectionEnabled, which is the requested setting.
    /// </summary>
    [DataMember]
    private TilingCorrection usedTilingCorrection;

    /// <summary>
    /// Specifies if EDS acquisition is enabled.
    /// </summary>
    public Nullable<bool> EdsAcquisitionEnabled
    {
        get { return this.edsAcquisitionEnabled; }
        set
        {
            if (this.edsAcquisitionEnabled != value)
            {
                this.edsAcquisitionEnabled = value;
                this.OnPropertyChanged(nameof(EdsAcquisitionEnabled));
            }
        }
    }

    /// <summary>
    /// Specifies if DPC is enabled.
    /// </summary>
    public Nullable<bool> IsDpcModeEnabled
    {
        get { return this.isDpcModeEnabled; }
        set
        {
            if (this.isDpcModeEnabled != value)
            {
                this.isDpcModeEnabled = value;
                this.OnPropertyChanged(nameof(this.IsDpcModeEnabled));
            }
        }
    }

    /// <summary>
    /// Specifies specific correction that was used (after the acquisition)
    /// </summary>
    public TilingCorrection UsedTilingCorrection
    {
        get { return this.usedTilingCorrection; }
        set
        {
            if (this.usedTilingCorrection != value)
            {
                this.usedTilingCorrection = value;
                this.OnPropertyChanged(nameof(UsedTilingCorrection));
            }
        }
    }

    #region Aberrations Correction

    /// <summary>
    /// Method for focus.
    /// </summary>
    public Nullable<FocusMethod> FocusMethod
    {
        get
        {
            return this.focusMethod;
        }
        set
        {
            if (this.focusMethod != value)
            {
                this.focusMethod = value;
                this.OnPropertyChanged(nameof(this.FocusMethod));
            }
        }
    }

    /// <summary>
    /// Absolute Z stage position in meters, provided in Absolute XYZ model space.
    /// </summary>
    public Nullable<double> StageZ
    {
        get { return this.stageZ; }
        set
        {
            this.stageZ = value;
            this.OnPropertyChanged(nameof(this.StageZ));
        }
    }

    /// <summary>
    /// Selected Mask identifier.
    /// </summary>
    public Nullable<Guid> MaskSelected
    {
        get { return this.maskSelected; }
        set
        {
            if (this.maskSelected != value)
            {
                this.maskSelected = value;
                this.OnPropertyChanged(nameof(this.MaskSelected));
            }
        }
    }

    /// <summary>
    /// The STEM intensity focus.
    /// </summary>
    public Nullable<double> IntensityFocus
    {
        get { return this.intensityFocus; }
        set
        {
            this.intensityFocus = value;
            this.OnPropertyChanged(nameof(this.IntensityFocus));
        }
    }

    /// <summary>
    /// The STEM intensity lens.
    /// </summary>
    public Nullable<double> IntensityLens
    {
        get { return this.intensityLens; }
        set
        {
            this.intensityLens = value;
            this.OnPropertyChanged(nameof(this.IntensityLens));
        }
    }

    /// <summary>
    /// The objective lens focus.
    /// </summary>
    public Nullable<double> ObjectiveFocus
    {
        get { return this.objectiveFocus; }
        set
        {
            this.objectiveFocus = value;
            this.OnPropertyChanged(nameof(this.ObjectiveFocus));
        }
    }

    /// <summary>
    /// The objective lens excitation.
    /// </summary>
    public Nullable<double> ObjectiveExcitation
    {
        get { return this.objectiveExcitation; }
        set
        {
            this.objectiveExcitation = value;
            this.OnPropertyChanged(nameof(this.ObjectiveExcitation));
        }
    }

    /// <summary>
    /// The focus points.
    /// </summary>
    public List<FocusPoint> FocusPoints
    {
        get
        {
            return this.focusPoints;
        }
        set
        {
            if (this.focusPoints != value)
            {
                this.focusPoints = value;
                this.OnPropertyChanged(nameof(this.FocusPoints));
            }
        }
    }
    #endregion

    #region Autofunctions Search Settings

    /// <summary>
    /// Settling time of the stage after each stage move.
    /// </summary>
    public Nullable<int> StageSettlingTime
    {
        get { return this.stageSettlingTime; }
        set
        {
            this.stageSettlingTime = value;
            this.OnPropertyChanged(nameof(this.StageSettlingTime));
        }
    }

    /// <summary>
    /// AutoFocus fine search only.
    /// </summary>
    public Nullable<bool> AutoFocusFineSearchOnly
    {
        get
        {
            return this.autoFocusFineSearchOnly;
        }
        set
        {
            if (this.autoFocusFineSearchOnly != value)
            {
                this.autoFocusFineSearchOnly = value;
                this.OnPropertyChanged(nameof(this.AutoFocusFineSearchOnly));
            }
        }
    }

    /// <summary>
    /// AutoFocus coarse step.
    /// </summary>
    public Nullable<double> AutoFocusCoarseStep
    {
        get { return this.autoFocusCoarseStep; }
        set
        {
            this.autoFocusCoarseStep = value;
            this.OnPropertyChanged(nameof(this.AutoFocusCoarseStep));
        }
    }

    /// <summary>
    /// AutoFocus fine step.
    /// </summary>
    public Nullable<double> AutoFocusFineStep
    {
        get { return this.autoFocusFineStep; }
        set
        {
            this.autoFocusFineStep = value;
            this.OnPropertyChanged(nameof(this.AutoFocusFineStep));
        }
    }

    /// <summary>
    /// AutoFocus number of steps.
    /// </summary>
    public Nullable<int> AutoFocusNumberOfSteps
    {
        get
        {
            return this.autoFocusNumberOfSteps;
        }
        set
        {
            if (this.autoFocusNumberOfSteps != value)
            {
                this.autoFocusNumberOfSteps = value;
                this.OnPropertyChanged(nameof(this.AutoFocusNumberOfSteps));
            }
        }
    }

    /// <summary>
    /// AutoFocus dwell time.
    /// </summary>
    public Nullable<double> AutoFocusDwellTime
    {
        get { return this.autoFocusDwellTime; }
        set
        {
            this.autoFocusDwellTime = value;
            this.OnPropertyChanged(nameof(this.AutoFocusDwellTime));
        }
    }

    #endregion Autofunctions Search Settings

    #region AutoEucentric Search Settings

    /// <summary>
    /// Gets or sets value indicating if AutoEucentric feature is enabled.
    /// </summary>
    public Nullable<bool> AutoEucentricEnabled
    {
        get
        {
            return this.autoEucentricEnabled;
        }
        set
        {
            if (this.autoEucentricEnabled != value)
            {
                this.autoEucentricEnabled = value;
                this.OnPropertyChanged(nameof(this.AutoEucentricEnabled));
            }
        }
    }

    /// <summary>
    /// Gets or sets final stage angle. Used as start stage angle for auto eucentric calibration.
    /// </summary>
    public Nullable<double> FinalStageAngle
    {
        get { return this.finalStageAngle; }
        set
        {
            // object.Equals boxes both nullable values. Two nulls count as equal, and NaN also
            // equals NaN, so assigning NaN over NaN raises no notification. A plain != on two NaN
            // values would report a change.
            if (!object.Equals(this.finalStageAngle, value))
            {
                this.finalStageAngle = value;
                this.OnPropertyChanged(nameof(this.FinalStageAngle));
            }
        }
    }

    /// <summary>
    /// MaximumIterations to be performed.
    /// </summary>
    public Nullable<int> MaximumIterations
    {
        get { return this.maximumIterations; }
        set
        {
            if (this.maximumIterations != value)
            {
                this.maximumIterations = value;
                this.OnPropertyChanged(nameof(this.MaximumIterations));
            }
        }
    }

    /// <summary>
    /// Minimum cross-correlation quality to accept an alignment. Between 0 and 2.
    /// </summary>
    public Nullable<double> MinimumCrossCorrelationQuality
    {
        get { return this.minimumCrossCorrelationQuality; }
        set
        {
            // Same boxed comparison as FinalStageAngle. The summary gives 0 to 2 as the range, but
            // the setter does not check it.
            if (!object.Equals(this.minimumCrossCorrelationQuality, value))
            {
                this.minimumCrossCorrelationQuality = value;
                this.OnPropertyChanged(nameof(this.MinimumCrossCorrelationQuality));
            }
        }
    }

    /// <summary>
    /// Gets or sets height deviation in meters, tolerable for difference between expected Z-axis movement and detected cross-correlated images.
    /// </summary>
    public Nullable<double> MaximumZMoveDeviationFromExpectation
    {
        get { return this.maximumZMoveDeviationFromExpectation; }
        set
        {
            if (!object.Equals(this.maximumZMoveDeviationFromExpectation, value))
            {
                this.maximumZMoveDeviationFromExpectation = value;
                this.OnPropertyChanged(nameof(this.MaximumZMoveDeviationFromExpectation));
            }
        }
    }

    /// <summary>
    /// Change image filtering option for auto eucentric
    /// </summary>
    public bool UseImageFilteringForEucentric
    {
        get { return this.useImageFilteringForEucentric; }
        set
        {
            // For a plain bool, object.Equals gives the same result as !=.
            if (!object.Equals(this.useImageFilteringForEucentric, value))
            {
                this.useImageFilteringForEucentric = value;
                OnPropertyChanged(nameof(this.UseImageFilteringForEucentric));
            }
        }
    }

    #endregion AutoEucentric Search Settings

    #region IAcquisitionParameters methods

    /// <summary>
    /// Resets all properties.
    /// </summary>
    public void Clear()
    {
        // Fields are written directly, so no property-change notifications are raised. Callers
        // that display these values must refresh them on their own.
        this.digitalCorrectionEnabled = null;
        this.alignmentCorrection = null;
        this.stemMagnificationMode = null;
        this.scanFieldOfView = null;
        this.scanRotation = null;
        this.resolution = null;
        this.bitDepth = null;
        this.defaultStemDetectorName = null;
        this.dwellTime = null;
        this.defaultDetectorContrast = null;
        this.defaultDetectorBrightness = null;
        this.spotSize = null;
        this.cameraLength = null;
        this.beamConvergenceAngle = null;
        this.beamConvergenceAngleRange = null;
        this.focusMethod = null;
        this.intensityFocus = null;
        this.intensityLens = null;
        this.objectiveFocus = null;
        this.objectiveExcitation = null;
        this.stageZ = null;
        this.focusPoints = null;
        this.autoFocusFineSearchOnly = null;
        this.autoFocusCoarseStep = null;
        this.autoFocusFineStep = null;
        this.autoFocusNumberOfSteps = null;
        this.autoFocusDwellTime = null;
        this.autoEucentricEnabled = null;
        this.finalStageAngle = null;
        this.maximumIterations = null;
        this.minimumCrossCorrelationQuality = null;
        this.maximumZMoveDeviationFromExpectation = null;
        this.stageSettlingTime = null;
        this.imageShiftX = null;
        this.imageShiftY = null;
        // The detector dictionary is replaced with an empty one rather than set to null, so
        // SelectedStemDetectors and IsMultiSegmentDetectorSelected keep working after a Clear.
        this.stemDetectorParameters = new Dictionary<string, IStemDetectorParameters>();
        // The preset type goes back to Unknown, and the image-filtering flag goes back to false
        // because it cannot be null.
        this.presetType = PresetType.Unknown;
        this.useImageFilteringForEucentric = false;
        this.tilingCorrectionEnabled = null;
        this.edsAcquisitionEnabled = null;
        this.isDpcModeEnabled = null;
        this.usedTilingCorrection = null;
    }

    /// <summary>
    /// Copies parameters from another instance.
    /// </summary>
    /// <param name="iAcquisitionParameters">The source parameters.</param>
    /// <remarks>Shallow copy.</remarks>
    public void CopyFrom(IAcquisitionParameters iAcquisitionParameters)
    {
        // Uses the default copy options, so the lens focus values are copied as well.
        this.CopyFrom(iAcquisitionParameters, AcquisitionParameterCopyOptions.Default);
    }

    /// <summary>
    /// Copies parameters from another instance.
    /// </summary>
    /// <param name="acquisitionParameters">The source parameters.</param>
    /// <param name="options">Additional options for parameters copying.</param>
    /// <remarks>Shallow copy.</remarks>
    public void CopyFrom(IAcquisitionParameters acquisitionParameters, AcquisitionParameterCopyOptions options)
    {
        // These two helper calls run before the type check. Whatever they copy from the source has
        // already happened by the time a source of another type triggers the exception below.
        this.CopyListsFrom(acquisitionParameters as IAutoFunctionsCommonLists);
        this.CopyPresetParametersFrom(acquisitionParameters as IPresetParameters);
        if (acquisitionParameters is AcquisitionParametersStem stemParameters)
        {
            // Most of these values are nullable value types, so assigning them copies the value
            // itself.
            this.digitalCorrectionEnabled = stemParameters.DigitalCorrectionEnabled;
            this.alignmentCorrection = stemParameters.alignmentCorrection;
            this.stemMagnificationMode = stemParameters.StemMagnificationMode;
            this.scanFieldOfView = stemParameters.ScanFieldOfView;
            this.resolution = stemParameters.Resolution;
            this.bitDepth = stemParameters.BitDepth;
            this.dwellTime = stemParameters.DwellTime;
            this.defaultStemDetectorName = stemParameters.DefaultStemDetectorName;
            this.spotSize = stemParameters.SpotSize;
            this.cameraLength = stemParameters.CameraLength;
            this.beamConvergenceAngle = stemParameters.BeamConvergenceAngle;
            this.beamConvergenceAngleRange = stemParameters.BeamConvergenceAngleRange;
            this.scanRotation = stemParameters.ScanRotation;
            // The backing fields are set directly instead of through the setters. This skips
            // mirroring into the dictionary, which is replaced a few lines later with clones of
            // the source entries anyway.
            this.defaultDetectorContrast = stemParameters.DefaultDetectorContrast;
            this.defaultDetectorBrightness = stemParameters.DefaultDetectorBrightness;
            this.focusMethod = stemParameters.FocusMethod;
            // With IgnoreFocus, this instance keeps its own intensity and objective lens values.
            // The focus method, stage Z and focus points are still copied.
            if (!options.IgnoreFocus)
            {
                this.intensityFocus = stemParameters.IntensityFocus;
                this.intensityLens = stemParameters.IntensityLens;
                this.objectiveFocus = stemParameters.ObjectiveFocus;
                this.objectiveExcitation = stemParameters.ObjectiveExcitation;
            }
            this.stageZ = stemParameters.StageZ;
            this.maskSelected = stemParameters.MaskSelected;
            // A new list is made, so adding or removing points on either instance does not affect
            // the other. A null source list stays null.
            this.focusPoints = stemParameters.FocusPoints == null ? null : new List<FocusPoint>(stemParameters.FocusPoints);
            this.autoFocusFineSearchOnly = stemParameters.autoFocusFineSearchOnly;
            this.autoFocusCoarseStep = stemParameters.autoFocusCoarseStep;
            this.autoFocusFineStep = stemParameters.autoFocusFineStep;
            this.autoFocusNumberOfSteps = stemParameters.autoFocusNumberOfSteps;
            this.autoFocusDwellTime = stemParameters.autoFocusDwellTime;
            this.stageSettlingTime = stemParameters.StageSettlingTime;
            this.autoEucentricEnabled = stemParameters.autoEucentricEnabled;
            this.finalStageAngle = stemParameters.finalStageAngle;
            this.maximumIterations = stemParameters.maximumIterations;
            this.minimumCrossCorrelationQuality = stemParameters.minimumCrossCorrelationQuality;
            this.maximumZMoveDeviationFromExpectation = stemParameters.maximumZMoveDeviationFromExpectation;
            this.imageShiftX = stemParameters.ImageShiftX;
            this.imageShiftY = stemParameters.ImageShiftY;
            // Each detector entry is cloned, so editing detector settings on the copy leaves the
            // source untouched. A null source dictionary results in an empty dictionary rather
            // than null.
            this.stemDetectorParameters = new Dictionary<string, IStemDetectorParameters>();
            if (stemParameters.StemDetectorParameters != null)
            {
                foreach (KeyValuePair<string, IStemDetectorParameters> keyValuePair in stemParameters.StemDetectorParameters)
                {
                    this.stemDetectorParameters.Add(keyValuePair.Key, keyValuePair.Value.Clone());
                }
            }
            this.useImageFilteringForEucentric = stemParameters.UseImageFilteringForEucentric;
            this.tilingCorrectionEnabled = stemParameters.TilingCorrectionEnabled;
            this.edsAcquisitionEnabled = stemParameters.EdsAcquisitionEnabled;
            this.isDpcModeEnabled = stemParameters.IsDpcModeEnabled;
            this.usedTilingCorrection = stemParameters.UsedTilingCorrection;
        }
        else
        {
            // Any source that is not this class, including null, ends here.
            throw new InvalidCastException(Resources.AcquisitionParameters_CopyFrom_IncorrectTypeOfAcquisitionParameters);
        }
    }

    /// <summary>
    /// Resets acquisition and leaves setup to 'ready to acquire'.
    /// </summary>
    public void ResetAcquisition()
    {
    }

    /// <summary>
    /// Sets default acquisition parameters.
    /// </summary>
    /// <returns>The default acquisition parameters.</returns>
    public ITemAcquisitionParameters SetDefaults()
    {
        // DefaultTemplateAcquisitionParametersStem goes through the full STEM branch of CopyFrom,
        // so every copied field is replaced with the template's values.
        this.CopyFrom(new DefaultTemplateAcquisitionParametersStem());
        // Returns this same instance, so the call can be chained and DeriveValuesFrom can return
        // it.
        return this;
    }

    /// <summary>
    /// Calculates and deduce values of acquisition parameters from preset.
    /// Method can return either calculated acquisition parameters or acquisition parameters with default or invalid values.
    /// In the last case is the failure value of output parameter 'success' set to false.
    /// </summary>
    /// <param name="preset">Preset of microscope settings.</param>
    /// <param name="microscope">Microscope.</param>
    /// <param name="success">Success of parameters calculation.</param>
    /// <returns>Object with values, non-defined values remain null.</returns>
    public ITemAcquisitionParameters DeriveValuesFrom(MicroscopeSettings preset, IMicroscope microscope, out bool success)
    {
        // The null-conditional chain also covers a null preset. When scan settings, optics or the
        // scanning detector are missing, the instance is reset to defaults and success is false.
        if (preset?.Acquisition?.ScanSettings == null ||
            preset.Optics == null ||
            preset.Acquisition.ScanningDetector == null)
        {
            success = false;
            return this.SetDefaults();
        }

        // A new ScanResolution is built from the preset's width and height.
        this.Resolution = new ScanResolution(preset.Acquisition.ScanSettings.Resolution.Width, preset.Acquisition.ScanSettings.Resolution.Height);

        // A missing spot index defaults to 1. For example, index 5 gives spot size 5, and null
        // gives 1.
        this.SpotSize = (uint)(preset.Optics.SpotIndex ?? 1);

        // Always set focus method to focus by default
        this.FocusMethod = global::Rendario.Applications.Perseus.Plugin.TEM.Manager.FocusMethod.Fixed;

        if (preset.Optics.StemFieldOfView != null)
        {
            // Rounding to 10 decimal places trims floating-point noise from values in meters. For
            // example, 1.23456789e-6 becomes 1.2346e-6.
            this.ScanFieldOfView = Math.Round(preset.Optics.StemFieldOfView.Value, 10);
        }
        // The dwell time is copied without conversion. When the preset lacks a field of view, the
        // previous value stays.
        this.DwellTime = preset.Acquisition.ScanSettings.DwellTime;

        if (preset.Acquisition.ScanningDetector != null)
        {
            // Setting the name first may pull contrast and brightness from an existing entry. The
            // next two lines then overwrite both with values converted from the preset's gain and
            // offset, and those setters write the values back into the entry.
            this.DefaultStemDetectorName = preset.Acquisition.ScanningDetector.Name;
            // A missing gain or offset becomes 0. Otherwise the raw value is converted per
            // detector by the microscope, which must not be null on this path.
            this.DefaultDetectorContrast = preset.Acquisition.ScanningDetector.Gain == null ? 0 : microscope.AcquisitionStem.ToContrast(this.DefaultStemDetectorName, (double)preset.Acquisition.ScanningDetector.Gain);
            this.DefaultDetectorBrightness = preset.Acquisition.ScanningDetector.Offset == null ? 0 : microscope.AcquisitionStem.ToBrightness(this.DefaultStemDetectorName, (double)preset.Acquisition.ScanningDetector.Offset);
        }

        // The camera length is copied as it stands, and it may be null.
        this.CameraLength = preset.Optics.Cameralength;

        // The convergence angle and its range are kept only with the three-lens condenser, and are
        // cleared otherwise.
        this.BeamConvergenceAngle = preset.Optics.BeamConvergence == null || microscope.CondenserLensSystem != CondenserLensSystem.ThreeLenses
            ? null
            : Angle.FromRadians(preset.Optics.BeamConvergence.Value);

        // The range comes from the illumination probe submode and is cleared in the same case as
        // the angle, so the angle and its range are either both kept or both cleared.
        this.BeamConvergenceAngleRange = microscope.CondenserLensSystem == CondenserLensSystem.ThreeLenses
            ? microscope.AcquisitionStem.ToBeamConvergenceAngleRange(preset.Optics.IlluminationProbeSubMode)
            : (BeamConvergenceAngleRange?)null;

        // A null DirectCalibrations makes the expression null, which is not false, so it is
        // skipped. An empty shift is skipped too, and in both cases the previous image shift
        // values stay.
        if (preset.DirectCalibrations?.ImageShift.IsEmpty == false)
        {
            this.ImageShiftX = (double)preset.DirectCalibrations.ImageShift.Width;
            this.ImageShiftY = (double)preset.DirectCalibrations.ImageShift.Height;
        }

        // Only intensity focus and objective focus are cleared. IntensityLens and
        // ObjectiveExcitation keep their previous values.
        this.IntensityFocus = null;
        this.ObjectiveFocus = null;

        // The preset's scan rotation is read as radians.
        this.ScanRotation = Angle.FromRadians(preset.Acquisition.ScanSettings.ScanRotation);

        if (preset.Optics.ProbeMode.HasValue)
        {
            // The magnification mode is set only when a probe mode exists, and it combines the
            // probe mode with the objective lens mode.
            this.StemMagnificationMode = MagnificationModeStemHelper.FromSharedObject(preset.Optics.ProbeMode.Value, preset.Optics.ObjectiveLensMode);
        }

        success = true;
        return this;
    }

    /// <summary>
    /// Makes a deep copy of this instance
    /// </summary>
    /// <returns>A copy of this instance</returns>
    public IAcquisitionParametersStem Clone()
    {
        // The clone copies focus values because the default options are used, and it gets its own
        // cloned detector entries and its own focus point list.
        AcquisitionParametersStem parameters = new AcquisitionParametersStem();
        parameters.CopyFrom(this);
        return parameters;
    }
    #endregion

    /// <summary>
    /// Gets value indicating if any of the selected STEM detectors is of multi-segment type.
    /// </summary>
    /// <returns>True in case of multi-segment detector, false otherwise.</returns>
    public bool IsMultiSegmentDetectorSelected()
    {
        // Only selected entries count. An empty dictionary, or one with nothing selected, returns
        // false.
        return this.stemDetectorParameters.Any(x => x.Value.IsSelected && x.Value.IsMultiSegmentDetector);
    }

    /// <summary>
    /// This initializer runs only for newly constructed instances. Deserialized instances get their
    /// dictionary from the stored data or from the 3.22 migration.
    /// </summary>
    [DataMember]
    private Dictionary<string, IStemDetectorParameters> stemDetectorParameters = new Dictionary<string, IStemDetectorParameters>();

    #endregion
}

#pragma warning restore CS0612
