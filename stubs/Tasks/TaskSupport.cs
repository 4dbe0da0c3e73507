// Stand-in for the microscope's task library: the shared machinery of the simulated tasks (state, stop, images, access to the simulated instrument).
using System;
using System.Drawing;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Imaging;
using Rendario.SharedObjects;

namespace Rendario.Applications.Common.Tasks
{
    /// <summary>
    /// Base of the controllable tasks: keeps ExecutionStatus and raises ExecutionStatusChange on
    /// every change, turns Stop into a TaskStoppedException at the task's next step, and reports
    /// failures as Faulted.
    /// </summary>
    public abstract class ControllableTaskBase : IControllableTask
    {
        private readonly object sync = new object();
        private volatile bool stopRequested;
        private TaskExecutionStatus executionStatus = TaskExecutionStatus.Idle;

        public event EventHandler<EventArgs<TaskExecutionStatus>> ExecutionStatusChange;
        public event EventHandler<CommunicateImageEventArgs> NewImageAvailable;
        public event EventHandler<FeedbackSourceEventArgs> ErrorPosted;

        public TaskExecutionStatus ExecutionStatus
        {
            get { lock (sync) return executionStatus; }
        }

        public bool IsPausable => false;

        public void Execute()
        {
            lock (sync)
            {
                if (executionStatus == TaskExecutionStatus.Active)
                    throw new InvalidOperationException($"{GetType().Name} is already running.");
            }

            SetStatus(TaskExecutionStatus.Active);
            try
            {
                ThrowIfStopped();
                Run();
                SetStatus(TaskExecutionStatus.Completed);
            }
            catch (TaskStoppedException)
            {
                SetStatus(TaskExecutionStatus.Aborted);
                throw;
            }
            catch (Exception)
            {
                SetStatus(TaskExecutionStatus.Faulted);
                throw;
            }
            finally
            {
                // A Stop given before or during this run ends this run only.
                stopRequested = false;
            }
        }

        /// <summary>The task's work; call ThrowIfStopped between steps.</summary>
        protected abstract void Run();

        /// <summary>Ends the run at its next step (a Stop before Execute ends the coming run at once).</summary>
        public void Stop() => stopRequested = true;

        public void Pause() => throw new NotSupportedException($"{GetType().Name} cannot be paused.");

        public void Resume() => throw new NotSupportedException($"{GetType().Name} cannot be paused.");

        protected void ThrowIfStopped()
        {
            if (stopRequested)
                throw new TaskStoppedException($"{GetType().Name} was stopped.");
        }

        protected void PostError(string message, Exception exception = null) =>
            ErrorPosted?.Invoke(this, new FeedbackSourceEventArgs(message, exception));

        /// <summary>Posts the error and fails the task with it.</summary>
        protected TaskFailedException Fail(string message)
        {
            PostError(message);
            return new TaskFailedException(message);
        }

        protected void PublishImage(MicroscopeImage image, string description)
        {
            if (image != null)
                NewImageAvailable?.Invoke(this, new CommunicateImageEventArgs(image, description));
        }

        /// <summary>Runs the imaging task and returns its image; a missing image fails the task.</summary>
        protected MicroscopeImage Acquire(IImagingTask imagingTask, string description)
        {
            if (imagingTask == null)
                throw new ArgumentNullException(nameof(imagingTask), "The task has no imaging task.");
            ThrowIfStopped();
            imagingTask.Execute();
            var image = imagingTask.Image ?? throw Fail($"The imaging task returned no image ({description}).");
            PublishImage(image, description);
            return image;
        }

        private void SetStatus(TaskExecutionStatus status)
        {
            lock (sync)
            {
                if (executionStatus == status)
                    return;
                executionStatus = status;
            }

            ExecutionStatusChange?.Invoke(this, new EventArgs<TaskExecutionStatus>(status));
        }
    }

    /// <summary>Access to the simulated instrument and small image measurements for the tasks.</summary>
    public static class TaskSimulation
    {
        public static IInstrument Instrument => OmpFactory.Instrument;

        /// <summary>The simulated instrument, whose true state the measurements read.</summary>
        public static SimulatedInstrument Simulator =>
            OmpFactory.Instrument as SimulatedInstrument
            ?? throw new TaskFailedException("The task needs the simulated instrument to measure on.");

        /// <summary>Contrast of an image: standard deviation over mean (0 for an empty or black image).</summary>
        public static double Contrast(MicroscopeImage image)
        {
            var values = image.RawImage.ToDoubles();
            if (values.Length == 0)
                return 0;
            double sum = 0, sumSq = 0;
            foreach (var v in values)
            {
                sum += v;
                sumSq += v * v;
            }

            double mean = sum / values.Length;
            if (mean <= 0)
                return 0;
            double variance = Math.Max(0, sumSq / values.Length - mean * mean);
            return Math.Sqrt(variance) / mean;
        }

        /// <summary>
        /// Sharpness of an image: the autocorrelation at one pixel less that at two pixels
        /// (Vollath's F4), summed over the image binned 1, 2, 4... times, over the squared mean
        /// intensity. Shot noise, uncorrelated between pixels, adds nothing to it (the plain
        /// neighbour-difference energy is mostly noise and hides the focus beyond a micrometre or
        /// so); the binned scales keep the coarse structure that large defocus leaves. Defocus
        /// blurs the structure and lowers it at every scale.
        /// </summary>
        public static double Sharpness(MicroscopeImage image)
        {
            var size = image.RawImage.Size;
            var values = image.RawImage.ToDoubles();
            int w = size.Width, h = size.Height;
            if (w <= 0 || h <= 0)
                return 0;
            double mean = System.Linq.Enumerable.Average(values);
            if (!(mean > 0))
                return 0;
            double sharpness = 0;
            // From about 512 x 512 bins down to 16 bins a side.
            for (int bin = Math.Max(1, Math.Max(w, h) / 512); w / bin >= 16 && h / bin >= 16; bin *= 2)
            {
                int bw = w / bin, bh = h / bin;
                var binned = new double[bw * bh];
                for (int y = 0; y < bh * bin; y++)
                    for (int x = 0; x < bw * bin; x++)
                        binned[y / bin * bw + x / bin] += values[y * w + x] - mean;
                double sum = 0;
                long count = 0;
                for (int y = 0; y < bh; y++)
                {
                    for (int x = 0; x < bw; x++)
                    {
                        double v = binned[y * bw + x];
                        if (x + 2 < bw)
                        {
                            sum += v * (binned[y * bw + x + 1] - binned[y * bw + x + 2]);
                            count++;
                        }

                        if (y + 2 < bh)
                        {
                            sum += v * (binned[(y + 1) * bw + x] - binned[(y + 2) * bw + x]);
                            count++;
                        }
                    }
                }

                double area = (double)bin * bin;
                sharpness += sum / count / (area * area);
            }

            return sharpness / (mean * mean);
        }

        /// <summary>Edge (m) of one image pixel in the specimen: from the image, else from the STEM scan field.</summary>
        public static double PixelSize(MicroscopeImage image)
        {
            if (image.PixelSize.Width > 0)
                return image.PixelSize.Width;
            var instrument = Instrument;
            if (instrument.Mode == InstrumentMode.InstrumentModeStem)
                return instrument.Column.FullScanFieldOfViewAsVector.X / Math.Max(1, image.Size.Width);
            throw new TaskFailedException("The pixel size of the image is unknown.");
        }

        /// <summary>Rounds a shift (pixels) to the precision a cross-correlation would reach.</summary>
        public static double RoundPixels(double shiftInPixels, double precisionInPixels) =>
            Math.Round(shiftInPixels / precisionInPixels) * precisionInPixels;

        /// <summary>Moves the stage axes given (absolute) and waits for the move; move errors fail the task.</summary>
        public static void MoveStage(StagePosition position, StageAxisMask axes)
        {
            try
            {
                Instrument.Column.Stage.MoveTo(position, axes);
            }
            catch (Exception e) when (!(e is TaskStoppedException))
            {
                throw new TaskFailedException($"Failed to move to position: Exception: {e.Message}", e);
            }
        }

        /// <summary>A copy of the stage position.</summary>
        public static StagePosition StagePosition()
        {
            var p = Instrument.Column.Stage.Position;
            return new StagePosition(p.X, p.Y, p.Z, p.A, p.B);
        }
    }
}
