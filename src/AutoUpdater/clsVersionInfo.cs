/*
 * Holds one version record (number, executable and database ids, file name, path) under fixed
 * element names so that XML and data-contract JSON serializers read and write the same field
 * names.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace AutoUpdater
{
    [Serializable]
    [DataContract(Name = "Version")]
    [XmlRoot(ElementName = "Version")]
    public class clsVersionInfo
    {
        /// <summary>
        /// Data-contract serializers read and write VersionNo through this private field, because
        /// the public VersionNo property below has no DataMember attribute.
        /// </summary>
        [XmlElement(ElementName = "VersionNo")]
        [DataMember(Name = "VersionNo")]
        string strVersionNo;

        [XmlElement(ElementName = "ExeId")]
        [DataMember(Name = "ExeId")]
        public int ExeId { get; set; }

        [XmlElement(ElementName = "DbId")]
        [DataMember(Name = "DbId")]
        public int DbId { get; set; }

        [XmlElement(ElementName = "FileName")]
        [DataMember(Name = "FileName")]
        public string FileName { get; set; }

        [XmlElement(ElementName = "Path")]
        [DataMember(Name = "Path")]
        public string Path { get; set; }

        public string VersionNo
        {
            get { return strVersionNo; }
            set { strVersionNo = value; }
        }
    }
}
