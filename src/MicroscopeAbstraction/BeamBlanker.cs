using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Abstraction layer for the <see cref="IOptics.BlankBeam"/>, <see cref="IOptics.UnblankBeam"/> and <see cref="IOptics.IsBeamBlanked"/> methods.
    /// </summary>
    public class BeamBlanker : AbstractionBase, IBeamBlanker
    {
        private readonly LoggingOptics optics;
        /// <summary>
        /// Holds the state seen by the last AssureBlanked or AssureUnblanked call; RestoreState
        /// returns to it, so only one level of nesting is undone.
        /// </summary>
        private bool beamWasBlanked;

        internal BeamBlanker(LoggingOptics optics)
        {
            this.optics = optics;
        }

        /// <summary>
        /// The beam is blanked when acquiring images.
        /// Need to assure blanking the beam before a multistep acquisition to protect the sample.
        /// Need to assure unblanking the beam before a view mode acquisition.
        /// </summary>
        public void AssureBlanked()
        {
            // The state is recorded before changing it, so RestoreState can return to what the
            // caller found.
            beamWasBlanked = optics.IsBeamBlanked();
            if (!optics.IsBeamBlanked())
            {
                optics.BlankBeam();
            }
        }

        public void AssureUnblanked()
        {
            beamWasBlanked = optics.IsBeamBlanked();
            if (optics.IsBeamBlanked())
            {
                optics.UnblankBeam();
            }
        }

        /// <summary>
        /// Does nothing when the current state already matches the recorded one; before any Assure
        /// call the recorded state is unblanked.
        /// </summary>
        public void RestoreState()
        {
            var isBlankedNow = optics.IsBeamBlanked();
            if (beamWasBlanked && !isBlankedNow)
            {
                optics.BlankBeam();
            }
            else if (!beamWasBlanked && isBlankedNow)
            {
                optics.UnblankBeam();
            }
        }
    }
}
