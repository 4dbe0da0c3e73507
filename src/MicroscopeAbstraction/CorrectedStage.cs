using System;
using StagePosition = Rendario.SharedObjects.StagePosition;
using MathAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using MathPosition = Rendario.Applications.Perseus.Base.Types.Position;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
 
    /// <summary>
    /// The microscope stage is implemented as a pivoting around a rotation center.
    ///
    /// rotation center    real stage position
    /// o----> by Z       o
    ///                  /
    ///         b ---->o x
    /// b is the displayed stage position.
    ///
    /// Movement of b is performed in order to keep o always under the electron beam
    /// Movement of 'by distance x' is the control command and return value of <see cref="IStage"/>.
    /// An inclination of '90 degree' can be displayed by setting 'by distance x' to an infinite value.
    /// 'by distance x' in "the drawing" corresponds to 'StageTilt' in this application
    /// 'b distance y' corresponds to 'StageTiltDirection' in this application.
    /// </summary>
    internal class CorrectedStage : StageBase
    {
        public CorrectedStage(LoggingStage stage, ITacFactory tacFactory, ICalibrations calibrations, IHealthMonitoringStageReporter stageReporter) : base(stage, tacFactory, stageReporter)
        {
            StagePivotRadius = calibrations.StagePivotRadius;
            // Corrections are enabled before Initialize, so initial positions are computed with
            // corrections on.
            DisableCorrections = false;
            Initialize();
        }

        public bool DisableCorrections { get; set; }


        protected override MathPosition CalculateMapsPosition(StagePosition rawStagePosition)
        {
            // With corrections off, positions pass through without the pivot or axis-angle
            // transform.
            if (DisableCorrections)
                return ToMapsPositionXYZ(rawStagePosition);

            return ToMapsPositionXYZ(FromStageToOrthogonal(rawStagePosition));
        }

        protected override StagePosition CalculateRawStagePosition(MathPosition mapsPosition)
        {
            if (DisableCorrections)
                return ToOmpPositionXYZ(mapsPosition);

            // take care of correction based on calibration offset and rotation center offset
            StagePosition rawStagePosition = ToOmpPositionXYZ(mapsPosition);
            // This inverts FromStageToOrthogonal. With a pivot radius of zero, or |Y| above the
            // radius, Asin gives NaN.
            return FromOrthogonalToStage(rawStagePosition);
        }

        public override MathAngle GetFovCorrection()
        {
            if (DisableCorrections)
                return MathAngle.Empty;

            // Uses the raw instrument position, so the angle follows the actual pivot.
            return CalcFovCorrectionAngleAt(RawInstrumentPosition);
        }

        public override MathAngle GetFovCorrectionAt(MathPosition position)
        {
            if (DisableCorrections)
                return MathAngle.Empty;

            // take care of correction based on calibration offset and rotation center offset
            StagePosition rawStagePosition = ToOmpPositionXYZ(position);
            StagePosition correctedStagePosition = FromOrthogonalToStage(rawStagePosition);

            return CalcFovCorrectionAngleAt(correctedStagePosition);
        }

        private MathAngle CalcFovCorrectionAngleAt(StagePosition rawStagePosition)
        {
            // Evaluate Stage Pivot Angle - convert rad-->deg
            MathAngle stagePivotAngle = MathAngle.FromRadians(this.GetStagePivotAngle(rawStagePosition));

            // Add fov change due to stage tilt on spiral stage due to orientation offset difference at every case
            return TemConfiguration.Current.StageOrientationCorrectionAngularOffset + stagePivotAngle;
        }

        /// <summary>
        /// Gets or sets the stage pivot radius [m] (definition see this class).
        /// </summary>
        /// <value>
        /// The stage pivot radius.
        /// </value>
        public double StagePivotRadius { get; internal set; }

        /// <summary>
        /// Converts the real x, y, z and tilt angle from stage calculations to the orthogonal values x,y,z and tilt.
        /// </summary>
        /// <param name="realStagePosition">Reality based stage position</param>
        /// <returns>Idealized x, y, z absolute position and idealized tilt (degrees).</returns>
        internal StagePosition FromStageToOrthogonal(StagePosition realStagePosition)
        {
            double actualX = realStagePosition.X;
            double actualY = realStagePosition.Y;

            // Stage axis angle correction in radians
            double stageAxisCorrection = TemConfiguration.Current.MicroscopeSettings.StageAxisAngleCorrection.Radians;

            // Calc Idealized Position
            double maybeHorizontalCenter = actualX / Math.Cos(stageAxisCorrection);
            // Removes the axis-angle tilt: the X component along the rotated axis is subtracted
            // from Y, leaving arc length along the pivot circle.
            double arcLength = actualY - (maybeHorizontalCenter * Math.Sin(stageAxisCorrection));
            // Maps the arc length to chord coordinates on the pivot circle. Example with radius 1
            // and arc 0: idealX equals the corrected center and idealY is 0.
            double idealX = maybeHorizontalCenter + StagePivotRadius * (1.0 - Math.Cos((arcLength / StagePivotRadius)));
            double idealY = StagePivotRadius * Math.Sin(arcLength / StagePivotRadius);

            // Z and the A and B tilts are passed through unchanged; only X and Y are corrected.
            return new StagePosition(idealX, idealY, realStagePosition.Z, realStagePosition.A, realStagePosition.B);
        }

        /// <summary>
        /// Converts an orthogonal idealized x, y values to the reality based x, y, z and tilt alpha.
        /// </summary>
        /// <param name="idealizedPosition">The idealized position.</param>
        /// <returns>Reality based x, y, z positions</returns>
        internal StagePosition FromOrthogonalToStage(StagePosition idealizedPosition)
        {
            double idealX = idealizedPosition.X;
            double idealY = idealizedPosition.Y;

            // Converts chord height back to arc length; this requires |idealY| <=
            // StagePivotRadius.
            double arcLength = StagePivotRadius * Math.Asin(idealY / StagePivotRadius);
            double maybeHorizontalCenter = idealX - StagePivotRadius * (1.0 - Math.Cos(arcLength / StagePivotRadius));

            // Stage axis angle correction in radians
            double stageAxisCorrection = TemConfiguration.Current.MicroscopeSettings.StageAxisAngleCorrection.Radians;

            // calc canonize position
            double actualX = maybeHorizontalCenter * Math.Cos(stageAxisCorrection);
            // Reapplies the axis angle correction, mirroring the removal in FromStageToOrthogonal.
            double actualY = arcLength + (maybeHorizontalCenter * Math.Sin(stageAxisCorrection));

            return new StagePosition(actualX, actualY, idealizedPosition.Z, idealizedPosition.A, idealizedPosition.B);
        }

        internal double GetStagePivotAngle(StagePosition realStagePosition)
        {
            double actualY = realStagePosition.Y;
            // The arc length divided by the radius gives the angle in radians, negated for the
            // field-of-view sign.
            return - (actualY / StagePivotRadius);
        }
    }
}
