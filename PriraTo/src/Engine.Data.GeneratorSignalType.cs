/*
 * Lists generator signal types, each serialized to XML as the name set in its XmlEnum attribute.
 */
using System.Xml.Serialization;

namespace PriraTo
{
    /// <summary>
    /// Enumerator for Generator signal types
    /// </summary>
    [System.Serializable]
    public enum GeneratorSignalType
    {
        [XmlEnum(Name = "White")]
        White,
        [XmlEnum(Name = "Pink")]
        Pink,
        [XmlEnum(Name = "Sine")]
        Sine,
        [XmlEnum(Name = "Sweep")]
        Sweep,
        [XmlEnum(Name = "Step")]
        Step,
        /// <summary>
        /// With no explicit values, numbering runs from White as 0 to WaveformStreaming as 5.
        /// </summary>
        [XmlEnum(Name = "WaveformStreaming")]
        WaveformStreaming
    }
}
