/*
 * Collections shared by auto function holders: the configured auto functions, the selected tile
 * lists and the template settings. Only the template settings can be replaced.
 */
using Maps.Plugins.Interfaces;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunctionsCommonLists
    {
        IList<IAutoFunction> AutoFunctions { get; }
        IList<ISelectedTileList> AutoFunctionSelectedTileLists { get; }

        IAutoFunctionTemplatesSettings AutoFunctionTemplatesSettings { get; set; }
    }
}
