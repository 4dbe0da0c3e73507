/*
 * Supplies per-mode default parameters for snapshot acquisition: 16-bit images, zero stage
 * settling time, and digital and tiling correction both turned off, so the digital correction
 * preparation check in AcquisitionValidator has nothing to require.
 */
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class DefaultSnapshotAcquisitionParametersEftem : AcquisitionParametersEftem
    {
        public DefaultSnapshotAcquisitionParametersEftem()
        {
            BitDepth = 16;
            ExposureTime = 1.0;
            DigitalCorrectionEnabled = false;
            TilingCorrectionEnabled = false;
            StageSettlingTime = 0;
        }
    }

    public class DefaultSnapshotAcquisitionParametersStem : AcquisitionParametersStem
    {
        public DefaultSnapshotAcquisitionParametersStem()
        {
            // The STEM defaults add a 512 by 512 scan, the detector named "HAADF", LM
            // magnification mode, no scan rotation and auto eucentric off.
            Resolution = new ScanResolution(512, 512);
            BitDepth = 16;
            DwellTime = 0.00001;
            DefaultStemDetectorName = "HAADF";
            DigitalCorrectionEnabled = false;
            TilingCorrectionEnabled = false;
            StemMagnificationMode = MagnificationModeStem.LM;
            ScanFieldOfView = 1e-6;
            ScanRotation = Angle.Empty;
            AutoEucentricEnabled = false;
            // finalStageAngleInRadians and maximumZHeightDeviationDefaultValue come from the base
            // parameter class.
            FinalStageAngle = finalStageAngleInRadians;
            MaximumZMoveDeviationFromExpectation = maximumZHeightDeviationDefaultValue;
            StageSettlingTime = 0;
        }
    }

    public class DefaultSnapshotAcquisitionParametersTem : AcquisitionParametersTem
    {
        public DefaultSnapshotAcquisitionParametersTem()
        {
            BitDepth = 16;
            ExposureTime = 1.0;
            DigitalCorrectionEnabled = false;
            TilingCorrectionEnabled = false;
            StageSettlingTime = 0;
        }
    }
}
