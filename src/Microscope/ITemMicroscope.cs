using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
    /// <summary>
    /// Interface for the TEM Microscope
    /// </summary>
    public interface ITemMicroscope
    {
        #region Properties
        /// <summary>
        /// Describes whether a microscope can be used, separately from IsConnected.
        /// </summary>
        bool MicroscopeAvailable { get; }

        string MicroscopeModel { get; }

        Version MicroscopeVersion { get; }

        /// <summary>
        /// Changes are announced through IsConnectedChanged after Connect or Disconnect.
        /// </summary>
        bool IsConnected { get; }
        #endregion

        /// <summary>
        /// connects to the Microscope
        /// </summary>
        void Connect();

        /// <summary>
        /// disconnects from the Microscope
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Raised when IsConnected changes value.
        /// </summary>
        event EventHandler IsConnectedChanged;

        /// <summary>
        /// TEM stage
        /// </summary>
        ITemStage Stage { get; }

        /// <summary>
        /// TEM acquisition
        /// </summary>
        ITemAcquisition Acquisition { get; }

        /// <summary>
        /// TEM vacuum
        /// </summary>
        ITemVacuum Vacuum { get; }
    }
}
