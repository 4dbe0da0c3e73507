/*
 * Groups one lookup table for each of the EFTEM, STEM and TEM key types as data members with fixed
 * names, so the serialized element names do not follow the property names.
 */
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract]
    public class AlignmentCorrectionsLookupTables
    {
        [DataMember(Name = "lookupTableEftem")]
        public AlignmentCorrectionsLookupTable<MagnificationKeyEftem> LookupTableEftem { get; set; }

        [DataMember(Name = "lookupTableStem")]
        public AlignmentCorrectionsLookupTable<MagnificationKeyStem> LookupTableStem { get; set; }

        [DataMember(Name = "lookupTableTem")]
        public AlignmentCorrectionsLookupTable<MagnificationKeyTem> LookupTableTem { get; set; }

    }
}
