/*
 * Holds STEM acquisition settings in a form that can be serialized with data contracts and that
 * reports property changes. Each public setter stores its value and raises PropertyChanged with
 * its own property name. SetDefaults, Clear and CopyFrom write the backing fields directly, so
 * they raise no events. The beam-related settings are nullable and start out as null.
 */
using System;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using System.ComponentModel;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
   /// <summary>
   /// IsReference = true makes the serializer write object ids. An instance referenced more than
   /// once in a graph then comes back as a single object.
   /// </summary>
   [DataContract(IsReference = true)]
   public class StemAcquisitionParameters : IAcquisitionParameters, INotifyPropertyChanged
   {
      /// <summary>
      /// The private fields carry the data members, not the properties. Deserialization therefore
      /// fills the fields without running any setter or raising PropertyChanged.
      /// </summary>
      [DataMember]
      private string modeName;
      [DataMember]
      private double fieldOfView;
      [DataMember]
      private ScanResolution resolution;
      [DataMember]
      private double dwellTime;
      [DataMember]
      private string detectorName;
      [DataMember]
      private double frameTime;

      [DataMember]
      private uint? spotSize;
      [DataMember]
      private double? cameraLength;
      [DataMember]
      private double? contrast;
      [DataMember]
      private double? brightness;
      [DataMember]
      private double? focus;
      [DataMember]
      private double? defocus;
      [DataMember]
      private double? stageZ;

      #region Constructor and Serialization Support

      /// <summary>
      /// The data contract serializer does not run the constructor, so SetDefaults is not called on
      /// deserialization. Any member missing from the stream keeps its type default. This hook
      /// leaves that as it is.
      /// </summary>
      [OnDeserialized]
      internal void OnDeserialized(StreamingContext context) { }

      /// <summary>
      /// Constructor
      /// </summary>
      public StemAcquisitionParameters()
      {
         SetDefaults();
      }

      /// <summary>
      /// Helper to map DTO defaults
      /// </summary>
      private void SetDefaults()
      {
         modeName = String.Empty;
         fieldOfView = 0.0;
         // The resolution of 1024 x 1024 is the only default that is not zero, empty or null.
         resolution = new ScanResolution(1024, 1024);
         dwellTime = 0.0;
         detectorName = String.Empty;
         frameTime = 0.0;
         spotSize = null;
         cameraLength = null;
         contrast = null;
         brightness = null;
         focus = null;
         defocus = null;
         stageZ = null;
      }

      #endregion

      #region Properties setters and getters

      /// <summary>
      /// Get/sets the mode name.  Not all machines will require this parameter.
      /// </summary>
      public string ModeName
      {
         get { return modeName; }
         // The event is raised on every assignment, even when the new value equals the old one.
         set { modeName = value; OnPropertyChanged("ModeName"); }
      }

      /// <summary>
      /// Get/sets the field of view (horizontal).
      /// </summary>
      public double FieldOfView
      {
         get { return fieldOfView; }
         set { fieldOfView = value; OnPropertyChanged("FieldOfView"); }
      }

      /// <summary>
      /// Get/sets the resolution of the machine.
      /// </summary>
      public ScanResolution Resolution
      {
         get { return resolution; }
         set { resolution = value; OnPropertyChanged("Resolution"); }
      }

      /// <summary>
      /// Get/sets the dwell time.
      /// </summary>
      public double DwellTime
      {
         get { return dwellTime; }
         set { dwellTime = value; OnPropertyChanged("DwellTime"); }
      }

      /// <summary>
      /// Get/sets the name of the chosen detector.  Must be a member of MachineInterface.AvailableDetectors array.
      /// </summary>
      public string DetectorName
      {
         get { return detectorName; }
         set
         {
            detectorName = value;
            OnPropertyChanged("DetectorName");
         }
      }

      /// <summary>
      /// Get/sets the frame time.
      /// </summary>
      public double FrameTime
      {
         get { return frameTime; }
         set { frameTime = value; OnPropertyChanged("FrameTime"); }
      }
      #endregion

      #region Electron beam additions

      /// <summary>
      /// These settings default to null after construction and after Clear.
      /// </summary>
      public uint? SpotSize
      {
         get { return spotSize; }
         set { spotSize = value; OnPropertyChanged("SpotSize"); }
      }

      public double? CameraLength
      {
         get { return cameraLength; }
         set { cameraLength = value; OnPropertyChanged("CameraLength"); }
      }

      public double? Contrast
      {
         get { return contrast; }
         set { contrast = value; OnPropertyChanged("Contrast"); }
      }

      public double? Brightness
      {
         get { return brightness; }
         set { brightness = value; OnPropertyChanged("Brightness"); }
      }

      public double? Focus
      {
         get { return focus; }
         set { focus = value; OnPropertyChanged("Focus"); }
      }

      public double? Defocus
      {
         get { return defocus; }
         set { defocus = value; OnPropertyChanged("Defocus"); }
      }

      public double? StageZ
      {
         get { return stageZ; }
         set { stageZ = value; OnPropertyChanged("StageZ"); }
      }
      #endregion

      #region IAcquisitionParameters Members

      /// <summary>
      /// Clears current settings.
      /// </summary>
      public void Clear()
      {
         // This resets all fields through SetDefaults without raising PropertyChanged, so bound
         // listeners are not told about the reset.
         SetDefaults();
      }

      /// <summary>
      /// Copies in the settings from the supplied DTO.
      /// </summary>
      /// <param name="iAcquisitionParameters">The DTO to copy settings from./</param>
      public void CopyFrom(IAcquisitionParameters iAcquisitionParameters)
      {
         // Throws ArgumentException before any field is written, so a rejected argument leaves
         // this instance unchanged.
         var acquisitionParameters = ToStemAcquisitionParams(iAcquisitionParameters);

         // All thirteen fields are copied directly, which raises no change events.
         modeName = acquisitionParameters.modeName;
         fieldOfView = acquisitionParameters.fieldOfView;
         resolution = acquisitionParameters.resolution;
         dwellTime = acquisitionParameters.dwellTime;
         detectorName = acquisitionParameters.detectorName;
         frameTime = acquisitionParameters.frameTime;
         spotSize = acquisitionParameters.spotSize;
         cameraLength = acquisitionParameters.cameraLength;
         contrast = acquisitionParameters.contrast;
         brightness = acquisitionParameters.brightness;
         focus = acquisitionParameters.focus;
         defocus = acquisitionParameters.defocus;
         stageZ = acquisitionParameters.stageZ;
      }

      private StemAcquisitionParameters ToStemAcquisitionParams(IAcquisitionParameters iAcquisitionParameters)
      {
         // The as-cast returns null both for a null argument and for any other
         // IAcquisitionParameters implementation. Both cases end in the exception below.
         StemAcquisitionParameters acquisitionParameters = iAcquisitionParameters as StemAcquisitionParameters;
         if (acquisitionParameters == null)
         {
            throw new ArgumentException(String.Format("The supplied STEM acquisition parameters are not of the type {0}",
                                        this.GetType().Name), "iAcquisitionParameters");
         }
         return acquisitionParameters;
      }

	  /// <summary>
	  /// Resets the acquisition if an acquisition throws an exception 
	  /// </summary>
	  public void ResetAcquisition()
	  {
		 // nothing to do in this class
	  }

      #endregion

      #region INotifyPropertyChanged Members

      public event PropertyChangedEventHandler PropertyChanged;

      private void OnPropertyChanged(string propertyName)
      {
         // Copying the delegate into a local first means a subscriber removed between the null
         // check and the call cannot cause a null invocation.
         var handler = PropertyChanged;
         if (handler != null)
         {
            handler(this, new PropertyChangedEventArgs(propertyName));
         }
      }

      #endregion
   }
}
