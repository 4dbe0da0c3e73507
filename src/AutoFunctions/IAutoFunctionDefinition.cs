/*
 * Read-only description of an auto function: a Guid identity, a display name, a type and the modes
 * it allows.
 */
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunctionDefinition
    {
        Guid Guid { get; }

        string DisplayName { get; }

        AutoFunctionType Type { get; }

        IList<AutoFunctionMode> AllowedModes { get; }
    }
}
