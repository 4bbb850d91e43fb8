using System.Xml.Serialization;

namespace PriraTo
{
    /// <summary>
    /// Enumerator for the result file formats
    /// </summary>
    [System.Serializable]
    public enum ResultFileFormatTypes
    {
        /// <summary>
        /// The XML settings store these names, so renaming a member breaks existing settings files.
        /// </summary>
        [XmlEnum(Name = "XML")]
        XML,
        [XmlEnum(Name = "MATLAB")]
        MATLAB,
        [XmlEnum(Name = "CSV")]
        CSV
    }
}
