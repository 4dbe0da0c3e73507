/*
 * Shared base for job engines that run a TEM acquisition in the background. Start checks the job
 * with CanServeJob and stores it. It then sets State and Progress and hands InternalStart to the
 * default TemBackgroundTask, with CallbackWhenCompleted as the completion action; that action
 * raises Stopped or Completed depending on JobStopped. Stop sets State to Stopping and passes it
 * to InternalStop. Derived classes supply the engine id, the job filter, stop support, State
 * storage and the actual work, and they report through the protected Progress and
 * CurrentActivityDescription setters, whose change-only checks decide when events fire.
 */
using System;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public abstract class TemAcquisitionJobEngineBase : IJobEngine
    {
        private bool canStart;
        private double progress;
        /// <summary>
        /// Returns a description of the job and the current activity
        /// </summary>
        private string currentActivityDescription = string.Empty;
        // Fields
        protected readonly IPluginDescriptor pluginDescriptor;
        /// <summary>
        /// These four services are fetched from serviceFactory in the constructor; the other
        /// dependencies are stored as passed in.
        /// </summary>
        protected readonly ILayerLockService layerLockService;
        protected readonly ILayersManagerService layerManagerService;
        protected readonly IImageDataService imageDataService;
        /// <summary>
        /// Null until the first Start, and replaced by each later Start.
        /// </summary>
        protected TemAcquistionJobBase currentJob;
        protected readonly ILayerDataCache<TemAcquisitionParameters> tileLayerDataCache;
        protected readonly TemAppSettings temAppSettings;
        protected readonly ITemMicroscopeManager microscopeManager;
        protected readonly ITemTileLayerManager tileLayerManager;
        protected readonly ISystemLockService systemLockService;
        public TemAcquisitionJobEngineBase(IServiceFactory serviceFactory, 
            ITemMicroscopeManager microscopeManager, TemAppSettings temAppSettings,
            ILayerDataCache<TemAcquisitionParameters> tileLayerDataCache, IPluginDescriptor pluginDescriptor,
            ITemTileLayerManager tileLayerManager)
        {
            this.pluginDescriptor = pluginDescriptor;
            this.microscopeManager = microscopeManager;
            this.temAppSettings = temAppSettings;

            this.tileLayerDataCache = tileLayerDataCache;
            this.layerLockService = serviceFactory.GetService<ILayerLockService>();
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.layerManagerService = serviceFactory.GetService<ILayersManagerService>();
            this.imageDataService = serviceFactory.GetService<IImageDataService>();
            this.tileLayerManager = tileLayerManager;
        }
        
        // Events
        public event EventHandler CanStartChanged;
        public event EventHandler StateChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler Stopped;
        public event EventHandler Completed;
        public event EventHandler CurrentActivityDescriptionChanged;
        public event EventHandler<WarningEventArgs> Warning;
        public event EventHandler<System.IO.ErrorEventArgs> Error;

        // Event handlers
        protected void OnCanStartChanged()
        {
            // Each On helper skips raising when no handler is attached, so it can be called with
            // no subscribers.
            if (this.CanStartChanged != null)
            {
                this.CanStartChanged(this, EventArgs.Empty);
            }
        }

        protected void OnStateChanged()
        {
            if (this.StateChanged != null)
            {
                this.StateChanged(this, EventArgs.Empty);
            }
        }

        protected void OnProgressChanged()
        {
            if (this.ProgressChanged != null)
            {
                this.ProgressChanged(this, EventArgs.Empty);
            }
        }

        protected void OnStopped()
        {
            if (this.Stopped != null)
            {
                this.Stopped(this, EventArgs.Empty);
            }
        }

        protected void OnCompleted()
        {
            if (this.Completed != null)
            {
                this.Completed(this, EventArgs.Empty);
            }
        }

        protected void OnCurrentActivityDescriptionChanged()
        {
            if (this.CurrentActivityDescriptionChanged != null)
            {
                this.CurrentActivityDescriptionChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Handlers may clear CanContinue on the shared args, and with no handler attached the
        /// caller is told to continue. With several handlers, the value read is whatever the args
        /// hold after the last handler has run.
        /// </summary>
        protected void OnWarning(string warningMessage, out bool canContinue)
        {
            if (this.Warning != null)
            {
                WarningEventArgs warningEventArgs = new WarningEventArgs(warningMessage);
               this.Warning(this, warningEventArgs);
               canContinue = warningEventArgs.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        private void OnError(Exception ex)
        {
            if (this.Error != null)
            {
                this.Error(this, new System.IO.ErrorEventArgs(ex));

            }
        }

        // Properties
        public IJob CurrentJob
        {
            get
            {
                return this.currentJob;
            }
        }

        public bool CanStart
        {
            get
            {
                return this.canStart;
            }
            set
            {
                // Events fire only on a real change, so setting the same value twice raises
                // CanStartChanged once.
                if (this.canStart != value)
                {
                    this.canStart = value;
                    this.OnCanStartChanged();
                }
            }
        }

        public void Start(IJob job)
        {
            if (!this.CanServeJob(job))
            {
                // The job is checked before any state changes, so a rejected job leaves
                // CurrentJob, State and Progress as they were.
                throw new ArgumentException("Wrong job type.");
            }

            // If CanServeJob accepts a job that is not a TemAcquistionJobBase, the as cast stores
            // null here.
            this.currentJob = job as TemAcquistionJobBase;
            this.State = JobState.Running;
            // ProgressChanged is raised only if Progress was not already 0. For example, a second
            // run after finishing at 100 raises it, but a fresh engine does not.
            this.Progress = 0;
           
            // The lambda captures this and reads currentJob when it runs, not when it is created.
            Action doWork = () => this.InternalStart(this.currentJob);
            Action workDone = CallbackWhenCompleted;
            TemBackgroundTask.GetDefaultInstance().RunBackgroundTask(doWork, workDone);
        }

        protected bool JobStopped { get; set; }
        public void CallbackWhenCompleted(){
            // This base never sets JobStopped; only a derived engine setting it to true routes the
            // callback to Stopped instead of Completed.
            if (JobStopped) {
                this.OnStopped();
            }
            else {
                this.OnCompleted();
            }
        }

        public void Stop()
        {
            this.State = JobState.Stopping;
            // InternalStop receives whatever the State getter returns right after the assignment,
            // boxed as an object.
            this.InternalStop(this.State);
        }

        public double Progress
        {
            get
            {
                return this.progress;
            }
            protected set
            {
                // Uses exact double comparison, so any different value, however small the step,
                // raises ProgressChanged.
                if (this.progress != value)
                {
                    this.progress = value;
                    this.OnProgressChanged();
                }
            }
        }

        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            protected set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    this.OnCurrentActivityDescriptionChanged();
                }
            }
        }

        // Abstract methods
        protected abstract void InternalStart(object o);
        protected abstract void InternalStop(object o);

        // Abstract properties
        public abstract Guid EngineGuid { get; }
        public abstract bool CanServeJob(IJob job);
        public abstract bool SupportsStop { get; protected set; }
        public abstract JobState State { get; set; }
    }
}
