/*
 * Adds STEM-specific readings to the base snapshot: beam shift, full scan field of view, STEM
 * magnification mode and scan rotation. Two snapshots are equal when the base modes and the
 * magnification mode match and every measured value lies within its tolerance from Precisions.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Common.Types;
using Maps.Common.Types;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal sealed class MicroscopeStateStem : MicroscopeState
    {
        public SizeF BeamShift { get; }
        public Vector FullScanFieldOfView { get; }
        public MagnificationModeStem MagnificationModeStem { get; }
        public double ScanRotation { get; }

        public MicroscopeStateStem(InstrumentMode instrumentMode, CondenserMode condenserMode, SizeF beamShift,
            Vector fullScanFieldOfView, MagnificationModeStem magnificationModeStem, double scanRotation)
            : base(instrumentMode, condenserMode)
        {
            BeamShift = beamShift;
            FullScanFieldOfView = fullScanFieldOfView;
            MagnificationModeStem = magnificationModeStem;
            ScanRotation = scanRotation;
        }

        public override bool Equals(MicroscopeState other)
        {
            // When other is not a STEM state, the cast gives null. The base Equals then returns
            // false first, so stemState is never dereferenced while null.
            var stemState = other as MicroscopeStateStem;
            // Each quantity uses its own tolerance: deflector precision for the beam shift width
            // and height, field-of-view precision for X and Y separately, and rotational accuracy
            // for the scan rotation.
            return base.Equals(stemState) &&
                SizeFEquals(BeamShift, stemState.BeamShift, Precisions.Deflector) &&
                Decimal.DoubleEqualsWithDelta(FullScanFieldOfView.X, stemState.FullScanFieldOfView.X, Precisions.FieldOfView) &&
                Decimal.DoubleEqualsWithDelta(FullScanFieldOfView.Y, stemState.FullScanFieldOfView.Y, Precisions.FieldOfView) &&
                MagnificationModeStem == stemState.MagnificationModeStem &&
                Decimal.DoubleEqualsWithDelta(ScanRotation, stemState.ScanRotation, Precisions.RotationalAccuracy);
        }

        public override string ToString()
        {
            // The output extends the base text with one CRLF-separated line per STEM field.
            return string.Format("{0}\r\nBeamShift {1}\r\nFieldOfView {2}\r\nMagnificationModeStem {3}\r\nScanRotation {4}",
                base.ToString(), BeamShift, FullScanFieldOfView, MagnificationModeStem, ScanRotation);
        }
    }
}
