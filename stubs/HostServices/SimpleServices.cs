// Stand-in for the host application's project, application, viewer, histogram, notification, job-control, statistics, health-monitoring, usage-tracking and performance-logging services: in-memory implementations.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.UsageTracking;
using Newtonsoft.Json.Linq;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;

namespace Stubs.HostServices
{
    /// <summary>An open project: a name and the folder that holds its files.</summary>
    public sealed class Project : IProject
    {
        public Project(string name, string fileSystemLocation)
        {
            FileSystemLocation = Path.GetFullPath(fileSystemLocation);
            Directory.CreateDirectory(FileSystemLocation);
        }
        public string FileSystemLocation { get; }
    }

    /// <summary>The current project (set by ApplicationService.OpenProject).</summary>
    public sealed class ProjectService : IProjectService
    {
        public ProjectService(IProject currentProject = null) => CurrentProject = currentProject;

        public IProject CurrentProject { get; internal set; }
    }

    /// <summary>The application: opens projects, telling listeners before the current one changes.</summary>
    public sealed class ApplicationService : IApplicationService
    {
        private readonly ProjectService projectService;

        public ApplicationService(ProjectService projectService) => this.projectService = projectService;

        public event EventHandler CurrentProjectChanging;

        public IProject OpenProject(string name, string folder)
        {
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
            var project = new Project(name, folder);
            projectService.CurrentProject = project;
            return project;
        }
    }

    /// <summary>The viewer: keeps the field-of-view label and state it is given.</summary>
    public sealed class ViewerService : IViewerService
    {
        private bool viewerIsInitialized;

        public ViewerService(bool initialized = true) => viewerIsInitialized = initialized;

        public bool ViewerIsInitialized
        {
            get => viewerIsInitialized;
            set
            {
                if (viewerIsInitialized == value) return;
                viewerIsInitialized = value;
                ViewerIsInitializedChanged?.Invoke(this, new EventArgs<bool>(value));
            }
        }

        public event EventHandler<EventArgs<bool>> ViewerIsInitializedChanged;

        public string FovLabel { get; private set; }
        public FovState FovState { get; private set; }

        public void SetFovLabel(string label, Color textColor, Color outlineColor)
        {
            FovLabel = label;
        }

        public void SetFovState(FovState state) => FovState = state;
    }

    /// <summary>The histogram panel: nothing in the example reads the maximum pixel intensity, so it is not kept.</summary>
    public sealed class HistogramService : IHistogramService
    {
        public void SetMaxPixelIntensity(Guid channelGuid, int maxPixelIntensity)
        {
        }
    }

    /// <summary>The notification panel: prints each notification to Console.Out and keeps it.</summary>
    public sealed class NotificationsService : INotificationsService
    {
        private sealed class Pipeline : INotificationPipeline
        {
            public string Name { get; set; }
        }

        public sealed class Notification
        {
            public Notification(string pipeline, string level, string message)
            {
                PipelineName = pipeline; Level = level; Message = message;
            }

            public string PipelineName { get; }
            public string Level { get; }
            public string Message { get; }
            public override string ToString() => $"[{Level}] {PipelineName}: {Message}";
        }

        private readonly List<Notification> notifications = new List<Notification>();

        /// <summary>When false, detail messages are kept but not printed.</summary>
        public bool PrintDetails { get; set; } = true;

        public IReadOnlyList<Notification> Notifications { get { lock (notifications) return notifications.ToList(); } }

        public INotificationPipeline OpenPipeline(string name)
        {
            var pipeline = new Pipeline { Name = name };
            Add(pipeline, "open", "pipeline opened", false);
            return pipeline;
        }

        public void ClosePipeline(INotificationPipeline pipeline)
        {
            Add(pipeline, "close", "pipeline closed", false);
        }

        public void NotifyInfo(INotificationPipeline pipeline, string message, bool isDetail = false) => Add(pipeline, "info", message, isDetail);
        public void NotifyWarning(INotificationPipeline pipeline, string message, bool isDetail = false) => Add(pipeline, "warning", message, isDetail);
        public void NotifyError(INotificationPipeline pipeline, string message, bool isDetail = false) => Add(pipeline, "error", message, isDetail);

        private void Add(INotificationPipeline pipeline, string level, string message, bool isDetail)
        {
            var notification = new Notification(pipeline?.Name ?? "(no pipeline)", level, message);
            lock (notifications) notifications.Add(notification);
            if (!isDetail || PrintDetails)
                Console.Out.WriteLine("[notification] " + notification);
        }
    }

    /// <summary>The job panel's time estimates, kept per job.</summary>
    public sealed class JobControlTimeEstimationService : IJobControlTimeEstimationService
    {
        private readonly Dictionary<Guid, TimeSpan> estimations = new Dictionary<Guid, TimeSpan>();

        public void SetTimeEstimation(Guid jobGuid, TimeSpan estimation)
        {
            lock (estimations) estimations[jobGuid] = estimation;
        }

        public void UnregisterJobTimeEstimation(Guid jobGuid)
        {
            lock (estimations) estimations.Remove(jobGuid);
        }

        public TimeSpan? GetTimeEstimation(Guid jobGuid)
        {
            lock (estimations) return estimations.TryGetValue(jobGuid, out var t) ? t : (TimeSpan?)null;
        }
    }

    /// <summary>End-of-job options registered by plug-ins, with their callbacks.</summary>
    public sealed class JobControlPostAcquisitionService : IJobControlPostAcquisitionService
    {
        public sealed class Registration
        {
            public Registration(string name, Func<bool?, bool> update)
            {
                Name = name; Update = update;
            }

            public string Name { get; }
            public Func<bool?, bool> Update { get; }
        }

        private readonly List<Registration> registrations = new List<Registration>();

        public IReadOnlyList<Registration> Registrations { get { lock (registrations) return registrations.ToList(); } }

        public void RegisterPostAcquisition(string name, Guid pluginGuid, Func<bool?, bool> update)
        {
            if (update == null) throw new ArgumentNullException(nameof(update));
            lock (registrations) registrations.Add(new Registration(name, update));
        }

        public void NotifyPostAcquisitionActivationChanged(PostAcquisitionEventArgs args)
        {
        }

        /// <summary>Sets an option as the user would; returns the value the plug-in reports back.</summary>
        public bool SetOption(string name, bool value) => Find(name).Update(value);

        private Registration Find(string name)
        {
            lock (registrations)
                return registrations.FirstOrDefault(r => r.Name == name)
                       ?? throw new KeyNotFoundException($"No post-acquisition option '{name}' is registered.");
        }
    }

    /// <summary>Job run-time statistics: nothing in the example reads them, so they are not kept.</summary>
    public sealed class JobEstimationStatisticsService : IJobEstimationStatisticsService
    {
        public void LogJobRuntime(string originator, JObject jobParameters, TimeSpan runtime)
        {
        }
    }

    /// <summary>Health monitoring: prints one line per report and keeps the reports.</summary>
    public sealed class HealthMonitoringReporter :
        IHealthMonitoringAutoFunctionsReporter, IHealthMonitoringAcquisitionReporter, IHealthMonitoringEdsAcquisitionReporter,
        IHealthMonitoringStageReporter, IHealthMonitoringJobStatusReporter
    {
        private readonly List<string> reports = new List<string>();

        public IReadOnlyList<string> Reports { get { lock (reports) return reports.ToList(); } }

        /// <summary>When false, reports are kept but not printed.</summary>
        public bool Print { get; set; } = true;

        private void Report(string what)
        {
            lock (reports) reports.Add(what);
            if (Print) Console.Out.WriteLine("[health] " + what);
        }

        public void ReportAutoFocusStarted() => Report("AutoFocus started");
        public void ReportAutoFocusCompleted() => Report("AutoFocus completed");
        public void ReportAutoFocusFailed() => Report("AutoFocus failed");
        public void ReportAutoFocusStopped() => Report("AutoFocus stopped");
        public void ReportAutoEucentricStarted() => Report("AutoEucentric started");
        public void ReportAutoEucentricCompleted() => Report("AutoEucentric completed");
        public void ReportAutoEucentricFailed() => Report("AutoEucentric failed");
        public void ReportAutoEucentricStopped() => Report("AutoEucentric stopped");
        public void ReportOptiStemStarted() => Report("OptiSTEM started");
        public void ReportOptiStemCompleted() => Report("OptiSTEM completed");
        public void ReportOptiStemFailed() => Report("OptiSTEM failed");
        public void ReportOptiStemStopped() => Report("OptiSTEM stopped");
        public void ReportAcquisitionStarted() => Report("Acquisition started");
        public void ReportAcquisitionCompleted() => Report("Acquisition completed");
        public void ReportAcquisitionFailed() => Report("Acquisition failed");
        public void ReportEdsAcquisitionStarted() => Report("EDS acquisition started");
        public void ReportEdsAcquisitionCompleted() => Report("EDS acquisition completed");
        public void ReportEdsAcquisitionFailed() => Report("EDS acquisition failed");
        public void ReportEdsAcquisitionStopped() => Report("EDS acquisition stopped");
        public void ReportStageIsMoving() => Report("Stage is moving");
        public void ReportStageIsIdle(double x, double y, double z) =>
            Report(FormattableString.Invariant($"Stage is idle at x={x:G6} y={y:G6} z={z:G6}"));
        public void ReportJobIsRunning() => Report("Job is running");
        public void ReportJobCompleted() => Report("Job completed");
        public void ReportJobStopped() => Report("Job stopped");
        public void ReportJobFailed() => Report("Job failed");
    }

    /// <summary>Usage tracking: nothing in the example reads the events, so they are not kept.</summary>
    public sealed class RevulyticsService : IRevulyticsService, IRevulyticsSdk
    {
        public IRevulyticsSdk revulyticsSDK => this;

        public void TrackEvent(string category, string name, string extra)
        {
        }
    }

    /// <summary>Performance logging: nothing in the example reads the entries, so they are not kept.</summary>
    public sealed class PerformanceLoggingService : IPerformanceLoggingService
    {
        private sealed class Entry : IPerformanceLog
        {
            public void Dispose()
            {
            }
        }

        public IPerformanceLog Log(string tag, Originator originator, params string[] parameters) => new Entry();
    }
}
