/*
 * Kinds of timed steps in a job. Each Description attribute holds a readable label, which
 * System.ComponentModel can read.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum MeasurementType
    {
        [Description("Tile acquisition")]
        TileAcquisition,

        [Description("Stage move")]
        StageMove,

        [Description("Saving tile image")]
        SaveTile,

        [Description("Microscope setup")]
        MicroscopeSetup,

        /// <summary>
        /// The three autofunction entries mirror the three AutoFunctionType kinds.
        /// </summary>
        [Description("Focus autofunction")]
        AutoFocusExecution,

        [Description("Eucentric height autofunction")]
        AutoEucentricExecution,

        [Description("OptiSTEM autofunction")]
        OptiStemExecution
    }
}
