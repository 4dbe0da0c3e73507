/*
 * Identifies a tiling correction by instrument mode, camera name, rounded magnification, probe
 * mode and magnification range. Value equality lets a freshly built key find a stored correction.
 * Private setters still let the data contract serializer fill the members.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
    using Maps.Common.Utils;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    [DataContract]
    public class TilingCorrectionKey
    {
        [DataMember(Name = "instrumentMode")]
        public InstrumentMode InstrumentMode { get; private set; }

        [DataMember(Name = "cameraName")]
        public string CameraName { get; private set; }

        /// <summary>
        /// A whole number; the position calculator rounds the magnification before building a key.
        /// </summary>
        [DataMember(Name = "magnificationValue")]
        public int MagnificationValue { get; private set; }

        [DataMember(Name = "probeMode")]
        public ProbeModeTem ProbeMode { get; private set; }

        [DataMember(Name = "magnificationRange")]
        public MagnificationRange MagnificationRange { get; private set; }

        public TilingCorrectionKey(
            InstrumentMode instrumentMode,
            string cameraName,
            int magnificationValue,
            ProbeModeTem probeMode,
            MagnificationRange magnificationRange)
        {
            this.InstrumentMode = instrumentMode;
            this.CameraName = cameraName;
            this.MagnificationValue = magnificationValue;
            this.ProbeMode = probeMode;
            this.MagnificationRange = magnificationRange;
        }

        /// <summary>
        /// Camera names match regardless of case under the current culture, so "Cam" and "CAM" give
        /// the same key; every other member must be exactly equal.
        /// </summary>
        protected bool Equals([SuppressMessage("Usage", "CA1801:Review unused parameters", Justification = "Ignore for this use")] TilingCorrectionKey other)
        {
            return this.InstrumentMode == other.InstrumentMode &&
                string.Equals(this.CameraName, other.CameraName, StringComparison.CurrentCultureIgnoreCase) &&
                this.MagnificationValue == other.MagnificationValue &&
                this.ProbeMode == other.ProbeMode &&
                this.MagnificationRange == other.MagnificationRange;
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj is not TilingCorrectionKey key)
            {
                return false;
            }

            return this.Equals(key);
        }

        /// <summary>
        /// The camera name is hashed with the same case-insensitive current-culture comparer that
        /// equality uses, keeping equal keys on equal hash codes; enums are added as their int
        /// values.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode hashCode = default;

            hashCode.Add((int)this.InstrumentMode);
            hashCode.Add(this.CameraName, StringComparer.CurrentCultureIgnoreCase);
            hashCode.Add(this.MagnificationValue);
            hashCode.Add((int)this.ProbeMode);
            hashCode.Add((int)this.MagnificationRange);

            return hashCode.ToHashCode();
        }
    }
}
