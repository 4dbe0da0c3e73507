/*
 * Sorts annotation layers into areas and sites of interest, using layers taken from the layers
 * manager service. Only annotation layers whose plugin Guid is empty qualify. A nonzero width or
 * height marks an area, while zero width and zero height mark a site, so no layer passes both
 * tests. The two list methods run these tests over every layer the service returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
	public class TemLayerManager : ITemLayerManager, IPluginInteroperability, IPluginDescriptor
	{
		private readonly ILayersManagerService layersManagerService;

		public TemLayerManager(ILayersManagerService layersManagerService)
		{
			this.layersManagerService = layersManagerService;
		}

		#region Implementation of ITemLayerManager

		public Guid PluginGuid => PluginGuidHolder.Guid;

		public bool IsAreaOfInterestLayer(ILayer layer)
		{
			var annotationLayer = layer as IAnnotationLayer;
			if (annotationLayer != null && annotationLayer.PluginGuid == Guid.Empty)
			{
				// One nonzero side is enough, so a width of 0 m with a height of 5 m still counts
				// as an area.
				if (annotationLayer.Width.Meters != 0 || annotationLayer.Height.Meters != 0) return true;
			}

			return false;
		}

		public bool IsSiteOfInterestLayer(ILayer layer)
		{
			var annotationLayer = layer as IAnnotationLayer;
			if (annotationLayer != null && annotationLayer.PluginGuid == Guid.Empty)
			{
				if (annotationLayer.Width.Meters == 0 && annotationLayer.Height.Meters == 0) return true;
			}

			return false;
		}

		public List<ILayer> GetAllAreaOfInterestLayers()
		{
			return layersManagerService.GetAllLayers().Where(x => IsAreaOfInterestLayer(x)).ToList();
		}

		public List<ILayer> GetAllSiteOfInterestLayers()
		{
			return layersManagerService.GetAllLayers().Where(x => IsSiteOfInterestLayer(x)).ToList();
		}

		#endregion
	}
}
