/*
 * Settings for one auto function, linked to its definition by Guid, with a nullable tile list
 * Guid. CopyFrom, Clone and Clear copy or reset the whole object.
 */
using System;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunctionSettings : INotifyPropertyChanged
    {
        Guid AutoFunctionDefinitionGuid { get; set; }

        AutoFunctionMode Mode { get; set; }

        Guid? SelectedTileListGuid { get; set; }

        void CopyFrom(IAutoFunctionSettings other);

        IAutoFunctionSettings Clone();

        void Clear();
    }
}
