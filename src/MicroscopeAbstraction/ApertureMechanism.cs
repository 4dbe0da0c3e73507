using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// A system, which has several <see cref="IAperture"/> included.
    /// </summary>
    internal class ApertureMechanism : AbstractionBase, IApertureMechanism
    {
        /// <summary>
        /// Source of the aperture list and of Id and state; those two are read live on every
        /// access.
        /// </summary>
        private readonly LoggingApertureMechanism loggingApertureMechanism;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApertureMechanism"/> class.
        /// </summary>
        public ApertureMechanism(LoggingApertureMechanism loggingApertureMechanism)
        {
            this.loggingApertureMechanism = loggingApertureMechanism;
            Apertures = new List<IAperture>();
            // Apertures is filled once at construction; later changes in the logging mechanism's
            // aperture list are not reflected.
            FillApertures();
        }

        private void FillApertures()
        {
            // Clearing first keeps a repeated fill from duplicating entries.
            Apertures.Clear();
            foreach (var loggingAperture in loggingApertureMechanism.Apertures)
            {
                Aperture ap = new Aperture(loggingAperture);
                Apertures.Add(ap);
            }
        }

        /// <summary>
        /// Gets the <see cref="IAperture"/>s contained in this instance of a <see cref="IApertureMechanism"/>.
        /// </summary>
        public IList<IAperture> Apertures { get; }

        /// <summary>
        /// Gets the identifier for the <see cref="IApertureMechanism"/> instance.
        /// </summary>
        public ApertureMechanismId Id => loggingApertureMechanism.Id;

        /// <summary>
        /// Gets the state of a <see cref="ApertureMechanismState"/>.
        /// </summary>
        public ApertureMechanismState ApertureMechanismState => loggingApertureMechanism.ApertureMechanismState;
    }
}
