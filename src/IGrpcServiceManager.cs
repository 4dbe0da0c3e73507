using Maps.Plugins.Interfaces;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Contract for the Windows service that hosts the gRPC endpoint. The state properties reflect
    /// the last refresh, so call ReloadServiceState before reading them when an up-to-date answer
    /// matters; CurrentServiceStateChanged tells consumers when it has moved.
    /// </summary>
    public interface IGrpcServiceManager : IPluginInteroperability, IPluginDescriptor
    {
        /// <summary>
        /// Fires when the current service state changes
        /// </summary>
        event EventHandler CurrentServiceStateChanged;

        /// <summary>
        /// Gets a value indicating whether the service is installed or not.
        /// </summary>
        bool IsServiceInstalled { get; }
        
        /// <summary>
        /// Gets a value indicating whether the service status is running or not.
        /// </summary>
        bool IsServiceRunning { get; }

        /// <summary>
        /// Gets the current state of the windows service.
        /// </summary>
        ServiceState CurrentServiceState { get; }

        /// <summary>
        /// Starts the service with the default parameters
        /// </summary>
        void StartService();

        /// <summary>
        /// Stops the service immediately
        /// </summary>
        void StopService();

        /// <summary>
        /// Refreshes the service state
        /// </summary>
        void ReloadServiceState();
    }
}
