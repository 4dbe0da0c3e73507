// Stand-in for the host application's service registry (MapsServices), metadata-provider interface, usage tracking and performance logging.
using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Services.PerformanceLoggingService;

namespace Maps.Common.Services
{
    /// <summary>The host's service registry: the host registers its services, plug-ins ask for them.</summary>
    public static class MapsServices
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        /// <summary>Registers (or replaces) the service served for T.</summary>
        public static void Register<T>(T service) where T : class
        {
            lock (Sync)
            {
                if (service == null)
                    Services.Remove(typeof(T));
                else
                    Services[typeof(T)] = service;
            }
        }

        /// <summary>
        /// The service registered for T, or null (default) when none is: optional services such as
        /// usage tracking are asked for with a null check.
        /// </summary>
        public static T GetService<T>()
        {
            lock (Sync)
            {
                return Services.TryGetValue(typeof(T), out var service) ? (T)service : default;
            }
        }
    }
}


namespace Maps.Common.Services.Metadata.Interfaces
{
    /// <summary>A plug-in's provider of layer metadata, asked by the host for the metadata types it can serve.</summary>
    public interface ILayerMetadataProvider
    {
        bool CanServe(Type metadataType);
        T GetMetadata<T>(Guid layerGuid) where T : class;
        void SetMetadata<T>(Guid layerGuid, T metaData) where T : class;
        IEnumerable<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid);
        void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, int? sourceChannel = null);
        bool CheckMetadata(Guid layerGuid);
    }
}

namespace Maps.UsageTracking
{
    /// <summary>The usage-tracking library's client.</summary>
    public interface IRevulyticsSdk
    {
        void TrackEvent(string category, string name, string extra);
    }

    /// <summary>The host's usage tracking.</summary>
    public interface IRevulyticsService
    {
        IRevulyticsSdk revulyticsSDK { get; }
    }
}

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    /// <summary>Who writes a performance entry.</summary>
    public enum Originator
    {
        TemManager,
    }

    /// <summary>One timed entry: it ends when disposed.</summary>
    public interface IPerformanceLog : IDisposable
    {
    }

    public interface IPerformanceLoggingService
    {
        IPerformanceLog Log(string tag, Originator originator, params string[] parameters);
    }
}

namespace Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring
{
    public interface IHealthMonitoringAutoFunctionsReporter
    {
        void ReportAutoFocusStarted();
        void ReportAutoFocusCompleted();
        void ReportAutoFocusFailed();
        void ReportAutoFocusStopped();
        void ReportAutoEucentricStarted();
        void ReportAutoEucentricCompleted();
        void ReportAutoEucentricFailed();
        void ReportAutoEucentricStopped();
        void ReportOptiStemStarted();
        void ReportOptiStemCompleted();
        void ReportOptiStemFailed();
        void ReportOptiStemStopped();
    }

    public interface IHealthMonitoringAcquisitionReporter
    {
        void ReportAcquisitionStarted();
        void ReportAcquisitionCompleted();
        void ReportAcquisitionFailed();
    }

    public interface IHealthMonitoringEdsAcquisitionReporter
    {
        void ReportEdsAcquisitionStarted();
        void ReportEdsAcquisitionCompleted();
        void ReportEdsAcquisitionFailed();
        void ReportEdsAcquisitionStopped();
    }

    public interface IHealthMonitoringStageReporter
    {
        void ReportStageIsMoving();
        /// <summary>The stage stopped at the given position (meters).</summary>
        void ReportStageIsIdle(double x, double y, double z);
    }

    public interface IHealthMonitoringJobStatusReporter
    {
        void ReportJobIsRunning();
        void ReportJobCompleted();
        void ReportJobStopped();
        void ReportJobFailed();
    }
}
