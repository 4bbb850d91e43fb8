/*
 * Lists fade shapes, each stored in XML under the name set by its XmlEnum attribute.
 */
using System.Xml.Serialization;

namespace PriraTo
{
    
    /// <summary>
    /// Fade types.
    /// </summary>
    [System.Serializable]
    public enum FadeType
    {
        [XmlEnum(Name = "Linear")]
        Linear,
        [XmlEnum(Name = "Cosine")]
        Cosine,
        [XmlEnum(Name = "Cubic")]
        Cubic,
        [XmlEnum(Name = "Hermite")]
        Hermite
    };
}
