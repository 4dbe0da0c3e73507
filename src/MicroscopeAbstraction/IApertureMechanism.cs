/*
 * An aperture mechanism identified by ApertureMechanismId, holding the apertures it carries.
 */
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface IApertureMechanism
    {
        ApertureMechanismId Id { get; }
        IList<IAperture> Apertures { get; }
    }
}
