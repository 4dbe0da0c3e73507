using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Enum which reflects the different tem magnification modes
    /// </summary>
    [DataContract]
    public enum MagnificationModeTem
    {
        /// <summary>
        /// Low magnification mode
        /// </summary>
        [EnumMember]
        LM,

        /// <summary>
        /// Micro magnification mode
        /// </summary>
        [EnumMember]
        Mi,

        /// <summary>
        /// State area magnification mode
        /// </summary>
        [EnumMember]
        SA,

        /// <summary>
        /// High magnification mode
        /// </summary>
        [EnumMember]
        Mh,

        /// <summary>
        /// Unknown magnification mode
        /// </summary>
        [EnumMember]
        Unknown
    }
}
