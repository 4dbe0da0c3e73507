/*
 * Holds the EFTEM acquisition settings as nullable, data-contract-serialized fields and exposes
 * each one through a property that reports changes. Values arrive in three ways. DeriveValuesFrom
 * reads a microscope preset through the setters. CopyFrom and Clone copy another instance field by
 * field. SetDefaults copies a default template, and it is also the fallback when a preset cannot
 * be applied. Clear resets most camera and optics fields to null. After loading, OnDeserialized
 * fills in fields that later format versions added, based on the stored version, and then stamps
 * the current version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using JetBrains.Annotations;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.SharedObjects;
using Maps.Plugins.Interfaces;
using Rectangle = System.Drawing.Rectangle;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Class representing the acquisition parameters for Eftem.
    /// </summary>
    /// <remarks>
    /// Due to our binary formatter serialization migration to a data contract serialization,
    /// don't forget the DataMemberAttribute for each data member.
    /// </remarks>
    [DataContract(IsReference = true)]
    [KnownType(typeof(DefaultSnapshotAcquisitionParametersEftem))]
    public class AcquisitionParametersEftem :
        AcquisitionParametersBase,
        IAcquisitionParametersTemEftem,
        IAutoFunctionsCommonLists,
        Maps.Plugins.Interfaces.IGridMaskParameters,
        IAutoEucentricParameters,
        IAutoFocusParametersTem
    {
        /// <summary>
        /// Clear writes this value back into the electron counting flag, so a cleared instance
        /// reports counting as off.
        /// </summary>
        public const bool CameraDefaultElectronCounting = false;
        /// <summary>
        /// Stage settling time that OnDeserialized gives to data stored before format version 3.12.
        /// </summary>
        public const int DefaultStageSettlingTime = 0;


        /// <summary>
        /// Format version of this instance. Data contract deserialization creates the object
        /// without running field initializers. After loading, this field therefore holds whatever
        /// the stream carried, or null if it carried none, until OnDeserialized replaces it with
        /// the current version.
        /// </summary>
        [DataMember]
        private Version version = VersionCompatibility.CurrentVersion;

        /// <summary>
        /// No member of this class changes the value except OnDeserialized.
        /// </summary>
        internal Version Version
        {
            get { return this.version; }
        }


        /// <summary>
        /// Runs after the serializer has filled the data members. Each block upgrades data older
        /// than the version it tests, and the blocks add up. For example, data stored as 3.13 skips
        /// the 3.12 block but runs the 3.14, 3.18 and 3.25 blocks. Version compares each component
        /// as a number, so 3.2 counts as older than 3.12.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Add possible future actions here,
            // e.g. to react upon versions (which should only increment)
            if (this.version == null)
            {
                // A missing version is treated as 3.0, the oldest format, so every upgrade block
                // below runs for it.
                this.version = new Version(3, 0);
            }
            // Data saved before 3.12 has no settling time, so it gets DefaultStageSettlingTime,
            // which is zero.
            if (this.version < new Version(3, 12))
            {
                // New in 2022.1
                this.stageSettlingTime = DefaultStageSettlingTime;
            }
            // Below 3.14 both auto function lists are replaced with new empty lists.
            if (this.version < new Version(3, 14))
            {
                // New in 2023.1

                // Can't add DataMemberAttribute to an existing serializable object, because
                // security considerations RendarioQ10Security031 and RendarioQ10Code031-2 prohibit the use 
                // of OptionalField.

                // Previous recommendation: These values are recalculated anyway.
                this.autoFunctions = new List<IAutoFunction>();
                this.autoFunctionSelectedTileLists = new List<ISelectedTileList>();
            }
            // Below 3.18 the Z deviation limit gets its default and the template settings get a
            // fresh object.
            if (this.version < new Version(3, 18))
            {
                // New in 2023.2
                this.maximumZMoveDeviationFromExpectation = maximumZHeightDeviationDefaultValue;  // default value from tests
                this.autoFunctionTemplatesSettings = new AutoFunctionTemplatesSettings();
            }
            // Below 3.25 the slit is marked as not inserted and its width set to zero, so both
            // have values after loading.
            if (this.version < new Version(3, 25))
            {
                // New in 2024.1

                // Can't add DataMemberAttribute to an existing serializable object, because
                // security considerations RendarioQ10Security031 and RendarioQ10Code031-2 prohibit the use
                // of OptionalField.

                this.useEnergyFilterSlit = false;  // default value from tests
                this.energyFilterSlitWidth = 0;

            }
            // Stamping the current version last means a later save writes the upgraded values
            // under the current version.
            this.version = VersionCompatibility.CurrentVersion;
        }

        /// <summary>
        /// Every nullable field below uses null for "not set". Clear returns most of them to null,
        /// and CopyFrom overwrites them with the source's values, nulls included.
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
        [DataMember] private int? bitDepth;
        [DataMember]
        private double? magnification;
        [DataMember]
        private MagnificationModeTem? magnificationMode;
        [DataMember]
        private double? illuminatedArea;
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
        /// <summary>
        /// Clear leaves the selected mask as it is. CopyFrom takes it from the source.
        /// </summary>
        [DataMember]
        private Guid? maskSelected;
        [DataMember]
        private ProbeModeTem? probeMode;
        [DataMember]
        private double? imageShiftX;
        [DataMember]
        private double? imageShiftY;
        /// <summary>
        /// CopyFrom gives each instance its own list, so adding or removing points on one instance
        /// does not change the other.
        /// </summary>
        [DataMember]
        private List<FocusPoint> focusPoints;

        [DataMember]
        private int? stageSettlingTime;

        [DataMember]
        private double? selectedC2ApertureDiameter;

        /// <summary>
        /// This is a plain bool, so unlike its neighbours it has no unset state. Clear sets it to
        /// CameraDefaultElectronCounting.
        /// </summary>
        [DataMember]
        private bool cameraElectronCounting;
        [DataMember]
        private AlignmentCorrection? alignmentCorrection;

        #region Eucentricity auto-calibration related properties

        /// <summary>
        /// Clear never touches these eucentric and autofocus fields. Only CopyFrom and the setters
        /// change them.
        /// </summary>
        [DataMember]
        private bool? autoEucentricEnabled;
        [DataMember]
        private double? finalStageAngle;  // in degrees
        [DataMember]
        private int? maximumIterations;
        [DataMember]
        private double? minimumCrossCorrelationQuality;
        [DataMember]
        private double? maximumZMoveDeviationFromExpectation;  // in meter
        [DataMember]
        private double? desiredDefocus;
        [DataMember]
        private double? iterateToDefocus;
        /// <summary>
        /// This is separate from focusMethod. DeriveValuesFrom forces focusMethod to Fixed but
        /// never changes this field.
        /// </summary>
        [DataMember]
        private FocusAdjustmentMethod? autoFocusFocusMethod;
        [DataMember]
        private bool? useAutoStigmate;
        [DataMember]
        private bool? useThreeImageMethod;

        #endregion

        /// <summary>
        /// Both are plain bools. Clear sets both to false and CopyFrom copies them.
        /// </summary>
        [DataMember]
        private bool useImageFilteringForEucentric;
        [DataMember]
        private bool useImageFilteringForFocus;

        /// <summary>
        /// Data older than 3.25 gets false and zero here on load. DeriveValuesFrom takes both
        /// values from the preset's energy filter, or null when the preset has no energy filter.
        /// </summary>
        [DataMember]
        private bool? useEnergyFilterSlit;
        [DataMember]
        private double? energyFilterSlitWidth;

        /// <summary>
        /// The setter for this field compares by reference, not by content.
        /// </summary>
        [DataMember]
        private TilingCorrection usedTilingCorrection;

        #region Public Properties

        /// <summary>
        /// Every setter that compares before assigning raises the notification only when the value
        /// differs. The lifted != treats two nulls as equal, and a null and a value as different.
        /// </summary>
        public bool? UseEnergyFilterSlit
        {
            get
            {
                return this.useEnergyFilterSlit;
            }

            set
            {
                if (this.useEnergyFilterSlit != value)
                {
                    this.useEnergyFilterSlit = value;
                    this.OnPropertyChanged(nameof(this.UseEnergyFilterSlit));
                }
            }
        }

        public double? EnergyFilterSlitWidth
        {
            get
            {
                return this.energyFilterSlitWidth;
            }

            set
            {
                if (this.energyFilterSlitWidth != value)
                {
                    this.energyFilterSlitWidth = value;
                    this.OnPropertyChanged(nameof(this.EnergyFilterSlitWidth));
                }
            }
        }

        public bool? DigitalCorrectionEnabled
        {
            get { return this.digitalCorrectionEnabled; }
            set
            {
                if (this.digitalCorrectionEnabled != value)
                {
                    this.digitalCorrectionEnabled = value;
                    this.OnPropertyChanged(nameof(this.DigitalCorrectionEnabled));
                }
            }
        }

        public bool? TilingCorrectionEnabled
        {
            get { return this.tilingCorrectionEnabled; }
            set
            {
                if (this.tilingCorrectionEnabled != value)
                {
                    this.tilingCorrectionEnabled = value;
                    this.OnPropertyChanged(nameof(this.TilingCorrectionEnabled));
                }
            }
        }

        public AlignmentCorrection? AlignmentCorrection
        {
            get { return this.alignmentCorrection; }
            set
            {
                if (this.alignmentCorrection != value)
                {
                    this.alignmentCorrection = value;
                    this.OnPropertyChanged(nameof(this.AlignmentCorrection));
                }
            }
        }

        public ScanResolution? Resolution
        {
            get
            {
                return this.resolution;
            }

            set
            {
                if (this.resolution != value)
                {
                    this.resolution = value;
                    this.OnPropertyChanged(nameof(this.Resolution));
                }
            }
        }

        public int? BitDepth
        {
            get
            {
                return this.bitDepth;
            }

            set
            {
                if (this.bitDepth != value)
                {
                    this.bitDepth = value;
                    this.OnPropertyChanged(nameof(this.BitDepth));
                }
            }
        }

        public MagnificationModeTem? MagnificationMode
        {
            get { return this.magnificationMode; }
            set
            {
                if (this.magnificationMode != value)
                {
                    this.magnificationMode = value;
                    this.OnPropertyChanged(nameof(this.MagnificationMode));
                }
            }
        }

        /// <summary>
        /// Assigns and notifies on every set, even when the value is unchanged. ExposureTime,
        /// Intensity, IlluminatedArea, StageZ, Focus, ObjectiveExcitation, Defocus and
        /// StageSettlingTime work the same way.
        /// </summary>
        public double? Magnification
        {
            get { return this.magnification; }
            set
            {
                this.magnification = value;
                this.OnPropertyChanged(nameof(this.Magnification));
            }
        }

        /// <summary>
        /// String != compares contents, so assigning an equal string from another source raises no
        /// notification.
        /// </summary>
        public string CameraName
        {
            get { return this.cameraName; }
            set
            {
                if (this.cameraName != value)
                {
                    this.cameraName = value;
                    this.OnPropertyChanged(nameof(this.CameraName));
                }
            }
        }

        public double? ExposureTime
        {
            get { return this.exposureTime; }
            set
            {
                this.exposureTime = value;
                this.OnPropertyChanged(nameof(this.ExposureTime));
            }
        }

        public double? Intensity
        {
            get { return this.intensity; }
            set
            {
                this.intensity = value;
                this.OnPropertyChanged(nameof(this.Intensity));
            }
        }

        public double? IlluminatedArea
        {
            get { return this.illuminatedArea; }
            set
            {
                this.illuminatedArea = value;
                this.OnPropertyChanged(nameof(this.IlluminatedArea));
            }
        }

        public uint? SpotSize
        {
            get { return this.spotSize; }
            set
            {
                if (this.spotSize != value)
                {
                    this.spotSize = value;
                    this.OnPropertyChanged(nameof(this.SpotSize));
                }
            }
        }

        public ProbeModeTem? ProbeMode
        {
            get { return this.probeMode; }
            set
            {
                if (this.probeMode != value)
                {
                    this.probeMode = value;
                    this.OnPropertyChanged(nameof(this.ProbeMode));
                }
            }
        }

        public double? ImageShiftX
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

        public double? ImageShiftY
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

        public TilingCorrection UsedTilingCorrection
        {
            get
            {
                return this.usedTilingCorrection;
            }
            set
            {
                // Reference comparison: a different object with equal content still counts as a
                // change and notifies.
                if (!ReferenceEquals(this.usedTilingCorrection, value))
                {
                    this.usedTilingCorrection = value;
                    this.OnPropertyChanged(nameof(this.UsedTilingCorrection));
                }
            }
        }

        public FocusMethod? FocusMethod
        {
            get { return this.focusMethod; }
            set
            {
                if (this.focusMethod != value)
                {
                    this.focusMethod = value;
                    this.OnPropertyChanged(nameof(this.FocusMethod));
                }
            }
        }

        public double? StageZ
        {
            get { return this.stageZ; }
            set
            {
                this.stageZ = value;
                this.OnPropertyChanged(nameof(this.StageZ));
            }
        }

        public Guid? MaskSelected
        {
            get
            {
                return this.maskSelected;
            }

            set
            {
                if (this.maskSelected != value)
                {
                    this.maskSelected = value;
                    this.OnPropertyChanged(nameof(this.MaskSelected));
                }
            }
        }

        public double? Focus
        {
            get { return this.focus; }
            set
            {
                this.focus = value;
                this.OnPropertyChanged(nameof(this.Focus));
            }
        }

        public double? ObjectiveExcitation
        {
            get { return this.objectiveExcitation; }
            set
            {
                this.objectiveExcitation = value;
                this.OnPropertyChanged(nameof(this.ObjectiveExcitation));
            }
        }

        public double? Defocus
        {
            get
            {
                return this.defocus;
            }
            set
            {
                this.defocus = value;
                this.OnPropertyChanged(nameof(this.Defocus));
            }
        }

        public List<FocusPoint> FocusPoints
        {
            get { return this.focusPoints; }
            set
            {
                // List != compares references. Editing the current list in place raises no
                // notification; only assigning a different list does.
                if (this.focusPoints != value)
                {
                    this.focusPoints = value;
                    this.OnPropertyChanged(nameof(this.FocusPoints));
                }
            }
        }

        /// <summary>
        /// Delay time in seconds of previously executed stage function to settle stage in before executing next
        /// stage movement.
        /// </summary>
        /// <remarks>Only used by the <see cref="SnapshotTask{T}"/> with <see cref="AcquisitionParametersEftem"/>.</remarks>
        public int? StageSettlingTime
        {
            get { return this.stageSettlingTime; }
            set
            {
                this.stageSettlingTime = value;
                this.OnPropertyChanged(nameof(this.StageSettlingTime));
            }
        }

        public double? SelectedC2ApertureDiameter
        {
            get { return this.selectedC2ApertureDiameter; }
            set
            {
                // Equals(object, object) boxes both nullables, and two nulls count as equal.
                // Unlike !=, a stored NaN equals an assigned NaN, so assigning NaN twice notifies
                // once. The != setters notify on every NaN assignment.
                if (Equals(this.selectedC2ApertureDiameter, value)) { return; }
                this.selectedC2ApertureDiameter = value;
                this.OnPropertyChanged(nameof(this.SelectedC2ApertureDiameter));
            }
        }

        public bool CameraElectronCounting
        {
            get { return this.cameraElectronCounting; }
            set
            {
                if (this.cameraElectronCounting != value)
                {
                    this.cameraElectronCounting = value;
                    this.OnPropertyChanged(nameof(this.CameraElectronCounting));
                }
            }
        }

        #region Eucentricity auto-calibration related properties


        public bool? AutoEucentricEnabled
        {
            get { return this.autoEucentricEnabled; }
            set
            {
                if (this.autoEucentricEnabled != value)
                {
                    this.autoEucentricEnabled = value;
                    this.OnPropertyChanged(nameof(this.AutoEucentricEnabled));
                }
            }
        }

        public double? FinalStageAngle
        {
            get { return this.finalStageAngle; }
            set
            {
                if (Equals(this.finalStageAngle, value)) { return; }
                this.finalStageAngle = value;
                this.OnPropertyChanged(nameof(this.FinalStageAngle));
            }
        }

        public int? MaximumIterations
        {
            get { return this.maximumIterations; }
            set
            {
                // The lifted == gives the same result as the != checks above: two nulls are equal,
                // and a null and a value are not.
                if (this.maximumIterations == value) { return; }
                this.maximumIterations = value;
                this.OnPropertyChanged(nameof(this.MaximumIterations));
            }
        }

        public double? MinimumCrossCorrelationQuality
        {
            get { return this.minimumCrossCorrelationQuality; }
            set
            {
                if (Equals(this.minimumCrossCorrelationQuality, value)) { return; }
                this.minimumCrossCorrelationQuality = value;
                this.OnPropertyChanged(nameof(this.MinimumCrossCorrelationQuality));
            }
        }

        public double? MaximumZMoveDeviationFromExpectation
        {
            get { return this.maximumZMoveDeviationFromExpectation; }
            set
            {
                if (Equals(this.maximumZMoveDeviationFromExpectation, value)) { return; }
                this.maximumZMoveDeviationFromExpectation = value;
                this.OnPropertyChanged(nameof(this.MaximumZMoveDeviationFromExpectation));
            }
        }

        public bool UseImageFilteringForEucentric
        {
            get
            {
                return this.useImageFilteringForEucentric;
            }

            set
            {
                // Clear writes this field directly, so resetting it there raises no notification.
                if (this.useImageFilteringForEucentric == value)
                {
                    return;
                }
                this.useImageFilteringForEucentric = value;
                this.OnPropertyChanged(nameof(this.UseImageFilteringForEucentric));
            }
        }

        #endregion

        #region Autofocus related properties

        public double? DesiredDefocus
        {
            get { return this.desiredDefocus; }
            set
            {
                if (Equals(this.desiredDefocus, value)) { return; }
                this.desiredDefocus = value;
                this.OnPropertyChanged(nameof(this.DesiredDefocus));
            }
        }

        public double? IterateToDefocus
        {
            get { return this.iterateToDefocus; }
            set
            {
                if (Equals(this.iterateToDefocus, value)) { return; }
                this.iterateToDefocus = value;
                this.OnPropertyChanged(nameof(this.IterateToDefocus));
            }
        }

        public FocusAdjustmentMethod? AutoFocusFocusMethod
        {
            get { return this.autoFocusFocusMethod; }
            set
            {
                if (this.autoFocusFocusMethod == value) { return; }
                this.autoFocusFocusMethod = value;
                this.OnPropertyChanged(nameof(this.AutoFocusFocusMethod));
            }
        }

        public bool? UseAutoStigmate
        {
            get { return this.useAutoStigmate; }
            set
            {
                if (this.useAutoStigmate == value) { return; }
                this.useAutoStigmate = value;
                this.OnPropertyChanged(nameof(this.UseAutoStigmate));
            }
        }

        public bool? UseThreeImageMethod
        {
            get { return this.useThreeImageMethod; }
            set
            {
                if (this.useThreeImageMethod == value) { return; }
                this.useThreeImageMethod = value;
                this.OnPropertyChanged(nameof(this.UseThreeImageMethod));
            }
        }

        public bool UseImageFilteringForFocus
        {
            get
            {
                return this.useImageFilteringForFocus;
            }

            set
            {
                if (this.useImageFilteringForFocus == value)
                {
                    return;
                }
                this.useImageFilteringForFocus = value;
                this.OnPropertyChanged(nameof(this.UseImageFilteringForFocus));
            }
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Clear the acquisition parameters.
        /// </summary>
        public void Clear()
        {
            // Clear writes fields directly rather than through the setters, so listeners get no
            // change notification for the reset. It leaves some fields alone: the mask, the
            // tilingCorrectionEnabled flag, and every eucentric and autofocus setting.
            this.digitalCorrectionEnabled = null;
            this.alignmentCorrection = null;
            this.magnificationMode = null;
            this.magnification = null;
            this.cameraName = null;
            this.resolution = null;
            this.bitDepth = null;
            this.exposureTime = null;
            this.stageSettlingTime = null;
            this.intensity = null;
            this.illuminatedArea = null;
            this.spotSize = null;
            this.probeMode = null;
            this.focusMethod = null;
            this.focus = null;
            this.objectiveExcitation = null;
            this.defocus = null;
            this.stageZ = null;
            this.focusPoints = null;
            this.selectedC2ApertureDiameter = null;
            this.cameraElectronCounting = CameraDefaultElectronCounting;
            this.imageShiftX = null;
            this.imageShiftY = null;
            // The preset type is reset to Unknown along with the camera and optics values.
            this.presetType = PresetType.Unknown;
            this.useEnergyFilterSlit = null;
            this.energyFilterSlitWidth = null;

            // Don't clear any auto function related fields: The filter for eucentric removal
            // is determined later (won't be overwritten with default false) and the checkboxes
            // for focus and eucentric correction are not overwritten at all.
            // This allows to configure the tasks with correct settings from the very beginning.
            this.useImageFilteringForEucentric = false;
            this.useImageFilteringForFocus = false;

            // The tiling correction object is dropped, while the tilingCorrectionEnabled flag
            // keeps its value.
            this.usedTilingCorrection = null; 
        }

        public void CopyFrom(Maps.Plugins.Interfaces.IAcquisitionParameters iAcquisitionParameters)
        {
            // Copies with AcquisitionParameterCopyOptions.Default; the overload below does the
            // actual work.
            this.CopyFrom(iAcquisitionParameters, AcquisitionParameterCopyOptions.Default);
        }

        /// <summary>
        /// Copies in three stages. First come the auto function lists, through the source's
        /// IAutoFunctionsCommonLists view. Next come the preset values, through its
        /// IPresetParameters view. Last come the EFTEM fields, read directly. The first two stages
        /// run before the type check, so a source that is not an AcquisitionParametersEftem has
        /// already updated those parts when the exception is thrown. Fields are written directly,
        /// so no change notifications are raised, and the version is not copied.
        /// </summary>
        public void CopyFrom(Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters, AcquisitionParameterCopyOptions options)
        {
            // Copy lists (common in Tecnai/Esprit)
            this.CopyListsFrom(acquisitionParameters as IAutoFunctionsCommonLists);

            // Copy preset-specific parameters (common in Tecnai/Esprit)
            this.CopyPresetParametersFrom(acquisitionParameters as IPresetParameters);

            // Copy protocol-specific parameters
            AcquisitionParametersEftem eftemParameters = acquisitionParameters as AcquisitionParametersEftem;

            if (eftemParameters != null)
            {
                this.digitalCorrectionEnabled = eftemParameters.DigitalCorrectionEnabled;
                this.alignmentCorrection = eftemParameters.AlignmentCorrection;
                this.magnificationMode = eftemParameters.MagnificationMode;
                this.magnification = eftemParameters.Magnification;
                this.cameraName = eftemParameters.CameraName;
                this.resolution = eftemParameters.Resolution;
                this.bitDepth = eftemParameters.BitDepth;
                this.exposureTime = eftemParameters.ExposureTime;
                this.intensity = eftemParameters.Intensity;
                this.illuminatedArea = eftemParameters.IlluminatedArea;
                this.spotSize = eftemParameters.SpotSize;
                this.probeMode = eftemParameters.ProbeMode;
                this.focusMethod = eftemParameters.FocusMethod;

                // With IgnoreFocus set, this instance keeps its own focus and objective excitation
                // while everything else is replaced.
                if (!options.IgnoreFocus)
                {
                    this.focus = eftemParameters.Focus;
                    this.objectiveExcitation = eftemParameters.ObjectiveExcitation;
                }

                this.defocus = eftemParameters.Defocus;
                this.stageZ = eftemParameters.StageZ;
                this.maskSelected = eftemParameters.MaskSelected;
                // A null list stays null. Otherwise a new list with the same elements is made, so
                // the two instances never share one list object.
                this.focusPoints = eftemParameters.FocusPoints == null
                    ? null
                    : new List<FocusPoint>(eftemParameters.FocusPoints);
                this.cameraElectronCounting = eftemParameters.CameraElectronCounting;
                this.stageSettlingTime = eftemParameters.StageSettlingTime;
                this.autoEucentricEnabled = eftemParameters.AutoEucentricEnabled;
                this.finalStageAngle = eftemParameters.FinalStageAngle;
                this.maximumIterations = eftemParameters.MaximumIterations;
                this.minimumCrossCorrelationQuality = eftemParameters.MinimumCrossCorrelationQuality;
                this.maximumZMoveDeviationFromExpectation = eftemParameters.MaximumZMoveDeviationFromExpectation;

                this.desiredDefocus = eftemParameters.DesiredDefocus;
                this.iterateToDefocus = eftemParameters.IterateToDefocus;
                this.autoFocusFocusMethod = eftemParameters.AutoFocusFocusMethod;
                this.useAutoStigmate = eftemParameters.UseAutoStigmate;
                this.useThreeImageMethod = eftemParameters.UseThreeImageMethod;
                this.selectedC2ApertureDiameter = eftemParameters.SelectedC2ApertureDiameter;
                this.imageShiftX = eftemParameters.ImageShiftX;
                this.imageShiftY = eftemParameters.ImageShiftY;

                this.useEnergyFilterSlit = eftemParameters.UseEnergyFilterSlit;
                this.energyFilterSlitWidth = eftemParameters.EnergyFilterSlitWidth;
                this.useImageFilteringForEucentric = eftemParameters.UseImageFilteringForEucentric;
                this.useImageFilteringForFocus = eftemParameters.UseImageFilteringForFocus;
                this.tilingCorrectionEnabled = eftemParameters.TilingCorrectionEnabled;
                this.usedTilingCorrection = eftemParameters.UsedTilingCorrection;
            }
            else
            {
                // Any source whose runtime type is neither this class nor derived from it ends
                // here.
                throw new InvalidCastException(Perseus.Plugin.TEM.Manager.Properties.Resources.AcquisitionParameters_CopyFrom_IncorrectTypeOfAcquisitionParameters);
            }
        }

        /// <summary>
        /// The ResetAcquisition is not applicable to ESEM and to EFTEM.
        /// </summary>
        public void ResetAcquisition()
        {
        }

        /// <summary>
        /// Sets the properties to defaults.
        /// </summary>
        /// <returns>Resulting instance to allow for chaining.</returns>
        public ITemAcquisitionParameters SetDefaults()
        {
            // CopyFrom throws unless its source is an AcquisitionParametersEftem, so the default
            // template type has to remain one. Like every CopyFrom call, this raises no change
            // notifications.
            this.CopyFrom(new DefaultTemplateAcquisitionParametersEftem());

            // Returning this instance lets callers chain further calls.
            return this;
        }

        /// <summary>
        /// Derives the values from a <see cref="MicroscopeSettings"/> preset.
        /// </summary>
        /// <param name="preset">The preset.</param>
        /// <param name="microscope">The currently accessible microscope API. Determines also what to accept and what not to.</param>
        /// <param name="success">Receives a value indicating whether the preset could actually be applied.</param>
        /// <returns>Resulting instance to allow for chaining.</returns>
        public ITemAcquisitionParameters DeriveValuesFrom([NotNull] MicroscopeSettings preset, [NotNull] IMicroscope microscope, out bool success)
        {
            // Without a camera or optics section the preset cannot be used, so defaults are
            // applied and success is false. The null-conditional chain also handles a null preset.
            if (preset?.Acquisition?.Camera == null || preset.Optics == null)
            {
                success = false;
                return this.SetDefaults();
            }

            // All returns true for an empty list, so a camera that offers no magnifications also
            // fails here. Example: if the camera offers indices 10, 11 and 12 and the preset asks
            // for 14, none matches and defaults are applied.
            if (microscope.AcquisitionTem.GetMagnificationsForCamera(preset.Acquisition.Camera.Name).All(x => x.MagnificationIndex != (int)preset.Optics.TemMagnification.NominalMagnification))
            {
                success = false;
                return this.SetDefaults();
            }

            // From here on, values go through the property setters, so changes raise
            // notifications, unlike on the CopyFrom path.
            this.CameraName = preset.Acquisition.Camera.Name;
            this.ExposureTime = preset.Acquisition.Camera.ExposureTime;

            // Note: there's a lots of variation in the preset on what scan resolution can be specified but
            // since we are synchronizing against the TEM value here, only the binning is of relevance
            // The rest is recreated from the microscope.
            int fullWidth = microscope.AcquisitionTem.GetSupportedResolutions(microscope.AcquisitionEftem.CurrentCamera).Max(res => res.Width);
            // Width and height maxima are taken separately over every resolution supported by the
            // microscope's current EFTEM camera, not by the preset's camera name. For example,
            // with 4096x4096 and 2048x2048 on offer, the rectangle is 4096 by 4096. Max throws on
            // an empty list.
            int fullHeight = microscope.AcquisitionTem.GetSupportedResolutions(microscope.AcquisitionEftem.CurrentCamera).Max(res => res.Height);
            Rectangle fullSizeRect = new Rectangle(0, 0, fullWidth, fullHeight);
            // Only the preset's horizontal binning and the full sensor rectangle feed the scan
            // resolution.
            this.Resolution = CameraUtils.ToScanResolution(preset.Acquisition.Camera.Binning.X, fullSizeRect);

            // First throws InvalidOperationException if this list has no entry with the preset's
            // index. Magnification value and mode both come from the one entry it returns.
            MagnificationTem magnification = microscope.AcquisitionEftem.GetMagnificationsForCamera(this.CameraName).First(x => x.MagnificationIndex == (int)preset.Optics.TemMagnification.NominalMagnification);
            this.Magnification = magnification.MagnificationValue;
            this.MagnificationMode = magnification.MagnificationMode;

            // The illuminated area is only taken when the microscope has three condenser lenses
            // (as for TEM) and the preset beam diameter is set and non-zero; otherwise it is forced
            // to null, because a zero or foreign value would break the later conversion.
            this.IlluminatedArea = microscope.CondenserLensSystem == CondenserLensSystem.ThreeLenses && preset.Optics.BeamDiameter != null && preset.Optics.BeamDiameter != 0 ? preset.Optics.BeamDiameter : null;  // <- null has to be enforced otherwise conversion can't work
            // Intensity is only meaningful with two condenser lenses; any other lens system leaves
            // it null even when the preset carries a value.
            this.Intensity = microscope.CondenserLensSystem == CondenserLensSystem.TwoLenses ? preset.Optics.Intensity : null;

            // A preset without a spot index leaves the current spot size unchanged. The same holds
            // below for probe mode, image shift and electron counting.
            if (preset.Optics.SpotIndex != null)
            {
                this.SpotSize = (uint)preset.Optics.SpotIndex.Value;
            }

            // The focus method is always Fixed on this path, whatever the preset holds. Focus and
            // defocus are taken as given, null included.
            this.FocusMethod = Perseus.Plugin.TEM.Manager.FocusMethod.Fixed;
            this.Focus = preset.Optics.Focus;
            this.Defocus = preset.Optics.Defocus;

            if (preset.Optics.ProbeMode != null)
            {
                // Converts the preset's shared probe mode value into the TEM manager's own enum.
                this.ProbeMode = ProbeModeTemConverter.FromSharedObject(preset.Optics.ProbeMode.Value);
            }

            // If DirectCalibrations is null, the left side is null, and null == false is false.
            // Image shift is therefore taken only when calibrations exist and the shift is not
            // empty.
            if (preset.DirectCalibrations?.ImageShift.IsEmpty == false)
            {
                this.ImageShiftX = preset.DirectCalibrations.ImageShift.Width;
                this.ImageShiftY = preset.DirectCalibrations.ImageShift.Height;
            }

            if (preset.Acquisition.Camera.CameraSpecificInput != null && preset.Acquisition.Camera.CameraSpecificInput.ContainsKey(PresetUtils.ElectronCountingEnabled))
            {
                // The stored value must be a boxed bool; any other type makes this cast throw
                // InvalidCastException.
                this.CameraElectronCounting = (bool)preset.Acquisition.Camera.CameraSpecificInput[PresetUtils.ElectronCountingEnabled];
            }

            // This becomes null when the preset has no apertures section, so an earlier diameter
            // is cleared rather than kept.
            this.SelectedC2ApertureDiameter = preset.Optics.Apertures?.C2Aperture.Diameter;

            // Without an energy filter section, both slit values become null.
            this.UseEnergyFilterSlit = preset.Optics.EnergyFilter?.EnergySelectionSlitInserted;
            this.EnergyFilterSlitWidth = preset.Optics.EnergyFilter?.EnergySelectionSlitWidth;

            // Only this path reports success. Both failure paths return after SetDefaults has
            // overwritten the fields.
            success = true;

            return this;
        }


        /// <summary>
        /// Creates a clone.
        /// </summary>
        /// <returns>Clone of the instance.</returns>
        public IAcquisitionParametersTemEftem Clone()
        {
            // The new instance starts with the current version. CopyFrom then fills its fields
            // from this instance with the default copy options and gives it a separate focus point
            // list.
            AcquisitionParametersEftem clone = new AcquisitionParametersEftem();

            clone.CopyFrom(this);

            return clone;
        }

        #endregion // Methods
    }
}
