using System;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

using JetBrains.Annotations;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Describes the microscope configuration for the scanned field of view operation in STEM mode.
    /// </summary>
    public class FovContextStem : FovContext, IFovContextStem
    {
        public MagnificationModeStem MagnificationMode
        {
            get;
        }

        public Angle ScanRotation
        {
            get;
        }

        public FieldSize FullScanFieldOfView
        {
            get;
        }

        public FovContextStem(MagnificationModeStem magnificationMode, FieldSize fullScanFieldOfView, Angle scanRotation)
        {
            MagnificationMode = magnificationMode;
            FullScanFieldOfView = fullScanFieldOfView;
            ScanRotation = scanRotation;
            InstrumentMode = InstrumentMode.Stem;
        }

        public FovContextStem([NotNull] IAcquisitionParametersStem ap)
        {
            if (ap.StemMagnificationMode == null || ap.ScanFieldOfView == null || ap.ScanRotation == null)
            {
                throw new ArgumentException(Resources.FovContextStem_FovContextStem_StemModeScanRotationAndScanFieldOfViewMustBeFullySpecified);
            }

            MagnificationMode = ap.StemMagnificationMode.Value;
            // The scan field is square, so one value fills both width and height.
            FullScanFieldOfView = new FieldSize(ap.ScanFieldOfView.Value, ap.ScanFieldOfView.Value);
            ScanRotation = ap.ScanRotation.Value;
            InstrumentMode = InstrumentMode.Stem;
        }

        /// <summary>
        /// Calculates the STEM magnification from the width of the full scan field of view.
        /// </summary>
        public double ToStemMagnification()
        {
            return CalculateStemMagnification(FullScanFieldOfView.Width.Meters);
        }

        /// <summary>
        /// Magnification is the 0.1 m screen size divided by the field width, e.g. a 1e-6 m field
        /// gives 100000.
        /// </summary>
        public static double CalculateStemMagnification(double fullScanFieldOfView)
        {
            // This magnification factor stems from the 100mm StemScreenSize setting and the 10^3mmToMeters factor
            const double stemScreenSize = 0.1;

            // Division by zero or effectively zero
            if (fullScanFieldOfView < 1.0e-12)
            {
                throw new ArgumentOutOfRangeException(nameof(fullScanFieldOfView));
            }

            return stemScreenSize / fullScanFieldOfView;
        }

        /// <summary>
        /// Compares two FovContext objects for content equality.
        /// </summary>
        public override bool IsContentEqualTo(FovContext fovContext)
        {
            // Accepts only STEM contexts; any other type, or null, returns false.
            var other = fovContext as IFovContextStem;
            return other != null && IsContentEqualTo(other);
        }

        /// <summary>
        /// Compares two FovContext objects for content equality.
        /// </summary>
        public bool IsContentEqualTo(IFovContextStem other)
        {
            // The field of view compares with the 1e-12 m tolerance, while rotation uses Angle's
            // own Equals.
            return MagnificationMode == other.MagnificationMode
                   && ScanRotation.Equals(other.ScanRotation)
                   && FullScanFieldOfView.Equals(other.FullScanFieldOfView)
                   && InstrumentMode == other.InstrumentMode;
        }
    }
}
