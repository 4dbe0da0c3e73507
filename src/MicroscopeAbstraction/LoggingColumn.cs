/*
 * Wraps a column so that reads and writes of the mode, the full-scan field of view and the scan
 * rotation go through CallFunc and CallAction. It also holds logged wrappers for the column's
 * aperture mechanisms. That list is filled once in the constructor, and C2ApertureMechanism
 * searches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingColumn : AbstractionBase
    {
        private readonly Common.Omp.Interface.IColumn next;

        internal LoggingColumn(Common.Omp.Interface.IColumn next)
        {
            this.next = next;
            this.ApertureMechanisms = new List<LoggingApertureMechanism>();
            // The device's mechanisms are read only here; later reads of ApertureMechanisms return
            // this list instead of querying again.
            this.FillApertureMechanisms();
        }

        /// <summary>
        /// Handlers are attached to the wrapped column directly, without going through the base
        /// calls.
        /// </summary>
        public event EventHandler<EventArgs<IColumnMode>> ColumnModeChanged
        {
            add => this.next.ColumnModeChanged += value;
            remove => this.next.ColumnModeChanged -= value;
        }

        public ColumnMode Mode
        {
            get => CallFunc(nameof(Mode), () => this.next.Mode);
            set => CallAction(nameof(Mode),
                new Action<ColumnMode>((v => this.next.Mode = v)), value);
        }

        public Vector FullScanFieldOfViewAsVector
        {
            get => CallFunc(nameof(FullScanFieldOfViewAsVector),
                () => this.next.FullScanFieldOfViewAsVector);
            set => CallAction(nameof(FullScanFieldOfViewAsVector),
                new Action<Vector>((v => this.next.FullScanFieldOfViewAsVector = v)), value);
        }

        public double ScanRotation
        {
            get => CallFunc(nameof(ScanRotation), () => this.next.ScanRotation);
            set => CallAction(nameof(ScanRotation),
                new Action<double>((v => this.next.ScanRotation = v)), value);
        }

        public IList<LoggingApertureMechanism> ApertureMechanisms { get; }

        /// <summary>
        /// The optics argument is passed to CallFunc together with the column's method group.
        /// </summary>
        public FullScanFieldOfViewRange GetFullScanFieldOfViewRange(Rendario.SharedObjects.Optics optics) =>
            CallFunc(nameof(GetFullScanFieldOfViewRange), next.GetFullScanFieldOfViewRange, optics);

        /// <summary>
        /// Returns null when no mechanism reports the C2 id.
        /// </summary>
        public LoggingApertureMechanism C2ApertureMechanism =>
            this.ApertureMechanisms.FirstOrDefault<LoggingApertureMechanism>(x =>
                x.Id == ApertureMechanismId.C2);

        private void FillApertureMechanisms()
        {
            // Clearing first means a repeated fill cannot duplicate entries.
            this.ApertureMechanisms.Clear();
            foreach (Common.Omp.Interface.IApertureMechanism apertureMechanism in
                     CallFunc("ApertureMechanisms",
                         () => this.next.ApertureMechanisms))
            {
                LoggingApertureMechanism loggingApertureMechanism =
                    new LoggingApertureMechanism(apertureMechanism);
                this.ApertureMechanisms.Add(loggingApertureMechanism);
            }
        }
    }
}
