using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Forwards camera access to the wrapped acquisition, with each get and set passing through the
    /// base logging calls.
    /// </summary>
    public class LoggingAcquisition : AbstractionBase
    {
        private readonly IAcquisition next;

        public LoggingAcquisition(IAcquisition next) => this.next = next;

        public IList<ICameraDetector> AvailableCameras =>
            CallFunc(nameof(AvailableCameras), (() => this.next.AvailableCameras));

        public ICameraDetector CurrentCamera
        {
            get => CallFunc(nameof(CurrentCamera), (() => this.next.CurrentCamera));
            set => CallAction(nameof(CurrentCamera),
                new Action<ICameraDetector>((v => this.next.CurrentCamera = v)), value);
        }
    }
}
