/*
 * Lists the weighting choices Uniform, Hanning, KaiserBessel and Flattop, each serialized to XML
 * under its own member name.
 */
using System;
using System.Xml.Serialization;

namespace SignalProcessing.Library
{
    [Serializable]
    public enum WeightingTypes
    {
        [XmlEnum(Name = "Uniform")]
        Uniform = 0,

        [XmlEnum(Name = "Hanning")]
        Hanning = 1,

        [XmlEnum(Name = "KaiserBessel")]
        KaiserBessel = 2,

        [XmlEnum(Name = "Flattop")]
        Flattop = 3
    }
}
