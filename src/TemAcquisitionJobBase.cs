/*
 * Serializable base for TEM acquisition jobs bound to one tile layer by its TileLayerGuid.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.SharedObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Maps.Common.PerseusBase;

using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Maps.Plugins.Data.Job;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
	[DataContract(IsReference = true)]
	[KnownType(typeof(JobBase))]
	public class TemAcquisitionJobBase : JobBase
	{
		[DataMember]
		public Guid TileLayerGuid { get; set; }

		
		public ITemJobTimeTracker JobTimeTracker { get; protected set; }

		public IDefaultDurationEstimates DefaultDurationEstimates { get; protected set; }
		
		public TemAcquisitionJobBase()
		{
			// Every job is tagged with this plugin's id, marked as needing the microscope and
			// given its own time tracker; DefaultDurationEstimates is not set here.
			PluginGuid = PluginGuidHolder.Guid;
			UsesMicroscope = true;
			JobTimeTracker = new TemJobTimeTracker();
		}

		public bool Contains(Guid layerGuid)
		{
			return TileLayerGuid == layerGuid;
		}

		public bool ContainsAnotherLayerExcept(Guid layerGuid)
		{
			// A job holds only one layer guid, so there is never another layer to report.
			return false;
		}
	}
}
