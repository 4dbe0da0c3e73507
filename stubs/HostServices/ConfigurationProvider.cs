// Stand-in for the host application's configuration provider: every folder lies under one root folder and is created on request.
using System;
using System.IO;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Stubs.HostServices
{
    /// <summary>
    /// Folders of the host, all under the root folder given to the constructor:
    /// root/AppData/&lt;version&gt; for application data, and for layers
    /// &lt;project folder&gt;/Layers/&lt;layer guid&gt;/{Data,Metadata} where the project folder is the current
    /// project's (when a project service is given and a project is open) or root/Project.
    /// Each folder is created when it is asked for.
    /// </summary>
    public sealed class ConfigurationProvider : IConfigurationProvider
    {
        private readonly IProjectService projectService;

        public ConfigurationProvider(string rootFolder, IProjectService projectService = null, string version = "1.0")
        {
            if (string.IsNullOrEmpty(rootFolder)) throw new ArgumentException("A root folder is needed.", nameof(rootFolder));
            RootFolder = Path.GetFullPath(rootFolder);
            Version = version;
            this.projectService = projectService;
            Directory.CreateDirectory(RootFolder);
        }

        public string RootFolder { get; }

        public string Version { get; }

        public string CurrentVersionAppDataFullPath => Create(Path.Combine(RootFolder, "AppData", Version));

        /// <summary>The folder of the current project, or root/Project when none is open.</summary>
        public string ProjectFolder =>
            Create(projectService?.CurrentProject?.FileSystemLocation ?? Path.Combine(RootFolder, "Project"));

        /// <summary>The folder of one layer.</summary>
        public string GetLayerFolder(ILayer layer)
        {
            if (layer == null) throw new ArgumentNullException(nameof(layer));
            return Create(Path.Combine(ProjectFolder, "Layers", layer.Guid.ToString("D")));
        }

        public string GetImageLayerDataFolder(IImageLayer layer) => Create(Path.Combine(GetLayerFolder(layer), "Data"));

        public string GetLayerMetaDataFolder(ILayer layer) => Create(Path.Combine(GetLayerFolder(layer), "Metadata"));

        public string GetTileLayerDataFolder(ITileLayer layer) => Create(Path.Combine(GetLayerFolder(layer), "Data"));

        private static string Create(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
