using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Enum which reflects the different stem magnification modes
    /// </summary>
    [DataContract]
    public enum MagnificationModeStem
    {
        /// <summary>
        /// Low magnification mode
        /// </summary>
        [EnumMember]
        LM,

        /// <summary>
        /// Micro probe mode
        /// </summary>
        [EnumMember]
        Microprobe,

        /// <summary>
        /// Nano probe mode
        /// </summary>
        [EnumMember]
        Nanoprobe
    }
}
