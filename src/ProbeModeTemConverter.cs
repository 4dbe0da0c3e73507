/*
 * Converts probe modes between the shared-object ProbeMode and the plugin's ProbeModeTem in both
 * directions, supporting only NanoProbe and MicroProbe; any other value throws
 * NotSupportedException. A nullable variant passes null through.
 */
using System;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public static class ProbeModeTemConverter
    {
        /// <summary>
        /// Declared as an extension, so it can be called as probeMode.FromSharedObject().
        /// </summary>
        public static ProbeModeTem FromSharedObject(this ProbeMode probeMode)
        {
            switch (probeMode)
            {
                case ProbeMode.NanoProbe:
                    return ProbeModeTem.NanoProbe;
                case ProbeMode.MicroProbe:
                    return ProbeModeTem.MicroProbe;
                default:
                    throw new NotSupportedException(Resources.ProbeModeTemConverter_UnsupportedProbeMode);
            }
        }

        public static ProbeMode ToSharedObject(ProbeModeTem probeModeTem)
        {
            switch (probeModeTem)
            {
                case ProbeModeTem.NanoProbe:
                    return ProbeMode.NanoProbe;
                case ProbeModeTem.MicroProbe:
                    return ProbeMode.MicroProbe;
                default:
                    throw new NotSupportedException(Resources.ProbeModeTemConverter_UnsupportedProbeMode);
            }
        }

        public static ProbeMode? ToNullableSharedObject(ProbeModeTem? probeModeTem)
        {
            // Null stays null; a value goes through ToSharedObject and throws for unsupported
            // modes just as it does.
            return probeModeTem.HasValue ? ToSharedObject(probeModeTem.Value) : (ProbeMode?) null;
        }
    }
}
