/*
 * Lists the averaging modes Linear, Exponential and MaxHold, each serialized to XML under its own
 * member name.
 */
using System;
using System.Xml.Serialization;

namespace SignalProcessing.Library
{
    [Serializable]
    public enum AveragingTypes
    {
        [XmlEnum(Name = "Linear")]
        Linear = 0,

        [XmlEnum(Name = "Exponential")]
        Exponential = 1,

        [XmlEnum(Name = "MaxHold")]
        MaxHold = 2
    }
}
