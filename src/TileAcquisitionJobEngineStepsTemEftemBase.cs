using System;
using System.Collections.Generic;

using Rendario.Applications.Common.Omp.Offline;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Shared capture steps for the TEM and EFTEM modes: each tile is captured with the requested
    /// defocus applied around it, and the tile layer's scan rotation is kept in line with the view
    /// orientation.
    /// </summary>
    public abstract class TileAcquisitionJobEngineStepsTemEftemBase : TileAcquisitionJobEngineStepsBase
    {
        /// <summary>
        /// Gets the acquisition component of microscope state. Convenience reference for <see cref="TileAcquisitionJobEngineStepsBase.microscope"/>.
        /// </summary>
        /// <value>
        /// The acquisition component of microscope state.
        /// </value>
        protected MicroscopeAbstraction.IAcquisitionTemEftem acquisition;

        protected TileAcquisitionJobEngineStepsTemEftemBase(
            ILayersManagerService layersManagerService, 
            IMicroscope microscope, 
            IPluginDescriptor pluginDescriptor, 
            ITemTileLayerManager temTileLayerManager,
            IFocusCalculator interpolatedFocusCalculator,
            INotificationsService notificationsService) :
            base(layersManagerService, microscope, pluginDescriptor, temTileLayerManager, interpolatedFocusCalculator, notificationsService)
        {
        }

        /// <summary>
        /// Does nothing when no defocus is set, so the capture keeps the current focus.
        /// </summary>
        private void ApplyDefocusIfRequired(IAcquisitionParametersTemEftem acqParams)
        {
            if (acqParams.Defocus.HasValue)
            {
                acquisition.ApplyDefocus(acqParams.Defocus.Value);
            }
        }

        private void RestoreDefocusIfRequired(IAcquisitionParametersTemEftem acqParams)
        {
            // We don't restore defocus if we are not connected. Specifically, on some microscopes, disconnecting can cause a defocus.
            if (acqParams.Defocus.HasValue && microscope.IsConnected)
            {
                // Only reached when a defocus was set, so a capture without defocus never touches
                // the stored focus.
                acquisition.RestoreDefocus();
            }
        }

        /// <summary>
        /// Sets the focus to the value interpolated from the parameters' focus points at this
        /// position; parameters of any other type throw ArgumentException.
        /// </summary>
        public void SetInterpolatedFocusAtPosition(ITemAcquisitionParameters acqParams, Position position)
        {
            var acqParamsEftem = acqParams as IAcquisitionParametersTemEftem ?? throw new ArgumentException();
            (var focus, _) = interpolatedFocusCalculator.CalculateFocusForPosition(acqParamsEftem.FocusPoints, position);
            acquisition.CurrentFocus = focus;
        }

        /// <summary>
        /// Performs acquisition of a single micrograph, assigns a specified tile coordinates to it and returns the results.
        /// </summary>
        /// <param name="tileLayer">Associated tile layer.</param>
        /// <param name="acqParams">Acquisition parameters.</param>
        /// <param name="tileCoord">Tile coordinates in the tile layer.</param>
        /// <param name="cancelToken">Cancellation token for the engine notifier. When cancelled, state engine will stop waiting for acquisition to complete.</param>
        /// <returns>Dictionary of acquired images keyed by their index.</returns>
        public Dictionary<int, AcquiredImage> Acquire(ITileLayer tileLayer, ITemAcquisitionParameters acqParams, TileCoordinates tileCoord, System.Threading.CancellationToken cancelToken)
        {
            // Parameters of any other type throw ArgumentException. The tile layer and tile
            // coordinates are not used by the capture itself.
            var acqParamsEftem = acqParams as IAcquisitionParametersTemEftem ?? throw new ArgumentException();
            return AcquireWithDefocus(acqParamsEftem, cancelToken);
        }

        /// <summary>
        /// Checks the correct rotation of the tile layer and corrects it if not.
        /// </summary>
        /// <param name="tileLayer">Tile layer which to check.</param>
        /// <param name="acquisitionParameters">Acquisition parameters which correspond to the tile set the layer represents.</param>
        public void EnsureCorrectTileLayerRotation(ITileLayer tileLayer, ITemAcquisitionParameters acquisitionParameters)
        {
            // A direct cast, so parameters of any other type throw InvalidCastException here
            // rather than ArgumentException.
            var acqParams = (IAcquisitionParametersTemEftem)acquisitionParameters;
            // The microscope is already in correct mode for this.
            var viewOrientation = microscope.GetAcquisitionForMode(instrumentMode).GetViewOrientation(new FovContextTemEftem(instrumentMode, acqParams));

            // A tolerance of 0.0001 degrees keeps rounding noise from causing needless writes of
            // the rotation.
            if (Math.Abs(viewOrientation.ToPluginType().Degrees - tileLayer.ScanRotation.Degrees) > 0.0001)
            {
                tileLayer.ScanRotation = viewOrientation.ToPluginType();
            }
        }

        private Dictionary<int, AcquiredImage> AcquireWithDefocus(IAcquisitionParametersTemEftem acqParams, System.Threading.CancellationToken cancelToken)
        {
            // Defocus goes on before the try block, so if applying it throws, no restore is
            // attempted.
            ApplyDefocusIfRequired(acqParams);
            try
            {
                return AcquireWithoutDefocus(acqParams, cancelToken);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the defocus is undone after
                // every attempt that got past the apply step.
                RestoreDefocusIfRequired(acqParams);
            }
        }

        private Dictionary<int, AcquiredImage> AcquireWithoutDefocus(
            IAcquisitionParametersTemEftem acqParams,
            System.Threading.CancellationToken cancelToken)
        {
            // The registration is disposed when the capture returns, so a later cancellation of
            // the same token no longer aborts anything.
            using (cancelToken.Register(() => acquisition.AbortAcquisition()))
            {
                var imageResult = acquisition.Acquire(acqParams, cancelToken);

                // Always a single entry at key 0. A null result still gives an entry, holding null
                // image and metadata.
                return new Dictionary<int, AcquiredImage>
                {
                    { 0, new AcquiredImage(imageResult?.RawImage, imageResult?.Metadata as Rendario.Common.Metadata.MetadataQuantified) },
                };
            }
        }
    }
}
