/*
 * Lists the overall averaging modes; here Exponential is 0, while in AveragingTypes Linear is 0.
 */
using System;
using System.Xml.Serialization;

namespace SignalProcessing.Library
{
    [Serializable]
    public enum OverallAveragingTypes
    {
        [XmlEnum(Name = "Exponential")]
        Exponential = 0,

        [XmlEnum(Name = "Linear")]
        Linear = 1,

        [XmlEnum(Name = "LinearAll")]
        LinearAll = 2
    }
}
