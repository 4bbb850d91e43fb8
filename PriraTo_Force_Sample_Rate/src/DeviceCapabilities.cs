/*
 * Holds the sample rate, preferred buffer size and input and output latencies read from the
 * selected driver, written to XML by Program.
 */
namespace PriraTo_Force_Sample_Rate
{
    public class DeviceCapabilities
    {
        public int InputLatency { get; set; }
        /// <summary>
        /// Milliseconds are samples times 1000 divided by SampleRate, so 480 samples at 96000 Hz
        /// gives 5.0.
        /// </summary>
        public double InputLatencyTime { get; set; }
        public int OutputLatency { get; set; }
        public double OutputLatencyTime { get; set; }
        public int BufferSize { get; set; }
        public double SampleRate { get; set; }

        //Cotr
        public DeviceCapabilities()
        {
            InputLatency = 0;
            InputLatencyTime = 0.0;
            OutputLatency = 0;
            OutputLatencyTime = 0.0;
            BufferSize = 0;
            SampleRate = 0.0;
        }
    }
}
