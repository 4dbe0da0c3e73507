using System.Runtime.Serialization;

using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Contains a data point where in index is defined where and if the user requested the autofocus wizard to be called for the whole autofocus series multiple times,
    /// a single FocusPoint contains all the data points acquired for each run of the series of autofocus operations.
    /// </summary>
    [DataContract(Name = "FocusPoint")]
    public struct FocusPoint
    {
        /// <summary>
        /// An integer index identifying where this focus operation is defined relative to all the other focus operations in the series.
        /// The focus operations are typically taken over a grid of points.  In this situation the index is row-major which means the index
        /// starts at 0 as the upper most left point and the index sequentially increments left to right and continuing onto the next line below it.
        /// </summary>
        [DataMember]
        private readonly int index;

        /// <summary>
        /// Row-major grid index, starting from 0 at the top-left point.
        /// </summary>
        public int Index
        {
            get { return index; }
        }

        /// <summary>
        /// Actual stage position of the focus operation
        /// </summary>
        [DataMember]
        private readonly Position position;

        public Position Position
        {
            get { return position; }
        }

        /// <summary>
        /// The actual Z focus point calculated or defined during the autofocus operation.
        /// </summary>
        [DataMember]
        private readonly double focus;

        public double Focus
        {
            get { return focus; }
        }

        /// <summary>
        /// Additional focus information may be included such as whether there are multiple cameras involved.
        /// </summary>
        [DataMember]
        private readonly double? focus2;

        /// <summary>
        /// Null when no second focus value exists.
        /// </summary>
        public double? Focus2
        {
            get { return focus2; }
        }

        /// <summary>
        /// The fields are readonly and marked as data members so serialization restores them
        /// without any setters.
        /// </summary>
        public FocusPoint(int index, Position position, double focus, double? focus2 = null)
        {
            this.index = index;
            this.position = position;
            this.focus = focus;
            this.focus2 = focus2;
        }
    }
}
