/*
 * Beam blanking control: two Assure calls set the state, plus RestoreState.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface IBeamBlanker
    {
        void AssureBlanked();
        void AssureUnblanked();

        void RestoreState();
    }
}
