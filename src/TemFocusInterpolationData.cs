/*
 * Holds up to three nullable distance-and-position pairs used as interpolation data for working
 * distance. Each value can be set or left null on its own.
 */
using System.ComponentModel;

using Maps.Plugins.Interfaces;

using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TemFocusInterpolationData : IWdInterpolationData, INotifyPropertyChanged
    {
        public Length? Point1Distance { get; set; }
        public Position? Point1Position { get; set; }
        public Length? Point2Distance { get; set; }
        public Position? Point2Position { get; set; }
        public Length? Point3Distance { get; set; }
        public Position? Point3Position { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

    }
}
