/*
 * Saves and loads three kinds of measurement test settings (swept sine, step sine and waveform
 * streaming) as XML, one file per kind, in a per-user application data folder. Every method first
 * rebuilds that folder path from the executing assembly's company, name and version, removes the
 * version segment, stores the result in the shared userAppDataPath field, and resets the shared
 * ErrorMessage field. Most setters read, change and write back: they deserialize the existing
 * file, or start from a default object when the file is missing or unreadable. They then overwrite
 * only the fields passed in, serialize the whole object back over the file and return it. The Get
 * methods only read and never create a file, while the overloads taking a complete settings object
 * only write.
 */
using HDF.PInvoke;
using Hdf5DotNetTools;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SignalProcessing.Library;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;


namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        #region set SweptSineTestSettings
        /// <summary>
        /// Reads, changes and writes the swept sine file, replacing only AnalysisCPBSettings, so
        /// all other stored fields stay as they were read. It returns null only when the settings
        /// folder is absent. A missing or unreadable file still yields a returned object with a
        /// message in ErrorMessage, so callers must test the return value rather than whether
        /// ErrorMessage is empty.
        /// </summary>
        public SweptSineTestSettings SetCPBStand4SweptSineTestSettings(CPBSettings cpbsettings)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            // If the assembly has no AssemblyCompanyAttribute, the as-cast gives null and the use
            // of attribute.Company below throws a NullReferenceException out of this method.
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            // ApplicationData is the per-user roaming folder, so each Windows user gets a separate
            // set of settings files.
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The company string is inserted verbatim as a folder name, so any characters in it
            // become part of the path.
            appDataPath += "\\" + attribute.Company;
            // Underscores in the assembly name turn into spaces in the folder name, so a name like
            // PriraTo gives the folder "EA Engine".
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            // userAppDataPath is a field, so each call overwrites it, and any other Engine code
            // reading it sees the folder from the most recent settings call.
            userAppDataPath = appDataDirectoryInfo.FullName;

            // Cleared on every call so a message left by an earlier call is not read as coming
            // from this one.
            ErrorMessage = "";
            // The folder is never created here; if it is absent, the method stops before touching
            // any file and the caller gets null with this message.
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            // This default object is kept when the file is missing or fails to deserialize, so a
            // complete file can still be written below.
            SweptSineTestSettings sweptSineTestSettings = new SweptSineTestSettings();
            XmlSerializer serializer;
            // The existence test uses the same folder and file name that the reader and writer
            // below open.
            if (File.Exists(userAppDataPath + "\\" + "Swept Sine Test Settings.xml"))
            {
                try
                {
                    //Deserialize sweptSineTestSettings
                    serializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    // The using block closes the reader before the StreamWriter below reopens the
                    // same path for writing.
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Swept Sine Test Settings.xml"))
                    {
                        // If Deserialize throws, this assignment does not happen and the default
                        // object from above is what gets updated and saved, so every value from
                        // the old file is lost except the one set below.
                        sweptSineTestSettings = serializer.Deserialize(stream) as SweptSineTestSettings;
                    }
                }
                catch
                {
                    // Any exception from opening or parsing the file lands in this bare catch;
                    // execution continues and the file is then rewritten from the default object.
                    ErrorMessage = "Error: Swept Sine Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
            }
            else
            {
                // Only informational: the method carries on, creates the file below and returns a
                // settings object.
                ErrorMessage = "Swept Sine Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // The result of Clone() is stored, not the caller's object itself; a null cpbsettings
            // throws here, before the file is opened for writing, so the old file stays as it was.
            sweptSineTestSettings.AnalysisCPBSettings = cpbsettings.Clone();

            //Serialize sweptSineTestSettings
            serializer = new XmlSerializer(typeof(SweptSineTestSettings));
            // Passing false truncates and overwrites the file. Exceptions from opening it or from
            // serializing are not caught and reach the caller, possibly with ErrorMessage already
            // set above.
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
            {
                serializer.Serialize(stream, sweptSineTestSettings);
            }

            // The returned object is the instance just written, so it matches the file contents at
            // this moment.
            return sweptSineTestSettings;
        }

        /// <summary>
        /// Follows the same read, change and write flow as SetCPBStand4SweptSineTestSettings, but
        /// the only field replaced is AnalysisCPBSynthesisSettings. The CPB analysis settings and
        /// the recording block loaded from the file are written back unchanged.
        /// </summary>
        public SweptSineTestSettings SetCPBSynth4SweptSineTestSettings(CPBSynthesisSettings cpbsynthesissettings)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;

            ErrorMessage = "";
            // No folder means no read and no write, and null is returned with the message below.
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            SweptSineTestSettings sweptSineTestSettings = new SweptSineTestSettings();
            XmlSerializer serializer;
            if (File.Exists(userAppDataPath + "\\" + "Swept Sine Test Settings.xml"))
            {
                try
                {
                    //Deserialize sweptSineTestSettings
                    serializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Swept Sine Test Settings.xml"))
                    {
                        // A failed read leaves the default object in place, so a later successful
                        // call to this method still replaces the other swept sine fields with
                        // defaults.
                        sweptSineTestSettings = serializer.Deserialize(stream) as SweptSineTestSettings;
                    }
                }
                catch
                {
                    ErrorMessage = "Error: Swept Sine Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
            }
            else
            {
                ErrorMessage = "Swept Sine Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // A null cpbsynthesissettings throws here, before the writer is opened, so nothing is
            // saved.
            sweptSineTestSettings.AnalysisCPBSynthesisSettings = cpbsynthesissettings.Clone();

            //Serialize sweptSineTestSettings
            serializer = new XmlSerializer(typeof(SweptSineTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
            {
                // The complete object is written, including the fields this method did not touch.
                serializer.Serialize(stream, sweptSineTestSettings);
            }

            return sweptSineTestSettings;
        }

        /// <summary>
        /// Writes the given recording parameters into the TimeDataRecordingSettings block of the
        /// swept sine file and keeps everything else loaded from it. When omitted, the trigger
        /// parameters default to free-run on channel 1 with a level of 50.
        /// </summary>
        public SweptSineTestSettings SetRecording4SweptSineTestSettings(string destinationfilename, RecordingFileFormatTypes recordingfileformat, bool autoincrementfilename, double duration, TriggerTypes triggertype = TriggerTypes.FreeRun, int triggerchannel = 1, double triggerlevel = 50, double pretriggertime = 0)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;

            ErrorMessage = "";
            // Same guard as the other setters: null is returned and the file is neither read nor
            // written when the folder is missing.
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            SweptSineTestSettings sweptSineTestSettings = new SweptSineTestSettings();
            XmlSerializer serializer;
            if (File.Exists(userAppDataPath + "\\" + "Swept Sine Test Settings.xml"))
            {
                try
                {
                    //Deserialize sweptSineTestSettings
                    serializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Swept Sine Test Settings.xml"))
                    {
                        // On success the loaded TimeDataRecordingSettings object is the one
                        // changed below, so its properties not assigned here keep their stored
                        // values.
                        sweptSineTestSettings = serializer.Deserialize(stream) as SweptSineTestSettings;
                    }
                }
                catch
                {
                    ErrorMessage = "Error: Swept Sine Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
            }
            else
            {
                ErrorMessage = "Swept Sine Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // Seven properties of the nested recording object are assigned, from Filename through
            // RecordingTime; the default object obtained after a failed or skipped read is changed
            // the same way.
            sweptSineTestSettings.TimeDataRecordingSettings.Filename =  destinationfilename;
            sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType = recordingfileformat;
            sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename = autoincrementfilename;
            sweptSineTestSettings.TimeDataRecordingSettings.TriggerType = triggertype;
            sweptSineTestSettings.TimeDataRecordingSettings.TriggerChannel = triggerchannel;
            sweptSineTestSettings.TimeDataRecordingSettings.TriggerLevel = triggerlevel;
            // The duration argument is stored under the name RecordingTime.
            sweptSineTestSettings.TimeDataRecordingSettings.RecordingTime = duration;

            //Serialize sweptSineTestSettings
            serializer = new XmlSerializer(typeof(SweptSineTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
            {
                // The whole swept sine object is serialized, so the CPB and CPB synthesis settings
                // saved by the other two swept sine setters are carried through.
                serializer.Serialize(stream, sweptSineTestSettings);
            }

            return sweptSineTestSettings;
        }

        /// <summary>
        /// Read-only counterpart of the swept sine setters: it never writes or creates the file. It
        /// returns null with an explanatory ErrorMessage when the folder or file is missing or the
        /// file cannot be deserialized, so a non-null result always comes with an empty
        /// ErrorMessage.
        /// </summary>
        public SweptSineTestSettings GetSweptSineTestSettings()
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;

            ErrorMessage = "";
            // Also updates userAppDataPath before this check, even on the paths that return null.
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            SweptSineTestSettings sweptSineTestSettings = new SweptSineTestSettings();
            if (File.Exists(userAppDataPath + "\\" + "Swept Sine Test Settings.xml"))
            {
                try
                {
                    XmlSerializer serializer;
                    //Deserialize sweptSineTestSettings
                    serializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Swept Sine Test Settings.xml"))
                    {
                        sweptSineTestSettings = serializer.Deserialize(stream) as SweptSineTestSettings;
                    }
                    // Returning inside the try means a successful read leaves ErrorMessage as the
                    // empty string set above.
                    return sweptSineTestSettings;
                }
                catch
                {
                    // Unlike in the setters, the unreadable file is left on disk; the next swept
                    // sine setter call is what replaces it with defaults.
                    ErrorMessage = "Error: Swept Sine Test Settings.xml in " + userAppDataPath + " is corrupted.";
                    return null; //Swept Sine Test Settings.xml is corrupted
                }
            }
            else
            {
                // No file is created here; calling one of the setters is what produces one.
                ErrorMessage = "Swept Sine Test Settings.xml doesn't exist in " + userAppDataPath + ".";
                return null; //Swept Sine Test Settings.xml doesn't exist
            }
        }
        #endregion set SweptSineTestSettings
        #region set StepSineTestSettings

        /// <summary>
        /// Reads, changes and writes the step sine file: nine top-level fields come from the
        /// arguments, while properties not assigned here, such as DistortionAnalysisSettings, keep
        /// their stored values. measureandremoveextralatency defaults to true, so callers that omit
        /// it switch latency removal on even if the file had it off.
        /// </summary>
        public StepSineTestSettings SetStepSineTestSettings(MeasurementModeTypes measurementmode, string destinationfilename, bool settlingtime, ResultFileFormatTypes resultfileformattype, bool applyEQ, FRFEstimatorTypes frfestimator, bool calcCrossSpectrum, bool calcOrdinaryCoherence, bool measureandremoveextralatency = true)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;
            // Here ErrorMessage is cleared before the folder check rather than after it; the
            // effect is the same as in the swept sine methods.
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            StepSineTestSettings stepSineTestSettings = new StepSineTestSettings();
            XmlSerializer serializer;
            // Step sine settings live in their own file beside the swept sine one, so the two
            // kinds never overwrite each other.
            if (File.Exists(userAppDataPath + "\\" + "Step Sine Test Settings.xml"))
            {
                try
                {
                    //Deserialize stepSineTestSettings
                    serializer = new XmlSerializer(typeof(StepSineTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Step Sine Test Settings.xml"))
                    {
                        // If this throws, the default StepSineTestSettings remains and is what the
                        // assignments below change.
                        stepSineTestSettings = serializer.Deserialize(stream) as StepSineTestSettings;
                    }
                }
                catch
                {
                    // Any exception from opening or parsing reaches this catch, and the file is
                    // then rebuilt from defaults plus the arguments.
                    ErrorMessage = "Error: Step Sine Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
            }
            else
            {
                ErrorMessage = "Step Sine Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // The assignments below apply equally to a loaded object and to the default one.
            stepSineTestSettings.MeasurementModeType = measurementmode;
            stepSineTestSettings.Filename = destinationfilename;
            // settlingtime is a bool here and is stored as the SettlingTime flag.
            stepSineTestSettings.SettlingTime = settlingtime;
            stepSineTestSettings.MeasureAndRemoveExtraLatency = measureandremoveextralatency;
            stepSineTestSettings.ResultFileFormatType = resultfileformattype;
            stepSineTestSettings.ApplyEqualization = applyEQ;
            stepSineTestSettings.FRFEstimator = frfestimator;
            stepSineTestSettings.CalcCrossSpectrum = calcCrossSpectrum;
            stepSineTestSettings.CalcOrdinaryCoherence = calcOrdinaryCoherence;


            //Serialize stepSineTestSettings
            serializer = new XmlSerializer(typeof(StepSineTestSettings));
            // The file is overwritten in full; exceptions from opening or serializing propagate to
            // the caller.
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Step Sine Test Settings.xml", false))
            {
                serializer.Serialize(stream, stepSineTestSettings);
            }
            // The returned instance is the one just saved.
            return stepSineTestSettings;
        }

        /// <summary>
        /// Writes the caller's object as the entire step sine file with no read first, so the
        /// stored file becomes exactly what stepSineTestSettings serializes to. There is no return
        /// value, so a missing folder is reported only through ErrorMessage.
        /// </summary>
        public void SetStepSineTestSettings(StepSineTestSettings stepSineTestSettings)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;
            ErrorMessage = "";

            // The folder is not created; without it nothing is saved.
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                // A bare return, so callers must inspect ErrorMessage to learn that nothing was
                // written.
                return;
            }

            //Serialize stepSineTestSettings
            XmlSerializer serializer = new XmlSerializer(typeof(StepSineTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Step Sine Test Settings.xml", false))
            {
                // Any exception while serializing the caller's object propagates out of this
                // method.
                serializer.Serialize(stream, stepSineTestSettings);
            }
        }

        /// <summary>
        /// Replaces only DistortionAnalysisSettings in the step sine file, keeping the measurement
        /// options stored by the first SetStepSineTestSettings overload.
        /// </summary>
        public StepSineTestSettings SetDistortion4StepSineTestSettings(DistortionAnalysisSettings distortionanalysissettings)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                // Returns null without reading or writing, as in every setter of this file.
                return null;
            }

            StepSineTestSettings stepSineTestSettings = new StepSineTestSettings();
            XmlSerializer serializer;
            if (File.Exists(userAppDataPath + "\\" + "Step Sine Test Settings.xml"))
            {
                try
                {
                    //Deserialize stepSineTestSettings
                    serializer = new XmlSerializer(typeof(StepSineTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Step Sine Test Settings.xml"))
                    {
                        // A failed read here discards the stored measurement options, because the
                        // default object is what gets saved below.
                        stepSineTestSettings = serializer.Deserialize(stream) as StepSineTestSettings;
                    }
                }
                catch
                {
                    // The message says a new file has been created, and the write below does
                    // create it.
                    ErrorMessage = "Error: Step Sine Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
            }
            else
            {
                ErrorMessage = "Step Sine Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // The result of Clone() is stored; a null distortionanalysissettings throws here
            // before the file is opened for writing.
            stepSineTestSettings.DistortionAnalysisSettings = distortionanalysissettings.Clone();

            //Serialize stepSineTestSettings
            serializer = new XmlSerializer(typeof(StepSineTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Step Sine Test Settings.xml", false))
            {
                // All step sine fields are written back, not just the distortion block.
                serializer.Serialize(stream, stepSineTestSettings);
            }
            return stepSineTestSettings;
        }

        /// <summary>
        /// Read-only like GetSweptSineTestSettings, but for the step sine file. It returns null on
        /// a missing folder, missing file or failed deserialization, and never writes.
        /// </summary>
        public StepSineTestSettings GetStepSineTestSettings()
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;
            ErrorMessage = "";

            // userAppDataPath is still updated even when this check fails.
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            StepSineTestSettings stepSineTestSettings = new StepSineTestSettings();
            if (File.Exists(userAppDataPath + "\\" + "Step Sine Test Settings.xml"))
            {
                try
                {
                    XmlSerializer serializer;
                    //Deserialize stepSineTestSettings
                    serializer = new XmlSerializer(typeof(StepSineTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Step Sine Test Settings.xml"))
                    {
                        stepSineTestSettings = serializer.Deserialize(stream) as StepSineTestSettings;
                    }
                    // A successful read returns with ErrorMessage left empty.
                    return stepSineTestSettings;
                }
                catch
                {
                    // The unreadable file stays on disk until a step sine setter overwrites it.
                    ErrorMessage = "Error: Step Sine Test Settings.xml in " + userAppDataPath + " is corrupted.";
                    return null; //Step Sine Test Settings.xml is corrupted
                }
            }
            else
            {
                ErrorMessage = "Step Sine Test Settings.xml doesn't exist in " + userAppDataPath + ".";
                // Returns null without creating the file.
                return null; //Step Sine Test Settings.xml doesn't exist
            }
        }

        #endregion set StepSineTestSettings
        #region set WaveformStreamingTestSettings
        /// <summary>
        /// Waveform streaming counterpart of the first SetStepSineTestSettings: six fields come
        /// from the arguments, and the nested FFT, CPB and CPB synthesis analysis settings keep
        /// their stored values. measureandremoveextralatency again defaults to true when omitted.
        /// </summary>
        public WaveformStreamingTestSettings SetWaveformStreamingTestSettings(MeasurementModeTypes measurementmode, string destinationfilename, ResultFileFormatTypes resultfileformattype, bool applyEQ, bool recording, bool measureandremoveextralatency = true)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            WaveformStreamingTestSettings waveformStreamingTestSettings = new WaveformStreamingTestSettings();
            XmlSerializer serializer;
            // Waveform streaming settings have their own file, separate from the step sine and
            // swept sine ones.
            if (File.Exists(userAppDataPath + "\\" + "Waveform Streaming Test Settings.xml"))
            {
                try
                {
                    //Deserialize waveformStreamingTestSettings
                    serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
                    {
                        // On success the loaded analysis settings are what get carried through to
                        // the write below.
                        waveformStreamingTestSettings = serializer.Deserialize(stream) as WaveformStreamingTestSettings;
                    }
                }
                catch
                {
                    // Any exception from opening or parsing lands here, and the file is then
                    // rebuilt from defaults plus these six values.
                    ErrorMessage = "Error: Waveform Streaming Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
            }
            else
            {
                ErrorMessage = "Waveform Streaming Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            waveformStreamingTestSettings.MeasurementModeType = measurementmode;
            waveformStreamingTestSettings.Filename = destinationfilename;
            waveformStreamingTestSettings.MeasureAndRemoveExtraLatency = measureandremoveextralatency;
            waveformStreamingTestSettings.ResultFileFormatType = resultfileformattype;
            waveformStreamingTestSettings.ApplyEqualization = applyEQ;
            // The recording argument is stored as the Recording flag on the top-level object.
            waveformStreamingTestSettings.Recording = recording;

            //Serialize waveformStreamingTestSettings
            serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
            {
                // Exceptions from opening or serializing are not caught and reach the caller.
                serializer.Serialize(stream, waveformStreamingTestSettings);
            }
            return waveformStreamingTestSettings;
        }

        /// <summary>
        /// Writes the caller's object as the whole waveform streaming file without reading it
        /// first; a missing folder is reported only through ErrorMessage because nothing is
        /// returned.
        /// </summary>
        public void SetWaveformStreamingTestSettings(WaveformStreamingTestSettings waveformStreamingTestSettings)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                // Callers must check ErrorMessage to know that nothing was saved.
                return;
            }

            //Serialize waveformStreamingTestSettings
            XmlSerializer serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
            {
                // The file is truncated and replaced by this object's serialization.
                serializer.Serialize(stream, waveformStreamingTestSettings);
            }
        }

        /// <summary>
        /// Replaces only AnalysisFFTSettings in the waveform streaming file, keeping the
        /// measurement options and the CPB blocks loaded from it.
        /// </summary>
        public WaveformStreamingTestSettings SetFFT4WaveformStreamingTestSettings(FFTSettings fftsettings)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;
            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            WaveformStreamingTestSettings waveformStreamingTestSettings = new WaveformStreamingTestSettings();
            XmlSerializer serializer;
            if (File.Exists(userAppDataPath + "\\" + "Waveform Streaming Test Settings.xml"))
            {
                try
                {
                    //Deserialize waveformStreamingTestSettings
                    serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
                    {
                        // If this fails, the default object is what receives the FFT settings and
                        // gets saved, so the other stored values are lost.
                        waveformStreamingTestSettings = serializer.Deserialize(stream) as WaveformStreamingTestSettings;
                    }
                }
                catch
                {
                    ErrorMessage = "Error: Waveform Streaming Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
            }
            else
            {
                ErrorMessage = "Waveform Streaming Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // The result of Clone() is stored; a null fftsettings throws here before any write.
            waveformStreamingTestSettings.AnalysisFFTSettings = fftsettings.Clone();

            //Serialize waveformStreamingTestSettings
            serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
            {
                serializer.Serialize(stream, waveformStreamingTestSettings);
            }
            // The returned instance is the one just saved.
            return waveformStreamingTestSettings;
        }

        /// <summary>
        /// Replaces only AnalysisCPBSettings in the waveform streaming file. The same CPBSettings
        /// type is stored separately in the swept sine file by SetCPBStand4SweptSineTestSettings.
        /// </summary>
        public WaveformStreamingTestSettings SetCPBStand4WaveformStreamingTestSettings(CPBSettings cpbsettings)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;

            ErrorMessage = "";
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            WaveformStreamingTestSettings waveformStreamingTestSettings = new WaveformStreamingTestSettings();
            XmlSerializer serializer;
            if (File.Exists(userAppDataPath + "\\" + "Waveform Streaming Test Settings.xml"))
            {
                try
                {
                    //Deserialize waveformStreamingTestSettings
                    serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
                    {
                        // A failed read leaves the default object, which is then saved with only
                        // the CPB block set.
                        waveformStreamingTestSettings = serializer.Deserialize(stream) as WaveformStreamingTestSettings;
                    }
                }
                catch
                {
                    ErrorMessage = "Error: Waveform Streaming Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }

            }
            else
            {
                ErrorMessage = "Waveform Streaming Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // A null cpbsettings throws here, before the writer opens the file.
            waveformStreamingTestSettings.AnalysisCPBSettings = cpbsettings.Clone();

            //Serialize waveformStreamingTestSettings
            serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
            {
                serializer.Serialize(stream, waveformStreamingTestSettings);
            }
            // The returned instance is the one just saved.
            return waveformStreamingTestSettings;
        }

        /// <summary>
        /// Replaces only AnalysisCPBSynthesisSettings in the waveform streaming file, keeping its
        /// FFT and CPB analysis settings and its measurement options.
        /// </summary>
        public WaveformStreamingTestSettings SetCPBSynth4WaveformStreamingTestSettings(CPBSynthesisSettings cpbsynthesissettings)
        {
            //Get a path to userAppDataPath -> ...\AppData\Roaming\<company>\<product>
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appDataPath += "\\" + attribute.Company;
            appDataPath += "\\" + assembly.GetName().Name.Replace('_', ' ');
            appDataPath += "\\" + assembly.GetName().Version.ToString();
            //Remove the version from the path
            DirectoryInfo appDataDirectoryInfo = Directory.GetParent(appDataPath);
            userAppDataPath = appDataDirectoryInfo.FullName;

            ErrorMessage = "";
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            WaveformStreamingTestSettings waveformStreamingTestSettings = new WaveformStreamingTestSettings();
            XmlSerializer serializer;
            if (File.Exists(userAppDataPath + "\\" + "Waveform Streaming Test Settings.xml"))
            {
                try
                {
                    //Deserialize waveformStreamingTestSettings
                    serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamReader stream = new StreamReader(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
                    {
                        // If deserialization fails, the other waveform streaming values revert to
                        // defaults when the file is written below.
                        waveformStreamingTestSettings = serializer.Deserialize(stream) as WaveformStreamingTestSettings;
                    }
                }
                catch
                {
                    ErrorMessage = "Error: Waveform Streaming Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
            }
            else
            {
                ErrorMessage = "Waveform Streaming Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // The result of Clone() is stored; a null cpbsynthesissettings throws here and nothing
            // is saved.
            waveformStreamingTestSettings.AnalysisCPBSynthesisSettings = cpbsynthesissettings.Clone();

            //Serialize waveformStreamingTestSettings
            serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
            using (StreamWriter stream = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
            {
                serializer.Serialize(stream, waveformStreamingTestSettings);
            }
            // The returned object is the instance just written, so it matches the file on disk.
            return waveformStreamingTestSettings;
        }

        #endregion set WaveformStreamingTestSettings
    }
}
