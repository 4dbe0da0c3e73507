using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// EventArgs that describe stage position
    /// </summary>
    public class PositionEventArgs : EventArgs
    {
        /// <summary>
        /// Stage position carried by the event.
        /// </summary>
        public Position Position
        {
            get;
        }

        /// <summary>
        /// Describes stage position
        /// </summary>
        public PositionEventArgs(Position pos)
        {
            Position = pos;
        }
    }

    /// <summary>
    /// EventArgs that describe the the specimen orientation
    /// </summary>
    public class OrientationEventArgs : EventArgs
    {
        /// <summary>
        /// Specimen orientation angle carried by the event.
        /// </summary>
        public Angle Angle
        {
            get;
        }

        /// <summary>
        /// Describes the stage orientation
        /// </summary>
        public OrientationEventArgs(Angle angle)
        {
            Angle = angle;
        }
    }

    /// <summary>
    /// EventArgs that describe the current field size. (Might be in TEM or in STEM mode)
    /// </summary>
    public class FieldSizeEventArgs : EventArgs
    {
        /// <summary>
        /// Field width in TEM or STEM mode.
        /// </summary>
        public Length Width
        {
            get;
        }

        public Length Height
        {
            get;
        }

        /// <summary>
        /// Describes a microscopes current field size in TEM or STEM mode
        /// </summary>
        public FieldSizeEventArgs(Length width, Length height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// EventArgs that describe a AutoSync aborted event and include a reason
    /// </summary>
    public class AutoSyncAbortedEventArgs : EventArgs
    {
        /// <summary>
        /// Reason the AutoSync operation was aborted.
        /// </summary>
        public string Message
        {
            get;
        }

        /// <summary>
        /// Creates a new instance of the AutoSyncAbortedEventArgs class
        /// </summary>
        /// <param name="message">Contains the reason</param>
        public AutoSyncAbortedEventArgs(string message)
        {
            Message = message;
        }
    }
}
