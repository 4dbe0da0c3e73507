namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using System;
    using System.Drawing;
    using System.Linq;
    using Rendario.Applications.Common.CalibrationsAccess;
    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
    using Rendario.SharedObjects;
    using Maps.Common.Extensions;
    using Maps.Common.Types;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;

    using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;
    using IStage = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.IStage;
    using LoggingService = Maps.LoggingService.Log;

    /// <summary>
    /// TEM specific implementation of IFovModel.
    /// </summary>
    internal sealed class FovModel : IFovModel, IFieldOfViewWriter
    {
        /******************/
        /*      Data      */
        /******************/

        /// <summary>
        /// Fallback size for the field of view when the size cannot be determined from the microscope.
        /// </summary>
        public static readonly FieldSize UnknownFovSizeFallback = new FieldSize(10e-6, 10e-6);

        /// <summary>
        /// Fallback orientation for the field of view when the orientation cannot be determined from the microscope.
        /// </summary>
        public static readonly Angle UnknownFovOrientationFallback = Angle.FromRadians(0.0d);

        /// <summary>
        /// The single field of view instance.
        /// </summary>
        private readonly FovRectangle fovRectangle = new FovRectangle();

        /// <summary>
        /// The stage implementation.
        /// </summary>
        private readonly IStage stage;

        /// <summary>
        /// Offset of the optics/image shift for the current microscope settings from the column
        /// axis at magnification > 60x. The offset is in physical stage display coordinates.
        /// </summary>
        private readonly IPosition<FovContext> imageShifts;

        /// <summary>
        /// Used to retrieve the Atlas/Preset template parameters
        /// </summary>
        private readonly ITileSetTemplatesService tileSetTemplatesService;

        /// <summary>
        /// The instrument independent Calibrations implementation.
        /// </summary>
        private readonly ICalibrations calibrations;

        /// <summary>
        /// EFTEM acquisition module instance.
        /// </summary>
        private readonly IAcquisitionTemEftem acquisitionEftem;

        /// <summary>
        /// STEM acquisition module instance.
        /// </summary>
        private readonly IAcquisitionStem acquisitionStem;

        /// <summary>
        /// TEM acquisition module instance.
        /// </summary>
        private readonly IAcquisitionTemEftem acquisitionTem;

        /// <summary>
        /// Microscope instance.
        /// </summary>
        private readonly IMicroscope microscope;

        /// <summary>
        /// Alignment corrections handler.
        /// </summary>
        private readonly IAlignmentCorrections alignmentCorrections;

        /// <summary>
        /// Flag that determines if the rotation correction should be used by the stage coordinates.
        /// </summary>
        private bool useFovOrientationCorrectionByStage;

        /**********************/
        /*      Ctor/Dtor     */
        /**********************/

        /// <summary>
        /// Initializes a new instance of the <see cref="FovModel"/> class.
        /// </summary>
        /// <param name="stage">The stage.</param>
        /// <param name="acquisitionEftem">Acquisition EFTEM module instance.</param>
        /// <param name="acquisitionStem">Acquisition STEM module instance.</param>
        /// <param name="acquisitionTem">Acquisition TEM module instance.</param>
        /// <param name="microscope">Microscope instance.</param>
        /// <param name="calibrations">Calibrations implementation.</param>
        /// <param name="alignmentCorrections">Alignment corrections model.</param>
        /// <param name="imageShifts">Table with the positions of image shifts to keep a consistent axis for bigger magnifications.</param>
        /// <param name="tileSetTemplatesService">Used to retrieve the Atlas/Preset template parameters.</param>
        public FovModel(
            IStage stage,
            IAcquisitionTemEftem acquisitionEftem,
            IAcquisitionStem acquisitionStem,
            IAcquisitionTemEftem acquisitionTem,
            IMicroscope microscope,
            ICalibrations calibrations,
            IAlignmentCorrections alignmentCorrections,
            IPosition<FovContext> imageShifts,
            ITileSetTemplatesService tileSetTemplatesService)
        {
            // The check runs before any field is set or the stage event is subscribed, so a
            // disconnected microscope leaves no handler attached to the stage.
            this.ThrowIfMicroscopeNotConnected(microscope);

            this.stage = stage;
            // Stage settling-time updates are forwarded through this model's own event with the
            // stage's original sender and value.
            this.stage.SettlingTimeUpdateNotification += this.Stage_SettlingTimeUpdateNotification;
            this.imageShifts = imageShifts;
            this.tileSetTemplatesService = tileSetTemplatesService;
            this.calibrations = calibrations;
            this.acquisitionEftem = acquisitionEftem;
            this.acquisitionStem = acquisitionStem;
            this.acquisitionTem = acquisitionTem;
            this.microscope = microscope;
            this.alignmentCorrections = alignmentCorrections;
            // The initial value comes from configuration. Later changes go through the property,
            // which also refreshes the field of view.
            this.useFovOrientationCorrectionByStage = TemConfiguration.Current.UseStageOrientationCorrectionForFov;

            // This fills size, orientation and position once, so CurrentFov is populated before
            // the first microscope or stage change arrives.
            this.RefreshFovFromMicroscope();
        }

        public event EventHandler<int> SettlingTimeUpdateNotification;

        private void Stage_SettlingTimeUpdateNotification(object sender, int e)
        {
            // No subscriber is required; the update is dropped when nobody listens.
            SettlingTimeUpdateNotification?.Invoke(sender, e);
        }

        private void ThrowIfMicroscopeNotConnected(IMicroscope microscope)
        {
            if (microscope.IsConnected == false)
            {
                throw new System.InvalidOperationException(
                    Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Resources
                        .FovModel_ThrowIfMicroscopeNotConnected_MicroscopeNotConnected);
            }
        }

        public bool UseFovOrientationCorrectionByStage
        {
            get => this.useFovOrientationCorrectionByStage;

            set
            {
                // A refresh and an event happen only when the value actually changes. Setting the
                // same value again is a no-op.
                if (value != this.useFovOrientationCorrectionByStage)
                {
                    this.useFovOrientationCorrectionByStage = value;
                    // The refresh runs before the notification, so listeners see the rotation with
                    // or without the stage correction already applied.
                    this.RefreshFovFromMicroscope();
                    this.OnOrientationChanged();
                }
            }
        }

        /**********************/
        /*      Methods       */
        /**********************/

        /// <summary>
        /// Gets current stage position of the scanning field excentricity center.
        /// </summary>
        public Position CurrentPosition
        {
            get
            {
                // X and Y come from the field of view rectangle, not from the stage. They
                // therefore include the optics shift and the alignment shift. Z, R and the tilts
                // are the raw stage values from the last update.
                return new Position(
                    this.fovRectangle.X.ToBaseType(),
                    this.fovRectangle.Y.ToBaseType(),
                    this.currentStagePosition.Z,
                    this.currentStagePosition.R,
                    this.currentStagePosition.AT,
                    this.currentStagePosition.BT);
            }
        }

        /// <summary>
        /// Moves the stage so that the current field of view is at a given ideal/outside position.
        /// The target position of the field of view is its requested outside position.
        /// </summary>
        /// <param name="targetPosition">The position to which the stage position will be adapted.</param>
        public void MoveTo(Position targetPosition)
        {
            // The cached context is refreshed first because the tiling conversion on the next line
            // reads this.currentFovContext.
            this.currentFovContext = this.ReadCurrentFovContextFromMicroscope();
            // The tilt axis correction is applied to the outside position before the magnification
            // alignment and the optics shift are removed.
            Position correctedTargetPos = this.ConvertUncorrectedPositionToTilingCorrected(targetPosition);
            this.MoveTo(correctedTargetPos, this.currentFovContext);
        }

        /// <summary>
        /// Moves the stage so that the current field of view is at a given ideal/outside position.
        /// The target position of the field of view is its requested outside position.
        /// </summary>
        /// <param name="targetPosition">The position to which the stage position will be adapted.</param>
        /// <param name="fovContext">The context to correct for.</param>
        /// <param name="settlingTime">Time to wait for the settling motion before continuing.</param>
        public void MoveTo(Position targetPosition, FovContext fovContext, int settlingTime = 0)
        {
            // This path always applies the magnification alignment.
            Position stagePosition = this.CalculateCorrectedStagePosition(targetPosition, fovContext, true);

            this.stage.MoveTo(stagePosition, settlingTime);
        }

        /// <summary>
        /// Adapts an ideal stage position to match the requested position of a focus screen marker.
        /// Applies all available corrections to take into account all systematic deviations.
        /// This is used for visual target positioning only.
        /// </summary>
        /// <param name="targetPosition">The position to which the stage position will be adapted.</param>
        /// <param name="fovContext">The context to correct for.</param>
        /// <param name="useMag2MagAlignment">Whether the magnification alignment correction is applied.</param>
        /// <returns>Adapted stage position.</returns>
        public Position CalculateCorrectedStagePosition(Position targetPosition, FovContext fovContext, bool useMag2MagAlignment = true)
        {
            // A null context means "use whatever the microscope is set to now". The context is
            // read live rather than taken from the cache.
            if (fovContext == null)
            {
                fovContext = this.ReadCurrentFovContextFromMicroscope();
            }

            // If no alignment applies, only the optics shift below changes the position.
            Position correctedPosition = targetPosition;

            LoggingService.Trace(
                this,
                $"Uncorrected stage position = {correctedPosition.X ?? Length.Empty};{correctedPosition.Y ?? Length.Empty}");

            AlignmentCorrection alignment = this.alignmentCorrections.GetAlignmentCorrection(fovContext);
            // An empty correction and a disabled flag both skip this step. In either case the
            // target is used unchanged here.
            if (useMag2MagAlignment && (alignment != AlignmentCorrection.Empty))
            {
                // Only ShiftX and ShiftY are subtracted, the inverse of the addition in
                // ApplyCorrectionToFovRectangle. At this point correctedPosition still equals
                // targetPosition.
                correctedPosition = CalcInverselyCorrectedPosition(targetPosition, alignment);
                LoggingService.Trace(
                    this,
                    $"Stage position after magnification alignment = {correctedPosition.X ?? Length.Empty};{correctedPosition.Y ?? Length.Empty}");
            }

            // The optics shift is subtracted here and added back in HandlePositionOnlyChange, so
            // the two steps mirror each other. Example: target 100 µm, alignment shift 2 µm,
            // optics offset 5 µm gives a stage move to 93 µm. After that move the field of view
            // reads 93 + 5 + 2 = 100 µm.
            System.Windows.Point offset = this.ReadOpticsShiftFromMicroscope(fovContext);
            correctedPosition = new Position(
                correctedPosition.X - new Length(offset.X, Length.LengthUnit.Meter),
                correctedPosition.Y - new Length(offset.Y, Length.LengthUnit.Meter),
                correctedPosition.Z,
                correctedPosition.R,
                correctedPosition.AT,
                correctedPosition.BT);

            LoggingService.Trace(
                this,
                $"Stage position after optics shift = {correctedPosition.X ?? Length.Empty};{correctedPosition.Y ?? Length.Empty}");

            return correctedPosition;
        }

        private Position CalcInverselyCorrectedPosition(Position targetPosition, AlignmentCorrection correction)
        {
            // Only X and Y change. Z, rotation and both tilts pass through untouched.
            return new Position(
                targetPosition.X - Length.FromMeters(correction.ShiftX),
                targetPosition.Y - Length.FromMeters(correction.ShiftY),
                targetPosition.Z,
                targetPosition.R,
                targetPosition.AT,
                targetPosition.BT);
        }

        private MicroscopeImagingContext GetMicroscopeImagingContext(IFovContextTemEftem fovContext)
        {
            // Context to read calibrated magnifications
            MicroscopeImagingContext calibratedMagnificationsContext = this.calibrations.GetCurrentContext(false);
            // Camera, mode and imaging optics come from the given context. High tension, lens
            // series and Lorentz mode come from the live calibration context.
            MicroscopeImagingContext context = new MicroscopeImagingContext()
                {
                    CameraName = fovContext.CameraName,
                    InstrumentMode = Rendario.Applications.Common.Omp.Interface.InstrumentMode.Tem,
                    HighTension = calibratedMagnificationsContext.HighTension,
                    LensSeries = calibratedMagnificationsContext.LensSeries,
                    LorentzMode = calibratedMagnificationsContext.LorentzMode,
                    OpticalMode = OpticalMode.Imaging,
                };

            // This may not work very well when the microscope is way off calibration. But we currently cannot
            // recover from that anyway. Assigning sequence indices to uncalibrated magnifications is an idea.
            CalibratedMagnification calibratedMagnification = calibrations.GetCalibratedMagnifications(context)
                .SingleOrDefault(m =>
                    m.NominalValue.DoubleEqualsWithPrecision(fovContext.Magnification, Precisions.NominalMagnification) &&
                    fovContext.MagnificationMode == OmpConvert.ToMagnificationModeTem(m.OpticalMode, m.OpticalSubMode));
            // An uncalibrated magnification is logged and yields null instead of a partial
            // context.
            if (calibratedMagnification == null)
            {
                LoggingService.Warning(
                    this,
                    string.Format(Properties.Resources.ImageShiftBaseTem_GetMicroscopeImagingContext_MagnificationNotCalibrated,
                            fovContext.CameraName, fovContext.MagnificationMode, fovContext.Magnification));
                return null;
            }

            context.MagnificationIndex = calibratedMagnification.Index;
            // The optical mode set in the initializer is overwritten by the mode derived from the
            // magnification mode. The sub mode is set only when one exists.
            OmpConvert.ToOmpOpticalMode(fovContext.MagnificationMode, out OpticalMode opticalMode, out OpticalSubMode? opticalSubMode);
            context.OpticalMode = opticalMode;
            if (opticalSubMode != null)
            {
                context.OpticalSubMode = (OpticalSubMode)opticalSubMode;
            }

            // The probe mode is read from the acquisition for the microscope's current instrument
            // mode, not from the context argument.
            context.ProbeMode = ProbeModeTemConverter.ToSharedObject(this.microscope
                .GetAcquisitionForMode(this.microscope.InstrumentMode).CurrentProbeMode);

            return context;
        }

        private PointF RotatedAroundOrigin(double angle, SizeF point)
        {
            // This rotates the vector by the given angle in radians. Example: at angle π/2, (1, 0)
            // becomes (0, -1).
            return new PointF(
                x: (float)((Math.Cos(angle) * point.Width) + (Math.Sin(angle) * point.Height)),
                y: (float)((Math.Cos(angle) * point.Height) - (Math.Sin(angle) * point.Width)));
        }

        private TilingCorrectionKey GetAtlasTilingCorrectionKey()
        {
            // Construct a TilingCorrectionKey that reflects the current Atlas parameters, using the params we have on hand.
            // This is what the Tiling workflow does when figuring out which TilingCorrection record to retrieve from OMP.

            IAcquisitionParametersTemEftem atlasParams = this.GetPresetTemplate(this.microscope.InstrumentMode, PresetType.Atlas)?.PluginParametersObject as IAcquisitionParametersTemEftem;
            // Without an Atlas template or its probe mode, no key is built. The caller then
            // returns the position unchanged.
            if (atlasParams == null || !atlasParams.ProbeMode.HasValue) // We need the probe mode to construct a complete TilingCorrectionKey
            {
                return null;
            }

            FovContextTemEftem fovContextForAtlas = new FovContextTemEftem(this.microscope.InstrumentMode, atlasParams);

            MicroscopeImagingContext currentMicroscopeContext = GetMicroscopeImagingContext(fovContextForAtlas);
            if (currentMicroscopeContext == null)
            {
                return null;
            }

            return new TilingCorrectionKey(
                        this.microscope.InstrumentMode,
                        cameraName: fovContextForAtlas.CameraName,
                        magnificationValue: (int)Math.Round(fovContextForAtlas.Magnification, MidpointRounding.AwayFromZero),
                        probeMode: ProbeModeTemConverter.FromSharedObject(currentMicroscopeContext.ProbeMode),
                        magnificationRange: currentMicroscopeContext.OpticalMode == OpticalMode.Imaging ?
                            MagnificationRange.HM :
                            MagnificationRange.LM
                        );
        }

        /// <summary>
        /// Converts the target stage position to account for the Tilt Axis Calibrations done for Tomography.
        /// </summary>
        public Position ConvertUncorrectedPositionToTilingCorrected(Position stagePosition)
        {
            // The correction is skipped when tiling correction is disabled in configuration or
            // when the microscope is in STEM mode.
            if (!TemConfiguration.Current.EnableTomographyTilingCorrection || this.microscope.InstrumentMode == InstrumentMode.Stem)
            {
                return stagePosition;
            }

            // This uses the cached context from the last refresh or MoveTo, not a fresh read. The
            // key comes from the Atlas template, while the imaging context comes from the current
            // settings.
            IFovContextTemEftem fovContextEftem = this.currentFovContext as IFovContextTemEftem;

            MicroscopeImagingContext currentMicroscopeContext = GetMicroscopeImagingContext(fovContextEftem);
            if (currentMicroscopeContext == null)
            {
                return stagePosition;
            }

            TilingCorrectionKey tcKey = this.GetAtlasTilingCorrectionKey();
            return this.ConvertToTilingCorrectedPosition(currentMicroscopeContext, tcKey, stagePosition);
        }

        /// <summary>
        /// Converts the target stage position to account for the Tilt Axis Calibrations done for Tomography.
        /// </summary>
        public Position ConvertUncorrectedPositionToTilingCorrected(Position stagePosition, IFovContextTemEftem fovContext)
        {
            // The same guards apply as in the overload without a context.
            if (!TemConfiguration.Current.EnableTomographyTilingCorrection || this.microscope.InstrumentMode == InstrumentMode.Stem)
            {
                return stagePosition;
            }

            MicroscopeImagingContext currentMicroscopeContext = GetMicroscopeImagingContext(fovContext);
            if (currentMicroscopeContext == null)
            {
                return stagePosition;
            }

            TilingCorrectionKey tilingCorrectionKey = new TilingCorrectionKey(
                        this.microscope.InstrumentMode,
                        cameraName: fovContext.CameraName,
                        magnificationValue: (int)Math.Round(fovContext.Magnification, MidpointRounding.AwayFromZero),
                        probeMode: ProbeModeTemConverter.FromSharedObject(currentMicroscopeContext.ProbeMode),
                        magnificationRange: currentMicroscopeContext.OpticalMode == OpticalMode.Imaging ?
                            MagnificationRange.HM :
                            MagnificationRange.LM
                        );

            return this.ConvertToTilingCorrectedPosition(currentMicroscopeContext, tilingCorrectionKey, stagePosition);
        }

        private Position ConvertToTilingCorrectedPosition(MicroscopeImagingContext currentMicroscopeContext, TilingCorrectionKey tilingCorrectionKey, Position stagePosition)
        {
            // Convert the stage position to account for the tilt axis calibration/correction.
            if (tilingCorrectionKey == null)
            {
                // Each missing piece below (key, correction record or matrix) returns the input
                // position unchanged.
                return stagePosition;
            }
            TilingCorrection tc = this.microscope.GetTilingCorrection(tilingCorrectionKey);
            if (tc == null)
            {
                return stagePosition;
            }

            // The offset is taken from the raw stage position, that is, the input before the
            // stage's own corrections. GetCorrectedStagePosition converts the result back at the
            // end.
            Position correctedPosition = this.stage.GetRawStagePosition(stagePosition);
            if (!tc.Matrix.HasValue)
            {
                return stagePosition;
            }

            System.Windows.Media.Matrix tilingCorrectionMatrix = tc.Matrix.Value;
            PhysicalTransformation fullReferenceMatrix = this.calibrations.GetReferenceMatrix(currentMicroscopeContext);
            // Matrix products are not commutative. The reference matrix is multiplied first and
            // the tiling matrix second.
            PhysicalTransformation combinedMatrix = new PhysicalTransformation(fullReferenceMatrix.Matrix * tilingCorrectionMatrix, fullReferenceMatrix.Unit);

            SizeF stagePositionOffset = new SizeF((float)(correctedPosition.X?.Meters ?? 0), (float)(correctedPosition.Y?.Meters ?? 0));
            SizeF stagePhysicalPixelSize = this.calibrations.GetPhysicalPixelSize(currentMicroscopeContext);

            // Calibrations Matrix works with stage values expressed as number of pixels of the current camera.
            SizeF stagePositionOffsetInPciPixels =
                new SizeF(
                    stagePositionOffset.Width * 1.024f / stagePhysicalPixelSize.Width,
                    stagePositionOffset.Height * 1.024f / stagePhysicalPixelSize.Height);

            // The Calibrations service expects physical coords unchanged by the lastOrientationFromOptics.
            PointF inputVector = RotatedAroundOrigin(this.lastOrientationFromOptics.Radians, stagePositionOffsetInPciPixels);

            // The Matrix from the Calibrations Service expects physical stage display coordinates, so flip the Y axis.
            SizeF transformedInputVector = this.calibrations.ConvertVector(currentMicroscopeContext, combinedMatrix, new PointF(0, 0), CoordinateSystem.PhysicalPixelCenter, CoordinateSystem.PhysicalStageDisplay, new SizeF(inputVector.X, -inputVector.Y));
            double convertedX = transformedInputVector.Width;
            double convertedY = transformedInputVector.Height;

            // Y is divided by the cosine of the alpha tilt. Example: at 60° the cosine is 0.5, so
            // Y doubles. With no tilt, or a null tilt, Y is unchanged.
            convertedY = convertedY / Math.Cos(stagePosition.AT?.Radians ?? 0.0d);

            StagePosition convertedPosition = new StagePosition(convertedX, convertedY, stagePosition.Z?.Meters ?? 0.0d, stagePosition.AT?.Radians ?? 0.0d, stagePosition.BT?.Radians ?? 0.0d);

            Position convertedToStagePosition = new Position(
                convertedPosition.X,
                convertedPosition.Y,
                convertedPosition.Z,
                stagePosition.R?.Radians,
                convertedPosition.A,
                convertedPosition.B);

            stagePosition = this.stage.GetCorrectedStagePosition(convertedToStagePosition);

            return stagePosition;
        }

        /// <summary>
        /// Get the Atlas or Preset template parameters from the TileSetTemplates service.
        /// </summary>
        private ITileSetTemplate GetPresetTemplate(Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode mode, PresetType presetType)
        {
            // The first template whose mode and preset type both match wins. If none matches, the
            // result is null.
            return this.tileSetTemplatesService.Templates.FirstOrDefault(
                x => InstrumentModeConverter.StringToInstrumentMode(x.Mode) == mode &&
                (x.PluginParametersObject as IPresetParameters).PresetType == presetType);
        }

        /// <inheritdoc />
        public AlignmentCorrection CurrentAlignmentCorrection
        {
            get
            {
                // Each read refreshes the cached context from the microscope before looking up the
                // correction.
                this.currentFovContext = this.ReadCurrentFovContextFromMicroscope();
                return this.alignmentCorrections.GetAlignmentCorrection(this.currentFovContext);
            }
        }

        /// <inheritdoc />
        public AlignmentCorrection GetAlignmentCorrectionFor(ITemAcquisitionParameters acquisitionParameters)
        {
            // For an unknown parameter type the context is null, and the lookup receives null.
            var context = ToFovContext(acquisitionParameters);
            return this.alignmentCorrections.GetAlignmentCorrection(context);
        }

        /// <inheritdoc />
        public AlignmentCorrection GetAlignmentCorrectionFor(FovContext fovContext)
        {
            return this.alignmentCorrections.GetAlignmentCorrection(fovContext);
        }

        /// <summary>
        /// Gets the current field of view.
        /// </summary>
        public FovRectangle CurrentFov => this.fovRectangle;

        /// <summary>
        /// Occurs when properties(size, position or orientation) of the single field of view are changing.
        /// </summary>
        public event EventHandler<FieldSizeEventArgs> SizeChanged = (a, b) => { };

        /// <summary>
        /// Occurs when properties(size, position or orientation) of the single field of view are changing.
        /// </summary>
        public event EventHandler<OrientationEventArgs> OrientationChanged = (a, b) => { };

        /// <summary>
        /// Occurs when properties(size, position or orientation) of the single field of view are changing.
        /// </summary>
        public event EventHandler<PositionEventArgs> PositionChanged = (a, b) => { };

        /// <summary>
        /// Notify that the field of view size has changed.
        /// </summary>
        private void OnSizeChanged()
        {
            // The width is passed through ToBaseType, while the height is rebuilt from its meter
            // value.
            this.SizeChanged(
                this,
                new FieldSizeEventArgs(
                    this.fovRectangle.Width.ToBaseType(),
                    Length.FromMeters(this.fovRectangle.Height.Meters)));
        }

        /// <summary>
        /// Notify that the field of view orientation has changed.
        /// </summary>
        private void OnOrientationChanged()
        {
            this.OrientationChanged(this, new OrientationEventArgs(this.fovRectangle.RotationAngle.ToBaseType()));
        }

        /// <summary>
        /// Notify that the field of view position has changed.
        /// </summary>
        private void OnPositionChanged()
        {
            // The event carries CurrentPosition, so listeners get the corrected field of view X
            // and Y together with the stage Z, R and tilts.
            this.PositionChanged(this, new PositionEventArgs(this.CurrentPosition));
        }

        private readonly object positionEventLock = new object();

        private Position currentStagePosition;

        private FovContext currentFovContext;

        private Angle lastOrientationFromOptics;

        /// <summary>
        /// Update the field of view data form raw values.
        /// Notifications have to be done outside of this lock.
        /// </summary>
        public void HandleCurrentStagePositionChange(Position newStagePosition)
        {
            bool useX = newStagePosition.X != null;
            bool useY = newStagePosition.Y != null;

            // X and Y must both be present or both be absent. A single axis throws before any
            // state changes.
            if (useX != useY)
            {
                throw new InvalidOperationException(string.Format(
                        Properties.Resources.FovModel_HandleCurrentStagePositionChange_StageUpdateArgumentsAreIncomplete,
                        newStagePosition.ToLogString()));
            }

            this.currentStagePosition = newStagePosition;
            // When both are absent, the stage position is stored but the rectangle keeps its
            // previous X and Y. Events still fire.
            if (useX && useY)
            {
                this.HandlePositionOnlyChange(this.currentStagePosition);
            }

            // Events are raised after the lock in HandlePositionOnlyChange has been released.
            this.OnPositionChanged();
            this.OnOrientationChanged();
        }

        /// <summary>
        /// Update the field of view data with the new position but keep the orientation and size.
        /// Notifications have to be done outside of this lock.
        /// </summary>
        private void HandlePositionOnlyChange(Position newStagePosition)
        {
            // Position, correction and rotation are updated together under one lock, so they
            // change as a unit.
            lock (this.positionEventLock)
            {
                // This uses the cached context from the last refresh. The context is not re-read
                // on every stage move.
                System.Windows.Point offset = this.ReadOpticsShiftFromMicroscope(this.currentFovContext);
                this.fovRectangle.X = (newStagePosition.X.Value + new Length(offset.X, Length.LengthUnit.Meter)).ToPluginType();
                this.fovRectangle.Y = (newStagePosition.Y.Value + new Length(offset.Y, Length.LengthUnit.Meter)).ToPluginType();

                this.fovRectangle.RotationAngle = this.lastOrientationFromOptics.ToPluginType();
                var alignmentCorrection = this.GetAlignmentCorrection(this.currentFovContext);
                // The alignment correction is added after the optics shift, in the same order as
                // in RefreshFovFromMicroscope.
                this.ApplyCorrectionToFovRectangle(alignmentCorrection);

                if (this.UseFovOrientationCorrectionByStage)
                {
                    // The rotation is recomputed from the optics orientation plus the stage
                    // correction at the new position.
                    this.ReadOrientationFromMicroscopeAfterPositionUpdate(newStagePosition);
                }
            }
        }

        /// <summary>
        /// Adapts the field of view to the new microscope state.
        /// </summary>
        public void HandleMicroscopeChange(MicroscopeState microscopeState)
        {
            LoggingService.Info(this, $"HandleMicroscopeChange to {microscopeState}.");

            // The refresh completes before any event, so all three events report the new state.
            // They fire in the order size, orientation, position.
            this.RefreshFovFromMicroscope();
            this.OnSizeChanged();
            this.OnOrientationChanged();
            this.OnPositionChanged();

            LoggingService.Info(this, "HandleMicroscopeChange Done.");
        }

        private void RefreshFovFromMicroscope()
        {
            // The context is read first because size, orientation, optics shift and alignment
            // below all depend on it.
            this.currentFovContext = this.ReadCurrentFovContextFromMicroscope();
            FieldSize fieldSize = this.ReadFieldOfViewSizeFromMicroscope(this.currentFovContext);
            this.fovRectangle.Width = fieldSize.Width.ToPluginType();
            this.fovRectangle.Height = fieldSize.Height.ToPluginType();

            Angle orientation = this.ReadFieldOfViewOrientationFromMicroscope(this.currentFovContext);
            this.fovRectangle.RotationAngle = orientation.ToPluginType();

            // The stage rotation correction is added on top of the optics orientation only when
            // the flag is set.
            if (this.UseFovOrientationCorrectionByStage)
            {
                Angle fovCorrection = this.stage.GetFovCorrection();
                this.fovRectangle.RotationAngle = (this.fovRectangle.RotationAngle.ToBaseType() + fovCorrection).ToPluginType();
            }

            // The uncorrected optics orientation is kept for the tiling conversion and for later
            // position updates.
            this.lastOrientationFromOptics = orientation;

            this.currentStagePosition = this.stage.CurrentStagePosition;
            System.Windows.Point offset = this.ReadOpticsShiftFromMicroscope(this.currentFovContext);
            // A stage axis without a value yields Length.Empty instead of adding the offset.
            this.fovRectangle.X = (this.currentStagePosition.X.HasValue ? this.currentStagePosition.X.Value + new Length(offset.X, Length.LengthUnit.Meter) : Length.Empty).ToPluginType();
            this.fovRectangle.Y = (this.currentStagePosition.Y.HasValue ? this.currentStagePosition.Y.Value + new Length(offset.Y, Length.LengthUnit.Meter) : Length.Empty).ToPluginType();

            var alignmentCorrection = this.GetAlignmentCorrection(this.currentFovContext);
            this.ApplyCorrectionToFovRectangle(alignmentCorrection);
        }

        private AlignmentCorrection GetAlignmentCorrection(FovContext fovContext)
        {
            return this.alignmentCorrections.GetAlignmentCorrection(fovContext);
        }

        private void ApplyCorrectionToFovRectangle(AlignmentCorrection correction)
        {
            // An empty correction leaves X, Y and rotation as they are.
            if (!correction.IsEmpty)
            {
                this.fovRectangle.X = new LengthValue(this.fovRectangle.X.Meters + correction.ShiftX);
                this.fovRectangle.Y = new LengthValue(this.fovRectangle.Y.Meters + correction.ShiftY);
                // The rotation correction is added in radians to the current rotation.
                this.fovRectangle.RotationAngle = new AngleValue(this.fovRectangle.RotationAngle.Radians + correction.Rotation);
            }
        }

        private static FovContext ToFovContext(ITemAcquisitionParameters acquisitionParameters)
        {
            // The types are tried in the order EFTEM, STEM, TEM. Any other type returns null.
            var eftemParameters = acquisitionParameters as AcquisitionParametersEftem;
            if (eftemParameters != null)
            {
                return new FovContextTemEftem(InstrumentMode.Eftem, eftemParameters);
            }

            var stemParameters = acquisitionParameters as AcquisitionParametersStem;
            if (stemParameters != null)
            {
                return new FovContextStem(stemParameters);
            }

            var temParameters = acquisitionParameters as AcquisitionParametersTem;
            if (temParameters != null)
            {
                return new FovContextTemEftem(InstrumentMode.Tem, temParameters);
            }

            return null;
        }

        /// <summary>
        /// Gets the FOV context for the current microscope mode from the microscope.
        /// </summary>
        public FovContext ReadCurrentFovContextFromMicroscope()
        {
            FovContext context = null;
            // The checks are independent. If several modes report active, the last match wins: TEM
            // over STEM over EFTEM.
            if (this.microscope.IsModeActive(InstrumentMode.Eftem))
            {
                context = this.acquisitionEftem.GetCurrentFovContext();
            }

            if (this.microscope.IsModeActive(InstrumentMode.Stem))
            {
                context = this.acquisitionStem.GetCurrentFovContext();
            }

            if (this.microscope.IsModeActive(InstrumentMode.Tem))
            {
                context = this.acquisitionTem.GetCurrentFovContext();
            }

            // A null context is only logged. Callers receive null.
            if (context == null)
            {
                LoggingService.Info(this, Properties.Resources.FovModel_ReadCurrentFovContextFromMicroscope_CouldNotDetermineCurrentFovContext);
            }

            return context;
        }

        /// <summary>
        /// Gets the size of the field of view from the microscope for the current microscope context.
        /// </summary>
        private FieldSize ReadFieldOfViewSizeFromMicroscope(FovContext context)
        {
            // The fallback is not always necessary but simplifies the code here.
            FieldSize size = FovModel.UnknownFovSizeFallback;

            // An unsupported mode keeps the 10 µm square fallback. A supported mode outside the
            // three cases throws.
            if (this.microscope.IsModeSupported(this.microscope.InstrumentMode))
            {
                switch (this.microscope.InstrumentMode)
                {
                    case InstrumentMode.Eftem:
                        size = this.acquisitionEftem.GetViewSize(context as FovContextTemEftem);
                        break;
                    case InstrumentMode.Stem:
                        size = this.acquisitionStem.GetViewSize(context as FovContextStem);
                        break;
                    case InstrumentMode.Tem:
                        size = this.acquisitionTem.GetViewSize(context as FovContextTemEftem);
                        break;
                    default:
                        throw new InvalidOperationException(
                            String.Format(Properties.Resources.Fov_UnknownInstrumentMode, this.microscope.InstrumentMode));
                }
            }

            return size;
        }

        /// <summary>
        /// Gets the orientation of the field of view from the microscope for the current microscope context.
        /// </summary>
        private Angle ReadFieldOfViewOrientationFromMicroscope(FovContext context)
        {
            // The fallback is not always necessary but simplifies the code here.
            Angle orientation = FovModel.UnknownFovOrientationFallback;

            // An unsupported mode keeps the zero-angle fallback. A supported mode outside the
            // three cases throws.
            if (this.microscope.IsModeSupported(this.microscope.InstrumentMode))
            {
                switch (this.microscope.InstrumentMode)
                {
                    case InstrumentMode.Eftem:
                        orientation = this.acquisitionEftem.GetViewOrientation(context as FovContextTemEftem);
                        break;
                    case InstrumentMode.Stem:
                        orientation = this.acquisitionStem.GetViewOrientation(context as FovContextStem);
                        break;
                    case InstrumentMode.Tem:
                        orientation = this.acquisitionTem.GetViewOrientation(context as FovContextTemEftem);
                        break;
                    default:
                        throw new InvalidOperationException(
                            String.Format(Properties.Resources.Fov_UnknownInstrumentMode, this.microscope.InstrumentMode));
                }
            }

            return orientation;
        }

        private void ReadOrientationFromMicroscopeAfterPositionUpdate(Position updatedPosition)
        {
            Angle orientationCorrection = this.stage.GetFovCorrectionAt(updatedPosition);
            // This replaces the current rotation rather than adding to it. Any rotation added
            // earlier in the same update is not kept.
            this.fovRectangle.RotationAngle = new AngleValue(
                this.lastOrientationFromOptics.Radians + orientationCorrection.Radians);
        }

        /// <summary>
        /// Gets the optics/image offset position from the microscope for the current microscope context.
        /// </summary>
        public System.Windows.Point ReadOpticsShiftFromMicroscope(FovContext fovContext)
        {
            // The offset is returned in physical stage display coordinates for the given context.
            return this.imageShifts.Position(fovContext);
        }
    }
}
