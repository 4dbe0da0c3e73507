// Stand-in for the microscope's task library (Rendario.Applications.Common.Tasks): task interfaces, states, exceptions and event arguments.
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.SharedObjects;

namespace Rendario.Applications.Common.Tasks
{
    /// <summary>State of a running task.</summary>
    public enum TaskExecutionStatus
    {
        Idle,
        Active,
        Paused,
        Completed,
        Faulted,
        Aborted,
    }

    /// <summary>A unit of work on the microscope.</summary>
    public interface ITask
    {
        void Execute();
    }

    /// <summary>A task that can be stopped (and, when pausable, paused) and reports its state.</summary>
    public interface IControllableTask : ITask
    {
        TaskExecutionStatus ExecutionStatus { get; }

        bool IsPausable { get; }

        event EventHandler<EventArgs<TaskExecutionStatus>> ExecutionStatusChange;

        /// <summary>Asks the running task to end; Execute then throws TaskStoppedException.</summary>
        void Stop();

        void Pause();

        void Resume();
    }

    /// <summary>A task that produces an image.</summary>
    public interface IImagingTask : ITask
    {
        /// <summary>The image of the last Execute (null before).</summary>
        MicroscopeImage Image { get; }
    }

    /// <summary>An imaging task on a camera, with its acquisition settings.</summary>
    public interface ICcdImagingTask : IImagingTask
    {
        Acquisition AcquisitionSettings { get; set; }
    }

    /// <summary>Acquires one camera image with the given settings.</summary>
    public interface IAcquireImageTask : ICcdImagingTask
    {
        /// <summary>Unblank the beam before exposing (the beam stays unblanked).</summary>
        bool UnblankBeamBeforeAcquisition { get; set; }
    }

    /// <summary>Waits a given time.</summary>
    public interface IDelayTask : ITask
    {
    }

    /// <summary>Flashes the tip of a cold field emission gun.</summary>
    public interface IFegFlashingTask : ITask
    {
    }

    /// <summary>Normalises lenses and restores the settings changed meanwhile.</summary>
    public interface INormalizer
    {
        /// <summary>Normalises the lenses given; returns the advised settling time in seconds.</summary>
        double Normalize(Rendario.Applications.Common.Omp.Interface.Lenses lenses);

        /// <summary>Restores the optics as they were when the normaliser was created.</summary>
        void RestoreSettings();
    }

    /// <summary>A task failed.</summary>
    public class TaskFailedException : Exception
    {
        public TaskFailedException()
        {
        }

        public TaskFailedException(string message) : base(message)
        {
        }

        public TaskFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A task ended because it was stopped.</summary>
    public class TaskStoppedException : Exception
    {
        public TaskStoppedException() : base("The task was stopped.")
        {
        }

        public TaskStoppedException(string message) : base(message)
        {
        }
    }

    /// <summary>A task hands out an image it has taken (for display).</summary>
    public class CommunicateImageEventArgs : EventArgs
    {
        public CommunicateImageEventArgs(MicroscopeImage image, string description)
        {
        }
    }

    /// <summary>A task reports an error (or a warning) while it goes on or before it fails.</summary>
    public class FeedbackSourceEventArgs : EventArgs
    {
        public FeedbackSourceEventArgs(string message, Exception exception = null)
        {
        }
    }
}


