/*
 * Runs the STEM auto functions (autofocus, auto-eucentric height and stage tilt, and OptiStem) for
 * an acquisition job, mostly one tile at a time. Each public entry point follows the same path: it
 * fetches the template for STEM mode, clones the template's acquisition parameters, overlays
 * values from the tile set or from configuration, validates them, and sets up the microscope. It
 * then runs a task and maps the outcome to a TaskState, which it logs and reports to the
 * health-monitoring reporter. On success it writes the microscope's resulting state back into the
 * tile set's parameters. The private runners build the tasks, turn acquisition health reporting
 * off while a task runs, and stop the task when the token is cancelled. They also turn task
 * exceptions into results. Task events are passed on both to this class's public events and to the
 * microscope's Stem_* handlers.
 */
using System;
using System.Threading;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Asc.AutoStar.OpticsAutomation.Client;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.LoggingService;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public class AutoFunctionStrategyStem : IAutoFunctionStrategy
    {
        private readonly IMicroscope microscope;
        /// <summary>
        /// Taken once from microscope.AcquisitionStem in the constructor. The private runners use
        /// it to build acquire-image tasks and to switch health-monitoring reporting off and on
        /// around each run.
        /// </summary>
        private readonly IAcquisitionStem acquisition;
        private readonly AutoFunctionParametersValidator autoFunctionParametersValidator;
        private readonly AutoFunctionTemplateProvider autoFunctionTemplateProvider;
        private readonly ITacFactory tacFactory;
        private readonly ITemAppSettings temAppSettings;
        private readonly IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter;
        /// <summary>
        /// Reset just before each auto-eucentric run with the logging task subtype, and set by
        /// OnAutoEucentricErrorPosted. After Execute returns normally it is read to mark that run
        /// as Failed.
        /// </summary>
        private bool autoEucentricErrorPosted;
        /// <summary>
        /// Created once in the constructor. Each OptiStem run asks it for a fresh OptiStem
        /// instance.
        /// </summary>
        private readonly Asc.AutoStar.OptiStemFactory optiStemFactory;
        /// <summary>
        /// The four public events and MeasurementUpdated are raised only from the On* forwarding
        /// handlers at the end of the class. They pass on the task's own sender and arguments.
        /// </summary>
        public event EventHandler<EventArgs<TaskExecutionStatus>> AutoFocusExecutionStatusChanged;
        public event EventHandler<EventArgs<TaskExecutionStatus>> AutoEucentricExecutionStatusChanged;
        public event EventHandler<CommunicateImageEventArgs> NewAutoEucentricImageAvailable;
        public event EventHandler<CommunicateImageEventArgs> NewAutoFocusImageAvailable;
        public event EventHandler<EventArgs<System.Collections.Generic.List<DefocusPoint>>> MeasurementUpdated;
        /// <summary>
        /// The validator and template provider are built here from the supplied microscope and
        /// default-templates model. Nothing is sent to the microscope until one of the Perform
        /// methods runs.
        /// </summary>
        public AutoFunctionStrategyStem(IMicroscope microscope, IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel,
                                        ITacFactory tacFactory, ITemAppSettings temAppSettings, IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter)
        {
            this.microscope = microscope;
            this.tacFactory = tacFactory;
            this.temAppSettings = temAppSettings;
            this.autoFunctionsReporter = autoFunctionsReporter;
            acquisition = microscope.AcquisitionStem;
            autoFunctionParametersValidator = new AutoFunctionParametersValidator(microscope);
            autoFunctionTemplateProvider = new AutoFunctionTemplateProvider(autoFunctionsDefaultTemplatesModel);
            optiStemFactory = new Asc.AutoStar.OptiStemFactory(null);
        }
        public IAutoFunctionTaskResult PerformAutoFocus(IAutoFunctionsContainer autoFunctionsContainer, TileCoordinates tileCoord,
                                                        ITilePositionCalculator calculator, ITemJobTimeTracker currentJobTimeTracker, CancellationToken cancellationToken)
        {
            // The template is chosen from the container for STEM mode. When none exists, the
            // method reports failure and returns Failed with a formatted message, and the
            // microscope is not touched.
            AutoFunctionTemplateSettings autoFocusTemplateSettings = autoFunctionTemplateProvider.GetAutoFunctionTemplateForMode(InstrumentMode.Stem,
                                                                     AutoFunctionType.AutoFocus, autoFunctionsContainer);
            if (autoFocusTemplateSettings == null)
            {
                autoFunctionsReporter.ReportAutoFocusFailed();
                string message = string.Format(Resources.AutoFunctionStrategy_NoAvailableTemplate, AutoFunctionType.AutoFocus, Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode.Stem);
                return new AutoFunctionTaskResult(TaskState.Failed, message);
            }

            // The overlays below write into the object that Clone returns, not into the template's
            // own AcquisitionParameters reference. The tile set's parameters are only read here.
            // They are written later, and only on Completed.
            var autoFocusParameters = (autoFocusTemplateSettings.AcquisitionParameters as IAcquisitionParametersStem)?.Clone();
            var acquisitionParamsStem = autoFunctionsContainer.AcquisitionParameters as IAcquisitionParametersStem;
            // Detector values go first, then the autofocus values. Both take ScanRotation and the
            // detector setup from the tile set, so the autofocus scan matches the tile's detector,
            // spot size and camera length.
            ApplyDetectorParametersFromTileSet(autoFocusParameters, acquisitionParamsStem);
            ApplyAutoFocusParametersFromTileSet(autoFocusParameters, acquisitionParamsStem);
            
            (bool, string) validateResult = autoFunctionParametersValidator.ValidateAutoFocusParameters(autoFocusParameters);
            // Validation runs on the fully overlaid clone, before any microscope setup. A rejected
            // set returns Failed carrying the validator's own message.
            if (!validateResult.Item1)
            {
                autoFunctionsReporter.ReportAutoFocusFailed();
                return new AutoFunctionTaskResult(TaskState.Failed, validateResult.Item2);
            }

            // Setup is timed as MicroscopeSetup. Cancellation is checked only after setup
            // finishes, so a cancel during setup returns Aborted with no reporter call and without
            // starting the execution measurement.
            currentJobTimeTracker.StartMeasurement(MeasurementType.MicroscopeSetup);
            microscope.SetupMicroscope(autoFocusParameters);
            currentJobTimeTracker.StopMeasurement(MeasurementType.MicroscopeSetup);
            if (cancellationToken.IsCancellationRequested)
                return new AutoFunctionTaskResult(TaskState.Aborted);

            // For Completed, the AutoFocusExecution measurement is stopped twice: a plain stop
            // inside the case and the flagged stop after the switch. Aborted and failed outcomes
            // reach only the flagged stop.
            currentJobTimeTracker.StartMeasurement(MeasurementType.AutoFocusExecution);
            autoFunctionsReporter.ReportAutoFocusStarted();
            IAutoFunctionTaskResult autoFocusResult = PerformTacAutoFocus(autoFocusParameters, cancellationToken);
            switch (autoFocusResult.State)
            {
                case TaskState.Completed:
                    // Copies the lens state that autofocus left on the microscope into the
                    // container's parameters, so the tile set holds the focused values.
                    ApplyAutoFocusResultToTileSet(acquisitionParamsStem);
                    currentJobTimeTracker.StopMeasurement(MeasurementType.AutoFocusExecution);
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoFocusTaskSucceeded);
                    autoFunctionsReporter.ReportAutoFocusCompleted();
                    break;
                case TaskState.Aborted:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoFocusTaskAborted);
                    autoFunctionsReporter.ReportAutoFocusStopped();
                    break;
                default:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoFocusTaskFailed);
                    autoFunctionsReporter.ReportAutoFocusFailed();
                    break;
            }
            currentJobTimeTracker.StopMeasurement(MeasurementType.AutoFocusExecution, true);
            return autoFocusResult;
        }
        public IAutoFunctionTaskResult PerformAutoEucentric(IAutoFunctionsContainer autoFunctionsContainer, TileCoordinates tileCoord,
                                                            ITilePositionCalculator calculator, ITemJobTimeTracker currentJobTimeTracker, CancellationToken cancellationToken)
        {
            AutoFunctionTemplateSettings autoEucentricTemplateSettings = autoFunctionTemplateProvider.GetAutoFunctionTemplateForMode(InstrumentMode.Stem,
                                                                         AutoFunctionType.AutoEucentric, autoFunctionsContainer);
            if (autoEucentricTemplateSettings == null)
            {
                autoFunctionsReporter.ReportAutoEucentricFailed();
                string message = string.Format(Resources.AutoFunctionStrategy_NoAvailableTemplate, AutoFunctionType.AutoEucentric, Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode.Stem);
                return new AutoFunctionTaskResult(TaskState.Failed, message);
            }

            // Same preparation as autofocus, but with the auto-eucentric overlays and validator.
            var acquisitionParameters = (autoEucentricTemplateSettings.AcquisitionParameters as IAcquisitionParametersStem)?.Clone();
            var acquisitionParamsStem = autoFunctionsContainer.AcquisitionParameters as IAcquisitionParametersStem;
            ApplyDetectorParametersFromTileSet(acquisitionParameters, acquisitionParamsStem);
            ApplyAutoEucentricParametersFromTileSet(acquisitionParameters, acquisitionParamsStem);
            // Applied after the tile-set overlay, so the configured MaximumIterations and
            // MinimumCrossCorrelationQuality replace the tile-set values copied just before.
            // FinalStageAngle, ScanRotation and MaximumZMoveDeviationFromExpectation stay as the
            // tile set gave them.
            ApplyAutoEucentricParametersFromConfiguration(acquisitionParameters);
            
            (bool, string) validateResult = autoFunctionParametersValidator.ValidateAutoEucentricParameters(acquisitionParameters);
            if (!validateResult.Item1)
            {
                autoFunctionsReporter.ReportAutoEucentricFailed();
                return new AutoFunctionTaskResult(TaskState.Failed, validateResult.Item2);
            }

            currentJobTimeTracker.StartMeasurement(MeasurementType.MicroscopeSetup);
            microscope.SetupMicroscope(acquisitionParameters);
            currentJobTimeTracker.StopMeasurement(MeasurementType.MicroscopeSetup);
            if (cancellationToken.IsCancellationRequested)
                return new AutoFunctionTaskResult(TaskState.Aborted);

            currentJobTimeTracker.StartMeasurement(MeasurementType.AutoEucentricExecution);
            autoFunctionsReporter.ReportAutoEucentricStarted();
            IAutoFunctionTaskResult autoEucentricResult = PerformTacAutoEucentric(acquisitionParameters, cancellationToken);

            switch (autoEucentricResult.State)
            {
                case TaskState.Completed:
                    // Only the stage Z height is written back on success. The tile set's other
                    // parameters are left as they were.
                    ApplyAutoEucentricResultToTileSet(acquisitionParamsStem);
                    currentJobTimeTracker.StopMeasurement(MeasurementType.AutoEucentricExecution);
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskSucceeded);
                    autoFunctionsReporter.ReportAutoEucentricCompleted();
                    break;
                case TaskState.Aborted:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskAborted);
                    autoFunctionsReporter.ReportAutoEucentricStopped();
                    break;
                default:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskFailed);
                    autoFunctionsReporter.ReportAutoEucentricFailed();
                    break;
            }
            currentJobTimeTracker.StopMeasurement(MeasurementType.AutoEucentricExecution, true);
            // Whatever the outcome of the run, the microscope is set back up with the tile set's
            // own parameters and the stage is moved to the tile. This undoes the auto-eucentric
            // setup before the tile is acquired. The early returns above skip this step, so a
            // cancel seen right after setup leaves the auto-eucentric parameters applied.
            microscope.SetupMicroscope(acquisitionParamsStem);
            microscope.MoveToTile(calculator, tileCoord, acquisitionParamsStem, cancellationToken);
            return autoEucentricResult;
        }
        public IAutoFunctionTaskResult PerformAutoEucentricAtCurrentPosition(CancellationToken cancellationToken)
        {
            // Uses the default STEM template rather than one chosen from a container, because this
            // path has no tile set.
            AutoFunctionTemplateSettings autoEucentricTemplateSettings =
                autoFunctionTemplateProvider.GetDefaultAutoFunctionTemplateForMode(InstrumentMode.Stem, AutoFunctionType.AutoEucentric);
            if (autoEucentricTemplateSettings == null)
            {
                autoFunctionsReporter.ReportAutoEucentricFailed();
                string failureMessage = string.Format(Resources.AutoFunctionStrategy_NoAvailableTemplate, AutoFunctionType.AutoEucentric, InstrumentMode.Stem);
                return new AutoFunctionTaskResult(TaskState.Failed, failureMessage);
            }

            var acquisitionParameters = (autoEucentricTemplateSettings.AcquisitionParameters as IAcquisitionParametersStem)?.Clone();
            // The five values the tile path takes from the tile set all come from elsewhere here:
            // MaximumIterations and MinimumCrossCorrelationQuality from configuration,
            // FinalStageAngle and MaximumZMoveDeviationFromExpectation from app settings, and
            // ScanRotation from the live microscope. Detector settings stay as the template has
            // them.
            ApplyAutoEucentricParametersFromConfiguration(acquisitionParameters);
            ApplyAutoEucentricParametersFromSettings(acquisitionParameters);
            ApplyAutoEucentricParametersFromMicroscope(acquisitionParameters);
            
            (bool, string) validateResult = autoFunctionParametersValidator.ValidateAutoEucentricParameters(acquisitionParameters);
            // A validation failure here returns Failed without a health-monitoring report. No
            // timing is recorded anywhere on this path.
            if (!validateResult.Item1)
                return new AutoFunctionTaskResult(TaskState.Failed, validateResult.Item2);

            // There is no cancellation check between setup and the run, and no restore or stage
            // move afterwards. The microscope stays where the run leaves it.
            microscope.SetupMicroscope(acquisitionParameters);
            autoFunctionsReporter.ReportAutoEucentricStarted();
            IAutoFunctionTaskResult autoEucentricResult = PerformTacAutoEucentric(acquisitionParameters, cancellationToken);

            switch (autoEucentricResult.State)
            {
                case TaskState.Completed:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskSucceeded);
                    autoFunctionsReporter.ReportAutoEucentricCompleted();
                    break;
                case TaskState.Aborted:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskAborted);
                    autoFunctionsReporter.ReportAutoEucentricStopped();
                    break;
                default:
                    Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricTaskFailed);
                    autoFunctionsReporter.ReportAutoEucentricFailed();
                    break;
            }
            return autoEucentricResult;
        }
        public IAutoFunctionTaskResult PerformOptiStem(IAutoFunctionsContainer autoFunctionsContainer, TileCoordinates tileCoord, ITilePositionCalculator calculator,
                                                        ITemJobTimeTracker currentJobTimeTracker, INotificationsService notificationsService, INotificationPipeline notificationPipeline,
                                                        CancellationToken cancellationToken)
        {
            // Picks the OptiStem template. Everything after that is prepared exactly as for
            // autofocus: the same detector and autofocus overlays and the autofocus validator.
            AutoFunctionTemplateSettings autoFocusTemplateSettings = autoFunctionTemplateProvider.GetAutoFunctionTemplateForMode(InstrumentMode.Stem,
                                                                     AutoFunctionType.OptiStem, autoFunctionsContainer);
            if (autoFocusTemplateSettings == null)
            {
                autoFunctionsReporter.ReportOptiStemFailed();
                string message = string.Format(Resources.AutoFunctionStrategy_NoAvailableTemplate, AutoFunctionType.OptiStem, Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode.Stem);
                return new AutoFunctionTaskResult(TaskState.Failed, message);
            }

            var autoFocusParameters = (autoFocusTemplateSettings.AcquisitionParameters as IAcquisitionParametersStem)?.Clone();
            var acquisitionParamsStem = autoFunctionsContainer.AcquisitionParameters as IAcquisitionParametersStem;
            ApplyDetectorParametersFromTileSet(autoFocusParameters, acquisitionParamsStem);
            ApplyAutoFocusParametersFromTileSet(autoFocusParameters, acquisitionParamsStem);

            (bool, string) validateResult = autoFunctionParametersValidator.ValidateAutoFocusParameters(autoFocusParameters);
            if (!validateResult.Item1)
            {
                autoFunctionsReporter.ReportOptiStemFailed();
                return new AutoFunctionTaskResult(TaskState.Failed, validateResult.Item2);
            }

            currentJobTimeTracker.StartMeasurement(MeasurementType.MicroscopeSetup);
            microscope.SetupMicroscope(autoFocusParameters);
            currentJobTimeTracker.StopMeasurement(MeasurementType.MicroscopeSetup);
            if (cancellationToken.IsCancellationRequested)
                return new AutoFunctionTaskResult(TaskState.Aborted);

            currentJobTimeTracker.StartMeasurement(MeasurementType.OptiStemExecution);
            autoFunctionsReporter.ReportOptiStemStarted();
            // The current state is saved before the run so that the Aborted and failed branches
            // can restore it. Completed keeps the new state and copies the lens values into the
            // tile set.
            microscope.SaveOptiStemSettings(autoFocusParameters);
            // Calls the private overload that takes only the token. It runs the OptiStem task
            // itself and does no setup.
            IAutoFunctionTaskResult opticsResult = PerformOptiStem(cancellationToken);
            switch (opticsResult.State)
            {
                case TaskState.Completed:
                    ApplyAutoFocusResultToTileSet(acquisitionParamsStem);
                    currentJobTimeTracker.StopMeasurement(MeasurementType.OptiStemExecution);
                    Log.Info(this, Resources.AutoFunctionStrategy_OptiStemTaskSucceeded);
                    autoFunctionsReporter.ReportOptiStemCompleted();
                    break;
                case TaskState.Aborted:
                    Log.Info(this, Resources.AutoFunctionStrategy_OptiStemTaskAborted);
                    autoFunctionsReporter.ReportOptiStemStopped();
                    RestoreOptiStemSettingsAndReportStatus(notificationsService, notificationPipeline);
                    break;
                default:
                    Log.Error(this, Resources.AutoFunctionStrategy_OptiStemFailed_OptiStemFailed);
                    autoFunctionsReporter.ReportOptiStemFailed();
                    RestoreOptiStemSettingsAndReportStatus(notificationsService, notificationPipeline);
                    break;
            }
            currentJobTimeTracker.StopMeasurement(MeasurementType.OptiStemExecution, true);
            return opticsResult;
        }

        /// <summary>
        /// Restores the state saved before the OptiStem run, then posts an info notification on the
        /// pipeline the caller passed in.
        /// </summary>
        private void RestoreOptiStemSettingsAndReportStatus(INotificationsService notificationsService, INotificationPipeline notificationPipeline)
        {
            microscope.RestoreOptiStemSettings();
            notificationsService.NotifyInfo(notificationPipeline, "OptiSTEM: Restoring last known good state.");
        }

        /// <summary>
        /// Assigns the entry under the tile set's default detector name, using the tile set's
        /// contrast and brightness, an empty list and fixed flags. Spot size and camera length are
        /// also copied, so the auto function scans with the same beam and detector geometry as the
        /// tile.
        /// </summary>
        private static void ApplyDetectorParametersFromTileSet(IAcquisitionParametersStem afParams, IAcquisitionParametersStem acqParams)
        {
            afParams.StemDetectorParameters[acqParams.DefaultStemDetectorName] = new StemDetectorParameters(acqParams.DefaultDetectorContrast, acqParams.DefaultDetectorBrightness,
                                                                                                            new System.Collections.Generic.List<string>(), true, true, false);
            afParams.DefaultStemDetectorName = acqParams.DefaultStemDetectorName;
            afParams.SpotSize = acqParams.SpotSize;
            afParams.CameraLength = acqParams.CameraLength;
        }

        /// <summary>
        /// Copies the five auto-eucentric values from the tile set into the clone. The
        /// configuration overlay may replace two of them afterwards.
        /// </summary>
        private static void ApplyAutoEucentricParametersFromTileSet(IAcquisitionParametersStem aeParams, IAcquisitionParametersStem acqParams)
        {
            aeParams.FinalStageAngle = acqParams.FinalStageAngle;
            aeParams.MaximumIterations = acqParams.MaximumIterations;
            aeParams.MinimumCrossCorrelationQuality = acqParams.MinimumCrossCorrelationQuality;
            aeParams.ScanRotation = acqParams.ScanRotation;
            aeParams.MaximumZMoveDeviationFromExpectation = acqParams.MaximumZMoveDeviationFromExpectation;
        }

        /// <summary>
        /// AutoFocusDwellTime fills both the autofocus field and the general DwellTime. For
        /// example, with a tile-set DwellTime of 10 and an AutoFocusDwellTime of 2, the clone gets
        /// 2 for both, so the autofocus scan runs at the autofocus dwell.
        /// </summary>
        private static void ApplyAutoFocusParametersFromTileSet(IAcquisitionParametersStem afParams, IAcquisitionParametersStem acqParams)
        {
            afParams.AutoFocusFineSearchOnly = acqParams.AutoFocusFineSearchOnly;
            afParams.AutoFocusCoarseStep = acqParams.AutoFocusCoarseStep;
            afParams.AutoFocusFineStep = acqParams.AutoFocusFineStep;
            afParams.AutoFocusNumberOfSteps = acqParams.AutoFocusNumberOfSteps;
            afParams.AutoFocusDwellTime = acqParams.AutoFocusDwellTime;
            afParams.ScanRotation = acqParams.ScanRotation;
            afParams.DwellTime = acqParams.AutoFocusDwellTime;
        }

        /// <summary>
        /// Reads TemConfiguration.Current on each call, so the values in effect when a run starts
        /// are the ones used.
        /// </summary>
        private static void ApplyAutoEucentricParametersFromConfiguration(IAutoEucentricParameters aeParams)
        {
            aeParams.MaximumIterations = TemConfiguration.Current.AutoEucentricMaximumIterations;
            aeParams.MinimumCrossCorrelationQuality = TemConfiguration.Current.AutoEucentricMinimumCrossCorrelationQuality;
        }

        /// <summary>
        /// Reads the STEM defaults from app settings. It is used only on the current-position path,
        /// where there is no tile set.
        /// </summary>
        private void ApplyAutoEucentricParametersFromSettings(IAutoEucentricParameters aeParams)
        {
            aeParams.FinalStageAngle = temAppSettings.DefaultAutoEucentricParametersStem.FinalStageAngle;
            aeParams.MaximumZMoveDeviationFromExpectation = temAppSettings.DefaultAutoEucentricParametersStem.MaximumZMoveDeviationFromExpectation;
        }

        /// <summary>
        /// Reads the scan rotation currently set on the microscope. This keeps the run at the
        /// rotation the user is looking at.
        /// </summary>
        private void ApplyAutoEucentricParametersFromMicroscope(IAcquisitionParametersStem aeParams)
        {
            aeParams.ScanRotation = microscope.AcquisitionStem.CurrentScanRotation;
        }

        /// <summary>
        /// Called only on Completed, after autofocus or OptiStem. It copies objective focus and
        /// excitation, and intensity focus and lens, from the live microscope into the tile set's
        /// parameters.
        /// </summary>
        private void ApplyAutoFocusResultToTileSet(IAcquisitionParametersStem acqParams)
        {
            acqParams.ObjectiveFocus = microscope.Projection.ObjectiveFocus;
            acqParams.ObjectiveExcitation = microscope.Projection.ObjectiveExcitation;
            acqParams.IntensityFocus = microscope.Illumination.IntensityFocus;
            acqParams.IntensityLens = microscope.Illumination.IntensityLens;
        }
        
        /// <summary>
        /// Called only on a Completed auto-eucentric run. It stores the stage Z the task reached.
        /// </summary>
        private void ApplyAutoEucentricResultToTileSet(ITemAcquisitionParameters acqParams)
        {
            acqParams.StageZ = microscope.Stage.StageZ;
        }

        /// <summary>
        /// Health monitoring reporting on the acquisition is switched off for the task's duration.
        /// It is switched back on when the task ends, whatever the outcome.
        /// </summary>
        private IAutoFunctionTaskResult PerformTacAutoFocus(IAcquisitionParametersStem acquisitionParamsStem, CancellationToken cancellationToken)
        {
            acquisition.SetHealthMonitoringReporting(false);
            // The acquire-image task is built first and then wrapped by the linear autofocus task.
            // Both get the same overlaid parameters.
            IImagingTask acquireImageTask = tacFactory.CreateStemAcquireImageTask(acquisition, acquisitionParamsStem);

            IControllableTask autoFocusTask = tacFactory.CreateStemAutoFocusLinearTask(acquireImageTask, acquisitionParamsStem);

            // If the token is already cancelled, Register runs the callback at once, so Stop is
            // called before Execute. The registration is disposed in finally, so a late cancel
            // cannot stop a task that has already finished.
            var registration = cancellationToken.Register(() => { autoFocusTask.Stop(); });
            try
            {
                // Only the logging subtype exposes these events. With any other task type the run
                // still executes, but nothing is passed on.
                var afTask = autoFocusTask as LoggingStemAutoFocusLinearTask;
                if (afTask != null)
                {
                    afTask.ExecutionStatusChange += OnAutoFocusExecutionStatusChanged;
                    afTask.NewAutoFocusImageAvailable += OnNewAutoFocusImageAvailable;
                    afTask.MeasurementUpdated += OnAutoFocusMeasurementUpdated;
                }

                autoFocusTask.Execute();

                AutoFunctionTaskResult result;
                // This covers Execute returning normally after Stop. Without this check, a
                // cancelled run would be reported as Completed.
                if (cancellationToken.IsCancellationRequested)
                    result = new AutoFunctionTaskResult(TaskState.Aborted);
                else
                    result = new AutoFunctionTaskResult(TaskState.Completed);

                return result;
            }
            catch (TaskStoppedException ex)
            {
                // A stop raised by the task becomes Aborted, with the exception text as the
                // message.
                Log.Info(this, Resources.AutoFunctionStrategy_AutoFocusTaskAborted + ": " + ex.Message);
                return new AutoFunctionTaskResult(TaskState.Aborted, ex.Message);
            }
            catch (TaskFailedException ex)
            {
                Log.Error(this, Resources.AutoFunctionStrategyStem_AutoFocusFailed, ex);
                return new AutoFunctionTaskResult(TaskState.Failed, ex.Message);
            }
            catch (CameraDetectorInUseException oex)
            {
                // Logged and rethrown, so the exception leaves PerformAutoFocus. That method then
                // makes no reporter call and does not stop the AutoFocusExecution measurement. The
                // finally block still switches reporting back on.
                Log.Error(this, "", oex);
                throw;
            }
            catch (Rendario.Applications.Common.Omp.Interface.AcquisitionException ex)
            {
                Log.Error(this, Resources.AutoFunctionStrategyStem_AutoFocusFailed_AcquisitionError, ex);
                return new AutoFunctionTaskResult(TaskState.Failed, ex.Message);
            }
            catch (ArgumentNullException ex)
            {
                // Argument errors are rethrown rather than turned into a result.
                // ArgumentNullException has to be caught before its base class, ArgumentException,
                // or the code does not compile. Both branches do the same thing.
                Log.Error(this, Resources.AutoFunctionStrategyStem_AutoFocusFailed, ex);
                throw;
            }
            catch (ArgumentException ex)
            {
                Log.Error(this, Resources.AutoFunctionStrategyStem_AutoFocusFailed, ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes Failed, carrying the exception text.
                Log.Error(this, Resources.AutoFunctionStrategyStem_AutoFocusFailed_UnknownError, ex);
                return new AutoFunctionTaskResult(TaskState.Failed, ex.Message);
            }
            finally
            {
                // Runs on every exit, including rethrows: cancellation is unhooked first, then
                // health reporting is switched back on.
                registration.Dispose();
                acquisition.SetHealthMonitoringReporting(true);
            }
        }
        private IAutoFunctionTaskResult PerformTacAutoEucentric(IAcquisitionParametersStem acquisitionParameters, CancellationToken cancellationToken)
        {
            acquisition.SetHealthMonitoringReporting(false);
            IImagingTask acquireImageTask = tacFactory.CreateStemAcquireImageTask(acquisition, acquisitionParameters);
            IControllableTask autoEucentricTask = tacFactory.CreateStemAutoEucentricHeightStageTiltTask(acquireImageTask, acquisitionParameters);
            var registration = cancellationToken.Register(() =>
            {
                autoEucentricTask.Stop();
            });
            // A single result object starts as Completed. The checks and catch blocks below change
            // its State and message instead of building new results.
            var taskResult = new AutoFunctionTaskResult(TaskState.Completed);

            var autoEucentricHeightStageTiltTask = autoEucentricTask as LoggingStemAutoEucentricHeightStageTiltTask;
            if (autoEucentricHeightStageTiltTask != null)
            {
                // The flag is reset before subscribing. This way an error posted by an earlier run
                // cannot fail this one.
                autoEucentricErrorPosted = false;
                autoEucentricHeightStageTiltTask.ExecutionStatusChange += OnAutoEucentricExecutionStatusChanged;
                autoEucentricHeightStageTiltTask.NewAutoEucentricImageAvailable += OnNewAutoEucentricImageAvailable;
                autoEucentricHeightStageTiltTask.ErrorPosted += OnAutoEucentricErrorPosted;
            }
            try
            {
                autoEucentricTask.Execute();
                // An error posted during a run that still returns normally marks it Failed. The
                // cancellation check comes after it, so a run that both posted an error and was
                // cancelled ends as Aborted.
                if (autoEucentricErrorPosted)
                    taskResult.State = TaskState.Failed;

                if (cancellationToken.IsCancellationRequested)
                    taskResult.State = TaskState.Aborted;

                return taskResult;
            }
            catch (TaskStoppedException te)
            {
                Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskAborted + ": " + te.Message);
                taskResult.State = TaskState.Aborted;
                taskResult.NotificationMessage = Resources.AutoFunctionStrategy_AutoEucentricTaskAborted;
                return taskResult;
            }
            catch (TaskFailedException te)
            {
                Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricFailed_AutoEucentricExecutionFailed, te);
                taskResult.State = TaskState.Failed;
                // Task failures whose text starts with "LoopToFinalAngle" get a fixed user
                // message. All other failures pass on their own text.
                taskResult.NotificationMessage = te.Message.StartsWith("LoopToFinalAngle") ? "Looping to Final Angle failed." : te.Message;
                return taskResult;
            }
            catch (ArgumentNullException ae)
            {
                Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricFailed_AutoEucentricAcquisitionParametersMissing, ae);
                taskResult.State = TaskState.Failed;
                taskResult.NotificationMessage = ae.Message;
                return taskResult;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions get a fixed resource message rather than the exception
                // text. The exception itself goes only to the log.
                Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricFailed_AutoEucentricFailed, ex);
                taskResult.State = TaskState.Failed;
                taskResult.NotificationMessage = Resources.AutoFunctionStrategy_AutoEucentricFailed_UnexpectedException;
                return taskResult;
            }
            finally
            {
                registration.Dispose();
                acquisition.SetHealthMonitoringReporting(true);
            }
        }

        private IAutoFunctionTaskResult PerformOptiStem(CancellationToken cancellationToken)
        {
            acquisition.SetHealthMonitoringReporting(false);
            // A new OptiStem instance and logging task are created for each call. Status changes
            // go only to the microscope's handler, not to this class's public events.
            var optiStem = optiStemFactory.GetOptiStem();
            var optiStemTask = new LoggingOptiStemTask(optiStem);
            optiStemTask.ExecutionStatusChange += (sender, args) => { microscope.Stem_OptiStemExecutionStatusChanged(sender, args); };
            var registration = cancellationToken.Register(() => { optiStemTask.Stop(); });
            var taskResult = new AutoFunctionTaskResult(TaskState.Completed);
            try
            {
                optiStemTask.Execute();
                // The state after Execute depends only on cancellation. The quality check below
                // can still replace it.
                taskResult = cancellationToken.IsCancellationRequested ? new AutoFunctionTaskResult(TaskState.Aborted) : new AutoFunctionTaskResult(TaskState.Completed);

                var optiStemResult = optiStemTask.GetResult();

                // In C#, concatenating onto a null string treats the null as empty. For example,
                // with Message "x" the result is "OptiSTEM result: x OptiSTEM quality: " followed
                // by the quality. With an empty Message, only the quality part remains.
                string notificationMessage = null;
                if (!string.IsNullOrEmpty(optiStemResult.Message))
                {
                    notificationMessage += "OptiSTEM result: " + optiStemResult.Message + " ";
                }

                notificationMessage += $"OptiSTEM quality: {optiStemResult.Quality}";
                taskResult.NotificationMessage = notificationMessage;
                taskResult.ResultQuality = AscQualityToResultQualityConverter.Convert(optiStemResult.Quality);

                // Bad quality forces Failed even when the run was cancelled. For example, a
                // cancelled run that returns Bad quality ends as Failed, not Aborted, and so gets
                // the restore branch in the caller.
                if (taskResult.ResultQuality == AutoFunctionResultQuality.Bad)
                {
                    taskResult.State = TaskState.Failed;
                }

                return taskResult;
            }
            catch (Exception e)
            {
                // A single catch sorts by type. The three stop or abort exception types from
                // different libraries all map to Aborted.
                if (e is Rendario.Applications.Common.Tasks.TaskStoppedException || e is Rendario.AutoStar.Tasks.TaskAbortedException ||
                    e is Asc.AutoStar.Common.Exceptions.TaskAbortedException)
                {
                    Log.Info(this, Resources.AutoFunctionStrategy_OptiStemTaskAborted + ": " + e.Message);
                    taskResult.State = TaskState.Aborted;
                    taskResult.NotificationMessage = Resources.AutoFunctionStrategy_OptiStemTaskAborted;
                    return taskResult;
                }
                if (e is Rendario.Applications.Common.Tasks.TaskFailedException)
                {
                    Log.Error(this, Resources.AutoFunctionStrategy_OptiStemFailed_OptiStemExecutionFailed, e);
                    taskResult.State = TaskState.Failed;
                    taskResult.NotificationMessage = e.Message;
                    return taskResult;
                }
                if (e is ArgumentNullException)
                {
                    Log.Error(this, Resources.AutoFunctionStrategy_OptiStemFailed_OptiStemParametersMissing, e);
                    taskResult.State = TaskState.Failed;
                    taskResult.NotificationMessage = e.Message;
                    return taskResult;
                }
                // Anything not matched above is logged and returned as Failed with a fixed
                // message.
                Log.Error(this, Resources.AutoFunctionStrategy_OptiStemFailed_OptiStemFailed, e);
                taskResult.State = TaskState.Failed;
                taskResult.NotificationMessage = Resources.AutoFunctionStrategy_OptistemFailed_UnexpectedException;
                return taskResult;
            }
            finally
            {
                registration.Dispose();
                acquisition.SetHealthMonitoringReporting(true);
            }
        }

        private void OnAutoEucentricErrorPosted(object sender, FeedbackSourceEventArgs e)
        {
            // Only sets the flag. PerformTacAutoEucentric reads it once Execute returns.
            autoEucentricErrorPosted = true;
        }

        private void OnAutoEucentricExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e)
        {
            // Each forwarder raises this class's event first and then calls the matching
            // microscope handler, passing the task's sender and arguments unchanged.
            AutoEucentricExecutionStatusChanged?.Invoke(sender, e);
            microscope.Stem_AutoEucentricExecutionStatusChanged(sender, e);
        }
        private void OnNewAutoEucentricImageAvailable(object sender, CommunicateImageEventArgs e)
        {
            NewAutoEucentricImageAvailable?.Invoke(sender, e);
            microscope.Stem_NewAutoEucentricImageAvailable(sender, e);
        }
        private void OnAutoFocusMeasurementUpdated(object sender, EventArgs<System.Collections.Generic.List<DefocusPoint>> e)
        {
            MeasurementUpdated?.Invoke(sender, e);
            microscope.Stem_MeasurementUpdated(sender, e);
        }
        private void OnNewAutoFocusImageAvailable(object sender, CommunicateImageEventArgs e)
        {
            NewAutoFocusImageAvailable?.Invoke(sender, e);
            microscope.Stem_NewAutoFocusImageAvailable(sender, e);
        }
        private void OnAutoFocusExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e)
        {
            AutoFocusExecutionStatusChanged?.Invoke(sender, e);
            microscope.Stem_AutoFocusExecutionStatusChanged(sender, e);
        }
    }
}
