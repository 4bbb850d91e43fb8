/*
 * Holds a waveform file name, a channel index and a level. The parameterless constructor and the
 * optional arguments of the other constructor share the same defaults: channel index 1 and level
 * 0.01.
 */
namespace PriraTo
{
    public class WaveformStreamingSettings
    {
        public string Filename { get; set; }
        public int ChannelIndex {get;set;}
        public double Level { get; set; }
        
        public WaveformStreamingSettings()
        {
            Filename = "";
            ChannelIndex = 1;
            Level = 0.01;
        }
        public WaveformStreamingSettings(string filename, int chanidx = 1, double level = 0.01)
        {
            Filename = filename;
            ChannelIndex = chanidx;
            Level = level;
        }
    }
}
