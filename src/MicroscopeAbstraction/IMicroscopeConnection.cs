/*
 * A disposable connection that also hands out parts through IGetPart.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface IMicroscopeConnection : IGetPart, IDisposable
    {
        bool IsRunning { get; }

        void Connect();
    }
}
