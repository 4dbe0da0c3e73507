using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Describes the microscope configuration for specified scanned field of view operation.
    /// Derived classes contain information specific to a certain instrument mode.
    /// </summary>
    public abstract class FovContext : IFovContext
    {
        /// <summary>
        /// Indicates if the FOV was acquired in TEM or STEM mode.
        /// </summary>
        /// <returns>Only valid values are InstrumentMode::Tem or InstrumentMode::Stem</returns>
        public InstrumentMode InstrumentMode { get; protected set; }

        /// <summary>
        /// Compares two FovContext objects for content equality.
        /// </summary>
        public abstract bool IsContentEqualTo(FovContext fovContext);
    }
}
