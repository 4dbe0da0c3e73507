/*
 * Runs one TEM image acquisition and turns the raw result into a MicroscopeImage that carries
 * metadata. The constructor keeps the acquisition service and parameters and seeds
 * AcquisitionSettings with the camera name. Execute blocks until Acquire returns, wraps the raw
 * image, and then passes it to FillMetaData. FillMetaData copies the resolution into the settings
 * before FillMetadataTask combines the settings, image and metadata. Image stays null until
 * Execute has run.
 */
using System.Drawing;
using System.Threading;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Tasks;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public class AcquireTemImageTask : ICcdImagingTask
    {
        private readonly IAcquisitionTemEftem acquisitionTem;
        private readonly AcquisitionParametersTem acquisitionParametersTem;

        public AcquireTemImageTask(IAcquisitionTemEftem acquisitionTem, AcquisitionParametersTem acquisitionParametersTem)
        {
            this.acquisitionTem = acquisitionTem;
            this.acquisitionParametersTem = acquisitionParametersTem;

            // The nested initializer without new assigns Name on the Camera object that
            // Acquisition already holds. It does not replace that object.
            AcquisitionSettings = new Acquisition { Camera = { Name = acquisitionParametersTem.CameraName} };
        }

        public void Execute()
        {
            // The cast selects the generic IAcquisition Acquire. CancellationToken.None means this
            // call cannot be cancelled from here.
            RawImageResult result = ((IAcquisition<IAcquisitionParametersTemEftem>)this.acquisitionTem).Acquire(this.acquisitionParametersTem, CancellationToken.None);

            Image = new MicroscopeImage(result.RawImage);
            FillMetaData(Image, result.Metadata, acquisitionParametersTem);
        }

        public MicroscopeImage Image { get; private set; }

        public Acquisition AcquisitionSettings { get; set; }

        private void FillMetaData(MicroscopeImage image, Rendario.Common.Metadata.Interfaces.IMetadata metadata, AcquisitionParametersTem acquisitionParameters)
        {
            // When Resolution is null, ScanSettings keeps whatever resolution it already had. This
            // must run before FillMetadataTask, which reads AcquisitionSettings.
            if (acquisitionParameters.Resolution.HasValue)
            {
                AcquisitionSettings.ScanSettings.Resolution = new Size(acquisitionParameters.Resolution.Value.Width,
                    acquisitionParameters.Resolution.Value.Height);
            }

            var fillMetadataTask = new FillMetadataTask(AcquisitionSettings, image, metadata);
            fillMetadataTask.Execute();
        }
    }
}
