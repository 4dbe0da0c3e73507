/*
 * Records the TEM or EFTEM microscope settings under which a field of view was acquired: camera,
 * magnification mode, magnification and instrument mode. One constructor takes these values
 * directly; the other copies them from acquisition parameters and requires all three to be set.
 * Content comparison accepts any FovContext but matches only other TEM/EFTEM contexts.
 */
using System;

using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

using JetBrains.Annotations;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Describes the microscope configuration for the scanned field of view operation in TEM/EFTEM mode.
    /// </summary>
    public class FovContextTemEftem : FovContext, IFovContextTemEftem
    {
        public string CameraName
        {
            get;
        }

        public MagnificationModeTem MagnificationMode
        {
            get;
        }

        public double Magnification
        {
            get;
        }

        public FovContextTemEftem(InstrumentMode instrumentMode, string cameraName, MagnificationModeTem magnificationMode, double magnification)
        {
            InstrumentMode = instrumentMode;
            CameraName = cameraName;
            MagnificationMode = magnificationMode;
            Magnification = magnification;
        }

        /// <summary>
        /// The instrument mode is taken as given and not checked against the parameters.
        /// </summary>
        public FovContextTemEftem(InstrumentMode instrumentMode, [NotNull] IAcquisitionParametersTemEftem ap)
        {
            if (ap.CameraName == null || ap.MagnificationMode == null || ap.Magnification == null)
            {
                throw new ArgumentException(Resources.FovContextTemEftem_FovContextTemEftem_CameraAndMagnificationMustBeFullySpecified);
            }

            InstrumentMode = instrumentMode;
            CameraName = ap.CameraName;
            MagnificationMode = ap.MagnificationMode.Value;
            Magnification = ap.Magnification.Value;
        }

        /// <summary>
        /// Compares two FovContext objects for content equality.
        /// </summary>
        public override bool IsContentEqualTo(FovContext fovContext)
        {
            // A STEM or other context casts to null and compares unequal instead of throwing.
            var other = fovContext as IFovContextTemEftem;
            return other != null && IsContentEqualTo(other);
        }

        /// <summary>
        /// Compares two FovContext objects for content equality.
        /// </summary>
        public bool IsContentEqualTo(IFovContextTemEftem other)
        {
            // Magnification is compared exactly, without the tolerance FieldSize uses;
            // string.Equals treats two null camera names as equal.
            return string.Equals(CameraName, other.CameraName)
                  && MagnificationMode == other.MagnificationMode
                  && Magnification.Equals(other.Magnification)
                  && InstrumentMode == other.InstrumentMode;
        }
    }
}
