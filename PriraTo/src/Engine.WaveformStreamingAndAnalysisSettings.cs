/*
 * Reads, writes and builds the settings objects the engine's measurements use. The two
 * waveform-streaming methods find the per-user settings folder from the executing assembly's
 * company attribute and name. They share the userAppDataPath and ErrorMessage members: each call
 * resets ErrorMessage and leaves a reason there when it returns null or falls back to defaults.
 * SetRecording4WaveformStreamingTestSettings merges the caller's recording values into the stored
 * XML and writes it back, while GetWaveformStreamingTestSettings only reads it. The FFT, CPB, CPB
 * synthesis and distortion methods copy their arguments into new objects without checking them and
 * touch no shared state.
 */
using SignalProcessing.Library;
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        /// <summary>
        /// Loads the stored settings, overwrites only the recording fields from the arguments,
        /// saves the result to the same XML file and returns it. A missing or unreadable file is
        /// not fatal here: defaults from the parameterless constructor are used and ErrorMessage is
        /// set, so a non-null return can still carry a message. Only a missing settings folder
        /// gives null.
        /// </summary>
        public WaveformStreamingTestSettings SetRecording4WaveformStreamingTestSettings(string destinationfilename, RecordingFileFormatTypes recordingfileformat, 
            bool autoincrementfilename, double duration, TriggerTypes triggertype = TriggerTypes.FreeRun, int triggerchannel = 1, double triggerlevel = 50, double pretriggertime = 0)
        {
            // Get Data directory
            Assembly ass = Assembly.GetExecutingAssembly();
            // The company attribute is read straight off the assembly, so the path depends on it
            // being declared.
            var assAttribute = ass.GetCustomAttribute<AssemblyCompanyAttribute>();
            string pDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            pDataFolder = pDataFolder + "\\" + assAttribute.Company;
            // Underscores in the assembly name become spaces in the folder name, so "PriraTo"
            // maps to a folder "EA Engine".
            pDataFolder = pDataFolder + "\\" + ass.GetName().Name.Replace('_', ' ');
            pDataFolder = pDataFolder + "\\" + ass.GetName().Version.ToString();
            var testsettingsroot = Directory.GetParent(pDataFolder);
            // Stored on the instance so later code sees the folder this call resolved.
            userAppDataPath = testsettingsroot.FullName;

            // Cleared first so that a message left by an earlier call is not mistaken for this
            // call's outcome.
            ErrorMessage = "";

            // The folder is never created here, so a fresh machine ends in null until something
            // else makes it.
            if (!System.IO.Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            WaveformStreamingTestSettings settings = new WaveformStreamingTestSettings();

            if (System.IO.File.Exists(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
            {
                try
                {
                XmlSerializer serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                using (System.IO.StreamReader reader =
                    new StreamReader(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
                {
                    settings = serializer.Deserialize(reader) as WaveformStreamingTestSettings;
                };
                }
                catch {
                    // Defaults stay in use and the write further down replaces the unreadable
                    // file, which is why the message says a new one was created.
                    ErrorMessage = "Error: Waveform Streaming Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
                }
             }
            else
            {
                // The StreamWriter below creates the file, so this message is true once the method
                // returns.
                ErrorMessage = "Waveform Streaming Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";
            }

            // Set the recording settings
            settings.TimeDataRecordingSettings.Filename = destinationfilename;
            // Only these fields change; every other field keeps its stored or default value.
            settings.TimeDataRecordingSettings.RecordingFileFormatType = recordingfileformat;
            settings.TimeDataRecordingSettings.AutoIncrementFilename= autoincrementfilename;
            settings.TimeDataRecordingSettings.TriggerType = triggertype;
            settings.TimeDataRecordingSettings.TriggerChannel = triggerchannel;
            settings.TimeDataRecordingSettings.TriggerLevel = triggerlevel;
            settings.TimeDataRecordingSettings.RecordingTime = duration;

            XmlSerializer serializer2 = new XmlSerializer(typeof(WaveformStreamingTestSettings));
            // Passing false truncates any existing file rather than appending, so the file holds
            // exactly one serialized object.
            using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
            {
                serializer2.Serialize(writer, settings);
            };


            return settings;
        }

        /// <summary>
        /// Read-only counterpart: it resolves the same folder and file but returns null for a
        /// missing folder, a missing file or a file that fails to deserialize. It never creates or
        /// repairs anything, and ErrorMessage says which case occurred.
        /// </summary>
        public WaveformStreamingTestSettings GetWaveformStreamingTestSettings()
        {
            // Get Data directory
            Assembly ass = Assembly.GetExecutingAssembly();
            var assAttribute = ass.GetCustomAttribute<AssemblyCompanyAttribute>();
            string pDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            pDataFolder = pDataFolder + "\\" + assAttribute.Company;
            pDataFolder = pDataFolder + "\\" + ass.GetName().Name.Replace('_', ' ');
            pDataFolder = pDataFolder + "\\" + ass.GetName().Version.ToString();
            var testsettingsroot = Directory.GetParent(pDataFolder);
            userAppDataPath = testsettingsroot.FullName;

            ErrorMessage = "";

            if (!System.IO.Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            WaveformStreamingTestSettings settings = new WaveformStreamingTestSettings();

            if (System.IO.File.Exists(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (System.IO.StreamReader reader =
                        new StreamReader(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
                    {
                        settings = serializer.Deserialize(reader) as WaveformStreamingTestSettings;
                    };
                }
                catch
                {
                    ErrorMessage = "Error: Waveform Streaming Test Settings.xml in " + userAppDataPath + " is corrupted.";
                    // Unlike the setter, no defaults are used, so callers must check for null
                    // before using the result.
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Waveform Streaming Test Settings.xml doesn't exist in " + userAppDataPath + ".";
                // Returning null here keeps this method from creating files; the setter is the
                // only path shown that writes one.
                return null;
            }

            return settings;
        }

        /// <summary>
        /// Each argument goes to the same-named property of a new FFTSettings, with no range or
        /// consistency checks, so values such as a zero block size pass through unchanged.
        /// </summary>
        public FFTSettings SetFFTSettings(int samplingfrequency, int blocksize, AveragingTypes averagingtype, double averagingtime, double expaveragingtime, 
            double overlap, WeightingTypes referenceweightingtype, WeightingTypes responseweightingtype, FRFEstimatorTypes frfestimator, 
            bool calcphaseassignedspectrum, bool calcfrf)
        {
            FFTSettings fftSettings = new FFTSettings();
            fftSettings.SamplingFrequency= samplingfrequency;
            fftSettings.BlockSize = blocksize;
            fftSettings.AveragingType = averagingtype;
            fftSettings.AveragingTime = averagingtime;
            fftSettings.ExpAveragingTime = expaveragingtime;
            fftSettings.Overlap = overlap;
            fftSettings.ReferenceWeightingType = referenceweightingtype;
            fftSettings.ResponseWeightingType = responseweightingtype;
            fftSettings.FRFEstimator = frfestimator;
            fftSettings.CalcPhaseAssignedSpectrum = calcphaseassignedspectrum;
            fftSettings.CalcFRF = calcfrf;

            return fftSettings;
        }

        /// <summary>
        /// Builds a new CPBSettings in the same way; the low and high frequencies are stored as
        /// given, even if low exceeds high.
        /// </summary>
        public CPBSettings SetCPBSettings(int samplingfrequency, BandwidthTypes bandwithtype, double lowfrequency, double highfrequency,
            AveragingTypes averagingtype, double averagingtime, double tau, AcousticWeightingTypes acousticweightingtype, bool skipfiltersettlingdata)
        {
            CPBSettings cpbSettings = new CPBSettings();
            cpbSettings.SamplingFrequency = samplingfrequency;
            cpbSettings.BandwidthType = bandwithtype;
            cpbSettings.LowFrequency = lowfrequency;
            cpbSettings.HighFrequency = highfrequency;
            cpbSettings.AveragingType = averagingtype;
            cpbSettings.AveragingTime = averagingtime;
            cpbSettings.Tau = tau;
            cpbSettings.AcousticWeightingType = acousticweightingtype;
            cpbSettings.SkipFiltersSettlingData = skipfiltersettlingdata;
            
            return cpbSettings;
        }

        /// <summary>
        /// Same copy-only pattern for CPB synthesis, which combines FFT-style block and averaging
        /// values with a band type.
        /// </summary>
        public CPBSynthesisSettings SetCPBSynthesisSettings(int samplingfrequency, int blocksize, AveragingTypes averagingtype, double averagingtime, double expaveragingtime,
            double overlap, WeightingTypes weightingtype, BandwidthTypes bandwidth, AcousticWeightingTypes acousticweightingtype)
        {
            CPBSynthesisSettings cpbsynthSettings = new CPBSynthesisSettings();
            cpbsynthSettings.SamplingFrequency = samplingfrequency;
            cpbsynthSettings.BlockSize = blocksize;
            cpbsynthSettings.AveragingType = averagingtype;
            cpbsynthSettings.AveragingTime = averagingtime;
            cpbsynthSettings.ExpAveragingTime = expaveragingtime;
            cpbsynthSettings.Overlap = overlap;
            cpbsynthSettings.WeightingType = weightingtype;
            cpbsynthSettings.Bandwidth = bandwidth;
            cpbsynthSettings.AcousticWeightingType = acousticweightingtype;

            return cpbsynthSettings;
        }

        /// <summary>
        /// The harmonics sets for THD and rub-and-buzz arrive as strings and are stored unparsed,
        /// so any format check happens wherever these settings are used.
        /// </summary>
        public DistortionAnalysisSettings SetDistortionAnalysisSettings(bool calculatethd, string harmonicsthd, 
            bool calculaterubandbuzz, string harmonicsrubandbuzz)
        {
            DistortionAnalysisSettings distortionAnalysisSettings = new DistortionAnalysisSettings();
            distortionAnalysisSettings.CalculateTHD = calculatethd;
            distortionAnalysisSettings.HarmonicsTHD = harmonicsthd;
            distortionAnalysisSettings.CalculateRubAndBuzz = calculaterubandbuzz;
            distortionAnalysisSettings.HarmonicsRubAndBuzz = harmonicsrubandbuzz;

            return distortionAnalysisSettings;
        }
    }
}
