/*
 * Holds the fixed set of auto function definitions as shared static instances, each keyed by a
 * constant Guid, and maps a Guid back to its definition. AutoFunction uses this lookup after
 * deserialization, so a persisted Guid resolves to the same shared instance rather than to a new
 * copy.
 */
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public static class AutoFunctionHelper
    {
        //Guids for definitions must not change over time, as they are used for persistence and serialization
        public static readonly Guid AutoFocusId = new Guid("E5D7EBB7-5BFA-4A65-830F-6200C1B7147D");
        public static readonly Guid AutoEucentricId = new Guid("2CC3CA5B-55E5-4E78-B44E-6CF57FDA8E23");
        public static readonly Guid OptiStemId = new Guid("D63E539C-9216-407F-8924-63CFAAC22930");

        /// <summary>
        /// Static initializers run in textual order, so the Guid fields must stay above the
        /// definitions that use them. Moved below, the definitions would capture unset Guids. Focus
        /// and OptiSTEM allow None, Once, Local and SelectedTiles.
        /// </summary>
        public static readonly AutoFunctionDefinition AutoFocus = new AutoFunctionDefinition(AutoFocusId, "Focus",
            AutoFunctionType.AutoFocus, new List<AutoFunctionMode> { AutoFunctionMode.None,
                                                                    AutoFunctionMode.Once,
                                                                    AutoFunctionMode.Local,
                                                                    AutoFunctionMode.SelectedTiles });

        /// <summary>
        /// Eucentric height allows only None and Once.
        /// </summary>
        public static readonly AutoFunctionDefinition AutoEucentric = new AutoFunctionDefinition(AutoEucentricId,
            "Eucentric Height", AutoFunctionType.AutoEucentric, new List<AutoFunctionMode>
            { AutoFunctionMode.None, AutoFunctionMode.Once });
        public static readonly AutoFunctionDefinition OptiStem = new AutoFunctionDefinition(OptiStemId, "OptiSTEM",
            AutoFunctionType.OptiStem, new List<AutoFunctionMode> { AutoFunctionMode.None,
                                                                         AutoFunctionMode.Once,
                                                                         AutoFunctionMode.Local,
                                                                         AutoFunctionMode.SelectedTiles });


        /// <summary>
        /// Compares the argument with each known Guid in turn and returns the matching shared
        /// instance. Any other value returns null, so callers must handle a missing definition.
        /// </summary>
        public static AutoFunctionDefinition GetAutoFunctionDefinitionByGuid(Guid autoFunctionDefinitionGuid)
        {
            if (autoFunctionDefinitionGuid == AutoFocusId)
                return AutoFocus;
            if (autoFunctionDefinitionGuid == AutoEucentricId)
                return AutoEucentric;
            if (autoFunctionDefinitionGuid == OptiStemId)
                return OptiStem;
            return null;
        }
    }
}
