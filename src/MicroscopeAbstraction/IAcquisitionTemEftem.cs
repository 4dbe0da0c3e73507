/*
 * Combines TEM/EFTEM image acquisition, field of view and optics control. It adds conversion of
 * acquisition parameters into ICameraAcqParams, camera-specific extras keyed by string, and the
 * energy filter.
 */
using Rendario.Applications.Common.Omp.Interface;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface IAcquisitionTemEftem : IImageAcquisitionTemEftem, IAcquisition<IAcquisitionParametersTemEftem>, IOpticsFovTemEftem, IOpticsControlTemEftem
    {
        ICameraAcqParams ConvertToOmpAcquisitionParameters(IAcquisitionParametersTemEftem mapsAcqParams);

        Dictionary<string, object> GetCameraSpecificParameters(IAcquisitionParametersTemEftem mapsAcqParams);

        IEnergyFilter EnergyFilter { get; }
    }
}
