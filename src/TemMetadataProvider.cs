/*
 * Reads and writes quantified metadata for image layers. It keeps an XML file in each layer's
 * metadata folder and falls back to private XML embedded in the layer's TIFF image when that file
 * gives nothing. Reads and writes share one lock so their disk access does not interleave. Only
 * MetadataQuantified is served; other types read as null and are ignored on write.
 */
using Rendario.Common.Metadata;
using Rendario.Imaging.IO;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.IO;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TemMetadataProvider : ILayerMetadataProvider
    {
        private readonly IConfigurationProvider configurationProvider;
        private readonly ILayersManagerService layersManagerService;
        private readonly object diskAccessLock = new object();
        private readonly string metadataFileName = "imageMetadata.xml";

        public TemMetadataProvider(IConfigurationProvider configurationProvider, ILayersManagerService layersManagerService)
        {
            this.configurationProvider = configurationProvider;
            this.layersManagerService = layersManagerService;
        }

        public bool CanServe(Type metadataType)
        {
            return metadataType == typeof(MetadataQuantified);
        }

        public void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, 
            int? sourceChannel = null)
        {
            // The metadata is copied through a read and a write, so the target gets a folder file
            // even when the source's metadata came from its TIFF. A source with no metadata leaves
            // the target untouched.
            var md = GetMetadata<MetadataQuantified>(sourceLayerGuid);
            if (md != null)
                SetMetadata(targetLayerGuid, md);
        }

        public T GetMetadata<T>(Guid layerGuid) where T : class
        {
            // Unknown layers and layers that are not image layers give null.
            if (layersManagerService.FindLayer(layerGuid) is IImageLayer layer)
            {
                lock (diskAccessLock)
                {
                    // The folder file takes priority over the TIFF data. The cast with as gives
                    // null for a T that MetadataQuantified cannot be converted to.
                    return (GetMetadataFromMetadataFolder(layer) ?? GetMetadataFromImage(layer)) as T;
                }
            }
            else
            {
                return null;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid)
        {
            var metadataFromSource = GetMetadata<MetadataQuantified>(layerGuid);
            if (metadataFromSource != null)
            {
                // Gives one entry keyed MetadataTIFF.xml that holds the serialized XML. Missing
                // metadata gives null, not an empty collection.
                return new Dictionary<string, string> { { "MetadataTIFF.xml", metadataFromSource.Serialize() } };
            }

            return null;
        }

        public void SetMetadata<T>(Guid layerGuid, T metaData) where T : class
        {
            if (layersManagerService.FindLayer(layerGuid) is IImageLayer layer)
            {
                // Metadata of any other type is dropped without notice.
                if (!(metaData is MetadataQuantified md)) return;

                lock (diskAccessLock)
                {
                    // Overwrites any existing file, and the path lookup creates the folder first.
                    md.SaveToFile(GetMetadataFilePath(layer));
                }
            }
        }

        public bool CheckMetadata(Guid layerGuid)
        {
            try
            {
                if (layersManagerService.FindLayer(layerGuid) is IImageLayer layer)
                {
                    var info = new FileInfo(GetMetadataFilePath(layer));
                    // A file that exists but is empty counts as missing. Any error, including one
                    // from the path lookup, is logged and gives false.
                    return info.Exists && info.Length > 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error(this, "Exception thrown when trying to read metadata information", ex);
            }
            return false;
        }

        //Slow, DO NOT ENUMERATE
        private string GetImageFilePath(IImageLayer imageLayer)
        {
            // Combines the layer's data folder with its original filename, and creates the folder
            // if it is absent even though callers only read from it.
            var imageDataFolder = configurationProvider.GetImageLayerDataFolder(imageLayer);
            var imagePath = Path.Combine(imageDataFolder, imageLayer.OriginalFilename);

            if (!Directory.Exists(imageDataFolder)) Directory.CreateDirectory(imageDataFolder);

            return imagePath;
        }

        private string GetMetadataFilePath(IImageLayer imageLayer)
        {
            var metadataFolderPath = configurationProvider.GetLayerMetaDataFolder(imageLayer);
            var metadataFilePath = Path.Combine(metadataFolderPath, metadataFileName);

            // Because the folder is created here, even reads and checks can create it.
            if (!Directory.Exists(metadataFolderPath)) Directory.CreateDirectory(metadataFolderPath);

            return metadataFilePath;
        }

        private MetadataQuantified GetMetadataFromMetadataFolder(IImageLayer imageLayer)
        {
            try
            {
                // Any failure, such as a missing file, is logged as a warning and gives null, so
                // GetMetadata falls back to the TIFF.
                return MetadataQuantified.LoadFromFile(GetMetadataFilePath(imageLayer));
            }
            catch (Exception e)
            {
                Log.Warning(this, $"Could not retrieve MetadataQuantified for the image:{Environment.NewLine}{e.Message}");
                return null;
            }
        }

        private MetadataQuantified GetMetadataFromImage(IImageLayer imageLayer)
        {
            MetadataQuantified md = null;

            try
            {
                using (var reader = new TiffFileReader(GetImageFilePath(imageLayer)))
                {
                    // A TIFF without the private XML leaves the result null, as does any read
                    // error caught below.
                    if (reader.RendarioXmlPrivateData != null)
                    {
                        md = MetadataQuantified.Deserialize(reader.RendarioXmlPrivateData);
                    }

                    reader.Close();
                }
            }
            catch (Exception e)
            {
                Log.Warning(this, $"Could not retrieve MetadataQuantified for the image:{Environment.NewLine}{e.Message}");
            }

            return md;
        }
    }
}
