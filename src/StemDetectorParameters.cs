/*
 * Holds the settings of one STEM detector as a data contract object that reports changes. Every
 * setter stores the value and raises PropertyChanged with the property's name, taken from
 * CallerMemberName, even when the new value equals the old one. The constructor assigns through
 * these setters, so it raises the events before any subscriber can be attached. The
 * PropertyChanged event is not a data member, so it is not serialized.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract]
    public class StemDetectorParameters : IStemDetectorParameters, INotifyPropertyChanged
    {
        [DataMember] private double? contrast;
        [DataMember] private double? brightness;
        [DataMember] private bool isSelected;
        [DataMember] private bool isSelectionAllowed;
        [DataMember] private bool isMultiSegmentDetector;
        /// <summary>
        /// Also serialized, so the segment names travel with the other detector settings.
        /// </summary>
        [DataMember] private IList<string> segmentNames;

        public StemDetectorParameters(double? contrast, double? brightness, IList<string> segmentNames,
            bool isSelected = false, bool isSelectionAllowed = true, bool isMultiSegmentDetector = false)
        {
            // The constructor assigns through the properties rather than the fields, so each
            // assignment runs the change notification.
            IsSelected = isSelected;
            Contrast = contrast;
            Brightness = brightness;
            IsSelectionAllowed = isSelectionAllowed;
            IsMultiSegmentDetector = isMultiSegmentDetector;
            SegmentNames = segmentNames;
        }

        public double? Contrast
        {
            get { return contrast; }
            set
            {
                contrast = value;
                OnPropertyChanged();
            }
        }

        public double? Brightness
        {
            get { return brightness; }
            set
            {
                brightness = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelectionAllowed
        {
            get { return isSelectionAllowed; }
            set
            {
                isSelectionAllowed = value;
                OnPropertyChanged();
            }
        }

        public bool IsMultiSegmentDetector
        {
            get { return isMultiSegmentDetector; }
            set
            {
                isMultiSegmentDetector = value;
                OnPropertyChanged();
            }
        }

        public IList<string> SegmentNames
        {
            get { return segmentNames; }
            set
            {
                segmentNames = value;
                OnPropertyChanged();
            }
        }

        public IStemDetectorParameters Clone()
        {
            // The clone passes the same SegmentNames reference, so both instances share one list,
            // and the original's PropertyChanged subscribers are not copied.
            return new StemDetectorParameters(Contrast, Brightness, SegmentNames, IsSelected, IsSelectionAllowed,
                IsMultiSegmentDetector);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional invoke makes raising the event a no-op when nobody has
            // subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
