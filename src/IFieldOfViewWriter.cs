/*
 * Internal contract with two entry points, one taking a new microscope state and one taking a new
 * stage position, so that an implementer can react to both kinds of change.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal interface IFieldOfViewWriter
    {
        void HandleMicroscopeChange(MicroscopeState microscopeState);

        void HandleCurrentStagePositionChange(Position newStagePosition);
    }
}
