/*
 * Lists instrument modes with fixed values 0 to 3, each labelled by an uppercase Description
 * attribute.
 */
using System.ComponentModel;
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public enum InstrumentMode
    {
        [Description("EFTEM")]
        Eftem = 0,
        [Description("STEM")]
        Stem = 1,
        [Description("TEM")]
        Tem = 2,
        [Description("UNKNOWN")]
        Unknown = 3
    }
}
