/*
 * FrequencyProfile holds a list of FrequencyStep entries in insertion order, each giving one
 * frequency to the sample range marked by SampleStart and SampleEnd. The list starts empty, and
 * each new step starts with all three values at zero.
 */
using System.Collections.Generic;

namespace PriraTo
{
    public class FrequencyProfile
    {
        public List<FrequencyStep> FrequencySteps { get;set;}

        public FrequencyProfile()
        {
            FrequencySteps = new List<FrequencyStep>();
        }
    }
    public class FrequencyStep
    {
        public int SampleStart {get; set;}
        public int SampleEnd { get; set; }
        public double Frequency { get; set; }

        public FrequencyStep()
        {
            SampleStart = 0;
            SampleEnd = 0;
            Frequency = 0;
        }
    }

}
