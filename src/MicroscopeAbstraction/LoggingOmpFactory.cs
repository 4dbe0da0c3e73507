/*
 * Wraps OmpFactory so that every member, getters and setters alike, runs through the
 * AbstractionBase helpers CallFunc or CallAction together with the member's name. It holds no
 * state of its own: the assembly name, the instrument and its disposal all live on OmpFactory.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using Rendario.Applications.Common.Omp.Interface;

    class LoggingOmpFactory : AbstractionBase
    {
        public bool IsInstrumentCreated
        {
            get
            {
                return CallFunc(
                    nameof(this.IsInstrumentCreated), 
                    () => OmpFactory.IsInstrumentCreated);
            }
        }

        public string OmpAssemblyName
        {
            get
            {
                return CallFunc(nameof(this.OmpAssemblyName), () => OmpFactory.OmpAssemblyName);
            }

            set
            {
                // The value is passed to the lambda as an argument rather than captured, so
                // CallAction receives it alongside the member name.
                CallAction(nameof(this.OmpAssemblyName), v => OmpFactory.OmpAssemblyName = v, value);
            }
        }

        public IInstrument Instrument
        {
            get
            {
                return CallFunc(nameof(this.Instrument), () => OmpFactory.Instrument);
            }
        }

        public void DisposeInstrument()
        {
            CallAction(nameof(this.DisposeInstrument), () => OmpFactory.DisposeInstrument());
        }

        public void SetInstrument(IInstrument instrument)
        {
            CallAction(nameof(this.SetInstrument), v => OmpFactory.SetInstrument(v), instrument);
        }
    }
}
