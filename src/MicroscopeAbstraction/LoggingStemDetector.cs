/*
 * Wraps an IStemDetector so that identity, gain, offset, insertion state and Insert go through the
 * AbstractionBase helpers under each member's name. Multi-segment support is found by a type check
 * on the wrapped detector. StemDetector hands out the inner object for calls that skip the
 * helpers.
 */
using System.Collections.Generic;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public class LoggingStemDetector : AbstractionBase
    {
        private readonly IStemDetector next;

        public LoggingStemDetector(IStemDetector next)
        {
            this.next = next;
        }

        public IStemDetector StemDetector { get { return next; } }

        public Detector Id =>
            CallFunc<Detector>(nameof(Id), () => next.Id);

        public string Name =>
            CallFunc<string>(nameof(Name), () => next.Name);

        /// <summary>
        /// This is decided by type alone, without CallFunc, so it is not routed through the helper.
        /// </summary>
        public bool IsMultiSegmentDetector =>
            next is IMultiSegmentStemDetector;

        /// <summary>
        /// This is never null. A detector that is not an IMultiSegmentStemDetector, including a
        /// null one, yields a fresh empty list.
        /// </summary>
        public IEnumerable<IStemDetectorSegment> Segments =>
            next is IMultiSegmentStemDetector multiSegmentDetector ? multiSegmentDetector.Segments : new List<IStemDetectorSegment>();

        public double Gain
        {
            get => CallFunc<double>(nameof(Gain), () => next.Gain);
            set => CallAction<double>(nameof(Gain), (v) => next.Gain = v, value);
        }

        public double Offset
        {
            get => CallFunc<double>(nameof(Offset), () => next.Offset);
            set => CallAction<double>(nameof(Offset), (v) => next.Offset = v, value);
        }

        public DetectorInsertionState InsertionState =>
            CallFunc<DetectorInsertionState>(nameof(InsertionState), () => next.InsertionState);

        public bool IsRetractable =>
           CallFunc<bool>(nameof(IsRetractable), () => next.IsRetractable);

        public void Insert() => CallAction(nameof(Insert), next.Insert);
    }
}
