/*
 * Computes stage positions for the tiles of a TEM tile set, adjusting the positions from a rotated
 * calculator with a stored tiling correction looked up on the microscope. CalcTilePosition starts
 * from the uncorrected position and returns it unchanged when correction is off. Otherwise it
 * builds a TilingCorrectionKey from the acquisition parameters and takes one of three paths. With
 * no correction found (and the tomography setting on), it shifts every tile by the origin's
 * correction offset. A correction without a matrix transforms each tile's offset from the tile set
 * origin by scale and angle. A matrix correction converts positions through the microscope's FOV
 * model. Every corrected position keeps Z, R, AT and BT of the uncorrected one.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using Base.Types;
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
    using Rendario.Types;
    using Maps.Common.Extensions;
    using Maps.LoggingService;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services.NotificationsService;
    using System;
    using System.Drawing;
    using Length = Base.Types.Length;

    /// <summary>
    /// TILE position calculator for TEM with tiling corrections
    /// </summary>
    public class TilingCorrectedTilePositionCalculator : ITilePositionCalculator
    {
        private readonly IMicroscope microscope;

        private readonly IAcquisitionParametersTemEftem acquisitionParameters;

        private readonly InstrumentMode instrumentMode;

        /// <summary>
        /// Supplies the starting position for every path and the value returned as-is when
        /// correction is off or unavailable.
        /// </summary>
        private readonly RotatedTilePositionCalculator uncorrectedCalculator;

        private readonly INotificationsService notificationsService;

        private readonly INotificationPipeline notificationPipeline;

        /// <summary>
        /// Built once in the constructor from the instrument mode and acquisition parameters, and
        /// used only for the offset conversion in the matrix path.
        /// </summary>
        private readonly FovContextTemEftem fovContext;

        /// <summary>
        /// Settable; its Origin and ScanRotation are read on each call, so a replaced layer affects
        /// all later positions.
        /// </summary>
        public ITileLayer TileLayer { get; set; }

        public TilingCorrectedTilePositionCalculator(
            ITileLayer tileLayer,
            IMicroscope microscope,
            IAcquisitionParametersTemEftem acqParams,
            InstrumentMode instrumentMode,
            RotatedTilePositionCalculator uncorrectedCalculator,
            INotificationsService notificationsService,
            INotificationPipeline notificationPipeline)
        {
            // STEM is rejected up front, so every instance works in a non-STEM instrument mode.
            if (instrumentMode == InstrumentMode.Stem)
            {
                throw new NotSupportedException("Tiling corrections are not supported on STEM");
            }

            this.microscope = microscope;
            this.acquisitionParameters = acqParams;
            this.instrumentMode = instrumentMode;
            this.uncorrectedCalculator = uncorrectedCalculator;
            this.notificationsService = notificationsService;
            this.notificationPipeline = notificationPipeline;
            this.TileLayer = tileLayer;
            this.fovContext = new FovContextTemEftem(instrumentMode, this.acquisitionParameters);
        }

        public Position CalcTilePosition(int tileIndexColumn, int tileIndexRow)
        {
            // Computed before the enabled check because it is both the early return value and the
            // base of every corrected path.
            var uncorrectedStagePosition = this.uncorrectedCalculator.CalcTilePosition(tileIndexColumn, tileIndexRow);

            // A null TilingCorrectionEnabled counts as disabled, since only an explicit true
            // continues.
            if (this.acquisitionParameters.TilingCorrectionEnabled != true)
            {
                // if tiling correction is disabled, we just return the uncorrected tile position
                return uncorrectedStagePosition;
            }

            var tileSetOriginPos = this.TileLayer.Origin.ToBaseType();
            // LM mode maps to the LM range and every other magnification mode maps to HM.
            MagnificationRange magnificationRange = this.acquisitionParameters.MagnificationMode == MagnificationModeTem.LM
                ? MagnificationRange.LM
                : MagnificationRange.HM;

            // The magnification is rounded half away from zero to an int, so 2499.5 and 2500.4
            // both give key value 2500. A missing magnification becomes 0 and a missing probe mode
            // its default value, and these must then match a stored key exactly.
            var key = new TilingCorrectionKey(
                this.instrumentMode,
                this.acquisitionParameters.CameraName,
                (int)Math.Round(this.acquisitionParameters.Magnification ?? 0.0, MidpointRounding.AwayFromZero),
                this.acquisitionParameters.ProbeMode ?? default,
                magnificationRange);

            var correction = this.microscope.GetTilingCorrection(key);

            // Tile indices are logged one-based, so tile (0, 0) appears as [1, 1].
            Log.Trace(this, $"Computing corrected stage position for tile [{tileIndexColumn + 1}, {tileIndexRow + 1}]");
            Log.Trace(this, $"Original tile stage position = {uncorrectedStagePosition.X.Value}; {uncorrectedStagePosition.Y.Value}");
            Log.Trace(this, $"Tile set stage position = {tileSetOriginPos.X.Value}; {tileSetOriginPos.Y.Value}");
            // Recorded before the null check, so the parameters also hold null when no correction
            // matched.
            this.acquisitionParameters.UsedTilingCorrection = correction;

            // should not reach here if there are no tiling corrections, but just in case
            if (correction == null)
            {
                Log.Trace(this, string.Format(Resources.TilingCorrectedTilePositionCalculator_CalcTilePosition_NoTilingCorrectionSetForMagnification, this.acquisitionParameters.Magnification));
                this.notificationsService.NotifyWarning(
                    this.notificationPipeline,
                    string.Format(Resources.TilingCorrectedTilePositionCalculator_CalcTilePosition_NoTilingCorrectionSetForMagnification, this.acquisitionParameters.Magnification),
                    false);

                // Without the tomography setting, a missing correction leaves the tile at its
                // uncorrected position after the warning.
                if (!TemConfiguration.Current.EnableTomographyTilingCorrection)
                {
                    return uncorrectedStagePosition;
                }

                // Only the tile set origin is converted here, and the difference between the
                // converted and original origin is added to every tile, shifting the whole set by
                // one offset. For example, an origin at (1.0, 2.0) mm converted to (1.1, 2.0) mm
                // moves each tile 0.1 mm in X. Missing origin coordinates count as 0 m.
                Position correctedTilesetPosition = this.microscope.FovModel.ConvertUncorrectedPositionToTilingCorrected(tileSetOriginPos);
                double distanceX = (correctedTilesetPosition.X?.Meters ?? 0.0) - (tileSetOriginPos.X?.Meters ?? 0.0);
                double distanceY = (correctedTilesetPosition.Y?.Meters ?? 0.0) - (tileSetOriginPos.Y?.Meters ?? 0.0);
                // The offsets are narrowed to float by SizeF before being added back in meters.
                var distanceToSet = new SizeF((float)distanceX, (float)distanceY);
                return new Position(
                    Length.FromMeters(uncorrectedStagePosition.X.Value.Meters + distanceToSet.Width),
                    Length.FromMeters(uncorrectedStagePosition.Y.Value.Meters + distanceToSet.Height),
                    uncorrectedStagePosition.Z,
                    uncorrectedStagePosition.R,
                    uncorrectedStagePosition.AT,
                    uncorrectedStagePosition.BT);
            }

            this.notificationsService.NotifyInfo(
                this.notificationPipeline,
                Resources.TilingCorrectedTilePositionCalculator_CalcTilePosition_ApplyingReferenceCorrection,
                false);

            Position correctedStagePosition = uncorrectedStagePosition;

            // A correction without a matrix is applied from its scale and angle; one with a matrix
            // goes through the FOV model instead.
            if (!correction.Matrix.HasValue)
            {
                var correctedStagePos = this.ApplyTilingCorrection(correction, tileIndexColumn, tileIndexRow);
                correctedStagePosition = new Position(
                    Length.FromMeters(correctedStagePos.X),
                    Length.FromMeters(correctedStagePos.Y),
                    uncorrectedStagePosition.Z,
                    uncorrectedStagePosition.R,
                    uncorrectedStagePosition.AT,
                    uncorrectedStagePosition.BT);
            }
            else
            {
                // The tile's offset from the tile set origin is converted with the FOV context and
                // the origin itself without it, then the two results are summed, so offset and
                // origin are corrected separately.
                var uncorrDistanceToTileset = new Position(
                    Length.FromMeters(uncorrectedStagePosition.X!.Value.Meters - tileSetOriginPos.X!.Value.Meters),
                    Length.FromMeters(uncorrectedStagePosition.Y!.Value.Meters - tileSetOriginPos.Y!.Value.Meters),
                    uncorrectedStagePosition.Z,
                    uncorrectedStagePosition.R,
                    uncorrectedStagePosition.AT,
                    uncorrectedStagePosition.BT);

                var correctedUncorrectedDistToSet = this.microscope.FovModel.ConvertUncorrectedPositionToTilingCorrected(uncorrDistanceToTileset, this.fovContext);
                var correctedTilesetOrigin = this.microscope.FovModel.ConvertUncorrectedPositionToTilingCorrected(tileSetOriginPos);

                correctedStagePosition = new Position(
                    Length.FromMeters(correctedUncorrectedDistToSet.X!.Value.Meters + correctedTilesetOrigin.X!.Value.Meters),
                    Length.FromMeters(correctedUncorrectedDistToSet.Y!.Value.Meters + correctedTilesetOrigin.Y!.Value.Meters),
                    uncorrectedStagePosition.Z,
                    uncorrectedStagePosition.R,
                    uncorrectedStagePosition.AT,
                    uncorrectedStagePosition.BT);
            }

            Log.Trace(this, string.Format(Resources.TilingCorrectedTilePositionCalculator_CalcTilePosition_CorrectedTileStagePosition, correctedStagePosition.X.Value, correctedStagePosition.Y.Value));
            this.notificationsService.NotifyInfo(this.notificationPipeline, string.Format(Resources.TilingCorrectedTilePositionCalculator_CalcTilePosition_CorrectedTileStagePosition, correctedStagePosition.X.Value, correctedStagePosition.Y.Value), true);

            return correctedStagePosition;
        }

        /// <summary>
        /// Rotates counter-clockwise about (0, 0) by an angle in radians: π/2 turns (1, 0) into (0,
        /// 1). Callers subtract the tile set origin first so the rotation pivots on it.
        /// </summary>
        private PointD RotateAroundOrigin(double angle, PointD point)
        {
            return new PointD(
                (Math.Cos(angle) * point.X) - (Math.Sin(angle) * point.Y),
                (Math.Sin(angle) * point.X) + (Math.Cos(angle) * point.Y));
        }

        /// <summary>
        /// Works in tile set coordinates. It takes the tile position from a
        /// SimpleTilePositionCalculator over the same layer, subtracts the layer origin, applies
        /// scale and angle, rotates by the layer's scan rotation and adds the origin back. Missing
        /// X or Y values count as 0 m.
        /// </summary>
        private PointD ApplyTilingCorrection(
            TilingCorrection correction,
            int tileIndexColumn,
            int tileIndexRow)
        {
            // A new calculator is made on each call. The trace below describes its result as the
            // position with scan rotation removed, which is why scan rotation is reapplied after
            // the correction.
            var simpleCalc = new SimpleTilePositionCalculator(this.TileLayer);
            var simpleOriginalStagePosition = simpleCalc.CalcTilePosition(tileIndexColumn, tileIndexRow);
            Log.Trace(this, $"Tile stage position after removing scan rotation = {simpleOriginalStagePosition.X.Value}; {simpleOriginalStagePosition.Y.Value}");
            var simpleOriginalStagePosPoint = new PointD(simpleOriginalStagePosition.X?.Meters ?? 0.0, simpleOriginalStagePosition.Y?.Meters ?? 0.0);

            var tileSetOriginPos = new PointD(
                this.TileLayer.Origin.X?.Meters ?? 0.0,
                this.TileLayer.Origin.Y?.Meters ?? 0.0);

            var distFromOriginToNonProcessedStagePos = simpleOriginalStagePosPoint - tileSetOriginPos;

            Log.Trace(this, $"Tile stage position relative to center of tile set = {Length.FromMeters(distFromOriginToNonProcessedStagePos.X)}; {Length.FromMeters(distFromOriginToNonProcessedStagePos.Y)}");

            var correctedPos = this.ComputeTilingCorrectedPosition(distFromOriginToNonProcessedStagePos, correction);

            var correctedPosRotatedXY = this.RotateAroundOrigin(
                this.TileLayer.ScanRotation.ToBaseType().Radians,
                correctedPos);

            Log.Trace(this, $"Tile stage position after reapplying scan rotation = {Length.FromMeters(correctedPosRotatedXY.X)}; {Length.FromMeters(correctedPosRotatedXY.Y)}");

            return correctedPosRotatedXY + tileSetOriginPos;
        }

        private PointD ComputeTilingCorrectedPosition(
            PointD tilePos,
            TilingCorrection correction)
        {
            var correctionAngle = correction.Angle ?? Angle.Empty;
            // A missing scale becomes 1, which leaves distances unchanged.
            var scale = correction.Scale ?? 1;

            Log.Trace(this, $"Tiling correction: rotation (clockwise) = {correctionAngle}");
            Log.Trace(this, $"Tiling correction: tile position scale = {scale}");

            // The offset is divided by the scale, not multiplied: scale 2 turns (10, 4) µm into
            // (5, 2) µm. A scale of 0 gives an infinite factor under double division.
            var invertedScale = 1 / scale;
            Log.Trace(this, $"Tiling correction: tile position inverted scale = {invertedScale}");

            // Negating the angle turns the correction's clockwise angle into the counter-clockwise
            // convention of RotateAroundOrigin. Because the scale factor is uniform, rotating
            // before scaling gives the same point as the reverse order.
            var positionAfterCorrectionRotation = this.RotateAroundOrigin(-correctionAngle.Radians, tilePos);
            Log.Trace(this, $"Tile stage position after rotation from correction = {Length.FromMeters(positionAfterCorrectionRotation.X)}; {Length.FromMeters(positionAfterCorrectionRotation.Y)}");

            var transformedTilePosition = new PointD(positionAfterCorrectionRotation.X * invertedScale, positionAfterCorrectionRotation.Y * invertedScale);
            Log.Trace(this, $"Tile Stage position after applying multiplicator = {Length.FromMeters(transformedTilePosition.X)}; {Length.FromMeters(transformedTilePosition.Y)}");
            return transformedTilePosition;
        }
    }
}
