/*
 * Wraps one STEM acquisition as an imaging task. The constructor stores the acquisition object and
 * its parameters. Execute calls Acquire with those parameters and turns the raw image it gets back
 * into a MicroscopeImage, which Image then holds.
 */
using System.Threading;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Tasks;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Runs a single STEM acquisition on the default detector and produces the image.
    /// </summary>
    public class AcquireStemImageTask : IImagingTask
    {
        private readonly IAcquisitionStem acquisitionStem;
        private readonly IAcquisitionParametersStem acquisitionParametersStem;

        public AcquireStemImageTask(IAcquisitionStem acquisitionStem, IAcquisitionParametersStem acquisitionParametersStem)
        {
            this.acquisitionStem = acquisitionStem;
            this.acquisitionParametersStem = acquisitionParametersStem;
        }

        public void Execute()
        {
            // CancellationToken.None means the acquisition cannot be cancelled through this task;
            // it runs until Acquire returns or throws.
            RawImageResult result = this.acquisitionStem.Acquire(this.acquisitionParametersStem, CancellationToken.None);
            Image = new MicroscopeImage(result.RawImage);
        }

        /// <summary>
        /// Null until Execute has run, and stays null if Acquire throws; each Execute replaces it.
        /// </summary>
        public MicroscopeImage Image { get; private set; }
    }
}
