using System.Xml.Serialization;

namespace PriraTo
{
    /// <summary>
    /// Enumerator for scanning mode types
    /// </summary>
    [System.Serializable]
    public enum ScanningModeType
    {
        /// <summary>
        /// The settings XML uses these names; keep them unchanged so stored settings still
        /// deserialize.
        /// </summary>
        [XmlEnum(Name = "Linear")]
        Linear,
        [XmlEnum(Name = "Logarithmic")]
        Logarithmic,
        [XmlEnum(Name = "Octaves")]
        Octaves
    }
}
