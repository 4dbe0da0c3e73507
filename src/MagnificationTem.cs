/*
 * Represents a TEM magnification as an index, a numeric value and a mode. The type also builds a
 * UI label, supports equality that tolerates small value differences, and converts to the shared
 * TemMagnification type.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using System;
using Maps.Common.Types;
using Rendario.SharedObjects;
using Decimal = Maps.Common.Types.Decimal;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Represents a magnification that can include the magnification modes:
    /// LM, Mi, SA and Mh.
    /// Note that while this holds a value of magnification (as in, a number, the actual mag), it is also a mode and index pair.
    /// </summary>
    public class MagnificationTem
    {
        public int MagnificationIndex { get; }
        /// <summary>
        /// Note that this is magnification values and NOT index values.
        /// </summary>
        public double MagnificationValue { get; }
        public MagnificationModeTem MagnificationMode { get; }
        /// <summary>
        /// The constructor starts this at false; only code inside this assembly can set it later
        /// through the internal setter.
        /// </summary>
        public bool IsCalibrated { get; internal set; }

        /// <summary>
        /// For the UI, this returns the value as a "nicely formatted" string.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                // Values above 100000 are shown in thousands with a " k" suffix, so 145000 in Mi
                // mode reads "M 145 kx". Exactly 100000 is not above the limit and reads as
                // "100000 x". In SA mode, 5000 reads "SA 5000 x".
                string valueString = (MagnificationValue > 100000.0) ?
                    ((MagnificationValue / 1000.0).ToString("F0") + " k") : (MagnificationValue.ToString("F0") + " ");

                // Mi is labelled "M", and every other mode is labelled by its enum name.
                return ((MagnificationMode == MagnificationModeTem.Mi) ? "M" : MagnificationMode.ToString()) +
                    " " + valueString + "x";
            }
        }

        public MagnificationTem(int magnificationIndex, double magnificationValue,
            MagnificationModeTem magnificationMode)
        {
            MagnificationIndex = magnificationIndex;
            MagnificationValue = magnificationValue;
            MagnificationMode = magnificationMode;
            IsCalibrated = false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // The exact runtime type is required, so an instance of a derived class is never equal
            // to a MagnificationTem.
            if (obj.GetType() != typeof(MagnificationTem))
            {
                return false;
            }

            MagnificationTem compareMagnificationTem = (MagnificationTem)obj;

            // Mode and index must match exactly, while the values need only agree within precision
            // 1 as judged by Decimal.DoubleEqualsWithPrecision.
            return
                (compareMagnificationTem.MagnificationMode == this.MagnificationMode) &&
                (compareMagnificationTem.MagnificationIndex == this.MagnificationIndex) &&
                Decimal.DoubleEqualsWithPrecision(compareMagnificationTem.MagnificationValue, this.MagnificationValue, precision: 1);
        }

        /// <summary>
        /// Unlike Equals(object), this overload ignores the index and checks only the mode and the
        /// value within precision 1.
        /// </summary>
        public bool Equals(MagnificationModeTem magnificationMode, double magnification)
        {
            return MagnificationMode == magnificationMode &&
                Decimal.DoubleEqualsWithPrecision(MagnificationValue, magnification, precision: 1);
        }

        public override int GetHashCode()
        {
            // Objects that are equal under Equals(object) share an index, so hashing on the index
            // alone stays consistent with it.
            return MagnificationIndex;
        }

        public TemMagnification ToMagnification()
        {
            // LM becomes a null sub-mode. ToSharedObjectsSubMode throws NotSupportedException for
            // any mode other than LM, Mh, Mi or SA.
            HighMagnificationSubMode? mag = ToSharedObjectsSubMode(MagnificationMode);
            return new TemMagnification(MagnificationIndex, mag);
        }

        private static HighMagnificationSubMode? ToSharedObjectsSubMode(MagnificationModeTem magnificationMode)
        {
            switch (magnificationMode)
            {
                case MagnificationModeTem.LM:
                    return null;
                case MagnificationModeTem.Mh:
                    return HighMagnificationSubMode.MH;
                case MagnificationModeTem.Mi:
                    return HighMagnificationSubMode.Mi;
                case MagnificationModeTem.SA:
                    return HighMagnificationSubMode.SA;
                default:
                    throw new NotSupportedException(Resources.MagnificationTem_ToSharedObjectsSubMode_UnsupportedOpticalModeOrSubmode);
            }
        }
    }
}
