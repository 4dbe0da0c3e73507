/*
 * Builds the tasks the microscope manager runs: stage moves, STEM and TEM image acquisition, STEM
 * and TEM auto-focus and eucentric-height tasks, FEG flashing, and multi-detector STEM
 * acquisition. Most returned tasks are wrapped in a logging decorator. Optional caller parameters
 * are copied onto a task only when they hold a value, so unset ones keep the task's own defaults.
 * The TEM auto-functions first build a camera acquisition task through the injected TaskFactory
 * and hand it to the auto-function as its image source. Settling-time updates from each move task
 * are re-raised through this factory's own event.
 */
using System;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Tasks;
using Rendario.SharedObjects;
using Maps.LoggingService;
using Rendario.Applications.Common.Types;
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public class TacFactory : ITacFactory
    {
        /// <summary>
        /// Raised with the sender and value of a move task's settling-time notification; every move
        /// task created here is linked to it, so one handler on the factory hears updates from all
        /// of them.
        /// </summary>
        public event EventHandler<int> SettlingTimeUpdateNotification;
        /// <summary>
        /// Injected factory that supplies the camera acquisition task and the FEG flashing task.
        /// </summary>
        private readonly TaskFactory taskFactory;

        #region Construction

        public TacFactory(TaskFactory taskFactory)
        {
            this.taskFactory = taskFactory;
        }

        #endregion

        /// <summary>
        /// build a stem auto normalizer
        /// </summary>
        /// <returns></returns>
        public INormalizer CreateNormalizer()
        {
            return new LoggingNormalizer(new Normalizer(4.6));
        }

        public ITask CreateMoveStageTask(StagePosition ompPosition, bool backlashAndWindupCorrectionEnabled, StageAxisMask stageAxisMask, int settlingTime = 0)
        {
            // The move is absolute because DoMoveRelative is false, one switch drives both
            // backlash and wind-up correction, and only the axes in stageAxisMask move; for
            // example, StageBase passes mask Z alone with correction off for a pure height change.
            var moveStageTask = new MoveStageTask((IDelayTask)null, (IMicroscopeService)null)
            {
                DoApplyBacklash = backlashAndWindupCorrectionEnabled,
                DoApplyWindUp = backlashAndWindupCorrectionEnabled,
                DoMoveRelative = false,
                TargetStagePosition = ompPosition,
                MovementMask = stageAxisMask,
                RelaxationTime = settlingTime
            };

            // Links this task's settling-time updates to the factory event, so StageBase, which
            // subscribes once to the factory, hears about every move.
            moveStageTask.SettlingTimeUpdateNotification += MoveStageTask_SettlingTimeUpdateNotification;
            // The caller gets the logging wrapper; StageBase.MoveTo calls Execute on it and
            // reports the stage idle only after Execute returns.
            return new LoggingTask(moveStageTask);
        }

        private void MoveStageTask_SettlingTimeUpdateNotification(object sender, int e)
        {
            SettlingTimeUpdateNotification?.Invoke(sender, e);
        }

        /// <summary>
        /// Create an acquire image task from the STEM acquisition
        /// </summary>
        /// <param name="acquisitionStem">Acquisition object containing all device properties needed for the acquisition</param>
        /// <param name="acquisitionParametersStem">STEM-specif parameters for the acquisition</param>
        /// <returns>returns the task reporting the image data</returns>
        public IImagingTask CreateStemAcquireImageTask(IAcquisitionStem acquisitionStem, IAcquisitionParametersStem acquisitionParametersStem)
        {
            // Returned without a logging wrapper, unlike the auto-function tasks.
            return new AcquireStemImageTask(acquisitionStem, acquisitionParametersStem);
        }

        public IControllableTask CreateStemAutoFocusLinearTask(IImagingTask imagingTask, IAutoFocusParametersStem afParameters)
        {
            // Starts from default linear auto-focus parameters and overrides only the fields the
            // caller set; for example, with only AutoFocusFineStep given, the fine step changes
            // while coarse step, step count and fine-search-only keep their defaults.
            var afParms = new StemAutoFocusLinearParameters();
            if (afParameters.AutoFocusFineSearchOnly.HasValue)
                afParms.FineSearchOnly = afParameters.AutoFocusFineSearchOnly.Value;
            if (afParameters.AutoFocusCoarseStep.HasValue)
                afParms.CoarseStep = afParameters.AutoFocusCoarseStep.Value;
            if (afParameters.AutoFocusFineStep.HasValue)
                afParms.FineStep = afParameters.AutoFocusFineStep.Value;
            if (afParameters.AutoFocusNumberOfSteps.HasValue)
                afParms.NumberOfSteps = afParameters.AutoFocusNumberOfSteps.Value;

            return new LoggingStemAutoFocusLinearTask(new StemAutoFocusLinearTask(imagingTask: imagingTask))
            {
                AutofocusParameters = afParms
            };
        }

        public IControllableTask CreateStemAutoEucentricHeightStageTiltTask(IImagingTask imageReturningTask, IAutoEucentricParameters aeParameters)
        {
            // Unlike the TEM variant, the image source comes from the caller, and the optional
            // limits below are set on the logging wrapper after it is built.
            var retVal = new LoggingStemAutoEucentricHeightStageTiltTask(new StemAutoEucentricHeightStageTiltTask(imageReturningTask: imageReturningTask));

            // update parameters that were actually provided
            if (aeParameters.MaximumIterations.HasValue)
                retVal.MaximumIterations = aeParameters.MaximumIterations.Value;
            if (aeParameters.MinimumCrossCorrelationQuality.HasValue)
                retVal.MinimumCrossCorrelationQuality = aeParameters.MinimumCrossCorrelationQuality.Value;
            if (aeParameters.FinalStageAngle.HasValue)
                retVal.FinalStageAngle = aeParameters.FinalStageAngle.Value;
            if (aeParameters.MaximumZMoveDeviationFromExpectation.HasValue)
                retVal.MaximumZMoveDeviationFromExpectation = aeParameters.MaximumZMoveDeviationFromExpectation.Value;

            return retVal;
        }

        /// <summary>
        /// create a TEM acquisition task for slow scan CCD
        /// </summary>
        /// <param name="acquisitionParametersTem"></param>
        /// <returns></returns>
        private IAcquireImageTask CreateTemAcquireImageTask(IAcquisitionParametersTemEftem acquisitionParametersTem,
                                                                                         ICameraAcqParams ompAcqParams,
                                                                                         Dictionary<string, object> cameraSpecificParameters)
        {
            // acquisitionParametersTem and ompAcqParams must be non-null; the callers pass an
            // as-cast, which yields null when the parameters lack IAcquisitionParametersTemEftem,
            // and that null is first dereferenced when the camera name is read below.
            IAcquireImageTask acquireImageTask = taskFactory.CreateAcquireImageTask();

            // A fresh Acquisition replaces whatever settings the new task came with, so the camera
            // name, resolution, binning, exposure and readout area below start from its defaults.
            acquireImageTask.AcquisitionSettings = new Acquisition();
            acquireImageTask.AcquisitionSettings.Camera.Name = acquisitionParametersTem.CameraName;

            if (acquisitionParametersTem.Resolution.HasValue)
            {
                acquireImageTask.AcquisitionSettings.ScanSettings.Resolution = new System.Drawing.Size(acquisitionParametersTem.Resolution.Value.Width, acquisitionParametersTem.Resolution.Value.Height);
                var cameraMaxArea = ompAcqParams.Readout.MaxArea;
                try
                {
                    // Binning is derived from the requested resolution and the camera's maximum
                    // readout area; any failure here is rethrown as a TEMCameraException that
                    // carries the original message.
                    var binningFactors = CameraUtils.ToBinning(acquisitionParametersTem.Resolution.Value, cameraMaxArea);
                    acquireImageTask.AcquisitionSettings.Camera.Binning = new System.Drawing.Point(binningFactors.Item1, binningFactors.Item2); // we can only do dividers of the maximum area in every dimension...
                }
                catch (Exception ex)
                {
                    throw new TEMCameraException(string.Format(global::Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Resources.Acquisition_CameraIsInInvalidState, ex.Message));
                }
            }


            if (acquisitionParametersTem.ExposureTime.HasValue)
            {
                acquireImageTask.AcquisitionSettings.Camera.ExposureTime = acquisitionParametersTem.ExposureTime.Value;
            }

            // The readout area always comes from the camera's current parameters, whether or not a
            // resolution was given.
            acquireImageTask.AcquisitionSettings.Camera.ReadoutArea = ompAcqParams.Readout.Area;

            // The beam is unblanked before every acquisition built here.
            acquireImageTask.UnblankBeamBeforeAcquisition = true;

            // An empty dictionary leaves the camera-specific input at its default; a null
            // dictionary throws at Count.
            if (cameraSpecificParameters.Count > 0)
            {
                acquireImageTask.AcquisitionSettings.Camera.CameraSpecificInput = cameraSpecificParameters;
            }

            return acquireImageTask;
        }

        public IControllableTask CreateTemAutoEucentricHeightStageTiltTask(IAutoEucentricParameters aeParameters,
                                                                            ICameraAcqParams ompAcqParams,
                                                                            FieldSize fovSize,
                                                                            Dictionary<string, object> cameraSpecificParameters)
        {
            // The same object also serves as acquisition parameters, so aeParameters is expected
            // to implement IAcquisitionParametersTemEftem as well.
            var imageReturningTask = CreateTemAcquireImageTask(aeParameters as IAcquisitionParametersTemEftem, ompAcqParams, cameraSpecificParameters);
            var task = new AutoEucentricHeightStageTiltTask(imageReturningTask: imageReturningTask);

            // Filtering settings derived from the field size are set only when filtering is
            // requested; aeParameters should then also implement ITemAcquisitionParameters, or the
            // as-cast passes null to GetMeasureShiftSettings.
            if (aeParameters.UseImageFilteringForEucentric)
            {
                task.MeasureShiftSettings = fovSize.GetMeasureShiftSettings(aeParameters as  ITemAcquisitionParameters);
            }

            // Optional limits are applied to the logging wrapper in the same way as for the STEM
            // eucentric task.
            var retVal = new LoggingTemAutoEucentricHeightStageTiltTask(task);
            // update parameters that were actually provided
            if (aeParameters.MaximumIterations.HasValue)
                retVal.MaximumIterations = aeParameters.MaximumIterations.Value;
            if (aeParameters.MinimumCrossCorrelationQuality.HasValue)
                retVal.MinimumCrossCorrelationQuality = aeParameters.MinimumCrossCorrelationQuality.Value;
            if (aeParameters.FinalStageAngle.HasValue)
                retVal.FinalStageAngle = aeParameters.FinalStageAngle.Value;
            if (aeParameters.MaximumZMoveDeviationFromExpectation.HasValue)
                retVal.MaximumZMoveDeviationFromExpectation = aeParameters.MaximumZMoveDeviationFromExpectation.Value;

            return retVal;
        }

        public IControllableTask CreateTemAutoFocusBeamTiltTask(IAutoFocusParametersTem afParametersTem,
                                                                    ICameraAcqParams ompAcqParams,
                                                                    FieldSize fovSize,
                                                                    Dictionary<string, object> cameraSpecificParameters)
        {
            // Built like the eucentric task: an acquisition task made from the camera parameters
            // feeds the beam-tilt auto-focus.
            var imageReturningTask = CreateTemAcquireImageTask(afParametersTem as IAcquisitionParametersTemEftem, ompAcqParams, cameraSpecificParameters);
            var task = new AutoFocusBeamTiltTask(imageReturningTask: imageReturningTask);

            if(afParametersTem.UseImageFilteringForFocus)
            {
                task.MeasureShiftSettings = fovSize.GetMeasureShiftSettings(afParametersTem as ITemAcquisitionParameters);
            }

            var retVal = new LoggingTemAutoFocusBeamTiltTask(task);
            // The configured iteration limit is applied only when positive; zero or a negative
            // value keeps the task's default.
            var cfgMaxIter = TemConfiguration.Current.AutoFocusMaximumIterations;
            if (cfgMaxIter > 0)
                retVal.AutoFocusMaximumIterations = cfgMaxIter;
            // Defocus target, iteration, focus method, stigmation and three-image options each
            // override the default only when the caller set them.
            if (afParametersTem.DesiredDefocus.HasValue)
                retVal.DesiredDefocus = afParametersTem.DesiredDefocus.Value;
            if (afParametersTem.IterateToDefocus.HasValue)
                retVal.IterateToDefocus = afParametersTem.IterateToDefocus.Value;
            if (afParametersTem.AutoFocusFocusMethod.HasValue)
                retVal.FocusMethod = afParametersTem.AutoFocusFocusMethod.Value;
            if (afParametersTem.UseAutoStigmate.HasValue)
                retVal.AutoStigmate = afParametersTem.UseAutoStigmate.Value;
            if (afParametersTem.UseThreeImageMethod.HasValue)
                retVal.UseThreeImageMethod = afParametersTem.UseThreeImageMethod.Value;

            return retVal;
        }

        public ITask CreateFegFlashingTask(IReportingService reportingService)
        {
            // Permission for high-temperature flashing is read from the current configuration on
            // each call, not at construction.
            var highTempFlashingAllowed = TemConfiguration.Current.AllowHighTempFlashing;
            var flashingTask = taskFactory.CreateFegFlashingTask(highTempFlashingAllowed, reportingService);
            return new LoggingFegFlashingTask(flashingTask);
        }

        /// <summary>
        /// Create a python-scriptable task to acquire images from multiple detectors
        /// </summary>
        /// <returns>The task</returns>
        public IAcquireStemImageFromMultipleDetectorsTask CreateAcquireImageImageFromMultipleDetectorTask()
        {
            // Returns the multi-detector STEM task straight from a new acquisition factory,
            // without a logging wrapper.
            return new AcquireImageTaskFactory(null, null).CreateAcquireStemImageFromMultipleDetectorsTask();
        }
    }
}
