using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Identifies one set of imaging conditions under which a reference correction is stored.
    /// Equality and hash use the same five properties, so keys built separately for the same
    /// conditions find the same dictionary entry.
    /// </summary>
    public class ReferenceCorrectionKey
    {
        #region Public Properties

        /// <summary>
        /// Gets the instrument mode.
        /// </summary>
        public InstrumentMode InstrumentMode { get; private set; }

        /// <summary>
        /// Gets the name of the camera.
        /// </summary>
        public string CameraName { get; private set; }

        /// <summary>
        /// Gets the magnification index.
        /// </summary>
        public int MagnificationIndex { get; private set; }

        /// <summary>
        /// Gets the probe mode.
        /// </summary>
        public ProbeModeTem ProbeMode { get; private set; }

        /// <summary>
        /// Gets the magnification range.
        /// </summary>
        public MagnificationRange MagnificationRange { get; private set; }

        #endregion Public Properties
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ReferenceCorrectionKey"/> class.
        /// </summary>
        /// <param name="instrumentMode">The instrument mode.</param>
        /// <param name="cameraName">Name of the camera.</param>
        /// <param name="magnificationIndex">Index of the magnification.</param>
        /// <param name="probeMode">The probe mode.</param>
        /// <param name="magnificationRange">The magnification range.</param>
        public ReferenceCorrectionKey(InstrumentMode instrumentMode, string cameraName, int magnificationIndex, ProbeModeTem probeMode, MagnificationRange magnificationRange)
        {
            InstrumentMode = instrumentMode;
            CameraName = cameraName;
            MagnificationIndex = magnificationIndex;
            ProbeMode = probeMode;
            this.MagnificationRange = magnificationRange;
        }

        #endregion Constructors
        /// <summary>
        /// Camera names compare ignoring case under the current culture, so two keys differing only
        /// in camera name casing are equal.
        /// </summary>
        protected bool Equals(ReferenceCorrectionKey other)
        {
            return InstrumentMode == other.InstrumentMode && string.Equals(CameraName, other.CameraName, StringComparison.CurrentCultureIgnoreCase) && MagnificationIndex == other.MagnificationIndex && ProbeMode == other.ProbeMode && MagnificationRange == other.MagnificationRange;
        }

        /// <summary>
        /// Any object that is not a ReferenceCorrectionKey, including null, is unequal; the same
        /// reference is equal without comparing fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return obj is ReferenceCorrectionKey other && Equals(other);
        }

        /// <summary>
        /// The camera name is hashed with the same current-culture, case-insensitive comparer used
        /// by Equals; hashing it with a different comparer would put equal keys in different
        /// buckets. Enum values are added as their integer values.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add((int)InstrumentMode);
            hashCode.Add(CameraName, StringComparer.CurrentCultureIgnoreCase);
            hashCode.Add(MagnificationIndex);
            hashCode.Add((int)ProbeMode);
            hashCode.Add((int)MagnificationRange);
            return hashCode.ToHashCode();
        }
    }
}
