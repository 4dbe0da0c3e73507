/*
 * Maps the auto-function library's result quality onto the plugin's quality values. It also
 * carries a task's outcome as a mutable state, an optional message and a quality.
 */
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using Asc.AutoStar.Common.Types;

    public static class AscQualityToResultQualityConverter
    {
        public static AutoFunctionResultQuality Convert(ResultQuality resultQuality)
        {
            // Bad, Improved and Good map one to one; any other value becomes Unknown.
            switch (resultQuality)
            {
                case Asc.AutoStar.Common.Types.ResultQuality.Bad:
                    return AutoFunctionResultQuality.Bad;
                case Asc.AutoStar.Common.Types.ResultQuality.Improved:
                    return AutoFunctionResultQuality.Improved;
                case Asc.AutoStar.Common.Types.ResultQuality.Good:
                    return AutoFunctionResultQuality.Good;
                default:
                    return AutoFunctionResultQuality.Unknown;
            }
        }
    }

    public class AutoFunctionTaskResult : IAutoFunctionTaskResult
    {
        public string? NotificationMessage { get; set; }
        public TaskState State { get; set; }
        public AutoFunctionResultQuality ResultQuality { get; set; }

        /// <summary>
        /// The first two constructors leave the quality Unknown, and this one also leaves the
        /// message null.
        /// </summary>
        public AutoFunctionTaskResult(TaskState result)
        {
            this.State = result;
            ResultQuality = AutoFunctionResultQuality.Unknown;
        }

        public AutoFunctionTaskResult(TaskState result, string notificationMessage)
        {
            this.State = result;
            this.NotificationMessage = notificationMessage;
            ResultQuality = AutoFunctionResultQuality.Unknown;
        }

        /// <summary>
        /// Only this constructor sets a quality other than Unknown at construction.
        /// </summary>
        public AutoFunctionTaskResult(TaskState result, AutoFunctionResultQuality resultQuality, string notificationMessage)
        {
            this.State = result;
            this.ResultQuality = resultQuality;
            this.NotificationMessage = notificationMessage;
        }
    }
}
