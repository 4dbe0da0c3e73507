using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Per-detector STEM settings that notify on change. Contrast and Brightness are null when no
    /// value is set. SegmentNames is null unless IsMultiSegmentDetector is true. Use Clone to edit
    /// a copy without changing shared state.
    /// </summary>
    public interface IStemDetectorParameters : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the contrast value
        /// </summary>
        Nullable<double> Contrast { get; set; }

        /// <summary>
        /// Gets or sets the brightness value
        /// </summary>
        Nullable<double> Brightness { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the detector is selected or not
        /// </summary>
        bool IsSelected { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the selection of the detector is allowed or not
        /// </summary>
        bool IsSelectionAllowed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the detector consists of multiple segments or not
        /// </summary>
        bool IsMultiSegmentDetector { get; set; }

        /// <summary>
        /// Gets or sets the list of segment names which belong to a multi detector.
        /// Will be null for single segment detectors.
        /// </summary>
        IList<string> SegmentNames { get; set; }

        /// <summary>
        /// Clones the instance of <see cref="IStemDetectorParameters"/>
        /// </summary>
        IStemDetectorParameters Clone();
    }
}
