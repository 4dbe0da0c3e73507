/*
 * Describes one kind of auto function: a Guid, a display name, a type and the modes it permits.
 * All of them are set at construction and serialized as a data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    [DataContract(IsReference = true)]
    public class AutoFunctionDefinition : IAutoFunctionDefinition
    {
        [DataMember]
        public Guid Guid { get; private set; }
        [DataMember]
        public string DisplayName { get; private set; }
        [DataMember]
        public AutoFunctionType Type { get; private set; }
        [DataMember]
        private List<AutoFunctionMode> allowedModes;
        public IList<AutoFunctionMode> AllowedModes => allowedModes;

        public AutoFunctionDefinition(Guid guid, string name, AutoFunctionType type, List<AutoFunctionMode> allowedModes)
        {
            Guid = guid;
            DisplayName = name;
            Type = type;
            // The modes are copied into a new list, so later changes to the caller's list do not
            // reach this one. A null argument makes AddRange throw ArgumentNullException.
            this.allowedModes = new List<AutoFunctionMode>();
            this.allowedModes.AddRange(allowedModes);
        }
    }
}
