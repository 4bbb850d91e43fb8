using System.Xml.Serialization;

namespace PriraTo
{
    /// <summary>
    /// Enumerator for trigger types
    /// </summary>
    [System.Serializable]
    public enum TriggerTypes
    {
        /// <summary>
        /// Settings XML refers to these names; changing one breaks loading of saved settings.
        /// </summary>
        [XmlEnum(Name = "FreeRun")]
        FreeRun,
        [XmlEnum(Name = "InputChannel")]
        InputChannel
    }
}
