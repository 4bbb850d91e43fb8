/*
 * Reads and rewrites per-user XML files that hold output channel generator settings and the input,
 * output and equalization calibration settings. Every method first rebuilds a roaming
 * application-data folder from the executing assembly's company, name and version, stores it in
 * the shared userAppDataPath field and clears the shared ErrorMessage field; each explicit null
 * return or early exit sets ErrorMessage first. The five channel setters load the whole list from
 * Output Channels.xml, change one mode block of the channel picked by a 1-based index, write the
 * full list back and return the changed block. The calibration and equalization setters build
 * fresh objects with fixed FFT analysis parameters and overwrite their own files. The getters only
 * deserialize what a setter last saved, so a setter must run before its getter can return data.
 */
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Reflection;
using System;

namespace PriraTo
{
    public partial class Engine : System.IDisposable
    {
        /// <summary>
        /// Updates the Random block of one output channel and persists the whole channel list.
        /// outputchannelindex is 1-based: 1 selects list element 0, while 0 or a value above the
        /// channel count fails at the first Level write and returns null before the file is
        /// touched. On success it returns the RandomSettings instance that was just serialized.
        /// </summary>
        public RandomSettings SetOutputChannelRandomSettings(int outputchannelindex, double level, bool isfiltered,
                                  double highpassfrequency, double lowpassfrequency, int slope, double duration)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            // GetCustomAttribute returns null when the assembly has no AssemblyCompanyAttribute,
            // so that attribute is a precondition: without it the .Company access two lines below
            // throws before ErrorMessage is touched.
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            // Underscores in the assembly name become spaces, so an assembly named A_B contributes
            // the folder segment "A B".
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            // userAppDataPath is a shared field that every method here overwrites, so other code
            // reading it sees the folder computed by the most recent call.
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            // Clearing first means an empty ErrorMessage after the call says this call recorded no
            // failure; a stale message from an earlier call cannot survive.
            ErrorMessage = "";

            // The folder is never created here; when it is missing, nothing is read or written and
            // the caller gets null.
            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            // Instantiate collection of outputchannel objects to be populated with deserialized xml file
            var outputChannels = new List<OutputChannel>();

            // If outputChannelsXml exists, deserialize it into collection of outputChannel objects
            if (File.Exists(userAppDataPath + "\\Output Channels.xml"))
            {
                // Any exception escaping this block, from deserializing, from the unguarded field
                // writes after the index check, or from writing the file back, ends in the same
                // corrupted-file message.
                try
                {
                    // Deserialize
                    XmlSerializer deserializer = new XmlSerializer(typeof(List<OutputChannel>));
                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Output Channels.xml"))
                    {
                        // The as-cast leaves outputChannels null if the result is not a
                        // List<OutputChannel>; the indexed access below then throws and is handled
                        // as a missing channel.
                        outputChannels = deserializer.Deserialize(reader) as List<OutputChannel>;
                    }

                    // Set 'Level' for desired index
                    try
                    {
                        // This first write doubles as the bounds check: list indexing throws when
                        // outputchannelindex - 1 is below 0 or at or beyond Count, e.g. index 4 on
                        // a three-channel list reads element 3 and throws. A null Random block
                        // also throws here and gets the same message.
                        outputChannels[outputchannelindex - 1].Random.Level = level;
                    }
                    catch
                    {
                        // Returning from inside this catch keeps the index failure from reaching
                        // the outer catch, so it is not reported as a corrupted file.
                        ErrorMessage = "Error: Output channel with index " + outputchannelindex.ToString() + " doesn't exist.";
                        return null;
                    }

                    // The remaining Random fields change only the in-memory object; nothing
                    // reaches disk until the whole list is serialized below.
                    outputChannels[outputchannelindex - 1].Random.IsFiltered = isfiltered;
                    outputChannels[outputchannelindex - 1].Random.HiPassFrequency = highpassfrequency;
                    outputChannels[outputchannelindex - 1].Random.LoPassFrequency = lowpassfrequency;
                    outputChannels[outputchannelindex - 1].Random.Slope = slope;
                    outputChannels[outputchannelindex - 1].Random.Duration = duration;

                    // Serialize
                    XmlSerializer serializer = new XmlSerializer(typeof(List<OutputChannel>));
                    // Passing false for append truncates the file, so the complete list, including
                    // every channel this call did not touch, replaces the previous contents.
                    using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                    {
                        serializer.Serialize(writer, outputChannels);
                    }

                    // The returned object is the same reference that was just serialized, so it
                    // matches what the file now holds.
                    return outputChannels[outputchannelindex - 1].Random;
                }
                catch
                {
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                // Unlike the other failure messages this one has no "Error:" prefix, so a caller
                // testing for that prefix will not see it.
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// Same load, change and save sequence as the Random setter, applied to the FixedSine
        /// block: only Level, Frequency and Duration change, and every other field and channel is
        /// written back as read. Returns the saved FixedSineSettings, or null with ErrorMessage
        /// set.
        /// </summary>
        public FixedSineSettings SetOutputChannelFixedSineSettings(int outputchannelindex, double level, double frequency, double duration)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            // ApplicationData is the current user's roaming folder, so each Windows user account
            // gets its own copy of these settings files.
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            // A missing folder ends the call here, before the channel file is even checked.
            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            // Instantiate collection of outputchannel objects to be populated with deserialized xml file
            var outputChannels = new List<OutputChannel>();

            // If outputChannelsXml exists, deserialize it into collection of outputChannel objects
            if (File.Exists(userAppDataPath + "\\Output Channels.xml"))
            {
                try
                {
                    // Deserialize
                    XmlSerializer deserializer = new XmlSerializer(typeof(List<OutputChannel>));
                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Output Channels.xml"))
                    {
                        // Deserializing replaces the empty list created above; if this step
                        // throws, the catch returns, so that empty list is never saved or
                        // returned.
                        outputChannels = deserializer.Deserialize(reader) as List<OutputChannel>;
                    }

                    // Set 'Level' for desired index
                    try
                    {
                        // Example: outputchannelindex 0 addresses element -1, List throws
                        // ArgumentOutOfRangeException, the inner catch sets the index message and
                        // the file stays as it was.
                        outputChannels[outputchannelindex - 1].FixedSine.Level = level;
                    }
                    catch
                    {
                        ErrorMessage = "Error: Output channel with index " + outputchannelindex.ToString() + " doesn't exist.";
                        return null;
                    }

                    // Frequency and Duration are stored as given; no range or sign checks happen
                    // here.
                    outputChannels[outputchannelindex - 1].FixedSine.Frequency = frequency;
                    outputChannels[outputchannelindex - 1].FixedSine.Duration = duration;

                    // Serialize
                    XmlSerializer serializer = new XmlSerializer(typeof(List<OutputChannel>));
                    // The file is rewritten on every successful call, even when the new values
                    // equal the stored ones.
                    using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                    {
                        serializer.Serialize(writer, outputChannels);
                    }

                    // The FixedSine block is the live list element that was just written.
                    return outputChannels[outputchannelindex - 1].FixedSine;
                }
                catch
                {
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// Overwrites ten fields of the SweepSine block on one channel: level, start and end
        /// frequency, sweep mode and time, repetitions, silence, fade mode and both fade durations,
        /// then persists the list. Values are stored as given, so for instance a start frequency
        /// above the end frequency is saved unchanged.
        /// </summary>
        public SweepSineSettings SetOutputChannelSweptSineSettings(int outputchannelindex, double level, double startfrequency, double endfrequency, ScanningModeType sweepmode, double sweeptime, int repetitions, double silenceduration, FadeType fademode, double fadeinduration, double fadeoutduration)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            // As in the other setters, this check is the only thing done before the channel file
            // is opened.
            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            // Instantiate collection of outputchannel objects to be populated with deserialized xml file
            var outputChannels = new List<OutputChannel>();

            // If outputChannelsXml exists, deserialize it into collection of outputChannel objects
            if (File.Exists(userAppDataPath + "\\Output Channels.xml"))
            {
                try
                {
                    // Deserialize
                    XmlSerializer deserializer = new XmlSerializer(typeof(List<OutputChannel>));
                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Output Channels.xml"))
                    {
                        // The reader is closed when the using block ends, before any change, so
                        // the writer below can reopen the same path and truncate it.
                        outputChannels = deserializer.Deserialize(reader) as List<OutputChannel>;
                    }

                    // Set 'Level' for desired index
                    try
                    {
                        // Level is written first because this write is also the guard for the
                        // channel index; the nine writes that follow assume it succeeded.
                        outputChannels[outputchannelindex - 1].SweepSine.Level = level;
                    }
                    catch
                    {
                        ErrorMessage = "Error: Output channel with index " + outputchannelindex.ToString() + " doesn't exist.";
                        return null;
                    }

                    // silenceduration is stored in Silence and the fade durations in FadeIn and
                    // FadeOut; the names differ but each parameter maps to exactly one field.
                    outputChannels[outputchannelindex - 1].SweepSine.StartFrequency = startfrequency;
                    outputChannels[outputchannelindex - 1].SweepSine.EndFrequency = endfrequency;
                    outputChannels[outputchannelindex - 1].SweepSine.SweepMode = sweepmode;
                    outputChannels[outputchannelindex - 1].SweepSine.SweepTime = sweeptime;
                    outputChannels[outputchannelindex - 1].SweepSine.Repetitions = repetitions;
                    outputChannels[outputchannelindex - 1].SweepSine.Silence = silenceduration;
                    outputChannels[outputchannelindex - 1].SweepSine.FadeMode = fademode;
                    outputChannels[outputchannelindex - 1].SweepSine.FadeIn = fadeinduration;
                    outputChannels[outputchannelindex - 1].SweepSine.FadeOut = fadeoutduration;

                    // Serialize
                    XmlSerializer serializer = new XmlSerializer(typeof(List<OutputChannel>));
                    // The whole list is written back, so this channel's other mode blocks and
                    // every other channel keep the values just read from the file.
                    using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                    {
                        serializer.Serialize(writer, outputChannels);
                    }

                    // Returns the SweepSine block of the changed channel, the same object that was
                    // serialized.
                    return outputChannels[outputchannelindex - 1].SweepSine;
                }
                catch
                {
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// Overwrites the StepSine block on one channel: level, frequency range, resolution type,
        /// minimum cycles and duration, step mode and increment, settling periods and transition
        /// points, then saves the list. The values are not checked against each other.
        /// </summary>
        public StepSineSettings SetOutputChannelStepSineSettings(int outputchannelindex, double level, double startfrequency, double endfrequency, StepSineResolutionType resolutiontype, int mincycles, double minduration, ScanningModeType stepmode, double stepincrement, int settlingperiods, int transitionpoints)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            // Instantiate collection of outputchannel objects to be populated with deserialized xml file
            var outputChannels = new List<OutputChannel>();

            // If outputChannelsXml exists, deserialize it into collection of outputChannel objects
            if (File.Exists(userAppDataPath + "\\Output Channels.xml"))
            {
                try
                {
                    // Deserialize
                    XmlSerializer deserializer = new XmlSerializer(typeof(List<OutputChannel>));
                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Output Channels.xml"))
                    {
                        outputChannels = deserializer.Deserialize(reader) as List<OutputChannel>;
                    }

                    // Set 'Level' for desired index
                    try
                    {
                        // The index guard again: an out-of-range channel throws here and returns
                        // null before any StepSine field or the file changes.
                        outputChannels[outputchannelindex - 1].StepSine.Level = level;
                    }
                    catch
                    {
                        ErrorMessage = "Error: Output channel with index " + outputchannelindex.ToString() + " doesn't exist.";
                        return null;
                    }

                    // ResolutionType, MinCycles and MinDuration are all stored regardless of which
                    // resolution type is passed; this method does not pick one of them.
                    outputChannels[outputchannelindex - 1].StepSine.StartFrequency = startfrequency;
                    outputChannels[outputchannelindex - 1].StepSine.EndFrequency = endfrequency;
                    outputChannels[outputchannelindex - 1].StepSine.ResolutionType = resolutiontype;
                    outputChannels[outputchannelindex - 1].StepSine.MinCycles = mincycles;
                    outputChannels[outputchannelindex - 1].StepSine.MinDuration = minduration;
                    outputChannels[outputchannelindex - 1].StepSine.StepMode = stepmode;
                    outputChannels[outputchannelindex - 1].StepSine.StepIncrement = stepincrement;
                    outputChannels[outputchannelindex - 1].StepSine.SettlingPeriods = settlingperiods;
                    outputChannels[outputchannelindex - 1].StepSine.TransitionPoints = transitionpoints;

                    // Serialize
                    XmlSerializer serializer = new XmlSerializer(typeof(List<OutputChannel>));
                    // Truncating rewrite of the full list, as in the other channel setters.
                    using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                    {
                        serializer.Serialize(writer, outputChannels);
                    }

                    // Returns the StepSine block of the changed channel, the same object that was
                    // serialized.
                    return outputChannels[outputchannelindex - 1].StepSine;
                }
                catch
                {
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// channelindex defaults to 1 and level to 0.01 when omitted. Unlike the other channel
        /// setters, this one checks the referenced WAV file before saving; any failed check returns
        /// null after the in-memory list has changed but before it is written, so Output
        /// Channels.xml keeps its earlier contents.
        /// </summary>
        public WaveformStreamingSettings SetOutputChannelWaveformStreamingSettings(int outputchannelindex, string filename, int channelindex = 1, double level = 0.01)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            // Instantiate collection of outputchannel objects to be populated with deserialized xml file
            var outputChannels = new List<OutputChannel>();

            // If outputChannelsXml exists, deserialize it into collection of outputChannel objects
            if (File.Exists(userAppDataPath + "\\Output Channels.xml"))
            {
                try
                {
                    // Deserialize
                    XmlSerializer deserializer = new XmlSerializer(typeof(List<OutputChannel>));
                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Output Channels.xml"))
                    {
                        outputChannels = deserializer.Deserialize(reader) as List<OutputChannel>;
                    }

                    // Set 'Level' for desired index
                    try
                    {
                        // First write and channel index guard, as in the other setters; the WAV
                        // checks below run only for a valid channel.
                        outputChannels[outputchannelindex - 1].WaveformStreaming.Level = level;
                    }
                    catch
                    {
                        ErrorMessage = "Error: Output channel with index " + outputchannelindex.ToString() + " doesn't exist.";
                        return null;
                    }

                    // Filename and ChannelIndex are set before the WAV checks; since a failed
                    // check returns before serialization, these changes then exist only in memory
                    // and are dropped.
                    outputChannels[outputchannelindex - 1].WaveformStreaming.Filename = filename;
                    outputChannels[outputchannelindex - 1].WaveformStreaming.ChannelIndex = channelindex;


                    // error checking

                    FileInfo waveformFile = new FileInfo(filename);
                    // FileInfo.Exists is false for a directory path as well as for a missing file,
                    // so both take the doesn't-exist branch.
                    if (waveformFile.Exists)
                    {
                        // The comparison is case-sensitive and allows only these two spellings, so
                        // a name such as tone.Wav is rejected as not a WAV file.
                        if (waveformFile.Extension == ".wav" || waveformFile.Extension == ".WAV")
                        {
                            try
                            {
                                // Opening the reader parses the file header, so a .wav-named file
                                // that NAudio cannot read throws here and is reported by the inner
                                // catch with the exception's own message.
                                NAudio.Wave.WaveFileReader reader = new NAudio.Wave.WaveFileReader(filename);

                                // Only the sample rate is checked: a 48000 Hz file is rejected,
                                // while channel count, bit depth, length and channelindex are not
                                // compared against anything.
                                if (reader.WaveFormat.SampleRate != 96000)
                                {
                                    // The reader is disposed before the early return so the WAV
                                    // file is not left open.
                                    reader.Dispose();
                                    ErrorMessage = "Error: " + filename + " must be sampled at 96 kHz.";
                                    return null;
                                }

                                reader.Close();
                                reader.Dispose();
                            }
                            catch(Exception err)
                            {
                                // This inner catch keeps WAV read failures away from the outer
                                // catch, which would otherwise report them as a corrupted Output
                                // Channels.xml.
                                ErrorMessage = "Error: " + err.Message + ".";
                                return null;
                            }
                        }
                        else
                        {
                            ErrorMessage = "Error: " + filename + " must be a WAV file.";
                            return null;
                        }
                    }
                    else
                    {
                        ErrorMessage = "Error: " + filename + " doesn't exist.";
                        return null;
                    }

                    // Serialize
                    XmlSerializer serializer = new XmlSerializer(typeof(List<OutputChannel>));
                    // Reached only after the channel index, existence, extension and sample-rate
                    // checks have all passed.
                    using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                    {
                        serializer.Serialize(writer, outputChannels);
                    }

                    // Returns the updated WaveformStreaming block, which now holds the checked
                    // file name.
                    return outputChannels[outputchannelindex - 1].WaveformStreaming;
                }
                catch
                {
                    // Exceptions raised while reading the WAV file never arrive here, because the
                    // inner catch handles them first.
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// Builds a new CalibrationSettings from the arguments instead of updating the stored one,
        /// so fields not set here keep whatever a new instance holds, then overwrites Calibration
        /// Settings.xml. Only the FFT block size comes from the caller. There is no try/catch
        /// around the write, so I/O or serialization exceptions reach the caller rather than
        /// ErrorMessage.
        /// </summary>
        public CalibrationSettings SetInputCalibrationSettings(double referencefrequency, double referencelevel,
                                                               string referenceunit, double duration, ResultFileFormatTypes resultfileformattype,
                                                               bool calculatethd, string harmonicsthd, int fftblockSize)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            // A missing folder stops the method before any object is built or written.
            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            var inputCalibrationSettings = new CalibrationSettings();

            inputCalibrationSettings.ReferenceFrequency = referencefrequency;
            inputCalibrationSettings.ReferenceLevel = referencelevel;
            inputCalibrationSettings.ReferenceUnit = referenceunit;
            inputCalibrationSettings.Duration = duration;
            inputCalibrationSettings.ResultFileFormatType = resultfileformattype;
            inputCalibrationSettings.CalculateTHD = calculatethd;
            // harmonicsthd is stored as the raw string; it is not parsed or checked here.
            inputCalibrationSettings.HarmonicsTHD = harmonicsthd;

            // A fresh FFTSettings is attached, so nothing from a previously saved calibration file
            // carries over.
            inputCalibrationSettings.AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
            // Sampling is fixed at 96000, the same rate the waveform streaming setter demands of
            // WAV files.
            inputCalibrationSettings.AnalysisFFTSettings.SamplingFrequency = 96000;
            inputCalibrationSettings.AnalysisFFTSettings.BlockSize = fftblockSize;
            inputCalibrationSettings.AnalysisFFTSettings.AveragingType = SignalProcessing.Library.AveragingTypes.Linear;
            // Zero overlap means consecutive FFT blocks share no samples.
            inputCalibrationSettings.AnalysisFFTSettings.Overlap = 0.0;
            inputCalibrationSettings.AnalysisFFTSettings.ResponseWeightingType = SignalProcessing.Library.WeightingTypes.Hanning;
            // Both averaging fields follow duration, so duration 5.0 sets AveragingTime and
            // ExpAveragingTime to 5.0.
            inputCalibrationSettings.AnalysisFFTSettings.AveragingTime = duration;
            inputCalibrationSettings.AnalysisFFTSettings.ExpAveragingTime = duration;

            XmlSerializer serializer = new XmlSerializer(typeof(CalibrationSettings));
            // Passing false for append replaces any earlier calibration file entirely.
            using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Calibration Settings.xml", false))
            {
                serializer.Serialize(writer, inputCalibrationSettings);
            }

            // The caller receives the exact object that was serialized.
            return inputCalibrationSettings;

        }

        /// <summary>
        /// Saves a caller-built CalibrationSettings exactly as given, with no field checks and no
        /// fixed FFT parameters applied. Because it returns nothing, a missing folder shows up only
        /// through ErrorMessage.
        /// </summary>
        public void SetInputCalibrationSettings(CalibrationSettings inputCalibrationSettings)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                // The caller must read ErrorMessage to detect this case, since the method returns
                // nothing.
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return;
            }

            // The serializer writes whatever the passed object holds, including any FFT settings
            // the caller chose.
            XmlSerializer serializer = new XmlSerializer(typeof(CalibrationSettings));
            using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Calibration Settings.xml", false))
            {
                serializer.Serialize(writer, inputCalibrationSettings);
            }

        }

        /// <summary>
        /// Reads back the last saved Calibration Settings.xml. It never creates the file or a
        /// default object, so before any input calibration setter has run it returns null with
        /// ErrorMessage set.
        /// </summary>
        public CalibrationSettings GetInputCalibrationSettings()
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            // This default instance is replaced on a successful read and never returned otherwise,
            // because both failure paths return null.
            var inputCalibrationSettings = new CalibrationSettings();

            if (File.Exists(userAppDataPath + "\\Calibration Settings.xml"))
            {
                // Deserialize
                try
                {
                    // The file open is inside the try, so a file that cannot be opened is reported
                    // with the same corrupted message as bad XML.
                    XmlSerializer deserializer = new XmlSerializer(typeof(CalibrationSettings));
                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Calibration Settings.xml"))
                    {
                        inputCalibrationSettings = deserializer.Deserialize(reader) as CalibrationSettings;
                    }
                }
                catch
                {
                    ErrorMessage = "Error: Calibration Settings.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }

                // Returns the deserialized object, a new instance built from the file contents.
                return inputCalibrationSettings;
            }
            else
            {
                // This message has no "Error:" prefix, the same as the other missing-file
                // messages.
                ErrorMessage = "Calibration Settings.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// Same pattern as the input calibration setter, for OutputCalibrationSettings and its own
        /// file: frequency, level and duration are stored, the FFT settings use the same fixed
        /// 96000 Hz, linear, zero-overlap, Hanning configuration, and only the block size comes
        /// from the caller. Write exceptions are not caught.
        /// </summary>
        public OutputCalibrationSettings SetOutputCalibrationSettings(double frequency, double level, double duration, int fftblockSize)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            // A missing folder returns null before any object is built.
            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            var outputCalibrationSettings = new OutputCalibrationSettings();

            outputCalibrationSettings.Frequency = frequency;
            outputCalibrationSettings.Level = level;
            outputCalibrationSettings.Duration = duration;
            // A new FFTSettings object is attached, so no analysis values from an earlier save
            // survive.
            outputCalibrationSettings.AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
            outputCalibrationSettings.AnalysisFFTSettings.SamplingFrequency = 96000;
            outputCalibrationSettings.AnalysisFFTSettings.BlockSize = fftblockSize;
            outputCalibrationSettings.AnalysisFFTSettings.AveragingType = SignalProcessing.Library.AveragingTypes.Linear;
            outputCalibrationSettings.AnalysisFFTSettings.Overlap = 0.0;
            outputCalibrationSettings.AnalysisFFTSettings.ResponseWeightingType = SignalProcessing.Library.WeightingTypes.Hanning;
            // Both averaging fields track duration, as in the input calibration settings.
            outputCalibrationSettings.AnalysisFFTSettings.AveragingTime = duration;
            outputCalibrationSettings.AnalysisFFTSettings.ExpAveragingTime = duration;

            XmlSerializer serializer = new XmlSerializer(typeof(OutputCalibrationSettings));
            // The output calibration file is separate from Calibration Settings.xml, so saving one
            // never changes the other.
            using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Calibration Settings.xml", false))
            {
                serializer.Serialize(writer, outputCalibrationSettings);
            }

            // The caller receives the exact object that was serialized.
            return outputCalibrationSettings;

        }

        /// <summary>
        /// Saves a caller-built OutputCalibrationSettings without changes or checks; failures
        /// before the write are signaled only through ErrorMessage.
        /// </summary>
        public void SetOutputCalibrationSettings(OutputCalibrationSettings outputCalibrationSettings)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return;
            }

            // No try/catch here, so write and serialization exceptions go straight to the caller.
            XmlSerializer serializer = new XmlSerializer(typeof(OutputCalibrationSettings));
            using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Calibration Settings.xml", false))
            {
                serializer.Serialize(writer, outputCalibrationSettings);
            }
        }

        /// <summary>
        /// Reads back the last saved Output Calibration Settings.xml. It returns null with
        /// ErrorMessage set when the folder or file is missing or when reading fails.
        /// </summary>
        public OutputCalibrationSettings GetOutputCalibrationSettings()
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            // This default instance is replaced on a successful read and never returned otherwise.
            var outputCalibrationSettings = new OutputCalibrationSettings();

            if (File.Exists(userAppDataPath + "\\Output Calibration Settings.xml"))
            {
                // Deserialize
                try
                {
                    // Opening and deserializing are both inside the try, so any read failure
                    // returns null with the corrupted message.
                    XmlSerializer deserializer = new XmlSerializer(typeof(OutputCalibrationSettings));
                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Output Calibration Settings.xml"))
                    {
                        outputCalibrationSettings = deserializer.Deserialize(reader) as OutputCalibrationSettings;
                    }
                }
                catch
                {
                    ErrorMessage = "Error: Output Calibration Settings.xml in " + userAppDataPath + " is corrupted.";

                    return null;
                }

                return outputCalibrationSettings;
            }
            else
            {
                // A missing file is reported without creating one, so callers must save output
                // calibration settings first.
                ErrorMessage = "Output Calibration Settings.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// filterlength defaults to 8193, measureandremoveextralatency to true and
        /// referencefrequency to -1.0, and all are stored without interpretation. Compared with the
        /// calibration setters, the FFT settings here take overlap from the caller, use uniform
        /// weighting, turn on a frequency response calculation with the H1 estimator and name one
        /// reference signal. Write exceptions are not caught.
        /// </summary>
        public EqualizationSettings SetOutputEqualizationSettings(double startfrequency, double endfrequency, ResultFileFormatTypes resultfileformattype,
                                                           int fftblockSize, double overlap,  double duration, int filterlength = 8193, bool measureandremoveextralatency = true, double referencefrequency = -1.0)
        {
            // Get company name from assembly
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyCompanyAttribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // "C:\Users\{username}\AppData\Roaming"
            p = p + "\\" + assemblyCompanyAttribute.Company; // "C:\Users\{username}\AppData\Roaming\{company}"
            p = p + "\\" + assembly.GetName().Name.Replace('_', ' '); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            p = p + "\\" + assembly.GetName().Version.ToString(); // "C:\Users\{username}\AppData\Roaming\{company}\EA Engine\{version}"
            DirectoryInfo dirInfo = Directory.GetParent(p); // Parent directory of the versioned path
            userAppDataPath = dirInfo.FullName; // user roaming application data path "C:\Users\{username}\AppData\Roaming\{company}\EA Engine"
            ErrorMessage = "";

            // A missing folder returns null before anything is built.
            if (!Directory.Exists(userAppDataPath)) // folder doesn't exist
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            var equalizationSettings = new EqualizationSettings();

            // The -1.0 default is stored unchanged; this method gives it no special handling.
            equalizationSettings.ReferenceFrequency = referencefrequency;
            equalizationSettings.FrequencyStart = startfrequency;
            equalizationSettings.FrequencyEnd = endfrequency;
            equalizationSettings.FilterLength = filterlength;
            equalizationSettings.MeasureAndRemoveExtraLatency = measureandremoveextralatency;
            equalizationSettings.ResultFileFormatType = resultfileformattype;

            equalizationSettings.AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
            equalizationSettings.AnalysisFFTSettings.SamplingFrequency = 96000;
            equalizationSettings.AnalysisFFTSettings.BlockSize = fftblockSize;
            equalizationSettings.AnalysisFFTSettings.AveragingType = SignalProcessing.Library.AveragingTypes.Linear;
            // Overlap comes from the caller here, while both calibration setters fix it at 0.0.
            equalizationSettings.AnalysisFFTSettings.Overlap = overlap;
            // Reference and response both get uniform weighting, whereas the calibration setters
            // set Hanning on the response.
            equalizationSettings.AnalysisFFTSettings.ReferenceWeightingType = SignalProcessing.Library.WeightingTypes.Uniform;
            equalizationSettings.AnalysisFFTSettings.ResponseWeightingType = SignalProcessing.Library.WeightingTypes.Uniform;
            // Only AveragingTime follows duration; ExpAveragingTime is not set, so it keeps what a
            // new FFTSettings holds.
            equalizationSettings.AnalysisFFTSettings.AveragingTime = duration;
            // The response calculation is turned on together with the H1 estimator on the next
            // line.
            equalizationSettings.AnalysisFFTSettings.CalcFRF = true;
            equalizationSettings.AnalysisFFTSettings.FRFEstimator = SignalProcessing.Library.FRFEstimatorTypes.H1;
            // The array holds the single value 1, so exactly one reference index is configured.
            equalizationSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = new int[] { 1 };

            XmlSerializer serializer = new XmlSerializer(typeof(EqualizationSettings));
            // Passing false for append replaces any previous Equalization Settings.xml.
            using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Equalization Settings.xml", false))
            {
                serializer.Serialize(writer, equalizationSettings);
            }

            // Returns the object just serialized, so it matches the file contents.
            return equalizationSettings;
        }
    }
}
