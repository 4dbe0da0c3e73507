// Stand-in for the host application's plug-in API: the per-layer cache of a plug-in's data (acquisition parameters), kept in memory.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Layers.DataCache
{
    /// <summary>Data of one type a plug-in keeps per layer.</summary>
    public interface ILayerDataCache<T> where T : class
    {
        /// <summary>The layer's data, or null when the layer has none.</summary>
        T GetParameters(ILayer layer);

        /// <summary>The layer's data, created (new T) on first request.</summary>
        T GetOrCreateParameters(ILayer layer);
    }

    /// <summary>An in-memory ILayerDataCache keyed by layer guid.</summary>
    public class LayerDataCache<T> : ILayerDataCache<T> where T : class, new()
    {
        private readonly Dictionary<Guid, T> entries = new Dictionary<Guid, T>();
        private readonly object sync = new object();

        public T GetParameters(ILayer layer)
        {
            if (layer == null)
            {
                return null;
            }

            lock (sync)
            {
                return entries.TryGetValue(layer.Guid, out var value) ? value : null;
            }
        }

        public T GetOrCreateParameters(ILayer layer)
        {
            if (layer == null)
            {
                throw new ArgumentNullException(nameof(layer));
            }

            T value;
            bool created = false;
            lock (sync)
            {
                if (!entries.TryGetValue(layer.Guid, out value))
                {
                    value = new T();
                    entries.Add(layer.Guid, value);
                    created = true;
                }
            }

            if (created)
            {
            }

            return value;
        }
    }
}
