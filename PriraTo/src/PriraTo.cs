/*
 * Plain settings and channel-description classes with public get/set properties and no behavior
 * beyond their constructors. Parameterless constructors assign default values, and the
 * parameterized ones copy their arguments into the properties without checking them. The classes
 * share no state and need no order of calls: callers create an object, then read or overwrite its
 * properties.
 */
using System;
using System.Collections.Concurrent;


namespace PriraTo
{
    /// <summary>
    /// Defaults are an empty DataFolder, PressEnter on, zero SettlingTime and
    /// IntegrateDifferentiate, and a CalibrationThreshold of 0.001.
    /// </summary>
    public class ApplicationSettings
    {
        public string DataFolder { get; set; }
        public bool PressEnter { get; set; }
        public double SettlingTime { get; set; }
        public int IntegrateDifferentiate { get; set; }
        public double CalibrationThreshold { get; set; }
        public ApplicationSettings()
        {
            DataFolder = "";
            PressEnter = true;
            SettlingTime = 0.0;
            IntegrateDifferentiate = 0;
            CalibrationThreshold = 0.001;
        }
    }

    /// <summary>
    /// Has no access modifier, so it is internal and visible only inside this assembly. The default
    /// constructor sets Id and ChannelNumber to -1 and ChannelType to "input".
    /// </summary>
    class ActiveChannel
    {
        public int Id { get; set; }
        public string ChannelType { get; set; }
        public int ChannelNumber { get; set; }
        public string ChannelName { get; set; }
        public ActiveChannel()
        {
            Id = -1;
            ChannelType = "input";
            ChannelNumber = -1;
            ChannelName = "";
        }
        /// <summary>
        /// Stores the type string exactly as given, so nothing enforces "input" or any other value.
        /// </summary>
        public ActiveChannel(int id, string type, int number, string name)
        {
            Id = id;
            ChannelType = type;
            ChannelNumber = number;
            ChannelName = name;
        }
    }
    /// <summary>
    /// Pairs a response channel with a reference channel, each given by an id, a name and a unit.
    /// Ids default to -1 and names and units to empty strings.
    /// </summary>
    public class CrossChannel
    {
        public int RespId { get; set; }
        public string RespChannelName { get; set; }
        public string RespChannelUnit { get; set; }
        public int RefId { get; set; }
        public string RefChannelName { get; set; }
        public string RefChannelUnit { get; set; }

        public CrossChannel()
        {
            RespId = -1;
            RespChannelName = "";
            RespChannelUnit = "";
            RefId = -1;
            RefChannelName = "";
            RefChannelUnit = "";
        }
        public CrossChannel(int respid, string respname, string respunit, int refid, string refname, string refunit)
        {
            RespId = respid;
            RespChannelName = respname;
            RespChannelUnit = respunit;
            RefId = refid;
            RefChannelName = refname;
            RefChannelUnit = refunit;
        }

        /// <summary>
        /// Active-channel index of the response: the one that StepSineTest looks cross channels up by.
        /// </summary>
        public int Number { get { return RespId; } }

    }
    public class InputChannel
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string ReferenceChannelName { get; set; }
        public double Sensitivity { get; set; }
        public string SensitivityUnit { get; set; }
        public DateTime CalibrationDate { get; set; }
        public double dBRef { get; set; }
        public double VMax { get; set; }
        public int Latency { get; set; }
        public string EQFile { get; set; }
        public InputChannel()
        {
            Number = -1;
            // Number has just been set to -1, so the default name is always "Input Channel -1"
            // unless the caller renames it.
            Name = "Input Channel " + Number.ToString();
            IsActive = true;
            ReferenceChannelName = "None";
            Sensitivity = 1000.0;
            SensitivityUnit = "mV/V";
            CalibrationDate = new DateTime(1990, 1, 1);
            dBRef = 1.0;
            VMax = 5.32;
            Latency = 0;
            EQFile = "";
        }
        /// <summary>
        /// Builds the name from the argument: number 3 gives "Input Channel 3". Every other default
        /// matches the parameterless constructor.
        /// </summary>
        public InputChannel(int number)
        {
            Number = number;
            Name = "Input Channel " + number.ToString();
            IsActive = true;
            ReferenceChannelName = "None";
            Sensitivity = 1000.0;
            SensitivityUnit = "mV/V";
            CalibrationDate = new DateTime(1990, 1, 1);
            dBRef = 1.0;
            VMax = 5.32;
            Latency = 0;
            EQFile = "";
        }
    }

    public class FixedSineSettings
    {
        public double Level { get; set; }
        public double Frequency { get; set; }     // Hz
        public double Duration { get; set; }      // seconds

        public FixedSineSettings()
        {
            Level = 0.01;
            Frequency = 1000;   // Hz
            Duration = 10;      // seconds
        }
        /// <summary>
        /// With every parameter optional, `new FixedSineSettings()` still binds to the
        /// parameterless constructor, because C# prefers the overload that needs no default
        /// arguments filled in. `new FixedSineSettings(0.5)` gives Level 0.5, Frequency 1000 and
        /// Duration 10.
        /// </summary>
        public FixedSineSettings(double level = 0.01, double frequency = 1000, double duration = 10)
        {
            Level = level;
            Frequency = frequency;  // Hz
            Duration = duration;    // seconds
        }
    }
    public class RandomSettings
    {
        public double Level { get; set; }
        public bool IsFiltered { get; set; }
        public double HiPassFrequency { get; set; }     // Hz
        public double LoPassFrequency { get; set; }     // Hz
        public int Slope { get; set; }
        public double Duration { get; set; }              // seconds
        public RandomSettings()
        {
            Level = 0.01;
            // Filtering is on by default, with the band running from 20 Hz to 20000 Hz.
            IsFiltered = true;
            HiPassFrequency = 20;   // Hz
            LoPassFrequency = 20000;// Hz
            Slope = 0;
            Duration = 60;          // seconds
        }
        /// <summary>
        /// The low-pass parameter is spelled lowpassfrequency, unlike the LoPassFrequency property,
        /// so named arguments must use the parameter's spelling.
        /// </summary>
        public RandomSettings(double level = 0.01, bool isfiltered = true, double hipassfrequency = 20, double lowpassfrequency = 20000, int slope = 0, double duration = 60)
        {
            Level = level;
            IsFiltered = isfiltered;
            HiPassFrequency = hipassfrequency; // Hz
            LoPassFrequency = lowpassfrequency; // Hz
            Slope = slope;
            Duration = duration; // seconds
        }
    }


}
