// Stand-in for the host application's plug-in API: jobs, job engines, job directors and the job base classes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.PerseusBase
{
    /// <summary>State of a job and of the engine or director running it.</summary>
    public enum JobState
    {
        NotStarted,
        Pending,
        Ready,
        Idle,
        Initializing,
        Starting,
        Running,
        Completed,
        Stopping,
        Stopped,
        Terminating,
        Finished,
    }

    /// <summary>A unit of work the host queues and runs through an IJobEngine.</summary>
    public interface IJob : INotifyPropertyChanged
    {
        Guid Guid { get; }

        string DisplayName { get; }

        JobState JobState { get; set; }

        double Progress { get; set; }

        bool CanBeStarted { get; }

        bool UsesMicroscope { get; }

        string ErrorMessage { get; set; }
    }

    /// <summary>A job event.</summary>
    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }

    /// <summary>A job failed; SkipJob asks the director to go on with the queue.</summary>
    public class JobErrorEventArgs : EventArgs
    {
        public JobErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public bool SkipJob { get; set; }
    }

    /// <summary>Queues jobs and runs them one at a time through the registered engines.</summary>
    public interface IJobDirector
    {
        JobState State { get; }

        IJob CurrentJob { get; }

        event EventHandler<JobEventArgs> JobCompleted;

        /// <summary>The first queued (or current) job of type T that matches.</summary>
        T FindJob<T>(Func<T, bool> predicate) where T : class, IJob;

        void QueueJob(IJob job);
    }

    /// <summary>The director of acquisition jobs (they use the microscope).</summary>
    public interface IAcquisitionJobDirector : IJobDirector
    {
        /// <summary>Raised when the queue has run to its end.</summary>
        event EventHandler AcquisitionCompleted;

        /// <summary>Raised when the director went idle because a job failed.</summary>
        event EventHandler<JobEventArgs> AcqusitionIdleAfterError;
    }

    /// <summary>The director of processing jobs (they do not use the microscope).</summary>
    public interface IProcessingJobDirector : IJobDirector
    {
    }

    /// <summary>
    /// Base of a plug-in's job manager: re-initialises the plug-in's jobs after a project load, and saves and loads
    /// them (data contract XML, one file per plug-in in the given folder).
    /// </summary>
    public abstract class JobManagerBase<T> where T : class, IJob
    {
        protected JobManagerBase(Guid pluginGuid, IConfigurationProvider configurationProvider)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        public abstract bool CanServe(IJob job);

        public abstract T InitializeJob(T job);

        /// <summary>The file the jobs of this plug-in are kept in, inside a project folder.</summary>
        public string GetJobsFileName(string folder) => Path.Combine(folder, "Jobs_" + PluginGuid.ToString("N") + ".xml");

        /// <summary>Writes the jobs this manager serves; returns how many were written.</summary>
        public int SaveJobs(string folder, IEnumerable<IJob> jobs)
        {
            var own = jobs.Where(CanServe).OfType<T>().ToList();
            Directory.CreateDirectory(folder);
            var serializer = new DataContractSerializer(typeof(List<T>));
            using (var writer = XmlWriter.Create(GetJobsFileName(folder), new XmlWriterSettings { Indent = true }))
            {
                serializer.WriteObject(writer, own);
            }

            return own.Count;
        }

        /// <summary>Reads the saved jobs and initialises each; jobs that cannot run (InitializeJob gives null) are dropped.</summary>
        public IList<T> LoadJobs(string folder)
        {
            var result = new List<T>();
            var fileName = GetJobsFileName(folder);
            if (!File.Exists(fileName))
            {
                return result;
            }

            var serializer = new DataContractSerializer(typeof(List<T>));
            List<T> loaded;
            using (var reader = XmlReader.Create(fileName))
            {
                loaded = (List<T>)serializer.ReadObject(reader);
            }

            foreach (var job in loaded)
            {
                if (CanServe(job))
                {
                    var initialized = InitializeJob(job);
                    if (initialized != null)
                    {
                        result.Add(initialized);
                    }
                }
            }

            return result;
        }
    }
}

namespace Maps.Plugins.Interfaces
{
    /// <summary>A job that acquires data with the microscope.</summary>
    public interface IAcquisitionJob : IJob
    {
        Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>Something unusual about a job was found; the handler says whether the job may go on.</summary>
    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message, bool canContinue)
        {
            Message = message;
            CanContinue = canContinue;
        }

        public string Message { get; }

        public bool CanContinue { get; set; }
    }

    /// <summary>Runs the jobs of one kind. The director starts a job, listens to the events and stops it on request.</summary>
    public interface IJobEngine
    {
        Guid EngineGuid { get; }

        bool UsesMicroscope { get; }

        bool CanStart { get; }

        bool SupportsStop { get; }

        IJob CurrentJob { get; }

        JobState State { get; }

        double Progress { get; }

        string CurrentActivityDescription { get; }

        bool CanServeJob(IJob job);

        /// <summary>
        /// False when the job cannot run now; errorTuple then holds the reason and, when the user can fix it, an action
        /// that tries to (it returns true on success).
        /// </summary>
        bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple);

        void Start(IJob job);

        void Stop();

        event EventHandler CanStartChanged;

        event EventHandler StateChanged;

        event EventHandler ProgressChanged;

        event EventHandler Stopped;

        event EventHandler Completed;

        event EventHandler CurrentActivityDescriptionChanged;

        event EventHandler<WarningEventArgs> Warning;

        event EventHandler<JobErrorEventArgs> Error;
    }
}

namespace Maps.Plugins.Interfaces.Services.JobControl
{
    /// <summary>A job working on one tile layer.</summary>
    public interface ITileLayerJob : IJob
    {
        Guid TileLayerGuid { get; }

        /// <summary>True when the job works on the layer.</summary>
        bool Contains(Guid layerGuid);

        /// <summary>True when the job works on a layer other than the given one.</summary>
        bool ContainsAnotherLayerExcept(Guid layerGuid);
    }

    /// <summary>An acquisition job that acquires one tile set.</summary>
    public interface ISingleAcquisitionJob : IAcquisitionJob
    {
    }

    /// <summary>A job whose tile layer the host may query.</summary>
    public interface IQueryTileLayerJob
    {
        ITileLayer TileLayerAdapter { get; }
    }
}

namespace Maps.Plugins.Data.Job
{
    /// <summary>Base of the plug-ins' acquisition jobs: identity, state, progress and messages, kept in memory and serialised with the project.</summary>
    [DataContract(IsReference = true)]
    public class JobBase : IAcquisitionJob
    {
        [DataMember]
        private Guid guid;

        [DataMember]
        private Guid pluginGuid;

        [DataMember]
        private string displayName;

        [DataMember]
        protected JobState jobState;

        [DataMember]
        private double progress;

        [DataMember]
        private bool usesMicroscope;

        [DataMember]
        private bool isScheduled;

        private bool canBeStarted;
        private string errorMessage;
        private string warningMessage;

        public JobBase()
        {
            guid = Guid.NewGuid();
            jobState = JobState.Pending;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid
        {
            get => guid;
            protected set => SetField(ref guid, value);
        }

        public Guid PluginGuid
        {
            get => pluginGuid;
            set => SetField(ref pluginGuid, value);
        }

        public string DisplayName
        {
            get => displayName;
            set => SetField(ref displayName, value);
        }

        public JobState JobState
        {
            get => jobState;
            set
            {
                var old = jobState;
                if (SetField(ref jobState, value))
                {
                }
            }
        }

        public double Progress
        {
            get => progress;
            set => SetField(ref progress, value);
        }

        public bool UsesMicroscope
        {
            get => usesMicroscope;
            set => SetField(ref usesMicroscope, value);
        }

        public bool IsScheduled
        {
            get => isScheduled;
            set => SetField(ref isScheduled, value);
        }

        public bool CanBeStarted
        {
            get => canBeStarted;
            set => SetField(ref canBeStarted, value);
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set => SetField(ref errorMessage, value);
        }

        public string WarningMessage
        {
            get => warningMessage;
            set => SetField(ref warningMessage, value);
        }

        /// <summary>The disk space the job's data will take; none unless a job says otherwise.</summary>
        public virtual Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(new DataSize(0, 0, 0));
        }

        protected void OnDataSpaceNeededChanged()
        {
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<TValue>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public override string ToString() => $"{GetType().Name} '{DisplayName}' ({JobState})";
    }
}

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Base of jobs that work on the project's data (no microscope): state, progress and messages with change
    /// notification. Identity and display name are the derived job's.
    /// </summary>
    public abstract class ProjectBaseJob : INotifyPropertyChanged
    {
        private JobState jobState = JobState.Pending;
        private double progress;
        private string errorMessage;
        private string warningMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        public JobState JobState
        {
            get => jobState;
            set => SetField(ref jobState, value);
        }

        public double Progress
        {
            get => progress;
            set => SetField(ref progress, value);
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set => SetField(ref errorMessage, value);
        }

        public string WarningMessage
        {
            get => warningMessage;
            set => SetField(ref warningMessage, value);
        }

        public abstract bool CanBeStarted { get; }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<TValue>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

namespace Maps.Plugins.Services.Job
{
    /// <summary>Base of a plug-in's factory of acquisition jobs for tile layers.</summary>
    public abstract class BaseTileLayerJobCreator
    {
        protected readonly IAcquisitionJobDirector jobDirector;

        protected BaseTileLayerJobCreator(IAcquisitionJobDirector jobDirector, ILayersManagerService layersManagerService)
        {
            this.jobDirector = jobDirector;
        }

        /// <summary>The plug-in whose tile layers this creator serves.</summary>
        public Guid PluginGuid { get; protected set; }

        public abstract IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer);
    }
}
