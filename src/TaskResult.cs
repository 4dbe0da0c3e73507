using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Outcome of a task: its state plus an optional message, which stays null unless the
    /// two-argument constructor is used or it is set afterwards.
    /// </summary>
    public class TaskResult : ITaskResult
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the notification message.
        /// </summary>
        /// <value>The notification message.</value>
        public string NotificationMessage { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        public TaskState State { get; set; }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskResult"/> class.
        /// </summary>
        /// <param name="result">The result.</param>
        public TaskResult(TaskState result)
        {
            State = result;
        }

        /// <summary>
        /// Sets both the state and the notification message at construction.
        /// </summary>
        public TaskResult(TaskState result, string notificationMessage)
        {
            State = result;
            NotificationMessage = notificationMessage;
        }
        #endregion Constructors
    }
}
