/*
 * Times acquisition steps for each MeasurementType and exposes each as a rolling average in
 * milliseconds, which TemJobTimeEstimator reads through ITemJobTimeTracker. Callers wrap a step in
 * StartMeasurement and StopMeasurement with the same type. A stop without a matching start does
 * nothing, and a second start before the stop replaces the first start time. Only the latest 15
 * durations for each type are kept. When a notification pipeline has been set, each recorded
 * duration is also posted as an info notification.
 */
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Enumerates all the supported measurement types of TEM plugin.
    /// </summary>
    public enum MeasurementType
    {
        /// <summary>
        /// This time is measured when tile is moved to its final location.
        /// </summary>
        [System.ComponentModel.Description("Tile Acquisition")]
        TileAcquisition,

        /// <summary>
        /// This time is measured when the microscope changes from one tile to another.
        /// </summary>
        [System.ComponentModel.Description("Stage Move")]
        StageMove,

        /// <summary>
        /// This time is measured after the snapshot image is processed
        /// with user defined ColorAndQuantitationProtocol (IColorAndQuantitationProtocol).
        /// </summary>
        [System.ComponentModel.Description("Save Tile")]
        SaveTile,

        /// <summary>
        /// This time is measured before the snapshot is migrated.
        /// </summary>
        [System.ComponentModel.Description("Microscope Setup")]
        MicroscopeSetup,

        /// <summary>
        /// This time is measured before the the auto-focus is executed.
        /// </summary>
        [System.ComponentModel.Description("Auto Focus Execution")]
        AutoFocusExecution,

        /// <summary>
        /// This time is measured before the the auto-eucentric is executed.
        /// </summary>
        [System.ComponentModel.Description("Auto Eucentric Execution")]
        AutoEucentricExecution,

        [System.ComponentModel.Description("OptiStem Execution")]
        OptiStemExecution
    }

    public class TemJobTimeTracker : ITemJobTimeTracker
    {
        /// <summary>
        /// At most one measurement can be open for each type, because a new start overwrites the
        /// stored start time.
        /// </summary>
        private Dictionary<MeasurementType, DateTime> currentMeasurementStartTimes = new Dictionary<MeasurementType, DateTime>();
        /// <summary>
        /// For each type this keeps up to 15 durations in milliseconds, with the oldest first.
        /// </summary>
        private Dictionary<MeasurementType, LinkedList<Double>> measuredDurations = new Dictionary<MeasurementType, LinkedList<Double>>();
        private INotificationPipeline notificationPipeline;
        private INotificationsService notificationsService;

        /// <summary>
        /// Each average is null until at least one measurement of that type has been recorded.
        /// </summary>
        public double? TileAcquisition => GetAverageTime(MeasurementType.TileAcquisition);
        public double? MoveStage => GetAverageTime(MeasurementType.StageMove);
        public double? SaveTileImage => GetAverageTime(MeasurementType.SaveTile);
        public double? MicroscopeSetup => GetAverageTime(MeasurementType.MicroscopeSetup);
        public double? AutoFocusExecution => GetAverageTime(MeasurementType.AutoFocusExecution);
        public double? AutoEucentricExecution => GetAverageTime(MeasurementType.AutoEucentricExecution);
        public double? AutoOptistemExecution => GetAverageTime(MeasurementType.OptiStemExecution);

        /// <summary>
        /// Start times use local DateTime.Now, and StopMeasurement subtracts them in the same
        /// clock.
        /// </summary>
        public void StartMeasurement(MeasurementType type)
        {
            currentMeasurementStartTimes[type] = DateTime.Now;
        }

        /// <summary>
        /// With discardMeasuredTime set, the open measurement is closed without recording anything.
        /// The offset is in milliseconds and the result is clamped at zero. For example, 120 ms
        /// elapsed with an offset of -200 records 0.
        /// </summary>
        public void StopMeasurement(MeasurementType type, bool discardMeasuredTime = false, double offset = 0.0)
        {
            if (currentMeasurementStartTimes.ContainsKey(type))
            {
                if (!discardMeasuredTime)
                {
                    double duration = Math.Max(0, (DateTime.Now - currentMeasurementStartTimes[type]).TotalMilliseconds + offset);
                    AddTimeMeasurement(type, TimeSpan.FromMilliseconds(duration));
                    if (notificationPipeline != null)
                    {
                        // The notification is sent only when both the pipeline and the service are
                        // non-null.
                        notificationsService?.NotifyInfo(notificationPipeline, $"{type.GetEnumDescription()} took {Math.Round(duration)} ms.", true);
                    }
                }
                // Removing the start time makes a repeated StopMeasurement for the same type do
                // nothing.
                currentMeasurementStartTimes.Remove(type);
            }
        }

        /// <summary>
        /// Passing null for either argument turns the notifications in StopMeasurement off.
        /// </summary>
        public void SetNotificationPipeline(INotificationsService notificationsService, INotificationPipeline notificationPipeline)
        {
            this.notificationsService = notificationsService;
            this.notificationPipeline = notificationPipeline;
        }

        /// <summary>
        /// This returns null for a type with no list or an empty list, so callers can tell "no
        /// data" apart from a zero average.
        /// </summary>
        private double? GetAverageTime(MeasurementType type)
        {
            if (!measuredDurations.ContainsKey(type))
            {
                return null;
            }
            var durations = measuredDurations[type];
            return durations.Count <= 0 ? (double?)null : durations.Average();
        }

        /// <summary>
        /// The first measurement of a type creates its list. Later ones are added at the end, and
        /// the oldest entry is dropped once the count passes 15. After 16 measurements, the average
        /// covers measurements 2 through 16.
        /// </summary>
        private void AddTimeMeasurement(MeasurementType type, TimeSpan duration)
        {
            if (measuredDurations.ContainsKey(type))
            {
                measuredDurations[type].AddLast(duration.TotalMilliseconds);

                if (measuredDurations[type].Count > 15)
                {
                    measuredDurations[type].RemoveFirst();
                }
            }
            else
            {
                var linkedList = new LinkedList<Double>();
                linkedList.AddLast(duration.TotalMilliseconds);
                measuredDurations.Add(type, linkedList);
            }
        }
    }
}
