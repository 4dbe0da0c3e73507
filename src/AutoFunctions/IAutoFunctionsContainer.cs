/*
 * Extends the common lists with lookup, add and remove of selected tile lists keyed by Guid, plus
 * a reset and read-only acquisition parameters. Changes are announced through
 * INotifyPropertyChanged.
 */
using Maps.Plugins.Interfaces;
using System;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunctionsContainer : IAutoFunctionsCommonLists, INotifyPropertyChanged
    {
        ISelectedTileList GetAutoFunctionSelectedTileList(Guid tileListGuid);

        void AddAutoFunctionSelectedTileList(ISelectedTileList tileList);
        void RemoveAutoFunctionSelectedTileList(Guid tileListGuid);

        void ResetAutoFunctionsContainer();

        ITemAcquisitionParameters AcquisitionParameters { get; }
    }
}
