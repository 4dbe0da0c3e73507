/*
 * TEM probe modes, marked with DataContract and EnumMember for data contract serialization.
 */
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract]
    public enum ProbeModeTem
    {
        [EnumMember]
        NanoProbe,

        [EnumMember]
        MicroProbe
    }
}
