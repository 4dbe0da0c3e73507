/*
 * Creates a new, default-constructed acquisition parameters object for an instrument mode, looking
 * up the concrete type in a static table and instantiating it by reflection.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using System;
    using System.Collections.Generic;

    using MicroscopeAbstraction;

    public class TemAcquisitionParametersFactory : ITemAcquisitionParametersFactory
    {
        public ITemAcquisitionParameters Create(InstrumentMode mode)
        {
            // Only Tem, Eftem and Stem are mapped, so any other mode throws an ArgumentException
            // that carries no message.
            if (!acqParamsForModes.TryGetValue(mode, out var type))
            {
                throw new ArgumentException();
            }

            // Every mapped type needs a public parameterless constructor. Each call returns a new
            // instance, never a shared one.
            return (ITemAcquisitionParameters)Activator.CreateInstance(type);
        }

        private static readonly Dictionary<InstrumentMode, Type> acqParamsForModes = new Dictionary<InstrumentMode, Type>
        {
            { InstrumentMode.Tem, typeof(AcquisitionParametersTem) },
            { InstrumentMode.Eftem, typeof(AcquisitionParametersEftem) },
            { InstrumentMode.Stem, typeof(AcquisitionParametersStem) }
        };
    }
}
