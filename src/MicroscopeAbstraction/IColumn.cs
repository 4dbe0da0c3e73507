using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.Security.Policy;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Column valves, the electron source and aperture mechanisms.
    /// </summary>
    public interface IColumn
    {
        event EventHandler ColumnValvesStateChanged;

        /// <summary>
        /// Returns true if the Column Valves are closed, false if opened.
        /// </summary>
        bool ColumnValvesAreClosed { get; }

        void CloseColumnValves();
        void OpenColumnValves();

        /// <summary>
        /// True if the microscope uses a thermionic FEG source; otherwise false.
        /// </summary>
        bool HasThermionicSource { get; }

        /// <summary>
        /// True if the microscope uses a Cold FEG source; otherwise false.
        /// </summary>
        bool HasCfegSource { get; }

        void SwitchOffEmission();
        void SwitchOffCfeg();

        /// <summary>
        /// Returns the FEG Flashover Recovery status.
        /// </summary>
        bool IsRecoveringFromSourceFlashover { get; }

        /// <summary>
        /// Returns when the source flashover recovery is finished or when the cancelation token is set
        /// </summary>
        /// <param name="cancelationToken"></param>
        /// <returns>True if successully recovered, false if canceled</returns>
        bool WaitForSourceFlashOverRecovery(CancellationToken cancelationToken);

        /// <summary>
        /// All aperture mechanisms on the column.
        /// </summary>
        IList<IApertureMechanism> ApertureMechanisms { get; }
    }
}
