/*
 * Wraps the vacuum and the electron source as the column abstraction. Valve commands and state
 * pass through to the vacuum, whose valve-change notifications are logged and re-raised as
 * ColumnValvesStateChanged. Thermionic-only source members call ThrowIfNotThermionic first.
 * WaitForSourceFlashOverRecovery blocks its caller while a background task polls the source every
 * PollingIntervalSourceFlashOverCheck until recovery or until
 * MaximumRecoveryTimeForSourceFlashOver is exceeded, and that task reads both intervals while it
 * runs. Aperture mechanisms are wrapped once at construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Common.Omp.Interface;
using Maps.LoggingService;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class Column : AbstractionBase, IColumn
    {
        /// <summary>
        /// Initialised with an empty delegate so raising it needs no null check when no listener is
        /// attached.
        /// </summary>
        public event EventHandler ColumnValvesStateChanged = delegate { };
        private readonly LoggingVacuum vacuum;
        private readonly LoggingSource source;
        
        /// <summary>Gets or sets the maximum recovery time for source flash over.</summary>
        /// <value>
        /// Maximum time allowed for recovering from a source flashover state.
        /// </value>
        public TimeSpan MaximumRecoveryTimeForSourceFlashOver { get; set; } = TimeSpan.FromMinutes(3.0);

        /// <summary>Gets or sets the polling interval source flash over check.</summary>
        /// <value>
        /// Interval to check if the flash over state has been recovered.
        /// </value>
        public TimeSpan PollingIntervalSourceFlashOverCheck { get; set; } = TimeSpan.FromSeconds(3.0);

        public Column(LoggingVacuum vacuum, LoggingSource source, LoggingColumn loggingColumn)
        {
            this.vacuum = vacuum;
            this.source = source;
            this.ApertureMechanisms = new List<IApertureMechanism>();
            // The wrappers are built once here, so the list reflects the mechanisms the column
            // reports at construction.
            foreach (var am in loggingColumn.ApertureMechanisms)
            {
                ApertureMechanism mech = new ApertureMechanism(am);
                this.ApertureMechanisms.Add(mech);
            }

            // Notify listeners when the valve state changes
            vacuum.ValveStateChanged += OnValveStateChanged;
        }

        /// <inheritdoc />
        public bool ColumnValvesAreClosed => vacuum.ColumnValvesState != ValveState.OPEN;

        /// <inheritdoc />
        public void CloseColumnValves() => vacuum.CloseColumnValves();

        /// <inheritdoc />
        public void OpenColumnValves() => vacuum.OpenColumnValves();

        /// <summary>
        /// Runs on whichever thread the vacuum raises its event from, and passes no valve state to
        /// listeners, who must query ColumnValvesAreClosed.
        /// </summary>
        private void OnValveStateChanged(ValveState val)
        {
            Log.Info(this, string.Format(Resources.Column_OnValveStateChanged_ColumnValveStateChangedTo, val));
            ColumnValvesStateChanged(this, EventArgs.Empty);
        }

        /// <inheritdoc />
        public bool HasThermionicSource => source.Type == SourceType.Thermionic;

        /// <inheritdoc />
        public bool HasCfegSource => source.IsColdFegFlashingSupported();

        /// <inheritdoc />
        public void SwitchOffEmission()
        {
            ThrowIfNotThermionic();
            source.Emission = false;
        }

        /// <inheritdoc />
        public void SwitchOffCfeg()
        {
            // Unlike SwitchOffEmission, this has no source-type check.
            source.FieldEmissionSource.PowerDown();
        }

        /// <inheritdoc />
        public bool IsRecoveringFromSourceFlashover
        {
            get
            {
                ThrowIfNotThermionic();
                return source.IsRecoveringFromFlashover;
            }
        }

        private bool IsRecoveringFromFlashoverNoLogging
        {
            get
            {
               // Logging is suspended only for this one read, so the polling loop does not log
               // every poll.
               using (source.SuspendLogging())
                {
                    return source.IsRecoveringFromFlashover;
                }
            }
        }

        /// <inheritdoc />
        public bool WaitForSourceFlashOverRecovery(CancellationToken cancellationToken)
        {
            ThrowIfNotThermionic();
            Log.Info(this, "Enter WaitForSourceFlashOverRecovery");
            try
            {
                Log.Info(this, string.Format(Resources.Column_WaitForSourceFlashOverRecovery_StartPollingUntilReturnsFalse, nameof(IsRecoveringFromSourceFlashover)));
                // Wait rethrows any task failure wrapped in an AggregateException. The filters
                // below test its InnerException, and any other inner exception propagates as the
                // AggregateException itself.
                Task<TimeSpan> recoveryTask = StartAsyncRecoveryTask(cancellationToken);
                recoveryTask.Wait(); // Throws AggregateException
                // Whole seconds, truncated: an elapsed 95.7 s is logged as 95.
                int totalSeconds = (int) recoveryTask.Result.TotalSeconds;
                Log.Info(this, string.Format(Resources.Column_WaitForSourceFlashOverRecovery_RecoveredSuccessfullyFromSourceFlashOver, totalSeconds));
            }
            catch (AggregateException aggregateException) when (aggregateException.InnerException is OperationCanceledException)
            {
                // Cancellation, whether before the task starts or during a delay, ends here as
                // false rather than as an exception.
                Log.Info(this, string.Format(Resources.Column_WaitForSourceFlashOverRecovery_WaitCanceledByUserRequest, nameof(WaitForSourceFlashOverRecovery)));
                return false;
            }
            catch (AggregateException aggregateException) when (aggregateException.InnerException is TimeoutException)
            {
                Log.Error(this, $"{nameof(WaitForSourceFlashOverRecovery)}: {aggregateException.InnerException.Message}", aggregateException);
                // Unwrapped into a plain TimeoutException that keeps the original as its inner
                // exception.
                throw new TimeoutException(Resources.Column_WaitForSourceFlashOverRecovery_TimeOutInAsyncRecoveryTask, aggregateException.InnerException);
            }
            return true;
        }

        /// <inheritdoc />
        public IList<IApertureMechanism> ApertureMechanisms { get; }

        private Task<TimeSpan> StartAsyncRecoveryTask(CancellationToken cancelationToken)
        {
            // The token passed to Task.Run also cancels the task if it is signalled before the
            // body starts.
            return Task.Run(() =>
            {
                var stopWatch = Stopwatch.StartNew();
                TimeSpan result;
                try
                {
                    stopWatch.Start();
                    // Each pass reads the state, waits one interval and then checks the deadline.
                    // With the 3 s and 3 min defaults, the timeout fires after roughly 60
                    // intervals, once the elapsed time passes 180 s.
                    while (IsRecoveringFromFlashoverNoLogging)
                    {
                        Task.Delay(PollingIntervalSourceFlashOverCheck, cancelationToken).Wait(cancelationToken);
                        if (stopWatch.Elapsed > MaximumRecoveryTimeForSourceFlashOver)
                            throw new TimeoutException(string.Format(
                                Resources.Column_StartAsyncRecoveryTask_SystemDidNotRecoverFromFlashOver,
                                MaximumRecoveryTimeForSourceFlashOver.TotalSeconds));
                    }

                    // Close to zero when the source was not recovering at the first read.
                    result = stopWatch.Elapsed;
                }
                finally
                {
                    stopWatch.Stop();
                }

                return result;
            }, cancelationToken);
        }

        /// <summary>
        /// Used by the emission and flashover members; HasCfegSource and SwitchOffCfeg do not call
        /// it.
        /// </summary>
        private void ThrowIfNotThermionic()
        {
            if (!HasThermionicSource)
            {
                throw new InvalidOperationException(Resources.Column_ThrowIfNotThermionic_OperationAllowedOnlyWithThermionicSource);
            }
        }

    }

}
