/*
 * Declares a factory for microscope tasks: stage moves, flashing, STEM image acquisition, and STEM
 * and TEM autofocus and auto-eucentric tasks. The STEM autofunction methods take an IImagingTask,
 * the same type CreateStemAcquireImageTask returns, so an acquisition task can be built first and
 * passed into them. The TEM variants take camera acquisition parameters, a field size and a
 * camera-specific dictionary instead.
 */
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.SharedObjects;
using Rendario.Applications.Common.Omp.Interface;
using System.Collections.Generic;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface ITacFactory
    {
        INormalizer CreateNormalizer();
        /// <summary>
        /// Omitting settlingTime passes 0; the other arguments have no defaults.
        /// </summary>
        ITask CreateMoveStageTask(StagePosition ompPosition, bool backlashAndWindupCorrectionEnabled, StageAxisMask stageAxisMask, int settlingTime = 0);
        event EventHandler<int> SettlingTimeUpdateNotification;
        ITask CreateFegFlashingTask(IReportingService reportingService);
        IImagingTask CreateStemAcquireImageTask(IAcquisitionStem acquisitionStem, IAcquisitionParametersStem acquisitionParametersStem);
        IControllableTask CreateStemAutoFocusLinearTask(IImagingTask imagingTask, IAutoFocusParametersStem afParameters);
        IControllableTask CreateStemAutoEucentricHeightStageTiltTask(IImagingTask imageReturningTask, IAutoEucentricParameters aeParameters);
        IAcquireStemImageFromMultipleDetectorsTask CreateAcquireImageImageFromMultipleDetectorTask();
        /// <summary>
        /// The string keys and object values are passed through as they are, so their meaning
        /// depends on the implementation.
        /// </summary>
        IControllableTask CreateTemAutoFocusBeamTiltTask(IAutoFocusParametersTem afParametersTem, ICameraAcqParams ompAcqParams, FieldSize fovSize, Dictionary<string, object> cameraSpecificParameters);
        IControllableTask CreateTemAutoEucentricHeightStageTiltTask(IAutoEucentricParameters aeParameters, ICameraAcqParams ompAcqParams, FieldSize fovSize, Dictionary<string, object> cameraSpecificParameters);
    }
}
