/*
 * Lists the four filter kinds, Lowpass through Bandstop, with matching XML names; the enum is
 * internal, so only this library can use it.
 */
using System;
using System.Xml.Serialization;

namespace SignalProcessing.Library
{
    [Serializable]
    internal enum FilterTypes
    {
        [XmlEnum(Name = "Lowpass")]
        Lowpass = 0,

        [XmlEnum(Name = "Highpass")]
        Highpass = 1,

        [XmlEnum(Name = "Bandpass")]
        Bandpass = 2,

        [XmlEnum(Name = "Bandstop")]
        Bandstop = 3
    }
}
