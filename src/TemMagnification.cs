using System;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope;
using SharedObjects = Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Describes a magnification settings.
    /// </summary>
    public class TemMagnification
    {
        /// <summary>
        /// Returns the index of a magnification.
        /// </summary>
        public int MagnificationIndex { get; private set; }

        /// <summary>
        /// Returns the value of the magnification.
        /// </summary>
        public double MagnificationValue { get; private set; }

        /// Returns the magnification mode.
        public TemMagnificationMode MagnificationMode { get; private set; }

        /// <summary>
        /// Specifies if the magnification is calibrated.
        /// </summary>
        public bool IsCalibrated { get; internal set; }

        /// <summary>
        /// TEM magnification ctor.
        /// </summary>
        /// <param name="magnificationIndex"></param>
        /// <param name="magnificationValue"></param>
        /// <param name="magnificationMode"></param>
        public TemMagnification(int magnificationIndex, double magnificationValue,
            TemMagnificationMode magnificationMode)
        {
            MagnificationIndex = magnificationIndex;
            MagnificationValue = magnificationValue;
            MagnificationMode = magnificationMode;
            // New instances start uncalibrated; CopyFrom is the path shown here that marks one
            // calibrated.
            IsCalibrated = false;
        }

        /// <summary>
        /// Indicates whether this instance and a specified object are equal.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // Exact type match, so an instance of a derived type is never equal to this one.
            if (obj.GetType() != typeof (TemMagnification))
                return false;
            var other = (TemMagnification) obj;
            // Index and mode must match exactly, while the value is compared through RangeComparer
            // rather than with ==.
            return other.MagnificationMode == MagnificationMode &&
                   other.MagnificationIndex == MagnificationIndex &&
                   RangeComparer.Compare(other.MagnificationValue, MagnificationValue) == 0;
        }

        /// <summary>
        /// Check magnification mode and magnification value for equality.
        /// </summary>
        /// <param name="magnificationMode"></param>
        /// <param name="magnification"></param>
        /// <returns></returns>
        public bool Equals(TemMagnificationMode magnificationMode, double magnification)
        {
            // Unlike Equals(object), this ignores the index and compares only mode and value.
            return MagnificationMode == magnificationMode &&
                   RangeComparer.Compare(MagnificationValue, magnification) == 0;
        }

        /// <summary>
        /// Get hash code for the current instance.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Uses the index only, which stays consistent with Equals because equal instances
            // always share an index.
            return MagnificationIndex;
        }

        /// <summary>
        /// Gets a display value for the magnification.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                // Values above 100000 are shown in thousands: 150000 gives "150 k" and 5000 gives
                // "5000 ", so the result reads "LM 150 kx" or "LM 5000 x".
                var value = MagnificationValue > 100000
                    ? (MagnificationValue/1000).ToString("F0") + " k"
                    : MagnificationValue.ToString("F0") + " ";
                // Mi is shown as "M"; every other mode uses its enum name.
                var mode = MagnificationMode == TemMagnificationMode.Mi ? "M" : MagnificationMode.ToString();
                return string.Format("{0} {1}x", mode, value);
            }
        }

        /// <summary>
        /// Creates a new instance of TEM Magnification from the specified CalibrationsAccess.CalibratedMagnification object.
        /// </summary>
        /// <param name="calibrationsMagnification"></param>
        /// <returns></returns>
        public static TemMagnification CopyFrom(CalibratedMagnification calibrationsMagnification)
        {
            // The mode is derived from the optical mode and submode, so a missing or unmapped pair
            // yields Unknown.
            return new TemMagnification(calibrationsMagnification.Index,
                calibrationsMagnification.NominalValue,
                FromOpticalMode(calibrationsMagnification.OpticalMode,
                                calibrationsMagnification.OpticalSubMode))
                {
                    IsCalibrated = true
                };
        }

        /// <summary>
        /// Maps the microscope optical mode and submode to the facade magnification mode.
        /// </summary>
        /// <param name="opticalMode"></param>
        /// <param name="opticalSubmode"></param>
        /// <returns></returns>
        public static TemMagnificationMode FromOpticalMode(OpticalMode? opticalMode, OpticalSubMode? opticalSubmode)
        {
            if (!opticalMode.HasValue)
                return TemMagnificationMode.Unknown;
            // Image always maps to LM, whatever the submode.
            if (opticalMode == OpticalMode.Image)
                return TemMagnificationMode.LM;
            // Diffraction without a submode falls through to Unknown.
            if (opticalMode == OpticalMode.Diffraction && opticalSubmode.HasValue)
            {
                switch (opticalSubmode.Value)
                {
                    case OpticalSubMode.High:
                        return TemMagnificationMode.Mh;
                    case OpticalSubMode.Medium:
                        return TemMagnificationMode.Mi;
                    case OpticalSubMode.Low:
                        return TemMagnificationMode.SA;
                    default:
                        return TemMagnificationMode.Unknown;
                }
            }
            return TemMagnificationMode.Unknown; // default;
        }

        /// <summary>
        /// Corresponds to an optical mode or optical sub mode.
        /// </summary>
        /// <param name="temMagMode">Our public description of the magnification mode.</param>
        /// <param name="opticalMode">OMP description of the optical mode.</param>
        /// <param name="opticalSubMode"></param>
        public static void ToOpticalMode(TemMagnificationMode temMagMode, out OpticalMode? opticalMode,
            out OpticalSubMode? opticalSubMode)
        {
            // Inverse of FromOpticalMode for the four known modes; Unknown has no mapping and
            // throws.
            switch (temMagMode)
            {
                case TemMagnificationMode.LM:
                    opticalMode = OpticalMode.Image;
                    opticalSubMode = null;
                    break;
                case TemMagnificationMode.Mi:
                    opticalMode = OpticalMode.Diffraction;
                    opticalSubMode = OpticalSubMode.Medium;
                    break;
                case TemMagnificationMode.SA:
                    opticalMode = OpticalMode.Diffraction;
                    opticalSubMode = OpticalSubMode.Low;
                    break;
                case TemMagnificationMode.Mh:
                    opticalMode = OpticalMode.Diffraction;
                    opticalSubMode = OpticalSubMode.High;
                    break;
                default:
                    throw new NotSupportedException("Unsupported optical mode and/or submode");
            }
        }

        /// <summary>
        /// Converts the magnification to OMP Magnification (used while setting the instrument to this magnification).
        /// </summary>
        /// <returns></returns>
        public SharedObjects.TemMagnification ToOmpMagnification()
        {
            var ompSubmMode = ToSharedObjectsSubMode(MagnificationMode);
            return new SharedObjects.TemMagnification(MagnificationIndex, ompSubmMode);
        }

        // Converts the temMagMode enum into an OMP HighMangnificationSubMode enum.
        static SharedObjects.HighMagnificationSubMode? ToSharedObjectsSubMode(TemMagnificationMode magnificationMode)
        {
            // LM has no high magnification submode, so null is returned; Unknown throws as in
            // ToOpticalMode.
            switch (magnificationMode)
            {
                case TemMagnificationMode.LM:
                    return null;
                case TemMagnificationMode.Mh:
                    return SharedObjects.HighMagnificationSubMode.Mh;
                case TemMagnificationMode.Mi:
                    return SharedObjects.HighMagnificationSubMode.Mi;
                case TemMagnificationMode.SA:
                    return SharedObjects.HighMagnificationSubMode.SA;
                default:
                    throw new NotSupportedException("Unsupported optical mode and/or submode");
            }
        }
    }
}
