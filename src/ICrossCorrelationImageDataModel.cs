/*
 * Holds a microscope image together with its overlay data for cross-correlation display. The
 * overlays are points keyed by string, calibration arrows in an ObservableCollection that notifies
 * bound views, two circles and a cross. It also holds line width and circle diameter values, and
 * offers Reset.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface ICrossCorrelationImageDataModel
    {
        IDictionary<string, Point> ImageGraphicData { get; set; }

        MicroscopeImage MicroscopeImage { get; set; }

        ObservableCollection<ArrowData> CalibrationArrowDataCollection { get; }

        CircleData PrimaryCircle { get; }

        CircleData SecondaryCircle { get; }

        CrossData CrossData { get; }

        double LineWidth { get; }

        double CircleDiameter { get; }

        void Reset();
    }
}
