using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Histogram setting that raises PropertyChanged when it changes, so bound views can follow it.
    /// </summary>
    public interface ITemHistogramSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets a value indicating whether auto histogram equalization should be enabled
        /// </summary>
        bool AutoHistogramEqualization { get; set; }
    }
}
