/*
 * Converts positions between the raw stage frame and an idealized orthogonal frame, using a pivot
 * radius and an axis tilt angle. Initialize reads the radius from the basic calibration before the
 * base initialization runs. The position overrides and the field-of-view correction methods all
 * pass through FromStageToOrthogonal and FromOrthogonalToStage. Setting DisableCorrections skips
 * those conversions: positions map straight to and from XYZ, and the correction angle is empty.
 */
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope;
using Rendario.SharedObjects;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
   internal class TemCorrectedStage : TemStageBase
   {
      #region Initialization

      public TemCorrectedStage() : base(typeof(TemCorrectedStage).Name)
      {
      }

      protected override void Initialize()
      {
         DisableCorrections = false;
         // Every conversion divides by StagePivotRadius, so it must be loaded first. With a radius
         // of 0 the results come out as infinity or NaN.
         GetPivotRadiusFromTemCalibrations();

         base.Initialize();
      }

      private void GetPivotRadiusFromTemCalibrations()
      {
         var calibrationService = new CalibrationService();
         // Get latest basic calibration
         StagePivotRadius = calibrationService.BasicCalibration.StagePivotRadius;
      }

      public bool DisableCorrections { get; set; }

      #endregion

      protected override Rendario.Applications.Perseus.Base.Types.Position CalculateMapsPosition(StagePosition rawStagePosition)
      {
         if (DisableCorrections)
         {
            return ToMapsPositionXYZ(rawStagePosition);
         }
         // The raw reading is first mapped into the orthogonal frame and only then converted to
         // Maps XYZ. CalculateRawStagePosition applies the same steps in reverse order.
         StagePosition idealizedStagePosition = FromStageToOrthogonal(rawStagePosition);
         return ToMapsPositionXYZ(idealizedStagePosition);
      }

      protected override StagePosition CalculateRawStagePosition(Rendario.Applications.Perseus.Base.Types.Position mapsPosition)
      {
         if (DisableCorrections)
         {
            return ToOmpPositionXYZ(mapsPosition);
         }

         StagePosition ompPosition = ToOmpPositionXYZ(mapsPosition);
         // The orthogonal result is mapped back onto the tilted, pivoting stage axes, giving the
         // position the stage must actually be driven to.
         StagePosition rawStagePosition = FromOrthogonalToStage(ompPosition);
            return rawStagePosition;
      }

      #region Methods for FovTracker

      public override Angle GetFovCorrection()
      {
         if (DisableCorrections)
         {
            return Angle.Empty;
         }

         return CalcFovCorrectionAngleAt(RawInstrumentPosition);
      }

      public override Angle GetFovCorrectionAt(Rendario.Applications.Perseus.Base.Types.Position position)
      {
         if (DisableCorrections)
         {
            return Angle.Empty;
         }

         // The input is a Maps position, but the pivot angle depends on the raw Y, so the position
         // is converted back to raw stage coordinates first.
         StagePosition ompPosition = ToOmpPositionXYZ(position);
         StagePosition rawStagePosition = FromOrthogonalToStage(ompPosition);
         return CalcFovCorrectionAngleAt(rawStagePosition);
      }

      private Angle CalcFovCorrectionAngleAt(StagePosition rawStagePosition)
      {
         Angle rotationAngleFromStage = Angle.FromRadians(GetStagePivotAngle(rawStagePosition));
         // The total is the configured offset plus the pivot angle. For example, with Y = 0.001 m
         // and a radius of 0.1 m, the pivot term is -0.01 rad.
         Angle totalCorrectionAngle = TemConfiguration.Current.StageOrientationCorrectionAngularOffset + rotationAngleFromStage;
         return totalCorrectionAngle;
      }

      #endregion

      #region Methods for Apply/Invert Correction

      /// <summary>
      /// Pivot radius of the stage. Unit: meters
      /// </summary>
      public double StagePivotRadius { get; internal set; }

      /// <summary>
      /// First removes the axis tilt θ: X' = X / cos θ, and S' = Y − X' sin θ is the travel along
      /// the arc. The arc is then projected onto the orthogonal plane. Example with θ = 0, R = 0.1,
      /// X = 0, Y = 0.01: y = 0.1 sin(0.1) ≈ 0.009983 and x = 0.1(1 − cos 0.1) ≈ 0.0005. Z, A and B
      /// pass through unchanged.
      /// </summary>
      internal StagePosition FromStageToOrthogonal(StagePosition realStagePosition)
      {
         double X = realStagePosition.X;
         double Y = realStagePosition.Y;

         double stageAngleInRad = TemConfiguration.Current.StageAxisAngleCorrection.Radians;

         double XPrime = X / Math.Cos(stageAngleInRad);
         double SPrime = Y - XPrime * Math.Sin(stageAngleInRad);

         double x = XPrime + StagePivotRadius * (1 - Math.Cos(SPrime / StagePivotRadius));
         double y = StagePivotRadius * Math.Sin(SPrime / StagePivotRadius);
         double z = realStagePosition.Z;

         StagePosition position = new StagePosition(x, y, z, realStagePosition.A, realStagePosition.B);

         return position;
      }

      internal StagePosition FromOrthogonalToStage(StagePosition idealizedPosition)
      {
         double x = idealizedPosition.X;
         double y = idealizedPosition.Y;

         // Asin only accepts |y| ≤ R; a larger y gives NaN. Continuing the example, y ≈ 0.009983
         // gives back S' ≈ 0.01, and x − 0.0005 gives back X' = 0.
         double SPrime = StagePivotRadius * Math.Asin(y / StagePivotRadius);
         double XPrime = x - StagePivotRadius * (1 - Math.Cos(SPrime / StagePivotRadius));

         double stageAngleInRad = TemConfiguration.Current.StageAxisAngleCorrection.Radians;

         double rx = XPrime * Math.Cos(stageAngleInRad);
         double ry = SPrime + XPrime * Math.Sin(stageAngleInRad);

         StagePosition position = new StagePosition(rx, ry, idealizedPosition.Z, idealizedPosition.A, idealizedPosition.B);

         return position;
      }

      /// <summary>
      /// The angle in radians is the arc length divided by the radius, with the sign negated.
      /// </summary>
      internal double GetStagePivotAngle(StagePosition realStagePosition)
      {
         double stagePivotAngle = -realStagePosition.Y / StagePivotRadius;
         return stagePivotAngle;
      }

      #endregion
   }
}
