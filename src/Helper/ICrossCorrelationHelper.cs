using Rendario.SharedObjects;
using System.Collections.Generic;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
    /// <summary>
    /// This interface abstracts the calls to compute cross-correlation so the Plugin does not
    /// need to concern itself with TEM Manager version details
    /// </summary>
    public interface ICrossCorrelationHelper
    {
        /// <summary>
        /// Returns named points for the correlation between the two images. graphicCustomData
        /// carries extra inputs keyed by string.
        /// </summary>
        IDictionary<string, Point> GetCorrelationData(Dictionary<string, object> graphicCustomData,
            MicroscopeImage leftImage,
            MicroscopeImage rightImage);
    }
}
