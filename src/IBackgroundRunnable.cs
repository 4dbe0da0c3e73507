using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Interface for plugins that support starting background tasks.
    /// Plugins that implement this interface will indicate whether they are currently
    /// executing a background task using events.
    /// </summary>
    public interface IBackgroundRunnable
    {
        /// <summary>
        /// Raised around every background task, so the UI can show that the plugin is busy.
        /// </summary>
        event EventHandler BackgroundTaskStarted;

        event EventHandler BackgroundTaskCompleted;

        /// <summary>
        /// Starts a new task if possible.
        /// The first action will be performed asynchronously in the background.
        /// If that action sets the result of the task to some value, then the
        /// continuation action will be executed synchronously in the main/UI thread.
        /// Meaning actionWhenDone can do any modification to UI components.
        /// </summary>
        /// <param name="action">Work that should be performed on a background thread</param>
        /// <param name="actionWhenDone">Optional action that will be executed in the UI/main thread</param>
        /// <returns>True if the task was started, false if it could not be started
        /// because another task is already running.</returns>
        bool RunBackgroundTask(Action action, Action actionWhenDone);
    }
}
