/*
 * Lists step-sine resolution choices, serialized to XML by the names in their XmlEnum attributes.
 */
using System.Xml.Serialization;

namespace PriraTo
{
    /// <summary>
    /// Enumerator for step-sine signal resolution types
    /// </summary>
    [System.Serializable]
    public enum StepSineResolutionType
    {
        [XmlEnum(Name = "R10")]
        R10,
        [XmlEnum(Name = "R20")]
        R20,
        [XmlEnum(Name = "R40")]
        R40,
        [XmlEnum(Name = "R80")]
        R80,
        /// <summary>
        /// UserDefined comes after the four fixed R choices, so its numeric value is 4.
        /// </summary>
        [XmlEnum(Name = "UserDefined")]
        UserDefined
    }
}
