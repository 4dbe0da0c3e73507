/*
 * Runs auto focus and auto eucentric height routines for a microscope in TEM or EFTEM mode and
 * turns what happens into a task result. Each public run picks a template for its function and
 * overlays values from the tile set, or from configuration and settings, onto the template's
 * parameters. It then validates them, sets up the microscope and hands them to a task built by the
 * factory. The private Tac methods run that task and map its exceptions, posted errors and
 * cancellation onto Completed, Canceled or Failed. They also pass the task's status and image
 * events on through this class's events and to the microscope. Successful tile set runs write the
 * found stage height or lens focus back into the tile set parameters, and each return path of a
 * focus or eucentric run also notifies the health monitoring reporter.
 */
using System;
using System.Threading;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.LoggingService;
using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    /// <summary>
    /// Strategy providing support for auto functions in Eftem and Tem microscope modes. 
    /// </summary>
    public partial class AutoFunctionStrategyTemEftem : IAutoFunctionStrategy
    {
        /// <summary>
        /// Used to set up the microscope, move to tiles and read the stage and lens values copied
        /// back after a run; it also receives the task events passed on by the handlers at the end.
        /// </summary>
        private readonly IMicroscope microscope;
        /// <summary>
        /// Fetched once in the constructor for the fixed instrument mode; supplies defocus
        /// handling, the field of view, the view size and the conversion of parameters handed to
        /// the tasks.
        /// </summary>
        private readonly IAcquisitionTemEftem acquisition;

        /// <summary>
        /// Fixed for the life of the instance; it selects templates, the acquisition and which
        /// default block ApplyAutoEucentricParametersFromSettings reads, where only Tem and Eftem
        /// are handled.
        /// </summary>
        private readonly InstrumentMode instrumentMode;
        private readonly AutoFunctionParametersValidator autoFunctionParametersValidator;
        private readonly AutoFunctionTemplateProvider autoFunctionTemplateProvider;
        private readonly ITacFactory tacFactory;
        private readonly ITemAppSettings temAppSettings;
        private readonly IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter;

        /// <summary>
        /// Set by the ErrorPosted handler of a logging eucentric task and read after Execute
        /// returns, so an error posted by a task that still ends normally turns the result into
        /// Failed.
        /// </summary>
        private bool autoEucentricErrorPosted;
        /// <summary>
        /// Same role as autoEucentricErrorPosted, for the beam tilt focus task.
        /// </summary>
        private bool autoFocusErrorPosted;

        /// <summary>
        /// Raised with the task as sender when a logging eucentric task reports a status change;
        /// the microscope receives the same event right after these subscribers.
        /// </summary>
        public event EventHandler<EventArgs<TaskExecutionStatus>> AutoEucentricExecutionStatusChanged;
        public event EventHandler<CommunicateImageEventArgs> NewAutoEucentricImageAvailable;

        public event EventHandler<EventArgs<TaskExecutionStatus>> AutoFocusExecutionStatusChanged;
        public event EventHandler<CommunicateImageEventArgs> NewAutoFocusImageAvailable;

        /// <summary>
        /// The validator and template provider are built here from the microscope and the default
        /// templates model, so each strategy instance owns its own pair.
        /// </summary>
        public AutoFunctionStrategyTemEftem(
            InstrumentMode instrumentMode,
            IMicroscope microscope,
            IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel,
            ITacFactory tacFactory,
            ITemAppSettings temAppSettings,
            IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter)
        {
            this.instrumentMode = instrumentMode;
            this.microscope = microscope;
            this.tacFactory = tacFactory;
            this.temAppSettings = temAppSettings;
            this.acquisition = microscope.GetAcquisitionForMode(instrumentMode);
            this.autoFunctionsReporter = autoFunctionsReporter;

            this.autoFunctionParametersValidator = new AutoFunctionParametersValidator(microscope);
            this.autoFunctionTemplateProvider = new AutoFunctionTemplateProvider(autoFunctionsDefaultTemplatesModel);
        }

        /// <summary>
        /// Steps: template lookup, overlay of the tile set's focus values, validation, microscope
        /// setup, a cancellation check, then the beam tilt task. The first three steps fail before
        /// the microscope is touched. tileCoord and calculator are not used here, and unlike the
        /// eucentric run the microscope is not set back or moved to the tile afterwards.
        /// </summary>
        public IAutoFunctionTaskResult PerformAutoFocus(
            IAutoFunctionsContainer autoFunctionsContainer,
            TileCoordinates tileCoord,
            ITilePositionCalculator calculator,
            ITemJobTimeTracker currentJobTimeTracker,
            CancellationToken cancellationToken)
        {
            // A null template means none is available for this function and mode, and the run ends
            // as Failed with a message naming both.
            var autoFunctionTemplateSettings =
                autoFunctionTemplateProvider.GetAutoFunctionTemplateForMode(instrumentMode,
                    AutoFunctionType.AutoFocus, autoFunctionsContainer);

            if (autoFunctionTemplateSettings == null)
            {
                autoFunctionsReporter.ReportAutoFocusFailed();
                var message = string.Format(Resources.AutoFunctionStrategy_NoAvailableTemplate, AutoFunctionType.AutoFocus, instrumentMode);
                return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Failed, message);
            }

            // Later edits go to the object Clone returns, not to the template's own parameters; if
            // the template holds parameters of another type, the conditional access yields null.
            var acquisitionParameters =
                (autoFunctionTemplateSettings.AcquisitionParameters as IAcquisitionParametersTemEftem)?.Clone();

            var acqParamsTileset =
                autoFunctionsContainer.AcquisitionParameters as IAcquisitionParametersTemEftem;

            // The tile set's six focus settings replace the template's, so the template supplies
            // the other imaging conditions while the tile set decides how focusing is done.
            ApplyAutoFocusParametersFromTileSet(acquisitionParameters, acqParamsTileset);

            // Validation runs on the merged parameters before anything is sent to the microscope;
            // an invalid set returns Failed with the validator's own message.
            var (valid, validationMessage) =
                autoFunctionParametersValidator.ValidateAutoFocusParameters(acquisitionParameters);

            if (!valid)
            {
                autoFunctionsReporter.ReportAutoFocusFailed();
                return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Failed, validationMessage);
            }

            // Setup time is measured apart from execution time, so the tracker can tell the two
            // apart.
            currentJobTimeTracker.StartMeasurement(MeasurementType.MicroscopeSetup);
            microscope.SetupMicroscope(acquisitionParameters);
            currentJobTimeTracker.StopMeasurement(MeasurementType.MicroscopeSetup);

            // Cancellation is checked only after setup; a request arriving during setup still lets
            // setup finish, then the run returns Canceled without a start being reported or the
            // task being created.
            if (cancellationToken.IsCancellationRequested)
            {
                autoFunctionsReporter.ReportAutoFocusStopped();
                return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Canceled);
            }

            // Execution time runs from here; it is kept only when the Completed case stops it,
            // while the other cases reach only the discarding stop below.
            currentJobTimeTracker.StartMeasurement(MeasurementType.AutoFocusExecution);
            autoFunctionsReporter.ReportAutoFocusStarted();
            // Read only after SetupMicroscope, so the view size given to the task includes any
            // field of view change made by setup.
            var fovContext = acquisition.GetCurrentFovContext();

            var afTacResult = PerformTacAutoFocus(acquisitionParameters, fovContext, cancellationToken);

            switch (afTacResult.State)
            {
                case Maps.Plugins.Interfaces.Services.TaskState.Completed:
                    // The focus method in the merged parameters decides what is copied back: stage
                    // Z for Defocus, lens focus and objective excitation for
                    // ObjectiveLensCalibration. The values go into the container's tile set
                    // parameters, not the copy. An unknown method throws
                    // ArgumentOutOfRangeException here, outside the task's exception mapping.
                    ApplyAutoFocusResultToTileSet(
                        acquisitionParameters.AutoFocusFocusMethod.Value, acqParamsTileset);
                    currentJobTimeTracker.StopMeasurement(MeasurementType.AutoFocusExecution);
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoFocusTaskSucceeded, nameof(PerformAutoFocus));
                    autoFunctionsReporter.ReportAutoFocusCompleted();
                    break;
                case Maps.Plugins.Interfaces.Services.TaskState.Canceled:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoFocusTaskAborted, nameof(PerformAutoFocus));
                    autoFunctionsReporter.ReportAutoFocusStopped();
                    break;
                default:
                    // Every state other than Completed or Canceled, Failed included, ends in this
                    // branch.
                    Log.Error(this, Resources.AutoFunctionStrategy_AutoFocusTaskFailed, null, nameof(PerformAutoFocus));
                    autoFunctionsReporter.ReportAutoFocusFailed();
                    break;
            }

            // For Canceled and Failed this is the only stop of the execution measurement, so their
            // execution time is not counted.
            currentJobTimeTracker.StopMeasurement(MeasurementType.AutoFocusExecution, discardMeasuredTime: true);
            return afTacResult;
        }

        /// <summary>
        /// Follows the focus steps, but also applies the template's defocus around the task and
        /// restores it afterwards. It ends by setting the microscope back to the tile set
        /// parameters and moving to the tile. Those last two steps run for Completed, Canceled and
        /// Failed alike, but not on the early returns before the task.
        /// </summary>
        public IAutoFunctionTaskResult PerformAutoEucentric(
            IAutoFunctionsContainer autoFunctionsContainer,
            TileCoordinates tileCoord,
            ITilePositionCalculator calculator,
            ITemJobTimeTracker currentJobTimeTracker,
            CancellationToken cancellationToken)
        {
            var autoFunctionTemplateSettings =
                autoFunctionTemplateProvider.GetAutoFunctionTemplateForMode(instrumentMode,
                    AutoFunctionType.AutoEucentric, autoFunctionsContainer);

            if (autoFunctionTemplateSettings == null)
            {
                autoFunctionsReporter.ReportAutoEucentricFailed();
                var message = string.Format(Resources.AutoFunctionStrategy_NoAvailableTemplate, AutoFunctionType.AutoEucentric, instrumentMode);
                return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Failed, message);
            }

            var acquisitionParameters =
                (autoFunctionTemplateSettings.AcquisitionParameters as IAcquisitionParametersTemEftem)?.Clone();

            var acqParamsTileset =
                autoFunctionsContainer.AcquisitionParameters as IAcquisitionParametersTemEftem;

            // Order matters: the configuration step next overrides two of the five values just
            // copied from the tile set. Example: a tile set MaximumIterations of 5 and a
            // configuration value of 8 give a run with 8, while FinalStageAngle, the Z deviation
            // limit and filtering stay as the tile set set them.
            ApplyAutoEucentricParametersFromTileSet(acquisitionParameters, acqParamsTileset);
            ApplyAutoEucentricParametersFromConfiguration(acquisitionParameters);

            var (valid, validationMessage) =
                autoFunctionParametersValidator.ValidateAutoEucentricParameters(acquisitionParameters);

            if (!valid)
            {
                autoFunctionsReporter.ReportAutoEucentricFailed();
                return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Failed, validationMessage);
            }

            currentJobTimeTracker.StartMeasurement(MeasurementType.MicroscopeSetup);
            microscope.SetupMicroscope(acquisitionParameters);
            currentJobTimeTracker.StopMeasurement(MeasurementType.MicroscopeSetup);

            if (cancellationToken.IsCancellationRequested)
            {
                autoFunctionsReporter.ReportAutoEucentricStopped();
                return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Canceled);
            }

            // Defocus is applied after setup and only when the template sets one; otherwise the
            // focus left by setup is used.
            if (acquisitionParameters != null && acquisitionParameters.Defocus.HasValue)
            {
                acquisition.ApplyDefocus(acquisitionParameters.Defocus.Value);
            }

            currentJobTimeTracker.StartMeasurement(MeasurementType.AutoEucentricExecution);
            autoFunctionsReporter.ReportAutoEucentricStarted();
            var fovContext = acquisition.GetCurrentFovContext();
            var aeTacResult = PerformTacAutoEucentric(acquisitionParameters, fovContext, cancellationToken);
            // PerformTacAutoEucentric catches every exception, so this restore is reached for each
            // outcome before the state is inspected; it is called even when no defocus was
            // applied.
            acquisition.RestoreDefocus();

            switch (aeTacResult.State)
            {
                case Maps.Plugins.Interfaces.Services.TaskState.Completed:
                    // Only stage Z is copied back, and this happens before the tile set parameters
                    // are reapplied and used for the move below.
                    ApplyAutoEucentricResultToTileSet(acqParamsTileset);
                    currentJobTimeTracker.StopMeasurement(MeasurementType.AutoEucentricExecution);
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskSucceeded, nameof(PerformAutoEucentric));
                    autoFunctionsReporter.ReportAutoEucentricCompleted();
                    break;
                case Maps.Plugins.Interfaces.Services.TaskState.Canceled:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskAborted, nameof(PerformAutoEucentric));
                    autoFunctionsReporter.ReportAutoEucentricStopped();
                    break;
                default:
                    Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricTaskFailed, null, nameof(PerformAutoEucentric));
                    autoFunctionsReporter.ReportAutoEucentricFailed();
                    break;
            }

            currentJobTimeTracker.StopMeasurement(MeasurementType.AutoEucentricExecution, discardMeasuredTime: true);
            // Reapplies the tile set's imaging conditions, replacing the template setup, then
            // moves to the tile using those parameters, which include the new StageZ after a
            // successful run. The same token is passed on, so a canceled run still reaches the
            // move call.
            microscope.SetupMicroscope(acqParamsTileset);
            microscope.MoveToTile(calculator, tileCoord, acqParamsTileset, cancellationToken);

            return aeTacResult;
        }

        /// <summary>
        /// Runs eucentric height where the stage is, without a tile set: the default template is
        /// used, and the five eucentric values come from configuration and from the mode's default
        /// settings. There is no time tracking, nothing is written back and the microscope is not
        /// set back or moved afterwards.
        /// </summary>
        public IAutoFunctionTaskResult PerformAutoEucentricAtCurrentPosition(CancellationToken cancellationToken)
        {
            var autoFunctionTemplateSettings =
                autoFunctionTemplateProvider.GetDefaultAutoFunctionTemplateForMode(instrumentMode,
                    AutoFunctionType.AutoEucentric);
            if (autoFunctionTemplateSettings == null)
            {
                autoFunctionsReporter.ReportAutoEucentricFailed();
                var message = string.Format(Resources.AutoFunctionStrategy_NoAvailableTemplate, AutoFunctionType.AutoEucentric, instrumentMode);
                return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Failed, message);
            }

            var acquisitionParameters =
                (autoFunctionTemplateSettings.AcquisitionParameters as IAcquisitionParametersTemEftem)?.Clone();

            // Configuration and settings write separate properties, so the two calls do not
            // overwrite each other; together they set the same five values the tile set variant
            // copies.
            ApplyAutoEucentricParametersFromConfiguration(acquisitionParameters);

            ApplyAutoEucentricParametersFromSettings(acquisitionParameters);

            var (valid, validationMessage) =
                autoFunctionParametersValidator.ValidateAutoEucentricParameters(acquisitionParameters);

            if (!valid)
            {
                autoFunctionsReporter.ReportAutoEucentricFailed();
                return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Failed, validationMessage);
            }

            // No cancellation check follows setup here; a canceled token is only seen through the
            // registration and the check inside PerformTacAutoEucentric.
            microscope.SetupMicroscope(acquisitionParameters);
            if (acquisitionParameters.Defocus.HasValue)
            {
                acquisition.ApplyDefocus(acquisitionParameters.Defocus.Value);
            }

            autoFunctionsReporter.ReportAutoEucentricStarted();
            var fovContext = acquisition.GetCurrentFovContext();

            var aeTacResult = PerformTacAutoEucentric(acquisitionParameters, fovContext, cancellationToken);
            acquisition.RestoreDefocus();
            switch (aeTacResult.State)
            {
                case Maps.Plugins.Interfaces.Services.TaskState.Completed:
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskSucceeded, nameof(PerformAutoEucentricAtCurrentPosition));
                    autoFunctionsReporter.ReportAutoEucentricCompleted();
                    break;
                case Maps.Plugins.Interfaces.Services.TaskState.Canceled:
                    autoFunctionsReporter.ReportAutoEucentricStopped();
                    Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskAborted, nameof(PerformAutoEucentricAtCurrentPosition));
                    break;
                default:
                    autoFunctionsReporter.ReportAutoEucentricFailed();
                    Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricTaskFailed, null, nameof(PerformAutoEucentricAtCurrentPosition));
                    break;
            }

            return aeTacResult;
        }

        /// <summary>
        /// OptiSTEM tunes a STEM probe, so in TEM and EFTEM it is not run and the result is a
        /// failure.
        /// </summary>
        public IAutoFunctionTaskResult PerformOptiStem(IAutoFunctionsContainer autoFunctionsContainer, TileCoordinates tileCoord, ITilePositionCalculator calculator,
                                                        ITemJobTimeTracker currentJobTimeTracker, INotificationsService notificationsService,
                                                        INotificationPipeline notificationPipeline, CancellationToken cancellationToken)
        {
            // All arguments are ignored and the microscope is not touched.
            return new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Failed, Resources.RequestedAutoFunctionIsNotSupported);
        }

        /// <summary>
        /// Writes into the first argument and only reads the second; in PerformAutoEucentric the
        /// configuration step that follows overwrites two of these five values.
        /// </summary>
        private static void ApplyAutoEucentricParametersFromTileSet(IAutoEucentricParameters aeParams, IAutoEucentricParameters acqParams)
        {
            aeParams.FinalStageAngle = acqParams.FinalStageAngle;
            aeParams.MaximumIterations = acqParams.MaximumIterations;
            aeParams.MinimumCrossCorrelationQuality = acqParams.MinimumCrossCorrelationQuality;
            aeParams.MaximumZMoveDeviationFromExpectation = acqParams.MaximumZMoveDeviationFromExpectation;
            aeParams.UseImageFilteringForEucentric = acqParams.UseImageFilteringForEucentric;
        }

        /// <summary>
        /// The focus method copied here is the one that later selects what
        /// ApplyAutoFocusResultToTileSet writes back.
        /// </summary>
        private static void ApplyAutoFocusParametersFromTileSet(IAutoFocusParametersTem afParams, IAutoFocusParametersTem acqParams)
        {
            afParams.DesiredDefocus = acqParams.DesiredDefocus;
            afParams.IterateToDefocus = acqParams.IterateToDefocus;
            afParams.AutoFocusFocusMethod = acqParams.AutoFocusFocusMethod;
            afParams.UseAutoStigmate = acqParams.UseAutoStigmate;
            afParams.UseThreeImageMethod = acqParams.UseThreeImageMethod;
            afParams.UseImageFilteringForFocus = acqParams.UseImageFilteringForFocus;
        }

        /// <summary>
        /// Takes the iteration limit and minimum cross correlation quality from the current TEM
        /// configuration, replacing any value set by the template or tile set.
        /// </summary>
        private static void ApplyAutoEucentricParametersFromConfiguration(IAutoEucentricParameters aeParams)
        {
            aeParams.MaximumIterations = TemConfiguration.Current.AutoEucentricMaximumIterations;
            aeParams.MinimumCrossCorrelationQuality = TemConfiguration.Current.AutoEucentricMinimumCrossCorrelationQuality;
        }

        /// <summary>
        /// Any mode other than Eftem or Tem throws ArgumentOutOfRangeException, which
        /// PerformAutoEucentricAtCurrentPosition does not catch.
        /// </summary>
        private void ApplyAutoEucentricParametersFromSettings(IAutoEucentricParameters aeParams)
        {
            switch (instrumentMode)
            {
                case InstrumentMode.Eftem:
                    aeParams.FinalStageAngle = temAppSettings.DefaultAutoEucentricParametersEftem.FinalStageAngle;
                    aeParams.MaximumZMoveDeviationFromExpectation = temAppSettings.DefaultAutoEucentricParametersEftem.MaximumZMoveDeviationFromExpectation;
                    aeParams.UseImageFilteringForEucentric = temAppSettings.DefaultAutoEucentricParametersEftem.UseImageFilteringForEucentric;
                    break;
                case InstrumentMode.Tem:
                    aeParams.FinalStageAngle = temAppSettings.DefaultAutoEucentricParametersTem.FinalStageAngle;
                    aeParams.MaximumZMoveDeviationFromExpectation = temAppSettings.DefaultAutoEucentricParametersTem.MaximumZMoveDeviationFromExpectation;
                    aeParams.UseImageFilteringForEucentric = temAppSettings.DefaultAutoEucentricParametersTem.UseImageFilteringForEucentric;
                    break;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Reads the live microscope after the task has returned, so it records the stage or lens
        /// values as the task left them rather than anything in the task result.
        /// </summary>
        private void ApplyAutoFocusResultToTileSet(FocusAdjustmentMethod focusMethod, IAcquisitionParametersTemEftem acqParams)
        {
            switch (focusMethod)
            {
                case FocusAdjustmentMethod.Defocus:
                    acqParams.StageZ = microscope.Stage.StageZ;
                    break;
                case FocusAdjustmentMethod.ObjectiveLensCalibration:
                    acqParams.Focus = microscope.Projection.Focus;
                    acqParams.ObjectiveExcitation = microscope.Projection.ObjectiveExcitation;
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(focusMethod), focusMethod, null);
            }
        }

        /// <summary>
        /// Records the stage Z the microscope reports after the eucentric task has returned.
        /// </summary>
        private void ApplyAutoEucentricResultToTileSet(ITemAcquisitionParameters acqParams)
        {
            acqParams.StageZ = microscope.Stage.StageZ;
        }

        /// <summary>
        /// Starts from Completed; an error posted by a logging task changes it to Failed, a
        /// cancellation seen after Execute changes it to Canceled, and exceptions are mapped by
        /// type. Example: a task that posts an error and is then canceled returns Canceled, because
        /// the cancellation check runs last.
        /// </summary>
        private IAutoFunctionTaskResult PerformTacAutoFocus(
            IAcquisitionParametersTemEftem acquisitionParameters,
            FovContextTemEftem fovContext,
            CancellationToken cancellationToken)
        {
            AutoFunctionTaskResult result = new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Completed);

            try
            {
                // Conversion and camera parameters are fetched inside the try, so a failure here
                // becomes a Failed result instead of leaving the method.
                var ompParams = acquisition.ConvertToOmpAcquisitionParameters(acquisitionParameters);
                var cameraSpecificParameters = acquisition.GetCameraSpecificParameters(acquisitionParameters);

                var afTask = tacFactory.CreateTemAutoFocusBeamTiltTask(
                    acquisitionParameters,
                    ompParams,
                    acquisition.GetViewSize(fovContext),
                    cameraSpecificParameters);

                // Canceling the token calls Stop on the task; if the token is already canceled,
                // Register runs Stop at once, before Execute. The registration is dropped once
                // Execute returns.
                var registration = cancellationToken.Register(() => afTask.Stop());

                // Only the logging task type exposes status, image and error events, and only then
                // is the error flag reset before the run.
                if (afTask is LoggingTemAutoFocusBeamTiltTask loggingTask)
                {
                    autoFocusErrorPosted = false;
                    loggingTask.ExecutionStatusChange += OnAutoFocusExecutionStatusChanged;
                    loggingTask.NewAutoFocusImageAvailable += OnNewAutoFocusImageAvailable;
                    loggingTask.ErrorPosted += OnAutoFocusErrorPosted;
                }

                afTask.Execute();
                registration.Dispose();

                if (autoFocusErrorPosted) { result.State = Maps.Plugins.Interfaces.Services.TaskState.Failed; }
                if (cancellationToken.IsCancellationRequested) { result.State = Maps.Plugins.Interfaces.Services.TaskState.Canceled; }
            }
            catch (TaskStoppedException e)
            {
                // A stopped task, for instance through the cancellation registration, ends up
                // here; it counts as Canceled and is logged as info rather than as an error.
                Log.Info(this, Resources.AutoFunctionStrategy_AutoFocusTaskAborted + ": " + e.Message, nameof(PerformTacAutoFocus));
                result.State = Maps.Plugins.Interfaces.Services.TaskState.Canceled;
                result.NotificationMessage = Resources.AutoFunctionStrategy_AutoFocusTaskAborted;
            }
            catch (TaskFailedException e)
            {
                Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricFailed_AutoEucentricExecutionFailed, e, nameof(PerformTacAutoFocus));
                result.State = Maps.Plugins.Interfaces.Services.TaskState.Failed;
                // The task's own failure message is passed on to the caller.
                result.NotificationMessage = e.Message;
            }
            catch (AcquisitionException e)
            {
                // Acquisition errors get their own log text and Failed state with the exception's
                // message.
                Log.Error(this, Resources.AutoFunctionStrategyTemEftem_AutoFocusFailed_AcquisitionError, e, nameof(PerformTacAutoFocus));
                result.State = Maps.Plugins.Interfaces.Services.TaskState.Failed;
                result.NotificationMessage = e.Message;
            }
            catch (ArgumentNullException e)
            {
                Log.Error(this, Resources.AutoFunctionStrategyTemEftem_AutoFocusFailed, e, nameof(PerformTacAutoFocus));
                result.State = Maps.Plugins.Interfaces.Services.TaskState.Failed;
                result.NotificationMessage = e.Message;
            }
            catch (Exception e)
            {
                Log.Error(this, Resources.AutoFunctionStrategyTemEftem_AutoFocusFailed_UnknownError, e, nameof(PerformTacAutoFocus));
                result.State = Maps.Plugins.Interfaces.Services.TaskState.Failed;
                // The caller gets a fixed message for unexpected exceptions; the exception itself
                // only goes to the log.
                result.NotificationMessage = Resources.AutoFunctionStrategy_AutoFocusFailed_UnexpectedException;
            }

            return result;
        }

        /// <summary>
        /// The same result mapping as for focus: conversion and task creation happen inside the
        /// try as well, so errors there become a Failed result.
        /// </summary>
        private IAutoFunctionTaskResult PerformTacAutoEucentric(
            IAcquisitionParametersTemEftem acquisitionParameters,
            FovContextTemEftem fovContext,
            CancellationToken cancellationToken)
        {
            var autoFunctionTaskResult = new AutoFunctionTaskResult(Maps.Plugins.Interfaces.Services.TaskState.Completed);

            try
            {
                var ompParams = acquisition.ConvertToOmpAcquisitionParameters(acquisitionParameters);
                var cameraSpecificParameters = acquisition.GetCameraSpecificParameters(acquisitionParameters);

                var aeTask = tacFactory.CreateTemAutoEucentricHeightStageTiltTask(
                    acquisitionParameters,
                    ompParams,
                    acquisition.GetViewSize(fovContext),
                    cameraSpecificParameters);

                // Same cancellation wiring as the focus task.
                var registration = cancellationToken.Register(() => aeTask.Stop());

                if (aeTask is LoggingTemAutoEucentricHeightStageTiltTask loggingTask)
                {
                    // Reset here so a flag left from an earlier logging run does not fail this
                    // one.
                    autoEucentricErrorPosted = false;
                    loggingTask.ExecutionStatusChange += OnAutoEucentricExecutionStatusChanged;
                    loggingTask.NewAutoEucentricImageAvailable += OnNewAutoEucentricImageAvailable;
                    loggingTask.ErrorPosted += OnAutoEucentricErrorPosted;
                }

                aeTask.Execute();
                registration.Dispose();

                if (autoEucentricErrorPosted) { autoFunctionTaskResult.State = Maps.Plugins.Interfaces.Services.TaskState.Failed; }
                if (cancellationToken.IsCancellationRequested) { autoFunctionTaskResult.State = Maps.Plugins.Interfaces.Services.TaskState.Canceled; }
            }
            catch (TaskStoppedException e)
            {
                Log.Info(this, Resources.AutoFunctionStrategy_AutoEucentricTaskAborted + ": " + e.Message, nameof(PerformTacAutoEucentric));
                autoFunctionTaskResult.State = Maps.Plugins.Interfaces.Services.TaskState.Canceled;
                autoFunctionTaskResult.NotificationMessage = Resources.AutoFunctionStrategy_AutoEucentricTaskAborted;
            }
            catch (TaskFailedException e)
            {
                Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricFailed_AutoEucentricExecutionFailed, e, nameof(PerformTacAutoEucentric));
                autoFunctionTaskResult.State = Maps.Plugins.Interfaces.Services.TaskState.Failed;
                // A message starting with LoopToFinalAngle is replaced by a fixed text and any
                // other message is passed through. Example: a message beginning "LoopToFinalAngle"
                // yields "Looping to Final Angle failed."
                autoFunctionTaskResult.NotificationMessage = e.Message.StartsWith("LoopToFinalAngle") ? "Looping to Final Angle failed." : e.Message;
            }
            catch (ArgumentNullException e)
            {
                Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricFailed_AutoEucentricAcquisitionParametersMissing, e, nameof(PerformTacAutoEucentric));
                autoFunctionTaskResult.State = Maps.Plugins.Interfaces.Services.TaskState.Failed;
                autoFunctionTaskResult.NotificationMessage = e.Message;
            }
            catch (Exception e)
            {
                // There is no AcquisitionException case here, so acquisition errors also get the
                // fixed unexpected-exception message.
                Log.Error(this, Resources.AutoFunctionStrategy_AutoEucentricFailed_AutoEucentricFailed, e, nameof(PerformTacAutoEucentric));
                autoFunctionTaskResult.State = Maps.Plugins.Interfaces.Services.TaskState.Failed;
                autoFunctionTaskResult.NotificationMessage = Resources.AutoFunctionStrategy_AutoEucentricFailed_UnexpectedException;
            }

            return autoFunctionTaskResult;
        }

        /// <summary>
        /// Only records that an error happened; the event data is not kept.
        /// </summary>
        private void OnAutoEucentricErrorPosted(object sender, FeedbackSourceEventArgs e)
        {
            autoEucentricErrorPosted = true;
        }

        private void OnAutoFocusErrorPosted(object sender, FeedbackSourceEventArgs e)
        {
            autoFocusErrorPosted = true;
        }

        /// <summary>
        /// Raises this class's event first, keeping the task as sender, then forwards the same
        /// arguments to the microscope.
        /// </summary>
        private void OnNewAutoEucentricImageAvailable(object sender, CommunicateImageEventArgs e)
        {
            NewAutoEucentricImageAvailable?.Invoke(sender, e);
            microscope.TemEftem_NewAutoEucentricImageAvailable(sender, e);
        }

        /// <summary>
        /// Same order as the image handler: this class's subscribers, then the microscope.
        /// </summary>
        private void OnAutoEucentricExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e)
        {
            AutoEucentricExecutionStatusChanged?.Invoke(sender, e);
            microscope.TemEftem_AutoEucentricExecutionStatusChanged(sender, e);
        }

        /// <summary>
        /// Status changes of the focus task follow the same order: this class's subscribers, then
        /// the microscope.
        /// </summary>
        private void OnAutoFocusExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e)
        {
            AutoFocusExecutionStatusChanged?.Invoke(sender, e);
            microscope.TemEftem_AutoFocusExecutionStatusChanged(sender, e);
        }

        /// <summary>
        /// Focus images follow the same order: this class's subscribers, then the microscope.
        /// </summary>
        private void OnNewAutoFocusImageAvailable(object sender, CommunicateImageEventArgs e)
        {
            NewAutoFocusImageAvailable?.Invoke(sender, e);
            microscope.TemEftem_NewAutoFocusImageAvailable(sender, e);
        }
    }
}
