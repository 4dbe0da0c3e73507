/*
 * Bundles an acquired raw image with optional quantified metadata and source path, and owns that
 * image, so disposing the wrapper disposes it.
 */
using System;
using Rendario.Common.Metadata.Interfaces.Quantified;
using Rendario.Imaging;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class AcquiredImage : IDisposable
    {
        public RawImage RawImage { get; }

        public string SourceImagePath { get; }

        public IMetadataQuantified Metadata { get; }

        public AcquiredImage(RawImage rawImage, IMetadataQuantified metadata = null, string sourceImagePath = null)
        {
            RawImage = rawImage;
            Metadata = metadata;
            SourceImagePath = sourceImagePath;
        }

        #region Implementation of IDisposable

        private bool disposed;

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated calls no-ops; the image is disposed only when disposing is true,
        /// because from the finalizer other managed objects may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                RawImage?.Dispose();
            }

            disposed = true;
        }

        #endregion

        /// <inheritdoc />
        ~AcquiredImage()
        {
            Dispose(false);
        }
    }
}
