/*
 * Describes one auto-function template by name, Guid, instrument mode and acquisition parameters.
 * Only the name and guid fields are DataContract members, so serialization keeps just those two
 * values and leaves the mode and parameters out. Clone builds a new instance with a separate
 * parameter object taken from TemAcquisitionParametersFactory for the same instrument mode, filled
 * through CopyFrom. When the parameters are null, the clone also has none.
 */
using System;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Common.Services;
using Rendario.Applications.AutoFunctions.Datamodel;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    [DataContract]
    public class AutoFunctionTemplateSettings
    {
        [DataMember]
        private string name;

        [DataMember]
        private Guid guid;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public Guid Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        /// <summary>
        /// Current microscope mode: 
        /// </summary>
        public InstrumentMode InstrumentMode { get; }

        /// <summary>
        /// This property is get-only and not a DataMember, so it can only be set through the
        /// constructor and is absent from serialized data.
        /// </summary>
        public ITemAcquisitionParameters AcquisitionParameters { get; }

        public AutoFunctionTemplateSettings(string name, Guid guid, InstrumentMode instrumentMode, ITemAcquisitionParameters acquisitionParameters)
        {
            Name = name;
            Guid = guid;
            InstrumentMode = instrumentMode;
            AcquisitionParameters = acquisitionParameters;
        }

        /// <summary>
        /// The factory is keyed by InstrumentMode, so the copied values land in a parameter type
        /// that matches the mode rather than in the original reference.
        /// </summary>
        public AutoFunctionTemplateSettings Clone()
        {
            ITemAcquisitionParameters newAcquisitionParameters = null;

            if (AcquisitionParameters != null)
            {
                var factory = new TemAcquisitionParametersFactory();
                newAcquisitionParameters = factory.Create(InstrumentMode);
                newAcquisitionParameters.CopyFrom(AcquisitionParameters);
            }

            var newAutoFocusTemplateSettings = new AutoFunctionTemplateSettings(
                Name,
                Guid,
                InstrumentMode,
                newAcquisitionParameters);

            return newAutoFocusTemplateSettings;
        }
    }
}
