/*
 * Lists the two estimator choices, H1 and H2, whose XML names match their member names.
 */
using System;
using System.Xml.Serialization;

namespace SignalProcessing.Library
{
    [Serializable]
    public enum FRFEstimatorTypes
    {
        [XmlEnum(Name = "H1")]
        H1 = 0,

        [XmlEnum(Name = "H2")]
        H2 = 1
    }
}
