// Stand-in for the microscope's calibration tasks library (Rendario.Applications.Calibrations.BusinessLogic.Tasks): results of shift measurements and the auto-focus calibration's arrow.
using Rendario.Drawing;

namespace Rendario.Applications.Calibrations.BusinessLogic.Tasks
{
    /// <summary>Result of a cross-correlation shift measurement between two images.</summary>
    public class MeasureShiftResults
    {
        public MeasureShiftResults(PointD pixelShiftVector, PointD secondaryPixelShiftVector = null, double secondaryShiftVectorConfidence = 0)
        {
            PixelShiftVector = pixelShiftVector;
            SecondaryPixelShiftVector = secondaryPixelShiftVector ?? new PointD(0, 0);
            SecondaryShiftVectorConfidence = secondaryShiftVectorConfidence;
        }

        /// <summary>Shift (pixels, from the image centre) of the highest correlation peak.</summary>
        public PointD PixelShiftVector { get; }

        /// <summary>Shift (pixels) of the second highest peak.</summary>
        public PointD SecondaryPixelShiftVector { get; }

        /// <summary>Confidence of the second peak (0 when there is none).</summary>
        public double SecondaryShiftVectorConfidence { get; }
    }

    /// <summary>The auto-focus calibration: what it measures and the arrow it draws.</summary>
    public class AutofocusCalibrationTask
    {
        /// <summary>What a calibration shift measurement varies.</summary>
        public enum ShiftMeasurementType
        {
            ObjFocus,
            BeamTilt,
            ImageShift,
        }

        /// <summary>An arrow over the image: from Base (pixels from the centre) by Offset (pixels).</summary>
        public class CalibrationArrow
        {
            public CalibrationArrow(PointD @base, PointD offset, ShiftMeasurementType measurementType)
            {
                Base = @base;
                Offset = offset;
                MeasurementType = measurementType;
            }

            public PointD Base { get; }
            public PointD Offset { get; }
            public ShiftMeasurementType MeasurementType { get; }
        }
    }
}
