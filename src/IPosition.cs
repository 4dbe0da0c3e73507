using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Maps a field of view context to a point. T is contravariant, so an implementation for
    /// FovContext can also serve any derived context type.
    /// </summary>
    public interface IPosition<in T> where T : FovContext
    {
        /// <summary>
        /// Returns an RENDARIO position containing the given fov context
        /// </summary>
        /// <param name="fovContext"></param>
        Point Position(T fovContext);
    }
}
