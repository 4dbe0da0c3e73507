using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Outcome of a task as a state plus a notification message; both are settable after creation,
    /// so a result can be updated after it is returned.
    /// </summary>
    public interface ITaskResult
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the notification message.
        /// </summary>
        /// <value>The notification message.</value>
        string NotificationMessage { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        TaskState State { get; set; }

        #endregion Public Properties
    }
}
