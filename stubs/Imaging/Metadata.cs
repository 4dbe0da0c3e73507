// Stand-in for the maker's metadata library: quantified image metadata, saved as plain DataContract XML.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Common.Metadata.Interfaces
{
    /// <summary>Image metadata of any kind.</summary>
    public interface IMetadata
    {
    }
}

namespace Rendario.Common.Metadata.Interfaces.Quantified
{
    /// <summary>Metadata with physical quantities; Serialize gives its XML.</summary>
    public interface IMetadataQuantified : Interfaces.IMetadata
    {
        string Serialize();
    }
}

namespace Rendario.Common.Metadata
{
    [DataContract(Name = "Metadata", Namespace = "")]
    public class MetadataQuantified : IMetadataQuantified
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(MetadataQuantified));

        [DataMember(EmitDefaultValue = false)]
        public AcquisitionQuantified Acquisition { get; set; }

        public string Serialize()
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                Serializer.WriteObject(writer, this);
            }
            return text.ToString();
        }

        public static MetadataQuantified Deserialize(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentException("No metadata XML to read.", nameof(xml));
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                return (MetadataQuantified)Serializer.ReadObject(reader);
            }
        }

        public void SaveToFile(string fileName) => File.WriteAllText(fileName, Serialize(), Encoding.UTF8);

        public static MetadataQuantified LoadFromFile(string fileName) => Deserialize(File.ReadAllText(fileName));
    }

    [DataContract(Name = "Acquisition", Namespace = "")]
    public class AcquisitionQuantified
    {
        public AcquisitionQuantified()
        {
        }

        public AcquisitionQuantified(DateTime acquisitionDateTime)
        {
            AcquisitionDateTime = acquisitionDateTime;
        }

        [DataMember]
        public DateTime AcquisitionDateTime { get; set; }
    }
}
