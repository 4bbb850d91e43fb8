/*
 * Plain container for input and output latency, buffer size and sample rate, with each latency
 * held both as an integer and as a double time value. The constructor sets all six values to zero.
 */
namespace PriraTo
{
    public class DeviceCapabilities
    {
        public int InputLatency { get; set; }
        public double InputLatencyTime { get; set; }
        public int OutputLatency { get; set; }
        public double OutputLatencyTime { get; set; }
        public int BufferSize { get; set; }
        public double SampleRate { get; set; }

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
