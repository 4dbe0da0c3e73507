// Stand-in for the host application's job-control, job-statistics and notification service interfaces.
using System;
using Maps.Plugins.Interfaces;
using Newtonsoft.Json.Linq;

namespace Maps.Plugins.Interfaces.Services.JobControl
{
    /// <summary>The job panel's time estimates, one per job.</summary>
    public interface IJobControlTimeEstimationService
    {
        void SetTimeEstimation(Guid jobGuid, TimeSpan estimation);
        void UnregisterJobTimeEstimation(Guid jobGuid);
    }

    /// <summary>
    /// End-of-job options that plug-ins offer in the job panel. The callback is called with null to
    /// read the option and with a value to set it; it returns the option's current value.
    /// </summary>
    public interface IJobControlPostAcquisitionService
    {
        void RegisterPostAcquisition(string name, Guid pluginGuid, Func<bool?, bool> update);
        void NotifyPostAcquisitionActivationChanged(PostAcquisitionEventArgs args);
    }
}

namespace Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService
{
    /// <summary>Collects job run times with the job's parameters, for later estimates.</summary>
    public interface IJobEstimationStatisticsService
    {
        void LogJobRuntime(string originator, JObject jobParameters, TimeSpan runtime);
    }
}

namespace Maps.Plugins.Interfaces.Services.NotificationsService
{
    /// <summary>A stream of notifications about one activity (usually one job).</summary>
    public interface INotificationPipeline
    {
        string Name { get; }
    }

    /// <summary>The host's notification panel.</summary>
    public interface INotificationsService
    {
        INotificationPipeline OpenPipeline(string name);
        void ClosePipeline(INotificationPipeline pipeline);
        /// <param name="isDetail">true for detail messages, shown only when details are asked for.</param>
        void NotifyInfo(INotificationPipeline pipeline, string message, bool isDetail = false);
        void NotifyWarning(INotificationPipeline pipeline, string message, bool isDetail = false);
        void NotifyError(INotificationPipeline pipeline, string message, bool isDetail = false);
    }
}
