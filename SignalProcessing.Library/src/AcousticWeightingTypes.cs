/*
 * Lists the acoustic weighting choices A, B, C, D and Linear, each written to XML under the same
 * name as its member.
 */
using System;
using System.Xml.Serialization;

namespace SignalProcessing.Library
{
    [Serializable]
    public enum AcousticWeightingTypes
    {
        [XmlEnum(Name = "A")]
        A = 0,

        [XmlEnum(Name = "B")]
        B = 1,

        [XmlEnum(Name = "C")]
        C = 2,

        [XmlEnum(Name = "D")]
        D = 3,

        [XmlEnum(Name = "Linear")]
        Linear = 4
    }
}
