using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Describes the mode of a magnification value.
    /// </summary>
    [DataContract]
    public enum TemMagnificationMode
    {
        /// <summary>
        /// Low Magnification
        /// </summary>
        [EnumMember]
        LM,

        /// <summary>
        /// Medium Magnification
        /// </summary>
        [EnumMember]
        Mi,

        /// <summary>
        /// Selected Area (for diffraction only)
        /// </summary>
        [EnumMember]
        SA,

        /// <summary>
        /// Medium-High Magnification
        /// </summary>
        [EnumMember]
        Mh,

        /// <summary>
        /// Unknown Magnification mode
        /// </summary>
        [EnumMember]
        Unknown,
    }

    /// <summary>
    /// Unlike TemMagnificationMode this enum carries no data contract attributes; the members are
    /// named strategies with their default values 0 to 3.
    /// </summary>
    public enum TemNormalizationStrategy
    {
        Auto,
        Off,
        Forced,
        Optimistic
    }
}
