/*
 * Lists bandwidth choices whose integer values match the fraction in their names, from One as 1 to
 * TwentyFourth as 24.
 */
using System;
using System.Xml.Serialization;

namespace SignalProcessing.Library
{
    [Serializable]
    public enum BandwidthTypes
    {
        [XmlEnum(Name = "One")]
        One = 1,

        [XmlEnum(Name = "Third")]
        Third = 3,

        [XmlEnum(Name = "Sixth")]
        Sixth = 6,

        [XmlEnum(Name = "Twelfth")]
        Twelfth = 12,

        /// <summary>
        /// Only this member's XML name differs from its C# name, because the XML name is spelled
        /// with a hyphen.
        /// </summary>
        [XmlEnum(Name = "Twenty-Fourth")]
        TwentyFourth = 24
    }
}
