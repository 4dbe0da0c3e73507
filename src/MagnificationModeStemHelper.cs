/*
 * Maps a shared probe mode and objective lens mode to a STEM magnification mode.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public static class MagnificationModeStemHelper
    {
        public static MagnificationModeStem FromSharedObject(ProbeMode probeMode, ObjectiveLensMode opticsObjectiveLensMode)
        {
            // An objective lens that is off forces LM whatever the probe mode is. Probe modes
            // other than Nano and Micro also fall back to LM.
            if (opticsObjectiveLensMode == ObjectiveLensMode.Off)
                return MagnificationModeStem.LM;
            switch (probeMode)
            {
                case ProbeMode.Nano: return MagnificationModeStem.Nanoprobe;
                case ProbeMode.Micro: return MagnificationModeStem.Microprobe;
                default: return MagnificationModeStem.LM;
            }
        }
    }
}
