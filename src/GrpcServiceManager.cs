using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services;
using Maps.UsageTracking;
using System.ServiceProcess;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides a class that automatically starts and stops the Brimerel Scientific Maps Data Exchange Service.
    /// </summary>
    public class GrpcServiceManager : IGrpcServiceManager
    {
        /// <summary>
        /// The windows service to control.
        /// </summary>
        private const string DataExchangeServiceName = "Brimerel Scientific Maps Data Exchange Service";

        /// <summary>
        /// An event that's raised when the state of the service changed.
        /// </summary>
        public event EventHandler CurrentServiceStateChanged;

        /// <summary>
        /// The static GUID.
        /// </summary>
        public Guid PluginGuid => PluginGuidHolder.Guid;

        /// <summary>
        /// Returns true if the grpc service process is installed.
        /// </summary>
        public bool IsServiceInstalled => CurrentServiceState != ServiceState.NotInstalled;

        /// <summary>
        /// Returns true if the service is running.
        /// </summary>
        public bool IsServiceRunning => CurrentServiceState == ServiceState.Running;

        /// <summary>
        /// Gets the current service state.
        /// </summary>
        public ServiceState CurrentServiceState { get; private set; }

        /// <summary>
        /// Initializes the class.
        /// </summary>
        public GrpcServiceManager()
        {
            // Read the state of the service for the first time.
            ReloadServiceState();
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        public void StartService()
        {
            // Start throws if the service is already running or missing; the error is logged and
            // not rethrown.
            using (var serviceController = new ServiceController(DataExchangeServiceName))
            {
                try
                {
                    serviceController.Start();
                    // A start that takes longer than three seconds raises a timeout, which is
                    // logged while the service may still come up.
                    serviceController.WaitForStatus(
                        ServiceControllerStatus.Running, TimeSpan.FromSeconds(3.0));
                }
                catch (Exception exception)
                {
                    Log.Error(this, "Failed to start Brimerel Scientific Maps Data Exchange Service.", exception);
                }
            }
            // The state is reloaded even after a failure, so CurrentServiceState reflects the real
            // status and listeners are notified.
            ReloadServiceState();
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        public void StopService()
        {
            using (var serviceController = new ServiceController(DataExchangeServiceName))
            {
                try
                {
                    // Stopping an already stopped service throws and is only logged, like the
                    // start path.
                    serviceController.Stop();
                    serviceController.WaitForStatus(
                        ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(3.0));
                }
                catch (Exception exception)
                {
                    Log.Error(this, "Failed to stop Brimerel Scientific Maps Data Exchange Service.", exception);
                }
            }
            ReloadServiceState();
        }

        /// <summary>
        /// Reloads the State of the current service.
        /// </summary>
        public void ReloadServiceState()
        {
            using (var serviceController = new ServiceController(DataExchangeServiceName))
            {
                try
                {
                    // Any status other than Running, including StartPending and StopPending,
                    // counts as NotRunning.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        CurrentServiceState = ServiceState.Running;
                    }
                    else
                    {
                        CurrentServiceState = ServiceState.NotRunning;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Reading Status on a service that does not exist throws
                    // InvalidOperationException, which is taken as not installed.
                    CurrentServiceState = ServiceState.NotInstalled;
                }
                finally
                {
                    // The event fires on every reload, whether or not the state actually changed.
                    CurrentServiceStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
