using System.Xml.Serialization;

namespace PriraTo
{
    /// <summary>
    /// Enumerator for the recording file formats
    /// </summary>
    [System.Serializable]
    public enum RecordingFileFormatTypes
    {
        /// <summary>
        /// Saved settings hold these exact names; renaming one stops older files from loading.
        /// </summary>
        [XmlEnum(Name = "WAV")]
        WAV,
        [XmlEnum(Name = "MATLAB")]
        MATLAB,
        [XmlEnum(Name = "HDF5")]
        HDF5
    }
}
