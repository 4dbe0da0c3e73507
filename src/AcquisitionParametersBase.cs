/*
 * Abstract, data-contract-serializable base for acquisition parameters that carries auto-function
 * lists, selected tile lists, template settings and a preset type. The setters raise
 * PropertyChanged only when the value actually changes. Derived classes use the two protected copy
 * helpers to take these values from another instance, and the lists are rebuilt with cloned items
 * rather than shared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// IsReference keeps object identity, so shared references survive a round trip; the KnownType
    /// entries let the serializer resolve the concrete types stored behind the interface-typed
    /// members.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(AutoFunction))]
    [KnownType(typeof(SelectedTileList))]
    [KnownType(typeof(AutoFunctionTemplatesSettings))]
    public abstract class AcquisitionParametersBase : IAutoFunctionsCommonLists, IPresetParameters
    {
        #region Constructors

        /// <summary>
        /// The data contract serializer does not run constructors, so after deserialization these
        /// fields hold the serialized values instead.
        /// </summary>
        protected AcquisitionParametersBase()
        {
            autoFunctions = new List<IAutoFunction>();
            autoFunctionSelectedTileLists = new List<ISelectedTileList>();
            autoFunctionTemplatesSettings = new AutoFunctionTemplatesSettings();
        }

        #endregion

        #region Implementation of IAutoFunctionsCommonLists

        [DataMember]
        protected List<IAutoFunction> autoFunctions;

        [DataMember]
        protected List<ISelectedTileList> autoFunctionSelectedTileLists;

        [DataMember]
        protected IAutoFunctionTemplatesSettings autoFunctionTemplatesSettings;

        public IList<IAutoFunction> AutoFunctions => autoFunctions;

        public IList<ISelectedTileList> AutoFunctionSelectedTileLists => autoFunctionSelectedTileLists;

        public IAutoFunctionTemplatesSettings AutoFunctionTemplatesSettings
        {
            get
            {
                return autoFunctionTemplatesSettings;
            }
            set
            {
                // This is a reference comparison, so assigning the same instance raises no
                // notification.
                if (autoFunctionTemplatesSettings == value)
                    return;

                autoFunctionTemplatesSettings = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Implementation of IPresetParameters

        [DataMember]
        protected PresetType presetType;

        /// <inheritdoc />
        public PresetType PresetType
        {
            get
            {
                return presetType;
            }
            set
            {
                if (presetType != value)
                {
                    presetType = value;
                    OnPropertyChanged();
                }
            }
        }

        #endregion

        #region INPC

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        private const double finalStageAngle = 15.0;
        /// <summary>
        /// 15 degrees converts to π/12, about 0.2618 radians.
        /// </summary>
        internal static readonly double finalStageAngleInRadians = finalStageAngle * Math.PI / 180.0;
        internal static readonly double maximumZHeightDeviationDefaultValue = 0.00000025;

        /// <summary>
        /// Fresh lists replace the current ones, so list objects handed out earlier are left
        /// unchanged. A null argument throws ArgumentException.
        /// </summary>
        protected void CopyListsFrom(IAutoFunctionsCommonLists other)
        {
            if (other == null)
                throw new ArgumentException(Resources.AcquisitionParametersBase_SuppliedAcquisitionParametersAreNull);

            autoFunctions = new List<IAutoFunction>();
            autoFunctionSelectedTileLists = new List<ISelectedTileList>();

            foreach (IAutoFunction autoFunction in other.AutoFunctions)
            {
                // AutoFunctions now returns the new list, so each clone lands there.
                AutoFunctions.Add(autoFunction.Clone());
            }
            foreach (ISelectedTileList selectedTileList in other.AutoFunctionSelectedTileLists)
            {
                // Each tile list is copied into a new SelectedTileList, so later edits on either
                // side stay separate.
                SelectedTileList tileList = new SelectedTileList();
                tileList.CopyFrom(selectedTileList);
                autoFunctionSelectedTileLists.Add(tileList);
            }

            // If the source has no template settings, the current settings are kept. Otherwise the
            // clone is assigned through the property, which raises PropertyChanged.
            if (other.AutoFunctionTemplatesSettings != null)
                AutoFunctionTemplatesSettings = other.AutoFunctionTemplatesSettings.Clone();
        }

        protected void CopyPresetParametersFrom(IPresetParameters other)
        {
            // The field is written directly, so no PropertyChanged is raised here.
            presetType = other.PresetType;
        }
    }
}
