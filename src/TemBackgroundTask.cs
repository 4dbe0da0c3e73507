using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
   /// <summary>
   /// Helps TEM Manager to move its functionality to a background task
   /// </summary>
   public class TemBackgroundTask
   {
      #region Construction and Initialization

      /// <summary>
      /// Log category of the messages written by this class
      /// </summary>
      private const string MessageCategory = "Developer2";

      /// <summary>
      /// Default instance
      /// </summary>
      static private TemBackgroundTask _defaultInstance;

      /// <summary>
      /// Holds the background worker context
      /// </summary>
      private BackgroundWorker backgroundWorker;

      /// <summary>
      /// Keep private default constructor
      /// </summary>
      private TemBackgroundTask()
      {
         // Only one worker exists, so at most one background operation runs at a time.
         backgroundWorker = new BackgroundWorker();
         backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
         backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
      }

      /// <summary>
      /// Need an instance
      /// </summary>
      /// <returns>The only instance</returns>
      static public TemBackgroundTask GetDefaultInstance()
      {
         // This lazy creation has no lock, so concurrent first calls could create separate
         // instances.
         if (_defaultInstance == null)
         {
            _defaultInstance = new TemBackgroundTask();
         }

         return _defaultInstance;
      }

      #endregion

      /// <summary>
      /// Handle 'Run Worker Completed'
      /// </summary>
      /// <param name="sender">Who called</param>
      /// <param name="e">Evenet info</param>
      private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
      {
         // Handle cancelation
         if (e.Cancelled)
         {
            // Cancelled
            string message = "Operation is Cancelled.";

            // A cancelled operation is logged as a warning and shown to the user, if a message
            // service is set.
            Log.Write(
               message,
            LogSeverity.Warning,
            MessageCategory,
            "Background Task Cancelled");

            if (MessageService != null)
            {
               MessageService.ShowMessage(
                  message,
                  "Did not complete the Requested Operation");
            }
         }

         // Handle the error
         else if (e.Error != null)
         {
            // Exceptions thrown by the action are caught in DoWork, so this branch only sees
            // errors raised outside that catch.
            string message = "Error during Requested Operation: " + e.Error.Message;

            Log.Write(
               message,
            LogSeverity.Warning,
            MessageCategory,
            "Background Task Error");

            if (MessageService != null)
            {
               MessageService.ShowMessage(
                  message,
                  "Did not complete the Requested Operation");
            }
         }

         // Call the callback indicating it is done
         if (callbackWhenDone != null)
         {
            // The done callback runs after cancellation, error and success alike.
            callbackWhenDone();
         }
      }

      /// <summary>
      /// Indicates if the background worker busy
      /// </summary>
      /// <returns>True if busy</returns>
      public bool IsBusy()
      {
         return backgroundWorker.IsBusy;
      }

      static public bool IsAcquistionJobRunning(IJobDirector jobDirector)
      {
         bool isRunning = false;

         // The result is true only for a non-idle director whose current job is a
         // TemTileSetAcquistionJob.
         if(jobDirector != null && 
            jobDirector.State != JobState.Idle &&
            jobDirector.CurrentJob != null)
         {
            isRunning = jobDirector.CurrentJob is TemTileSetAcquistionJob;
         }

         return isRunning;
      }

      /// <summary>
      /// This method runs a background task by having the background workers do work.  It kicks off
      /// the worker and will complete other things once it has finished.
      /// </summary>
      /// <param name="action">The method to call to do the work on another thread.</param>
      /// <param name="actionWhenDone">An action that gets called when the work is done execuitng on the other
      /// thread.  This can be used if the caller needs somethign done once the other thread is done.</param>
      /// <returns>True if the method worked.  False if it didn't.</returns>
      public bool RunBackgroundTask(Action action, Action actionWhenDone)
      {
         // Check which component has come in
         if (IsBusy())
         {
            const string message = "Another Operation is in Progress.";

            Log.Write(
               message,
            LogSeverity.Warning,
            MessageCategory,
            typeof(TemBackgroundTask).Name);

            if (MessageService != null)
            {
               MessageService.ShowMessage(
                  message,
                  "Cannot Perform the Requested Operation");
            }

            // The caller's action and callback are dropped and not queued when the worker is busy.
            return false;
         }

         // Setup to call back when done
         this.callbackWhenDone = actionWhenDone;

         // Start the other thread working to do the 'action'
         backgroundWorker.RunWorkerAsync(action);

         return true;
      }

      /// <summary>
      /// The method executed in background by the background worker context
      /// </summary>
      /// <param name="sender">Who called</param>
      /// <param name="e">Argument to the work</param>
      private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
      {
         // The argument must be an Action. A null action throws inside the try block and is
         // reported there.
         Action actionToPerform = (Action)e.Argument;

         try
         {
            // Call the action
            actionToPerform();
         }
         catch (Exception exception)
         {
            Log.WriteException(
               exception.Message,
                  MessageCategory,
                  typeof(TemBackgroundTask).Name,
                  exception);

            if (MessageService != null)
            {
               // This runs on the worker thread, so the message service is called from a
               // background thread.
               MessageService.ShowMessage(
                  exception.Message,
                  "Cannot Perform the Requested Operation");
            }
         }
      }

      /// <summary>
      /// Supports notifying when we are done
      /// </summary>
      private Action callbackWhenDone;

      /// <summary>
      /// When this is null, failures are only logged and not shown.
      /// </summary>
      public IMessageService MessageService { get; set; }
   }
}
