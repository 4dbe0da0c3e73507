/*
 * Adds TEM-specific readings to the base snapshot: image-beam shift, image shift, camera name, TEM
 * magnification mode, nominal magnification and magnification index. Equality compares the shifts
 * and magnification within tolerances from Precisions, and the remaining fields exactly.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Common.Types;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal sealed class MicroscopeStateTem : MicroscopeState
    {
        public SizeF ImageBeamShift { get; }
        public SizeF ImageShift { get; }
        public string CameraName { get; }
        public MagnificationModeTem MagnificationModeTem { get; }
        public double Magnification { get; }
        public int MagnificationIndex { get; }

        public MicroscopeStateTem(InstrumentMode instrumentMode, CondenserMode condenserMode, SizeF imageBeamShift,
            SizeF imageShift, string cameraName, MagnificationModeTem magnificationModeTem,
            double magnification, int magnificationIndex)
            : base(instrumentMode, condenserMode)
        {
            ImageBeamShift = imageBeamShift;
            ImageShift = imageShift;
            CameraName = cameraName;
            MagnificationModeTem = magnificationModeTem;
            Magnification = magnification;
            MagnificationIndex = magnificationIndex;
        }

        public override bool Equals(MicroscopeState other)
        {
            // A non-TEM argument becomes null here. The base Equals rejects null before any
            // temState member is read.
            var temState = other as MicroscopeStateTem;
            // Both shifts use deflector precision per component, and the magnification uses the
            // nominal-magnification delta. The camera name, mode and index must match exactly, and
            // the name comparison is ordinal and case-sensitive.
            return base.Equals(temState) &&
                SizeFEquals(ImageBeamShift, temState.ImageBeamShift, Precisions.Deflector) &&
                SizeFEquals(ImageShift, temState.ImageShift, Precisions.Deflector) &&
                CameraName == temState.CameraName &&
                MagnificationModeTem == temState.MagnificationModeTem &&
                Decimal.DoubleEqualsWithDelta(Magnification, temState.Magnification, Precisions.NominalMagnification) &&
                MagnificationIndex == temState.MagnificationIndex;
        }

        public override string ToString()
        {
            // The output continues the base text with one CRLF-separated line for each TEM field.
            return string.Format("{0}\r\nImageBeamShift {1}\r\nImageShift {2}\r\nCameraName {3}\r\nMagnificationModeTem {4}\r\nMagnification {5}\r\nMagnificationIndex {6}",
                base.ToString(), ImageBeamShift, ImageShift, CameraName, MagnificationModeTem, Magnification, MagnificationIndex);
        }
    }
}
