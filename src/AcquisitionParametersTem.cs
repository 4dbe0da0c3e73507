/*
 * Holds one set of TEM image-acquisition settings (camera, optics, focus, stage and auto-function
 * options) that can be stored with data contracts and bound to through property-change
 * notifications. Most settings are nullable fields where null means "no value". Each public
 * property writes one field and, in most setters, notifies only when the value actually changes.
 * After deserialization, OnDeserialized brings data stored by older versions up to the current
 * layout and then stamps the current version. CopyFrom, Clone and SetDefaults move values between
 * instances by writing the fields directly, and DeriveValuesFrom fills them from a microscope
 * preset checked against what the microscope reports for the preset's camera.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.SharedObjects;
using Maps.Plugins.Interfaces;
using Camera = Rendario.SharedObjects.Camera;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// The contract name "TemAcquisitionParameters" is what appears in stored data, so renaming the
    /// class does not break existing files as long as this Name stays. IsReference keeps object
    /// identity, so an instance referenced twice is written once. KnownType lets
    /// DefaultSnapshotAcquisitionParametersTem be read back where this type is declared.
    /// </summary>
    [DataContract(Name = "TemAcquisitionParameters", IsReference = true)]
    [KnownType(typeof(DefaultSnapshotAcquisitionParametersTem))]
    public class AcquisitionParametersTem : AcquisitionParametersBase, IAcquisitionParametersTemEftem
    {
        #region Static fields

        /// <summary>
        /// These camera defaults are used in three places: the field initializers, the pre-3.2
        /// upgrade in OnDeserialized, and Clear. Changing one value here changes all three.
        /// </summary>
        public const bool CameraDefaultNoiseReduction = false;
        public const int CameraDefaultFramesSummed = 4;
        public const bool CameraDefaultElectronCounting = false;
        public const bool CameraDefaultAlignIntegratedImage = false;
        /// <summary>
        /// Assigned to stageSettlingTime only when upgrading data stored before version 3.12; new
        /// instances and Clear leave that field null instead.
        /// </summary>
        public const int DefaultStageSettlingTime = 0;

        #endregion

        #region Private members

        /// <summary>
        /// The initializer applies only to instances built with new, because the data contract
        /// serializer does not run field initializers or constructors. A deserialized object holds
        /// the stored version until OnDeserialized compares it and then overwrites it.
        /// </summary>
        [DataMember]
        private System.Version version = VersionCompatibility.CurrentVersion;

        /// <summary>
        /// Each private field marked DataMember is written under its own field name, so renaming a
        /// field makes older stored data lose that value.
        /// </summary>
        [DataMember]
        private string cameraName;

        [DataMember]
        private double? exposureTime;

        [DataMember]
        private bool? digitalCorrectionEnabled;

        [DataMember]
        private bool? tilingCorrectionEnabled;

        [DataMember]
        private ScanResolution? resolution;

        [DataMember]
        private int? bitDepth;

        [DataMember]
        private double? magnification;

        [DataMember]
        private MagnificationModeTem? magnificationMode;

        //Beam Brightness
        [DataMember]
        private double? illuminatedArea;

        // Intensity for TecnaiNg
        [DataMember]
        private double? intensity;

        [DataMember]
        private uint? spotSize;

        [DataMember]
        private FocusMethod? focusMethod;

        [DataMember]
        private double? focus;

        [DataMember]
        private double? objectiveExcitation;

        [DataMember]
        private double? defocus;

        [DataMember]
        private double? stageZ;

        [DataMember]
        private Guid? maskSelected;

        [DataMember]
        private ProbeModeTem? probeMode;

        [DataMember]
        private double? imageShiftX;

        [DataMember]
        private double? imageShiftY;

        /// <summary>
        /// Null and empty mean different things here: Clear sets null, the pre-3.4 upgrade sets an
        /// empty list, and CopyFrom keeps a null source as null.
        /// </summary>
        [DataMember]
        private List<FocusPoint> focusPoints;

        /// <summary>
        /// Not nullable, so it always holds a count; a new instance starts at 4, the value of
        /// CameraDefaultFramesSummed.
        /// </summary>
        [DataMember]
        private int cameraFramesSummed = CameraDefaultFramesSummed;
        [DataMember]
        private int? stageSettlingTime;
        [DataMember]
        private double? selectedC2ApertureDiameter;

        [DataMember]
        private bool? autoEucentricEnabled;
        [DataMember]
        private double? finalStageAngle;
        [DataMember]
        private int? maximumIterations;
        [DataMember]
        private double? minimumCrossCorrelationQuality;
        [DataMember]
        private double? desiredDefocus;
        [DataMember]
        private double? iterateToDefocus;
        [DataMember]
        private FocusAdjustmentMethod? autoFocusFocusMethod;
        [DataMember]
        private bool? useAutoStigmate;
        [DataMember]
        private bool? useThreeImageMethod;
        [DataMember]
        private bool useImageFilteringForEucentric;
        [DataMember]
        private bool useImageFilteringForFocus;
        [DataMember]
        private double? maximumZMoveDeviationFromExpectation;
        [DataMember]
        private TilingCorrection usedTilingCorrection;
        [DataMember]
        private AlignmentCorrection? alignmentCorrection;

        #endregion

        #region Ability to work with older versions than the latest

        /// <summary>
        /// Read-only outside the field itself. Once deserialization has finished, it always reports
        /// VersionCompatibility.CurrentVersion, because OnDeserialized overwrites the stored value.
        /// </summary>
        internal Version Version
        {
            get { return version; }
        }

        /// <summary>
        /// These camera flags are plain bools. Their initializers are skipped during
        /// deserialization, so data too old to contain them must be given their defaults by
        /// OnDeserialized.
        /// </summary>
        [DataMember]
        private bool cameraNoiseReduction = CameraDefaultNoiseReduction;

        [DataMember]
        private bool cameraElectronCounting = CameraDefaultElectronCounting;
        [DataMember]
        private bool cameraAlignIntegratedImage = CameraDefaultAlignIntegratedImage;

        /// <summary>
        /// Runs after all data members are read. The version checks are independent ifs, so an
        /// object runs every step newer than its stored version. For example, data stored at 3.3
        /// skips the 3.2 step and then runs the 3.4, 3.12, 3.14 and 3.18 steps, while data stored
        /// at 3.18 or later runs none of them.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Data from before 3.2 carries no camera flags or focus settings. The flags return to
            // their defaults, the focus method becomes None, and the four focus-related values are
            // cleared.
            if (version < new Version(3, 2))
            {
                cameraNoiseReduction = CameraDefaultNoiseReduction;
                cameraFramesSummed = CameraDefaultFramesSummed;
                cameraElectronCounting = CameraDefaultElectronCounting;

                cameraAlignIntegratedImage = CameraDefaultAlignIntegratedImage;
                focusMethod = Manager.FocusMethod.None;
                focus = null;
                objectiveExcitation = null;
                defocus = null;
                stageZ = null;
            }

            if (version < new Version(3, 4))
            {
                // Keeps a stored focus method when present and fills None only when it is null.
                if (focusMethod == null)
                {
                    focusMethod = Manager.FocusMethod.None;
                }

                // Replaces whatever list was read with an empty one, so pre-3.4 data never ends up
                // with a null FocusPoints.
                focusPoints = new List<FocusPoint>();
            }

            if (version < new Version(3, 12))
            {
                stageSettlingTime = DefaultStageSettlingTime;
            }

            if (version < new Version(3, 14))
            {
                // These auto-function lists are fields of the base type. Data older than 3.14 gets
                // empty lists rather than nulls.
                autoFunctions = new List<IAutoFunction>();
                autoFunctionSelectedTileLists = new List<ISelectedTileList>();
            }

            if (version < new Version(3, 18))
            {
                // Data older than 3.18 gets the base type's default maximum Z deviation and a
                // fresh templates-settings object.
                maximumZMoveDeviationFromExpectation = maximumZHeightDeviationDefaultValue;
                autoFunctionTemplatesSettings = new AutoFunctionTemplatesSettings();
            }

            // Stamping the current version last means a later save writes the new version, so
            // these upgrades run only once per stored object.
            version = VersionCompatibility.CurrentVersion;
        }

        #endregion Ability to work with older versions than the latest

        #region Properties

        /// <summary>
        /// The setters follow the same shape: compare the new value to the field, and only on a
        /// change assign it and call OnPropertyChanged with the property's name. Lifted nullable
        /// comparison treats null and null as equal, and null and any value as different.
        /// </summary>
        public bool? DigitalCorrectionEnabled
        {
            get { return digitalCorrectionEnabled; }
            set
            {
                if (digitalCorrectionEnabled != value)
                {
                    digitalCorrectionEnabled = value;
                    OnPropertyChanged(nameof(DigitalCorrectionEnabled));
                }
            }
        }

        public bool? TilingCorrectionEnabled
        {
            get { return tilingCorrectionEnabled; }
            set
            {
                if (tilingCorrectionEnabled != value)
                {
                    tilingCorrectionEnabled = value;
                    OnPropertyChanged(nameof(TilingCorrectionEnabled));
                }
            }
        }

        public AlignmentCorrection? AlignmentCorrection
        {
            get { return alignmentCorrection; }
            set
            {
                if (alignmentCorrection != value)
                {
                    alignmentCorrection = value;
                    OnPropertyChanged(nameof(AlignmentCorrection));
                }
            }
        }

        public ScanResolution? Resolution
        {
            get { return resolution; }
            set
            {
                if (resolution != value)
                {
                    resolution = value;
                    OnPropertyChanged(nameof(Resolution));
                }
            }
        }

        public int? BitDepth
        {
            get { return bitDepth; }
            set
            {
                if (bitDepth != value)
                {
                    bitDepth = value;
                    OnPropertyChanged(nameof(BitDepth));
                }
            }
        }

        public MagnificationModeTem? MagnificationMode
        {
            get { return magnificationMode; }
            set
            {
                if (magnificationMode != value)
                {
                    magnificationMode = value;
                    OnPropertyChanged(nameof(MagnificationMode));
                }
            }
        }

        /// <summary>
        /// Unlike most setters, this one and those of ExposureTime, Intensity, IlluminatedArea,
        /// StageZ, Focus, ObjectiveExcitation and Defocus have no equality check, so they notify on
        /// every assignment, even when the value is unchanged.
        /// </summary>
        public double? Magnification
        {
            get { return magnification; }
            set
            {
                magnification = value;
                OnPropertyChanged(nameof(Magnification));
            }
        }

        public string CameraName
        {
            get { return cameraName; }
            set
            {
                if (cameraName != value)
                {
                    cameraName = value;
                    OnPropertyChanged(nameof(CameraName));
                }
            }
        }

        public double? ExposureTime
        {
            get { return exposureTime; }
            set
            {
                exposureTime = value;
                OnPropertyChanged(nameof(ExposureTime));
            }
        }

        public double? Intensity
        {
            get { return intensity; }
            set
            {
                intensity = value;
                OnPropertyChanged(nameof(Intensity));
            }
        }

        public double? IlluminatedArea
        {
            get { return illuminatedArea; }
            set
            {
                illuminatedArea = value;
                OnPropertyChanged(nameof(IlluminatedArea));
            }
        }

        public uint? SpotSize
        {
            get { return spotSize; }
            set
            {
                if (spotSize != value)
                {
                    spotSize = value;
                    OnPropertyChanged(nameof(SpotSize));
                }
            }
        }

        public ProbeModeTem? ProbeMode
        {
            get { return probeMode; }
            set
            {
                if (probeMode != value)
                {
                    probeMode = value;
                    OnPropertyChanged(nameof(ProbeMode));
                }
            }
        }

        public double? ImageShiftX
        {
            get { return imageShiftX; }
            set
            {
                if (imageShiftX != value)
                {
                    imageShiftX = value;
                    OnPropertyChanged(nameof(ImageShiftX));
                }
            }
        }

        public double? ImageShiftY
        {
            get { return imageShiftY; }
            set
            {
                if (imageShiftY != value)
                {
                    imageShiftY = value;
                    OnPropertyChanged(nameof(ImageShiftY));
                }
            }
        }

        public TilingCorrection UsedTilingCorrection
        {
            get { return usedTilingCorrection; }
            set
            {
                if (usedTilingCorrection != value)
                {
                    usedTilingCorrection = value;
                    OnPropertyChanged(nameof(UsedTilingCorrection));
                }
            }
        }
        public FocusMethod? FocusMethod
        {
            get { return focusMethod; }
            set
            {
                if (focusMethod != value)
                {
                    focusMethod = value;
                    OnPropertyChanged(nameof(FocusMethod));
                }
            }
        }

        // From version 3.2
        public double? StageZ
        {
            get { return stageZ; }
            set
            {
                stageZ = value;
                OnPropertyChanged(nameof(StageZ));
            }
        }

        public Guid? MaskSelected
        {
            get { return maskSelected; }
            set
            {
                if (maskSelected != value)
                {
                    maskSelected = value;
                    OnPropertyChanged(nameof(MaskSelected));
                }
            }
        }

        public double? Focus
        {
            get { return focus; }
            set
            {
                focus = value;
                OnPropertyChanged(nameof(Focus));
            }
        }

        public double? ObjectiveExcitation
        {
            get { return objectiveExcitation; }
            set
            {
                objectiveExcitation = value;
                OnPropertyChanged(nameof(ObjectiveExcitation));
            }
        }

        public double? Defocus
        {
            get { return defocus; }
            set
            {
                defocus = value;
                OnPropertyChanged(nameof(Defocus));
            }
        }

        /// <summary>
        /// Compares list references only. Assigning the same list instance raises nothing, and
        /// adding or removing items in the current list never notifies.
        /// </summary>
        public List<FocusPoint> FocusPoints
        {
            get { return focusPoints; }
            set
            {
                if (focusPoints != value)
                {
                    focusPoints = value;
                    OnPropertyChanged(nameof(FocusPoints));
                }
            }
        }

        public int? StageSettlingTime
        {
            get { return stageSettlingTime; }
            set
            {
                if (stageSettlingTime != value)
                {
                    stageSettlingTime = value;
                    OnPropertyChanged(nameof(StageSettlingTime));
                }
            }
        }

        public bool CameraNoiseReduction
        {
            get { return cameraNoiseReduction; }
            set
            {
                if (cameraNoiseReduction != value)
                {
                    cameraNoiseReduction = value;
                    OnPropertyChanged(nameof(CameraNoiseReduction));
                }
            }
        }

        public int CameraFramesSummed
        {
            get { return cameraFramesSummed; }
            set
            {
                if (cameraFramesSummed != value)
                {
                    cameraFramesSummed = value;
                    OnPropertyChanged(nameof(CameraFramesSummed));
                }
            }
        }

        public bool CameraElectronCounting
        {
            get { return cameraElectronCounting; }
            set
            {
                if (cameraElectronCounting != value)
                {
                    cameraElectronCounting = value;
                    OnPropertyChanged(nameof(CameraElectronCounting));
                }
            }
        }

        public bool CameraAlignIntegratedImage
        {
            get { return cameraAlignIntegratedImage; }
            set
            {
                if (cameraAlignIntegratedImage != value)
                {
                    cameraAlignIntegratedImage = value;
                    OnPropertyChanged(nameof(CameraAlignIntegratedImage));
                }
            }
        }

        public bool? AutoEucentricEnabled
        {
            get
            {
                return autoEucentricEnabled;
            }
            set
            {
                if (autoEucentricEnabled != value)
                {
                    autoEucentricEnabled = value;
                    OnPropertyChanged(nameof(AutoEucentricEnabled));
                }
            }
        }

        /// <summary>
        /// Uses object.Equals on boxed nullable doubles. Two nulls count as equal, and so do two
        /// NaN values, so setting NaN over NaN raises no notification, whereas the != form used
        /// elsewhere would treat NaN as a change.
        /// </summary>
        public double? SelectedC2ApertureDiameter
        {
            get
            {
                return selectedC2ApertureDiameter;
            }
            set
            {
                if (Equals(selectedC2ApertureDiameter, value))
                {
                    return;
                }

                selectedC2ApertureDiameter = value;
                OnPropertyChanged(nameof(SelectedC2ApertureDiameter));
            }
        }

        public double? FinalStageAngle
        {
            get
            {
                return finalStageAngle;
            }
            set
            {
                if (Equals(finalStageAngle, value))
                {
                    return;
                }

                finalStageAngle = value;
                OnPropertyChanged(nameof(FinalStageAngle));
            }
        }

        /// <summary>
        /// Nullable == returns true for null and null and false for null against a number, so
        /// switching between "unset" and any count, including 0, notifies.
        /// </summary>
        public int? MaximumIterations
        {
            get
            {
                return maximumIterations;
            }
            set
            {
                if (maximumIterations == value)
                {
                    return;
                }

                maximumIterations = value;
                OnPropertyChanged(nameof(MaximumIterations));
            }
        }

        public double? MinimumCrossCorrelationQuality
        {
            get
            {
                return minimumCrossCorrelationQuality;
            }
            set
            {
                if (Equals(minimumCrossCorrelationQuality, value))
                {
                    return;
                }

                minimumCrossCorrelationQuality = value;
                OnPropertyChanged(nameof(MinimumCrossCorrelationQuality));
            }
        }

        public double? MaximumZMoveDeviationFromExpectation
        {
            get
            {
                return maximumZMoveDeviationFromExpectation;
            }
            set
            {
                if (Equals(maximumZMoveDeviationFromExpectation, value))
                {
                    return;
                }

                maximumZMoveDeviationFromExpectation = value;
                OnPropertyChanged(nameof(MaximumZMoveDeviationFromExpectation));
            }
        }

        public bool UseImageFilteringForEucentric
        {
            get
            {
                return useImageFilteringForEucentric;
            }
            set
            {
                if (useImageFilteringForEucentric == value)
                {
                    return;
                }

                useImageFilteringForEucentric = value;
                OnPropertyChanged(nameof(UseImageFilteringForEucentric));
            }
        }

        public double? DesiredDefocus
        {
            get
            {
                return desiredDefocus;
            }
            set
            {
                if (Equals(desiredDefocus, value))
                {
                    return;
                }

                desiredDefocus = value;
                OnPropertyChanged(nameof(DesiredDefocus));
            }
        }

        public double? IterateToDefocus
        {
            get
            {
                return iterateToDefocus;
            }
            set
            {
                if (Equals(iterateToDefocus, value))
                {
                    return;
                }

                iterateToDefocus = value;
                OnPropertyChanged(nameof(IterateToDefocus));
            }
        }

        public FocusAdjustmentMethod? AutoFocusFocusMethod
        {
            get
            {
                return autoFocusFocusMethod;
            }
            set
            {
                if (autoFocusFocusMethod == value)
                {
                    return;
                }

                autoFocusFocusMethod = value;
                OnPropertyChanged(nameof(AutoFocusFocusMethod));
            }
        }

        public bool? UseAutoStigmate
        {
            get
            {
                return useAutoStigmate;
            }
            set
            {
                if (useAutoStigmate == value)
                {
                    return;
                }

                useAutoStigmate = value;
                OnPropertyChanged(nameof(UseAutoStigmate));
            }
        }

        public bool? UseThreeImageMethod
        {
            get
            {
                return useThreeImageMethod;
            }
            set
            {
                if (useThreeImageMethod == value)
                {
                    return;
                }

                useThreeImageMethod = value;
                OnPropertyChanged(nameof(UseThreeImageMethod));
            }
        }

        public bool UseImageFilteringForFocus
        {
            get
            {
                return useImageFilteringForFocus;
            }
            set
            {
                if (useImageFilteringForFocus == value)
                {
                    return;
                }

                useImageFilteringForFocus = value;
                OnPropertyChanged(nameof(UseImageFilteringForFocus));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes fields directly, so no change notifications are raised; bound views will not see
        /// the reset unless something else refreshes them. Nullable settings go back to null.
        /// </summary>
        public void Clear()
        {
            digitalCorrectionEnabled = null;
            alignmentCorrection = null;
            magnificationMode = null;
            magnification = null;
            cameraName = null;
            resolution = null;
            bitDepth = null;
            exposureTime = null;
            intensity = null;
            illuminatedArea = null;
            spotSize = null;
            probeMode = null;
            focusMethod = null;
            focus = null;
            objectiveExcitation = null;
            defocus = null;
            stageZ = null;
            focusPoints = null;
            // These four are not nullable, so they go back to their default constants instead of
            // to null.
            cameraNoiseReduction = CameraDefaultNoiseReduction;
            cameraFramesSummed = CameraDefaultFramesSummed;
            cameraElectronCounting = CameraDefaultElectronCounting;
            cameraAlignIntegratedImage = CameraDefaultAlignIntegratedImage;
            maximumZMoveDeviationFromExpectation = null;
            stageSettlingTime = null;
            selectedC2ApertureDiameter = null;

            imageShiftX = null;
            imageShiftY = null;

            // presetType is a base-type field; Unknown is its reset value here.
            presetType = PresetType.Unknown;

            useImageFilteringForEucentric = false;
            useImageFilteringForFocus = false;
            tilingCorrectionEnabled = null;
            usedTilingCorrection = null;
        }

        /// <summary>
        /// Copies with AcquisitionParameterCopyOptions.Default; any focus-skipping depends on what
        /// that default value holds.
        /// </summary>
        public void CopyFrom(IAcquisitionParameters acquisitionParameters)
        {
            CopyFrom(acquisitionParameters, AcquisitionParameterCopyOptions.Default);
        }

        /// <summary>
        /// Copies every setting from another AcquisitionParametersTem by assigning fields directly,
        /// so no property notifications are raised on this object. The source is read through its
        /// public properties.
        /// </summary>
        public void CopyFrom(IAcquisitionParameters acquisitionParameters, AcquisitionParameterCopyOptions options)
        {
            // These run before the type check and receive whatever the as-casts yield, null
            // included, so they have already run by the time a wrong-typed source reaches the
            // throw below.
            CopyListsFrom(acquisitionParameters as IAutoFunctionsCommonLists);
            CopyPresetParametersFrom(acquisitionParameters as IPresetParameters);

            var other = acquisitionParameters as AcquisitionParametersTem;
            if (other != null)
            {
                digitalCorrectionEnabled = other.DigitalCorrectionEnabled;
                alignmentCorrection = other.AlignmentCorrection;

                magnificationMode = other.MagnificationMode;
                magnification = other.Magnification;
                cameraName = other.CameraName;

                resolution = other.Resolution;
                bitDepth = other.BitDepth;
                exposureTime = other.ExposureTime;

                intensity = other.Intensity;
                illuminatedArea = other.IlluminatedArea;

                spotSize = other.SpotSize;
                probeMode = other.ProbeMode;

                focusMethod = other.FocusMethod;
                // With IgnoreFocus set, only Focus and ObjectiveExcitation keep this object's
                // current values. Defocus, StageZ and the focus method are still copied.
                if (!options.IgnoreFocus)
                {
                    focus = other.Focus;
                    objectiveExcitation = other.ObjectiveExcitation;
                }
                defocus = other.Defocus;
                stageZ = other.StageZ;
                maskSelected = other.MaskSelected;
                // Builds a new list, so adding or removing points on one object does not change
                // the other's list; the FocusPoint items themselves are placed into the new list
                // as they are.
                focusPoints = other.FocusPoints == null ? null : new List<FocusPoint>(other.FocusPoints);
                cameraNoiseReduction = other.CameraNoiseReduction;
                cameraFramesSummed = other.CameraFramesSummed;
                cameraElectronCounting = other.CameraElectronCounting;
                cameraAlignIntegratedImage = other.CameraAlignIntegratedImage;
                stageSettlingTime = other.StageSettlingTime;
                autoEucentricEnabled = other.AutoEucentricEnabled;
                finalStageAngle = other.FinalStageAngle;
                maximumIterations = other.MaximumIterations;
                minimumCrossCorrelationQuality = other.MinimumCrossCorrelationQuality;
                maximumZMoveDeviationFromExpectation = other.MaximumZMoveDeviationFromExpectation;
                desiredDefocus = other.DesiredDefocus;
                iterateToDefocus = other.IterateToDefocus;
                autoFocusFocusMethod = other.AutoFocusFocusMethod;
                useAutoStigmate = other.UseAutoStigmate;
                useThreeImageMethod = other.UseThreeImageMethod;
                selectedC2ApertureDiameter = other.SelectedC2ApertureDiameter;

                imageShiftX = other.ImageShiftX;
                imageShiftY = other.ImageShiftY;

                // Image filtering
                useImageFilteringForEucentric = other.UseImageFilteringForEucentric;
                useImageFilteringForFocus = other.UseImageFilteringForFocus;

                tilingCorrectionEnabled = other.TilingCorrectionEnabled;
                usedTilingCorrection = other.UsedTilingCorrection;

            }
            else
            {
                // Thrown for any source that is not an AcquisitionParametersTem, including null.
                throw new InvalidCastException(Resources.AcquisitionParameters_CopyFrom_IncorrectTypeOfAcquisitionParameters);
            }
        }

        public void ResetAcquisition()
        {
        }

        /// <summary>
        /// Relies on DefaultTemplateAcquisitionParametersTem deriving from this class, since
        /// CopyFrom throws for any other type. Returns this so callers can chain or return it
        /// directly.
        /// </summary>
        public ITemAcquisitionParameters SetDefaults()
        {
            CopyFrom(new DefaultTemplateAcquisitionParametersTem());
            return this;
        }

        /// <summary>
        /// Fills settings from a preset and the connected microscope. success is false, and
        /// defaults are applied, when the preset lacks acquisition camera or optics data, or when
        /// its nominal magnification is not offered for its camera. Values go through the property
        /// setters, so notifications fire. The illuminated area is set only for a three-lens
        /// condenser with a non-null, non-zero beam diameter, and intensity only for a two-lens
        /// condenser; otherwise each becomes null. For example, a two-lens system yields an
        /// intensity from the preset and a null illuminated area.
        /// </summary>
        public ITemAcquisitionParameters DeriveValuesFrom(MicroscopeSettings preset, IMicroscope microscope, out bool success)
        {
            if (preset == null || preset.Acquisition?.Camera == null || preset.Optics == null)
            {
                success = false;
                return SetDefaults();
            }

            // check that the current preset is compatible with the camera
            // ReSharper disable once PossibleMultipleEnumeration
            var isCompatible = !microscope.AcquisitionTem.GetMagnificationsForCamera(preset.Acquisition.Camera.Name).All(x => x.MagnificationIndex != (int)preset.Optics.TemMagnification.NominalMagnification);

            // isCompatible is true when at least one magnification of the preset's camera has an
            // index equal to the preset's nominal magnification. For example, if the camera offers
            // indices 10, 11 and 12 and the preset asks for 11, it is compatible; if it asks for
            // 13, defaults are applied.
            if (!isCompatible)
            {
                success = false;
                return SetDefaults();
            }

            // Fields not assigned further down, such as SpotSize, ProbeMode and the image shifts,
            // keep whatever values this object already had whenever the preset does not supply
            // them.
            CameraName = preset.Acquisition.Camera.Name;
            ExposureTime = preset.Acquisition.Camera.ExposureTime;

            // Width and height maxima are taken separately over the resolutions the current camera
            // supports, and could come from different entries. For example, 4096x4096 and
            // 2048x2048 give a 4096x4096 rectangle. LINQ Max throws if the sequence is empty.
            var maxWidth = microscope.AcquisitionTem.GetSupportedResolutions(microscope.AcquisitionTem.CurrentCamera).Max(res => res.Width);
            var maxHeight = microscope.AcquisitionTem.GetSupportedResolutions(microscope.AcquisitionTem.CurrentCamera).Max(res => res.Height);
            var maxCameraSize = new Rectangle(0, 0, maxWidth, maxHeight);
            // Only the X binning of the preset is passed, together with the largest camera size,
            // to pick the scan resolution.
            Resolution = CameraUtils.ToScanResolution(preset.Acquisition.Camera.Binning.X, maxCameraSize);

            // ReSharper disable once PossibleMultipleEnumeration
            var selectedMagnification = microscope.AcquisitionTem.GetMagnificationsForCamera(CameraName).First(x => x.MagnificationIndex == (int)preset.Optics.TemMagnification.NominalMagnification);
            // The same predicate as the compatibility check, so First finds a match provided the
            // camera's magnification list has not changed between the two calls; otherwise First
            // throws.
            Magnification = selectedMagnification.MagnificationValue;
            MagnificationMode = selectedMagnification.MagnificationMode;

            // for TecnaiG
            IlluminatedArea = microscope.CondenserLensSystem == CondenserLensSystem.ThreeLenses && preset.Optics.BeamDiameter != null && preset.Optics.BeamDiameter != 0 ? preset.Optics.BeamDiameter : default(double?);

            //for TecnaiNG
            Intensity = microscope.CondenserLensSystem == CondenserLensSystem.TwoLenses ? preset.Optics.Intensity : default(double?);

            // Only assigned when the preset has a spot index.
            if (preset.Optics.SpotIndex != null)
            {
                SpotSize = (uint)preset.Optics.SpotIndex;
            }
            // A derived preset always uses the fixed focus method. Focus and Defocus are copied
            // even when the preset's values are null, which clears them.
            FocusMethod = Manager.FocusMethod.Fixed;
            Focus = preset.Optics.Focus;
            Defocus = preset.Optics.Defocus;
            // A null Apertures object gives a null diameter through the null-conditional operator.
            SelectedC2ApertureDiameter = preset.Optics.Apertures?.C2Aperture.Diameter;

            // Converted from the shared-object probe mode type only when present; a null preset
            // value leaves the current setting.
            if (preset.Optics.ProbeMode != null)
            {
                // ReSharper disable once PossibleInvalidOperationException
                ProbeMode = preset.Optics.ProbeMode.Value.FromSharedObject();
            }

            // A null DirectCalibrations makes the left side null, which is not equal to false, so
            // the shifts are set only when calibrations exist and the image shift is not empty.
            if (preset.DirectCalibrations?.ImageShift.IsEmpty == false)
            {
                ImageShiftX = preset.DirectCalibrations.ImageShift.Width;
                ImageShiftY = preset.DirectCalibrations.ImageShift.Height;
            }

            // Non-standard camera features
            if (preset.Acquisition.Camera.CameraSpecificInput != null)
            {
                // Each recognized key sets one camera flag; missing keys leave the current value.
                // The (bool) casts unbox and throw InvalidCastException if a stored value is not a
                // bool.
                if (preset.Acquisition.Camera.CameraSpecificInput.ContainsKey("CetaNoiseReductionEnabled"))
                {
                    CameraNoiseReduction = (bool)preset.Acquisition.Camera.CameraSpecificInput["CetaNoiseReductionEnabled"];
                }
                if (preset.Acquisition.Camera.CameraSpecificInput.ContainsKey("ElectronCountingEnabled"))
                {
                    CameraElectronCounting = (bool)preset.Acquisition.Camera.CameraSpecificInput["ElectronCountingEnabled"];
                }
                if (preset.Acquisition.Camera.CameraSpecificInput.ContainsKey("AlignIntegratedImageEnabled"))
                {
                    CameraAlignIntegratedImage = (bool)preset.Acquisition.Camera.CameraSpecificInput["AlignIntegratedImageEnabled"];
                }
                if (preset.Acquisition.Camera.CameraSpecificInput.ContainsKey("CetaFramesSummed"))
                {
                    // Convert.ToInt32 accepts any numeric type, or a numeric string, stored under
                    // this key.
                    CameraFramesSummed = Convert.ToInt32(preset.Acquisition.Camera.CameraSpecificInput["CetaFramesSummed"]);
                }
            }

            // Reached only when the preset passed both checks.
            success = true;
            return this;
        }

        /// <summary>
        /// The clone is a new instance, so it carries the current version, and it receives every
        /// setting through CopyFrom with default options, including its own copy of the focus point
        /// list.
        /// </summary>
        public IAcquisitionParametersTemEftem Clone()
        {
            var cloneAcquisitionParameters = new AcquisitionParametersTem();
            cloneAcquisitionParameters.CopyFrom(this);
            return cloneAcquisitionParameters;
        }
        #endregion
    }
}
