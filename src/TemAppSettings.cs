/*
 * Holds the persisted TEM application settings for each of the Tem, Eftem and Stem modes: snapshot
 * acquisition parameters, auto-eucentric and auto-focus defaults, and auto-function template
 * settings. It also holds the end-of-job switches and the histogram equalization flag. Storage
 * goes through DataContract, so the private fields marked DataMember, not the properties, are what
 * get saved and loaded. The constructor and the deserialization callback both run Initialize.
 * Initialize subscribes to the nested parameter objects and re-raises any change inside them as a
 * PropertyChanged for the owning property, so one listener on this object sees edits at every
 * level.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.Serialization;

    using AutoFunctions;
    using Base.Types;

    /// <summary>
    /// IsReference makes the serializer keep object identity, so an object reached twice is written
    /// once and read back as one shared instance.
    /// </summary>
    [DataContract(IsReference = true)]
    public class TemAppSettings : ITemAppSettings, ITemHistogramSettings, INotifyPropertyChanged, ITemAutoFunctionsTemplatesSettings
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This list is static and mutable and shared by every instance, so any change to it is
        /// seen everywhere. It offers three square resolutions of 512, 1024 and 2048 pixels per
        /// side.
        /// </summary>
        public static IList<ScanResolution> AvailableScanResolutionsForSnapshot { get; } = new List<ScanResolution>
        {
            new ScanResolution(512, 512),
            new ScanResolution(1024, 1024),
            new ScanResolution(2048, 2048)
        };

        /// <summary>
        /// These are static readonly rather than const, so other assemblies read their values at
        /// run time instead of copying them in at compile time.
        /// </summary>
        public static readonly double MaximumZHeightDeviation = 0.00000025;
        public static readonly double FinalStageAngle = 15.0;
        public static readonly uint DefaultRows = 3;
        public static readonly uint DefaultColumns = 3;
        public static readonly double DefaultOverlap = 0.2;

        /// <summary>
        /// Exposes the stored format version inside the assembly without allowing it to be changed.
        /// </summary>
        internal Version Version => version;

        [DataMember]
        private Version version = VersionCompatibility.CurrentVersion;

        [DataMember(Name = "previewEftemAcquisitionParameters")]
        private AcquisitionParametersEftem snapshotEftemAcquisitionParameters;

        [DataMember(Name = "previewStemAcquisitionParameters")]
        private AcquisitionParametersStem snapshotStemAcquisitionParameters;

        [DataMember(Name = "previewAcquisitionParameters")]
        private AcquisitionParametersTem snapshotAcquisitionParameters;

        [DataMember]
        private AutoEucentricParameters defaultAutoEucentricParametersTem;

        [DataMember]
        private AutoEucentricParameters defaultAutoEucentricParametersEftem;

        [DataMember]
        private AutoEucentricParameters defaultAutoEucentricParametersStem;

        [DataMember]
        private AutoFocusParameters defaultAutoFocusParametersTem;

        [DataMember]
        private AutoFocusParameters defaultAutoFocusParametersEftem;

        [DataMember]
        private AutoFocusParametersStem defaultAutoFocusParametersStem;

        [DataMember]
        private bool closeColumnValvesWhenDone;

        [DataMember]
        private bool switchOffEmissionWhenDone;

        [DataMember]
        private bool switchOffCfegWhenDone;

        [DataMember]
        private bool autoHistogramEqualization = true;

        [DataMember]
        private AutoFunctionTemplatesSettings autoFunctionTemplatesSettingsTem;

        [DataMember]
        private AutoFunctionTemplatesSettings autoFunctionTemplatesSettingsEftem;

        [DataMember]
        private AutoFunctionTemplatesSettings autoFunctionTemplatesSettingsStem;

        public TemAppSettings()
        {
            // Runs Initialize so that a new object forwards nested changes from the start.
            Initialize();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Initialize();
        }

        private void Initialize()
        {
            // Reading each snapshot getter creates its default object when the field is null, so
            // these subscriptions never run against null.
            SnapshotEftemAcquisitionParameters.PropertyChanged += SnapshotEftemAcquisitionParameters_PropertyChanged;
            SnapshotStemAcquisitionParameters.PropertyChanged += SnapshotStemAcquisitionParameters_PropertyChanged;
            SnapshotAcquisitionParameters.PropertyChanged += SnapshotAcquisitionParameters_PropertyChanged;
            // The template getters do not create defaults, so a null here is replaced with empty
            // settings. For example, data saved without Stem templates loads with a new, empty
            // AutoFunctionTemplatesSettings for Stem.
            if (AutoFunctionTemplatesSettingsTem == null)
            {
                AutoFunctionTemplatesSettingsTem = new AutoFunctionTemplatesSettings();
            }

            if (AutoFunctionTemplatesSettingsEftem == null)
            {
                AutoFunctionTemplatesSettingsEftem = new AutoFunctionTemplatesSettings();
            }

            if (AutoFunctionTemplatesSettingsStem == null)
            {
                AutoFunctionTemplatesSettingsStem = new AutoFunctionTemplatesSettings();
            }

            // This comes after the null checks above, so all three objects exist before their
            // handlers are attached.
            AutoFunctionTemplatesSettingsTem.PropertyChanged += AutoFunctionTemplatesSettingsTem_PropertyChanged;
            AutoFunctionTemplatesSettingsEftem.PropertyChanged += AutoFunctionTemplatesSettingsEftem_PropertyChanged;
            AutoFunctionTemplatesSettingsStem.PropertyChanged += AutoFunctionTemplatesSettingsStem_PropertyChanged;
        }

        private void SnapshotEftemAcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SnapshotEftemAcquisitionParameters));
        }

        private void SnapshotStemAcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SnapshotStemAcquisitionParameters));
        }

        private void SnapshotAcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SnapshotAcquisitionParameters));
        }

        private void AutoFunctionTemplatesSettingsTem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(AutoFunctionTemplatesSettingsTem));
        }

        private void AutoFunctionTemplatesSettingsEftem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(AutoFunctionTemplatesSettingsEftem));
        }

        private void AutoFunctionTemplatesSettingsStem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(AutoFunctionTemplatesSettingsStem));
        }

        private void OnPropertyChanged(string propertyName)
        {
            // If no one is subscribed, this does nothing. Otherwise the handlers run synchronously
            // on the thread that made the change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public AcquisitionParametersEftem SnapshotEftemAcquisitionParameters
        {
            // A read has a side effect: when the field is null, it stores a new
            // DefaultSnapshotAcquisitionParametersEftem, and that object is then saved along with
            // the rest. Setting null clears the field, so the next read creates a fresh default.
            get => snapshotEftemAcquisitionParameters ?? (snapshotEftemAcquisitionParameters = new DefaultSnapshotAcquisitionParametersEftem());
            set
            {
                // The event is raised only when == reports a different value; assigning the
                // current object again is silent.
                if (snapshotEftemAcquisitionParameters == value)
                {
                    return;
                }

                snapshotEftemAcquisitionParameters = value;
                OnPropertyChanged(nameof(SnapshotEftemAcquisitionParameters));
            }
        }

        public AcquisitionParametersStem SnapshotStemAcquisitionParameters
        {
            // The getter creates and stores a DefaultSnapshotAcquisitionParametersStem on the
            // first read of a null field.
            get => snapshotStemAcquisitionParameters ?? (snapshotStemAcquisitionParameters = new DefaultSnapshotAcquisitionParametersStem());
            set
            {
                if (snapshotStemAcquisitionParameters == value)
                {
                    return;
                }

                snapshotStemAcquisitionParameters = value;
                OnPropertyChanged(nameof(SnapshotStemAcquisitionParameters));
            }
        }

        public AcquisitionParametersTem SnapshotAcquisitionParameters
        {
            // A null field is replaced on read by a stored
            // DefaultSnapshotAcquisitionParametersTem.
            get => snapshotAcquisitionParameters ?? (snapshotAcquisitionParameters = new DefaultSnapshotAcquisitionParametersTem());
            set
            {
                if (snapshotAcquisitionParameters == value)
                {
                    return;
                }

                snapshotAcquisitionParameters = value;
                OnPropertyChanged(nameof(SnapshotAcquisitionParameters));
            }
        }

        public AutoEucentricParameters DefaultAutoEucentricParametersTem
        {
            // All three modes use the DefaultAutoEucentricParameters type, but each property
            // creates and keeps its own instance, so changing one mode's default does not affect
            // the others.
            get => defaultAutoEucentricParametersTem ?? (defaultAutoEucentricParametersTem = new DefaultAutoEucentricParameters());
            set
            {
                if (defaultAutoEucentricParametersTem == value)
                {
                    return;
                }

                defaultAutoEucentricParametersTem = value;
                OnPropertyChanged(nameof(DefaultAutoEucentricParametersTem));
            }
        }

        public AutoEucentricParameters DefaultAutoEucentricParametersEftem
        {
            get => defaultAutoEucentricParametersEftem ?? (defaultAutoEucentricParametersEftem = new DefaultAutoEucentricParameters());
            set
            {
                if (defaultAutoEucentricParametersEftem == value)
                {
                    return;
                }

                defaultAutoEucentricParametersEftem = value;
                OnPropertyChanged(nameof(DefaultAutoEucentricParametersEftem));
            }
        }

        public AutoEucentricParameters DefaultAutoEucentricParametersStem
        {
            get => defaultAutoEucentricParametersStem ?? (defaultAutoEucentricParametersStem = new DefaultAutoEucentricParameters());
            set
            {
                if (defaultAutoEucentricParametersStem == value)
                {
                    return;
                }

                defaultAutoEucentricParametersStem = value;
                OnPropertyChanged(nameof(DefaultAutoEucentricParametersStem));
            }
        }

        public AutoFocusParameters DefaultAutoFocusParametersTem
        {
            // The Tem and Eftem auto-focus defaults share the DefaultAutoFocusParameters type but
            // hold separate instances.
            get => defaultAutoFocusParametersTem ?? (defaultAutoFocusParametersTem = new DefaultAutoFocusParameters());
            set
            {
                if (defaultAutoFocusParametersTem == value)
                {
                    return;
                }

                defaultAutoFocusParametersTem = value;
                OnPropertyChanged(nameof(DefaultAutoFocusParametersTem));
            }
        }

        public AutoFocusParameters DefaultAutoFocusParametersEftem
        {
            get => defaultAutoFocusParametersEftem ?? (defaultAutoFocusParametersEftem = new DefaultAutoFocusParameters());
            set
            {
                if (defaultAutoFocusParametersEftem == value)
                {
                    return;
                }

                defaultAutoFocusParametersEftem = value;
                OnPropertyChanged(nameof(DefaultAutoFocusParametersEftem));
            }
        }

        public AutoFocusParametersStem DefaultAutoFocusParametersStem
        {
            // Stem uses its own DefaultAutoFocusParametersStem type, matching the
            // AutoFocusParametersStem field type.
            get => defaultAutoFocusParametersStem ?? (defaultAutoFocusParametersStem = new DefaultAutoFocusParametersStem());
            set
            {
                if (defaultAutoFocusParametersStem == value)
                {
                    return;
                }

                defaultAutoFocusParametersStem = value;
                OnPropertyChanged(nameof(DefaultAutoFocusParametersStem));
            }
        }

        public bool CloseColumnValvesWhenDone
        {
            get => closeColumnValvesWhenDone;
            set
            {
                // A repeated value is ignored, so setting true twice raises PropertyChanged only
                // once.
                if (closeColumnValvesWhenDone == value)
                {
                    return;
                }

                closeColumnValvesWhenDone = value;
                OnPropertyChanged(nameof(CloseColumnValvesWhenDone));
            }
        }

        public bool SwitchOffEmissionWhenDone
        {
            get => switchOffEmissionWhenDone;
            set
            {
                if (switchOffEmissionWhenDone == value)
                {
                    return;
                }

                switchOffEmissionWhenDone = value;
                OnPropertyChanged(nameof(SwitchOffEmissionWhenDone));
            }
        }

        public bool SwitchOffCfegWhenDone
        {
            get => switchOffCfegWhenDone;
            set
            {
                if (switchOffCfegWhenDone == value)
                {
                    return;
                }

                switchOffCfegWhenDone = value;
                OnPropertyChanged(nameof(SwitchOffCfegWhenDone));
            }
        }

        public bool AutoHistogramEqualization
        {
            get => autoHistogramEqualization;
            set
            {
                if (autoHistogramEqualization == value)
                {
                    return;
                }

                autoHistogramEqualization = value;
                OnPropertyChanged(nameof(AutoHistogramEqualization));
            }
        }

        public AutoFunctionTemplatesSettings AutoFunctionTemplatesSettingsTem
        {
            // This getter creates nothing: after a setter assigns null, reads return null until
            // something else is assigned.
            get => autoFunctionTemplatesSettingsTem;
            set
            {
                if (autoFunctionTemplatesSettingsTem == value)
                {
                    return;
                }

                autoFunctionTemplatesSettingsTem = value;
                OnPropertyChanged(nameof(AutoFunctionTemplatesSettingsTem));
            }
        }

        public AutoFunctionTemplatesSettings AutoFunctionTemplatesSettingsEftem
        {
            get => autoFunctionTemplatesSettingsEftem;
            set
            {
                if (autoFunctionTemplatesSettingsEftem == value)
                {
                    return;
                }

                autoFunctionTemplatesSettingsEftem = value;
                OnPropertyChanged(nameof(AutoFunctionTemplatesSettingsEftem));
            }
        }

        public AutoFunctionTemplatesSettings AutoFunctionTemplatesSettingsStem
        {
            get => autoFunctionTemplatesSettingsStem;
            set
            {
                if (autoFunctionTemplatesSettingsStem == value)
                {
                    return;
                }

                autoFunctionTemplatesSettingsStem = value;
                OnPropertyChanged(nameof(AutoFunctionTemplatesSettingsStem));
            }
        }
    }
}
