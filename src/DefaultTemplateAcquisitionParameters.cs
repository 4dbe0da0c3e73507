/*
 * Supplies per-mode default parameters for acquisition templates. Unlike the snapshot defaults,
 * digital correction is enabled in all three modes, so AcquisitionValidator's preparation check
 * requires the tile set to be corrected before acquisition. Tiling correction is enabled for TEM
 * and EFTEM but disabled for STEM. Auto eucentric is off everywhere, and the final stage angle and
 * maximum Z deviation come from the base class constants.
 */
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class DefaultTemplateAcquisitionParametersEftem : AcquisitionParametersEftem
    {
        public DefaultTemplateAcquisitionParametersEftem()
        {
            BitDepth = 16;
            DigitalCorrectionEnabled = true;
            TilingCorrectionEnabled = true;
            ExposureTime = 1.0;
            StageSettlingTime = 0;
            AutoEucentricEnabled = false;
            FinalStageAngle = finalStageAngleInRadians;
            MaximumZMoveDeviationFromExpectation = maximumZHeightDeviationDefaultValue;
            // The EFTEM template also turns off auto stigmation and the three-image method.
            UseAutoStigmate = false;
            UseThreeImageMethod = false;

            #region Premade parameters handling
            // Certain premade templates need to set this flag to TRUE
            UseImageFilteringForEucentric = false;
            // Image filtering for focus is also off by default, alongside the eucentric filtering
            // flag.
            UseImageFilteringForFocus = false;
            #endregion
        }
    }

    public class DefaultTemplateAcquisitionParametersStem : AcquisitionParametersStem
    {
        public DefaultTemplateAcquisitionParametersStem()
        {
            BitDepth = 16;
            DigitalCorrectionEnabled = true;
            TilingCorrectionEnabled = false;
            // The STEM scan settings match the STEM snapshot defaults: a 512 by 512 scan, the
            // detector named "HAADF", LM mode and no rotation.
            Resolution = new ScanResolution(512, 512);
            DwellTime = 0.00001;
            DefaultStemDetectorName = "HAADF";
            StemMagnificationMode = MagnificationModeStem.LM;
            ScanFieldOfView = 1e-6;
            ScanRotation = Angle.Empty;
            AutoEucentricEnabled = false;
            FinalStageAngle = finalStageAngleInRadians;
            MaximumZMoveDeviationFromExpectation = maximumZHeightDeviationDefaultValue;
            StageSettlingTime = 0;
        }
    }

    public class DefaultTemplateAcquisitionParametersTem : AcquisitionParametersTem
    {
        public DefaultTemplateAcquisitionParametersTem()
        {
            BitDepth = 16;
            DigitalCorrectionEnabled = true;
            TilingCorrectionEnabled = true;
            ExposureTime = 1.0;
            StageSettlingTime = 0;
            AutoEucentricEnabled = false;
            FinalStageAngle = finalStageAngleInRadians;
            MaximumZMoveDeviationFromExpectation = maximumZHeightDeviationDefaultValue;
            UseAutoStigmate = false;
            // The TEM template matches the EFTEM one, with auto stigmation, the three-image method
            // and image filtering all off.
            UseThreeImageMethod = false;

            #region Premade parameters handling
            // Certain premade templates need to set this flag to TRUE
            UseImageFilteringForEucentric = false;
            UseImageFilteringForFocus = false;
            #endregion
        }
    }
}
