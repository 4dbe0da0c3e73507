/*
 * Base for TEM acquisition jobs tied to a single tile layer, whose Guid is serialized as
 * TileLayerGuid.
 */
using System;
using System.Runtime.Serialization;
using Maps.Plugins.Manager;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(JobBase))]
    public class TemAcquistionJobBase : JobBase
    {
        [DataMember]
        public Guid TileLayerGuid { get; set; }

        public TemAcquistionJobBase()
        {
            this.PluginGuid = PluginGuidHolder.Guid;
            this.UsesMicroscope = true;
        }

        public bool Contains(Guid layerGuid)
        {
            return TileLayerGuid == layerGuid;
        }

        /// <summary>
        /// With only one stored layer Guid, this returns false for any argument.
        /// </summary>
        public bool ContainsAnotherLayerExcept(Guid layerGuid)
        {
            return false;
        }
    }
}
