/*
 * Lists measurement modes. Each XmlEnum attribute, not the member name, fixes the XML text, so
 * renaming a member leaves existing XML readable.
 */
using System.Xml.Serialization;

namespace PriraTo
{
    [System.Serializable]
    public enum MeasurementModeTypes
    {
        [XmlEnum(Name = "Spectra")]
        Spectra,
        [XmlEnum(Name = "PhaseAssignedSpectra")]
        PhaseAssignedSpectra,
        [XmlEnum(Name = "FRF")]
        FRF,
        [XmlEnum(Name = "CPB")]
        CPB,
        [XmlEnum(Name = "CPBSynthesis")]
        CPBSynthesis
    }
}
