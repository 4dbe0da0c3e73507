/*
 * Runs one caller-supplied action at a time on a BackgroundWorker and reports its life cycle.
 * RunBackgroundTask stores the completion callback and starts the worker. DoWork raises
 * BackgroundTaskStarted, runs the action, and turns any exception into a log entry and an
 * unexpected-error dialog. RunWorkerCompleted then raises BackgroundTaskCompleted, shows an error
 * message if the worker reports one, and finally invokes the stored callback. A request made while
 * the worker is busy is refused with a message instead of being queued.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
  public sealed class BackgroundTask : IBackgroundRunnable, IDisposable
  {
    private readonly BackgroundWorker backgroundWorker;
    private readonly IDialogService dialogService;
    /// <summary>
    /// Each accepted request overwrites this, and it is read when that run completes; a refused
    /// request leaves it untouched.
    /// </summary>
    private Action callbackWhenDone;
    /// <summary>
    /// Makes the busy check and the start one atomic step, so two threads cannot both see an idle
    /// worker and start it.
    /// </summary>
    private readonly object bgTaskLock = new object();
    public event EventHandler BackgroundTaskStarted;
    public event EventHandler BackgroundTaskCompleted;

    public BackgroundTask(IDialogService dialogService)
    {
      this.dialogService = dialogService;

      backgroundWorker = new BackgroundWorker();
      backgroundWorker.DoWork += this.backgroundWorker_DoWork;
      backgroundWorker.RunWorkerCompleted += this.backgroundWorker_RunWorkerCompleted;
    }

    private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // The completed event is raised before the error dialog and before the callback, so
      // listeners see completion even for failed runs.
      this.OnBackgroundTaskCompleted();

      if( e.Error != null )
      {
        this.LogAndShowMessage(
          Resources.BackgroundTask_backgroundWorker_RunWorkerCompleted_DidNotCompleteRequestedOperation,
          Resources.BackgroundTask_backgroundWorker_RunWorkerCompleted_ErrorDuringRequestedOperation + e.Error.Message);
      }

      this.callbackWhenDone?.Invoke();
    }

    /// <summary>
    /// True only when a director exists, is not in the Stopped state, and its current job is a
    /// TemTileSetAcquisitionJob; a null director or a null current job yields false.
    /// </summary>
    public static bool IsAcquisitionJobRunning( IJobDirector jobDirector )
    {
      var running = false;
      if( jobDirector != null && jobDirector.State != JobState.Stopped && jobDirector.CurrentJob != null )
      {
        running = jobDirector.CurrentJob is TemTileSetAcquisitionJob;
      }
      return running;
    }

    /// <summary>
    /// Returns false without running anything when the worker is busy; otherwise returns true right
    /// after starting, before the action has run.
    /// </summary>
    public bool RunBackgroundTask( Action action, Action actionWhenDone )
    {
      lock( this.bgTaskLock )
      {
        if( this.backgroundWorker.IsBusy )
        {
          this.LogAndShowMessage(
            Resources.BackgroundTask_RunBackgroundTask_CannotPerformRequestedOperation,
            Resources.BackgroundTask_RunBackgroundTask_AnotherOperationIsInProgressOnBackgroundTask);

          return false;
        }
        this.callbackWhenDone = actionWhenDone;
        this.backgroundWorker.RunWorkerAsync(action);

        return true;
      }
    }

    private void LogAndShowMessage( string title, string message )
    {
      Log.Info(this, message);

      this.dialogService.ShowMessage(title, message, ButtonPreset.Ok, DialogIcon.Error);
    }

    private void backgroundWorker_DoWork( object sender, DoWorkEventArgs e )
    {
      var action = (Action)e.Argument;
      try
      {
        // DoWork runs on a worker thread, so BackgroundTaskStarted is raised there rather than on
        // the caller's thread.
        this.OnBackgroundTaskStarted();

        action();
      }
      catch( Exception ex )
      {
        Log.Error(this, ex.Message, ex);

        this.dialogService.ShowUnexpectedError(
          Resources.BackgroundTask_RunBackgroundTask_CannotPerformRequestedOperation,
          ex,
          true);
      }
    }

    private void OnBackgroundTaskStarted()
    {
      this.BackgroundTaskStarted?.Invoke(this, EventArgs.Empty);
    }

    private void OnBackgroundTaskCompleted()
    {
      this.BackgroundTaskCompleted?.Invoke(this, EventArgs.Empty);
    }

    #region IDisposable Support

    public void Dispose()
    {
      this.backgroundWorker.Dispose();
    }
    #endregion IDisposable Support
  }
}
