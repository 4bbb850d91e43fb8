/*
 * Holds defaults for recording time data: file "dummy" in WAV format without auto-increment, a
 * free-run trigger on channel 1 at level 1, and recording time 10.
 */
namespace PriraTo
{
    public class TimeDataRecordingSettings
    {
        #region Properties

        public string Filename { get; set; }

        public RecordingFileFormatTypes RecordingFileFormatType { get; set; }

        public bool AutoIncrementFilename { get; set; }

        public TriggerTypes TriggerType { get; set; }

        public int TriggerChannel { get; set; }

        public double TriggerLevel { get; set; }

        public double RecordingTime { get; set; }

        #endregion Properties

        #region Constructors

        public TimeDataRecordingSettings()
        {
            Filename = "dummy";

            RecordingFileFormatType = RecordingFileFormatTypes.WAV;

            AutoIncrementFilename = false;

            // Channel and level are set even though the default trigger is free-run, so they hold
            // values if another trigger type is selected.
            TriggerType = TriggerTypes.FreeRun;
            TriggerChannel = 1;
            TriggerLevel = 1;
            RecordingTime = 10;
        }

        #endregion Constructors
    }
}
