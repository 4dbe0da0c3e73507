/*
 * Holds the camera and optics settings for one TEM acquisition as a data-contract object. Every
 * property setter writes its field and raises PropertyChanged, while the constructor, Clear and
 * CopyFrom write fields directly and raise nothing. Serialization works on the private fields, and
 * IsReference keeps a shared instance shared within one serialized graph. The six optional optics
 * values are nullable and start out null.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract(IsReference = true)]
    public class TemAcquisitionParameters : IAcquisitionParameters
    {
        #region Members
        #region from interface IAcquisitionParameters
        /// <summary>
        /// DataMember on the fields means serialization reads and writes them directly, bypassing
        /// the setters and their notifications.
        /// </summary>
        [DataMember] private string cameraName;
        [DataMember]private double exposureTime;
        [DataMember]private ScanResolution resolution;
        [DataMember]private int bitDepth;
        [DataMember]private double magnification;
        [DataMember]private TemMagnificationMode magnificationMode;
        [DataMember]private double? illuminatedArea;
        [DataMember]private double? intensity;
        [DataMember]private uint? spotSize;
        [DataMember]private double? focus;
        [DataMember]private double? defocus ;
        [DataMember]private double? stageZ;
        #endregion
        #endregion //Members

        #region Constructor
        public TemAcquisitionParameters(){
            SetDefaults();
        }
        #endregion //Constructor

        #region Deserialization
        /// <summary>
        /// The data-contract serializer does not run the constructor, so fields missing from stored
        /// data keep CLR defaults (null, 0, the zero enum value) instead of the SetDefaults values,
        /// and this hook does not fill them.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context){
            //empty
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets non-null defaults of a 1024x1024 resolution, 16-bit depth, 1.0 exposure,
        /// magnification 0.0 with Unknown mode and an empty camera name; intensity, illuminated
        /// area, spot size, focus, defocus and stage Z are set to null.
        /// </summary>
        private void SetDefaults(){
            cameraName = string.Empty;
            resolution = new ScanResolution(1024,1024);
            bitDepth = 16;
            magnification = 0.0;
            magnificationMode = TemMagnificationMode.Unknown;
            exposureTime = 1.0;
            intensity = null;
            illuminatedArea = null;
            spotSize = null;
            focus = null;
            defocus = null;
            stageZ = null;
        }
        #endregion //Methods

        #region from interface IAcquisitionParameters
        public string CameraName
        {
            get
            {
                return cameraName;
            }
            set
            {
                // Setters raise PropertyChanged on every assignment, even when the value is
                // unchanged.
                cameraName = value;
                OnPropertyChanged("CameraName");
            }
        }
        public double ExposureTime{
            get { return exposureTime; }
            set
            {
                exposureTime = value;
                OnPropertyChanged("ExposureTime");
            }
        }
        public ScanResolution Resolution{
            get { return resolution; }
            set{
                resolution = value;
                OnPropertyChanged("Resolution");
            }
        }
        public int BitDepth{
            get { return bitDepth; }
            set{
                bitDepth = value;
                OnPropertyChanged("BitDepth");
            }
        }

        public double Magnification
        {
            get { return magnification;}
            set
            {
                magnification = value;
                OnPropertyChanged("Magnification");
            }
        }

        public TemMagnificationMode MagnificationMode
        {
            get { return magnificationMode; }
            set
            {
                magnificationMode = value;
                OnPropertyChanged("MagnificationMode");
            }
        }

        public double? Intensity
        {
            get { return intensity; }
            set
            {
                intensity = value;
                OnPropertyChanged("Intensity");
            }
        }

        public double? IlluminatedArea
        {
            get { return illuminatedArea; }
            set
            {
                illuminatedArea = value;
                OnPropertyChanged("IlluminatedArea");
            }
        }

        public uint? SpotSize
        {
            get { return spotSize; }
            set
            {
                spotSize = value;
                OnPropertyChanged("SpotSize");
            }
        }

        public double? Focus
        {
            get { return focus; }
            set
            {
                focus = value;
                OnPropertyChanged("Focus");
            }
        }

        public double? Defocus
        {
            get { return defocus; }
            set
            {
                defocus = value;
                OnPropertyChanged("Defocus");
            }
        }

        public double? StageZ
        {
            get { return stageZ; }
            set
            {
                stageZ = value;
                OnPropertyChanged("StageZ");
            }
        }

        public void Clear()
        {
            // Resets the fields without notifications, so bound listeners are not told about the
            // reset.
            this.SetDefaults();
        }

        public void CopyFrom(IAcquisitionParameters iAcquisitionParameters)
        {
            // Throws ArgumentException before any field is touched when the source is not a
            // TemAcquisitionParameters, so a failed copy leaves this instance unchanged.
            TemAcquisitionParameters paramsCopy=ToTemAcquisitionParams(iAcquisitionParameters);
            // Fields are assigned directly, so copying raises no PropertyChanged even when values
            // differ; passing this instance itself copies each value onto itself.
            cameraName = paramsCopy.CameraName;
            resolution = paramsCopy.Resolution;
            bitDepth = paramsCopy.BitDepth;
            magnification = paramsCopy.Magnification;
            magnificationMode = paramsCopy.MagnificationMode;
            exposureTime = paramsCopy.ExposureTime;
            illuminatedArea = paramsCopy.IlluminatedArea;
            intensity = paramsCopy.Intensity;
            spotSize = paramsCopy.SpotSize;
            focus = paramsCopy.Focus;
            defocus = paramsCopy.Defocus;
            stageZ = paramsCopy.StageZ;
        }

        private TemAcquisitionParameters ToTemAcquisitionParams(IAcquisitionParameters iAcqParams){
            var temReturn = iAcqParams as TemAcquisitionParameters;
            if (temReturn==null){
                // GetType().Name gives the runtime type of this instance, so a subclass name
                // appears in the message.
                throw new ArgumentException(string.Format("The supplied acquisition parameters are not of the type {0}", GetType().Name), "iAcqParams");
            }
            return temReturn;
        }

        public void ResetAcquisition(){
            //since this class holds no state internal, empty
        }

        #endregion //IAcquisitionParameters

        #region from interface INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // When there are no subscribers, no event args are allocated.
            if (PropertyChanged != null){
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion //INotifyPropertyChanged
    }
}
