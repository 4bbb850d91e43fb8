/*
 * Finds the PC's ASIO drivers, records them in XML files under a per-user application-data folder,
 * marks one device as selected and builds its channel lists, and reads and writes the engine
 * settings file. Each public method here first builds the same folder path from the executing
 * assembly's company, name and version, then takes that path's parent, so all versions share the
 * same files. That folder must already exist. DetectDevices writes Detected Devices.xml, which
 * SelectDevice and GetDetectedDevices read back, so detection has to run before either of them.
 * Most failures return null and leave text in ErrorMessage instead of throwing. The class also
 * declares the events the engine raises for progress and results, each fired through its own
 * protected virtual raiser.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using System.Collections;
using System.Threading;


using System.Numerics;

using NAudio.Wave;
using NAudio.Wave.Asio;

using SignalProcessing.Library;

using MathNet;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

using HDF.PInvoke;
using Hdf5DotNetTools;



namespace PriraTo
{
    /// <summary>
    /// Engine Class that defines the EA Engine API.
    /// </summary>
    public partial class Engine : IDisposable
    {
        #region Private Fields


        // Installation Directory ********

        private string installDir;


        // Application Settings


        private ApplicationSettings applicationSettings;



        // Devices ***********


        private string DAQError;

        /// <summary>
        /// DetectDevices and SelectDevicePrivate each declare a local list also named Devices that
        /// shadows this field, so the lists they build are not stored here.
        /// </summary>
        private List<Device> Devices;   // List of Input and Output Devices



        private AsioOut asioOut;
        private AsioDriver driver;
        private AsioDriverExt driverExt;


        /// <summary>
        /// GetSelectedDeviceCapabilities returns a freshly read object and neither reads nor
        /// assigns this field.
        /// </summary>
        private DeviceCapabilities deviceCapabilities;
       

        /// <summary>
        /// SelectDevicePrivate builds local InputChannels and OutputChannels lists that shadow
        /// these fields. Its channel lists go to XML files, not into these fields.
        /// </summary>
        private List<InputChannel> InputChannels; 
        private List<OutputChannel> OutputChannels;


        private int SelectedDeviceIndex;
        /// <summary>
        /// Set by SelectDevicePrivate to the ASIO driver name of the chosen device. That method
        /// also has a local Device variable with the same name, so the assignment there goes
        /// through this.
        /// </summary>
        private string SelectedDevice;



        // Calibration Settings ************

        private CalibrationSettings calibrationSettings;

        // Output Calibration Settings ************

        private OutputCalibrationSettings outputCalibrationSettings;

        // Equalization Settings ************

        private EqualizationSettings equalizationSettings;



            
        // Engine Test Settings


        private TimeDataRecordingSettings timeDataRecordingSettings;

        private RandomNoiseTestSettings randomNoiseTestSettings;

        private SweptSineTestSettings sweptSineTestSettings;

        private StepSineTestSettings stepSineTestSettings;

        private WaveformStreamingTestSettings waveformStreamingTestSettings;



        // Signal Processing ************


        #region Signal Processing


        // Calibration

        private NISOFFTProcessing calibrationProcessing;

        // Output Calibration

        private NISOFFTProcessing outputCalibrationProcessing;

        // Equalization

        private MultiSIMOFFTProcessing equalizationProcessing;

        // Random Noise Test
            
        private MultiSIMOFFTProcessing randomnoiseFFTProcessing;
        private CPBProcessing randomnoiseCPBProcessing;
        private CPBSynthesisProcessing randomnoiseCPBSynthesisProcessing;


        // Swept Sine Test

        private MultiSIMOFFTProcessing sweptsineFFTProcessing;
        private CPBProcessing sweptsineCPBProcessing;
        private CPBSynthesisProcessing sweptsineCPBSynthesisProcessing;


        // Waveform Streaming Test


        private MultiSIMOFFTProcessing waveformstreamingFFTProcessing;
        private CPBProcessing waveformstreamingCPBProcessing;
        private CPBSynthesisProcessing waveformstreamingCPBSynthesisProcessing;



        #endregion


        #endregion

        #region Public Fields

        /// <summary>
        /// Error message string. 
        /// Used for capturing the last error that occured in the Engine.
        /// </summary>
        public string ErrorMessage;

        #endregion


        #region Private Fields

        // Threads **************


        private Thread processDataThread;
        private bool processDataThreadRunning;


        // Buffers **************


        private float[] dataIn;


        private double[,] timeSignalIn;
        private float[] timeSignalInFloat;

        private MultiplexingWaveProvider multiplexingWaveProvider;

        private IWaveProvider[] waveProviderGen;


        private float[] interleavedSamplesIn;

        private CircularBuffer<float[]> circularBufferIn;


        //  Data Writers ****************


        private WaveFileWriter _writerIn;


        // Data Reader ***************


        /// <summary>
        /// Wave file reader for loading a pre-existing file.
        /// </summary>
        private WaveFileReader waveFileReaderGen;

        /// <summary>
        /// Wave file writer for recording generated input data and responses to a file.
        /// </summary>

        private WaveFileWriter recordingWriterIn;


        // Status

        private bool recording;


        // HDF5 Data Writer *************


        private long h5fileId;
        /// <summary>
        /// HDF.PInvoke represents HDF5 object identifiers (hid_t) as 64-bit integers, which is why
        /// these handles are long.
        /// </summary>
        private long h5datagroupId;
        private long h5datasetId;
        private long h5spaceId;
        private long h5propId;


        private int rank;



        /// <summary>
        /// HDF.PInvoke maps HDF5 dimension sizes (hsize_t) to ulong, so each array holds one size
        /// per dimension of the dataset, up to rank entries.
        /// </summary>
        private ulong[] currentDims;
        private ulong[] maxDims;



        // Data

        private string userAppDataPath;

        private string activeInputsString;
        private string activeOutputsString;

        private IDictionary<int, string> activeInputs;
        private IDictionary<int, string> activeOutputs;

        private List<ActiveChannel> activeChannels;
        private List<CrossChannel> crossChannels;


        private int totalAverages;


        private Vector<double> calibSignal;
        private int calibIdx = 0;
        private int calibRatio;

        private Matrix<float> recdata;


        /// <summary>
        /// These are static, so the trigger flag, channel and level are shared by every Engine
        /// instance in the process rather than held per instance.
        /// </summary>
        private static bool triggered = false;
        private static int triggerchan;
        private static double triggerlevel;


        #endregion

        #region Public Properties


        /// <summary>
        /// List of cross channel information
        /// </summary>
        public List<CrossChannel> CrossChannels
        {
            get
            {
                // Returns the field's list reference itself, so callers see later changes to it
                // and can alter its contents. It is null until something assigns the field.
                return crossChannels;
            }
        }


        #endregion


        #region Events and Delegates

        /// <summary>
        /// Event for feedback needed by the GUI, for example to change the GUI or inform the user of an update or error.
        /// </summary>
        public event FeedbackEventHandler Feedback;
        /// <summary>
        /// The raisers are protected virtual, so a derived class can override one to change or
        /// suppress a notification before subscribers see it.
        /// </summary>
        protected virtual void OnFeedback(string messageType, string message)
        {
            // The delegate is copied to a local before the null check. A handler removed on
            // another thread between the check and the call therefore cannot leave a null to
            // invoke. With no subscribers, nothing happens.
            FeedbackEventHandler handler = Feedback;
            if (handler != null) handler(this, new FeedbackdArgs(messageType, message));
        }

        /// <summary>
        /// Event for updating the current time and total time of a test.
        /// </summary>
        public event TimeUpdatedEventHandler TimeUpdated;
        protected virtual void OnTimeUpdated(string currentMessage, double currentTime, double duration)
        {
            TimeUpdatedEventHandler handler = TimeUpdated;
            // Handlers run synchronously on whatever thread calls this raiser, so a slow handler
            // delays that caller.
            if (handler != null) handler(this, new TimeUpdatedArgs(currentMessage, currentTime, duration));
        }


        /// <summary>
        /// Event for updating the current frequency step and total steps of a step sine test.
        /// </summary>
        public event FrequencyUpdatedEventHandler FrequencyUpdated;
        protected virtual void OnFrequencyUpdated(double currentFrequency, int currentStep, int totalSteps)
        {
            FrequencyUpdatedEventHandler handler = FrequencyUpdated;
            // The step numbers are passed through as given. Nothing here checks that currentStep
            // stays within totalSteps.
            if (handler != null) handler(this, new FrequencyUpdatedArgs(currentFrequency, currentStep, totalSteps));
        }


        /// <summary>
        /// Event for updating the current average and total averages.
        /// </summary>
        public event AverageUpdatedEventHandler AverageUpdated;
        protected virtual void OnAverageUpdated(int currentAverage, int totalAverages)
        {
            AverageUpdatedEventHandler handler = AverageUpdated;
            if (handler != null) handler(this, new AverageUpdatedArgs(currentAverage, totalAverages));
        }


        /// <summary>
        /// Event for updating the test results. An example is the frequency response for a step sine test.
        /// </summary>
        public event TestResultsAvailableEventHandler TestResultsAvailable;
        protected virtual void OnTestResultsAvailable(double[] frequencyAxis, double[,] autoSpectrum, Complex[,] crossSpectrum,
                                                      Complex[,] phaseAssignedSpectrum, Complex[,] frf, double[,] coherence)
        {
            TestResultsAvailableEventHandler handler = TestResultsAvailable;
            // All six arrays are passed by reference. If the engine later writes into the same
            // arrays, a handler that kept them sees those changes.
            if (handler != null) handler(this, new TestResultsAvailableArgs(frequencyAxis, autoSpectrum, crossSpectrum, phaseAssignedSpectrum, frf, coherence));
        }


        /// <summary>
        /// Event for updating the recorded time data.
        /// </summary>
        public event TimeDataRecordedEventHandler TimeDataRecorded;
        protected virtual void OnTimeDataRecorded(float[,] currentTimeBlocks)
        {
            TimeDataRecordedEventHandler handler = TimeDataRecorded;
            // The two-dimensional block goes to subscribers as the same array instance, with no
            // copy made in this raiser.
            if (handler != null) handler(this, new TimeDataRecordedArgs(currentTimeBlocks));
        }


        /// <summary>
        /// Event for updating the results of the calibration measurement
        /// </summary>
        public event CalibrationResultsUpdatedEventHandler CalibrationResultsUpdated;
        protected virtual void OnCalibrationResultsUpdated(int currentAverageNumber, int totalAverages, double currentTimeElapsed, 
                                                           double[] currentTimeAxis, double[] currentFrequencyAxis,
                                                           double[] currentTimeBlock, double[] currentResponseAutoSpectrum)
        {
            CalibrationResultsUpdatedEventHandler handler = CalibrationResultsUpdated;
            // Both CalibrationResultsUpdated overloads feed the same event. The shorter overload
            // supplies no arrays to its args, so handlers cannot assume time or spectrum data is
            // present.
            if (handler != null) handler(this, new CalibrationResultsUpdatedArgs(currentAverageNumber, totalAverages, currentTimeElapsed,
                                                                                 currentTimeAxis, currentFrequencyAxis, currentTimeBlock, currentResponseAutoSpectrum));
        }

        /// <summary>
        /// Progress-only overload: the args are built from the average count, the total and the
        /// elapsed time alone.
        /// </summary>
        protected virtual void OnCalibrationResultsUpdated(int currentAverageNumber, int totalAverages, double currentTimeElapsed)
        {
            CalibrationResultsUpdatedEventHandler handler = CalibrationResultsUpdated;
            if (handler != null) handler(this, new CalibrationResultsUpdatedArgs(currentAverageNumber, totalAverages, currentTimeElapsed));
        }


        /// <summary>
        /// Event for updating the results of the FFT processing
        /// </summary>
        public event MultiSIMOFFTProcessingResultsUpdatedEventHandler MultiSIMOFFTProcessingResultsUpdated;
        protected virtual void OnMultiSIMOFFTProcessingResultsUpdated(int currentAverageNumber, int totalAverages, double currentTimeElapsed, double currentTimeStart,
                                                                      double[] currentTimeAxis, double[] currentFrequencyAxis,
                                                                      double[,] currentTimeBlock, double[,] currentAutoSpectrum, 
                                                                      Complex[,] currentResponseCrossSpectrum, Complex[,] currentReferenceCrossSpectrum,
                                                                      Complex[,] currentResponsePhaseAssignedSpectrum,
                                                                      Complex[,] currentFrf, double[,] currentCoherence)
        {
            MultiSIMOFFTProcessingResultsUpdatedEventHandler handler = MultiSIMOFFTProcessingResultsUpdated;
            // The thirteen values reach the args constructor in the same order as the parameters,
            // so adding or reordering a parameter means changing both lists together.
            if (handler != null) handler(this, new MultiSIMOFFTProcessingResultsUpdatedArgs(currentAverageNumber, totalAverages, currentTimeElapsed, currentTimeStart,
                                                                                            currentTimeAxis, currentFrequencyAxis, currentTimeBlock, currentAutoSpectrum,
                                                                                            currentResponseCrossSpectrum, currentReferenceCrossSpectrum, 
                                                                                            currentResponsePhaseAssignedSpectrum, currentFrf, currentCoherence));
        }


        /// <summary>
        /// Event for updating the results of the harmonic estimator
        /// </summary>

        public event HarmonicEstimatorProcessingResultsUpdatedEventHandler HarmonicEstimatorProcessingResultsUpdated;
        protected virtual void OnHarmonicEstimatorProcessingResultsUpdated(Double[] currentFrequencyAxis, Complex[,] currentSpectrum)
        {
            HarmonicEstimatorProcessingResultsUpdatedEventHandler handler = HarmonicEstimatorProcessingResultsUpdated;
            // The frequency axis and the complex spectrum are forwarded as the same array
            // references the caller holds.
            if (handler != null) handler(this, new HarmonicEstimatorProcessingResultsUpdatedArgs(currentFrequencyAxis, currentSpectrum));
        }



        /// <summary>
        /// Event for updating the results of the CPB processing
        /// </summary>

        public event CPBProcessingResultsUpdatedEventHandler CPBProcessingResultsUpdated;
        protected virtual void OnCPBProcessingResultsUpdated(int currentAverageNumber, int totalAverages, double currentTimeElapsed, double currentTimeStart, 
                                                             double[] currentFrequencyAxis, double[,] currentResponseCPBSpectrum)
        {
            CPBProcessingResultsUpdatedEventHandler handler = CPBProcessingResultsUpdated;
            // The CPB spectrum is two-dimensional, and it is passed together with its frequency
            // axis and the averaging progress.
            if (handler != null) handler(this, new CPBProcessingResultsUpdatedArgs(currentAverageNumber, totalAverages, currentTimeElapsed, currentTimeStart, 
                                                                                   currentFrequencyAxis, currentResponseCPBSpectrum));
        }


        /// <summary>
        /// Event for updating the results of the CPB Synthesis processing
        /// </summary>

        public event CPBSynthesisProcessingResultsUpdatedEventHandler CPBSynthesisProcessingResultsUpdated;
        protected virtual void OnCPBSynthesisProcessingResultsUpdated(int currentAverageNumber, int totalAverages, double currentTimeElapsed, double currentTimeStart, double[] currentTimeAxis,
                                                                      double[] currentFrequencyAxis, double[,] currentTimeBlock, double[,] currentResAutoSpectrum, double[,] currentResWeightedAutoSpectrum,
                                                                      double[,] currentResCPBAutoSpectrum, double[,] currentResWeightedCPBAutoSpectrum)
        {
            CPBSynthesisProcessingResultsUpdatedEventHandler handler = CPBSynthesisProcessingResultsUpdated;
            // Narrowband and CPB auto spectra, each weighted and unweighted, arrive as four
            // separate arrays alongside the time block.
            if (handler != null) handler(this, new CPBSynthesisProcessingResultsUpdatedArgs(currentAverageNumber, totalAverages, currentTimeElapsed, currentTimeStart, currentTimeAxis,
                                                                                            currentFrequencyAxis, currentTimeBlock, currentResAutoSpectrum, currentResWeightedAutoSpectrum,
                                                                                            currentResCPBAutoSpectrum, currentResWeightedCPBAutoSpectrum));
        }



        #endregion



        #region Constructors

        /// <summary>
        /// Constructor for engine object.
        /// </summary>
        public Engine(string installDir)
        {
            // Only stores the folder path. No driver or file is touched until a method is called,
            // and SelectDevicePrivate later passes this value to ForceSampleRate.
            this.installDir = installDir;
        }

        #endregion


        #region Public Methods


        /// <summary>
        /// Function for disposing of the engine object, cleaning it up and readying it for 
        /// garbage collection.
        /// </summary>
        public void Dispose()
        {
            // GC.SuppressFinalize keeps the runtime from queuing this instance for finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Function to get the EA Engine version number.
        /// </summary>
        /// <returns>Assembly string representing the Engine Version number.</returns>
        public string GetVersion()
        {
            // Get project name (string)
            string assemblyProject = Assembly.GetExecutingAssembly().GetName().Name.Replace('_', ' ');

            // Get project version (string)
            string assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();


            return (assemblyProject + " - Version " + assemblyVersion);
        }


        /// <summary>
        /// Function to detect devices
        /// </summary>
        /// <returns>List of devices</returns>
        public Device[] DetectDevices()
        {
            // Get the parent folder of the versioned %appdata% path


            Assembly assem = Assembly.GetExecutingAssembly();
            // The executing assembly must carry an AssemblyCompanyAttribute, because its Company
            // value becomes one of the folder names below.
            AssemblyCompanyAttribute CompanyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assem, typeof(AssemblyCompanyAttribute));

         

            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath = userAppDataPath + "\\" + CompanyAttr.Company;
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Name.Replace('_', ' ');
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Version.ToString();
            
            DirectoryInfo dInfo = Directory.GetParent(userAppDataPath);
            userAppDataPath = dInfo.FullName;




            // Cleared first so that a message left by an earlier call is not taken as a failure of
            // this one. It is set again only on a failure path.
            ErrorMessage = "";

            // The folder is never created here. If it is absent, the method stops before probing
            // any driver.
            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn\'t exist.";
                return null;
            }



            List<Device> Devices = new List<Device>();


            // Detect Devices

            string[] driverNames = AsioDriver.GetAsioDriverNames();

            // A null driver list and an empty driver list both end with the same error text.
            if (driverNames != null)
            {

                if (driverNames.Length > 0)
                {



                    // Indexes are 1-based and advance once per driver name, whether or not probing
                    // succeeds, so index k pairs with driverNames[k - 1]. SelectDevicePrivate
                    // relies on this when it opens AsioOut(deviceIndex - 1).
                    int index = 1;

                    foreach (string drivername in driverNames)
                    {


                        try
                        {

                            // Constructing AsioOut is the probe. If it throws, the catch below
                            // records an entry marked as not connected instead of skipping it,
                            // which keeps the numbering aligned.
                            AsioOut asioOut = new AsioOut(drivername);


                            // Drivers whose name starts with this prefix get one of two fixed
                            // descriptive names, chosen by output count: exactly 2 outputs picks
                            // the first, any other count the second. All other drivers are listed
                            // under their own driver name.
                            if (drivername.StartsWith("OBLAVEL"))
                            {

                                if (asioOut.DriverOutputChannelCount == 2)
                                {

                                    Devices.Add(new Device(index, "3670-A-082 (Production Test with 8 Input, 2 Output)", drivername));

                                }
                                else
                                {
                                    Devices.Add(new Device(index, "3670-B-088 (Production Test with 8 Input, 8 Output)", drivername));
                                }

                            }
                            else
                            {
                                Devices.Add(new Device(index, drivername, drivername));

                            }

                            index++;

                            // Each probe instance is disposed before the next driver name is
                            // tried.
                            asioOut.Dispose();
                            asioOut = null;
                        }
                        catch
                        {
                            // The driver name is still stored, so the entry keeps its position in
                            // the list and can be matched by driver name later.
                            Devices.Add(new Device(index, "No device is connected to the PC", drivername));

                            index++;
                        }

                    }

                    // Write to XML
                    XmlSerializer s = new XmlSerializer(typeof(List<Device>));

                    // Passing false overwrites the file, so each detection replaces the previous
                    // device list and any selection it recorded.
                    using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Detected Devices.xml", false))
                    {
                        s.Serialize(writer, Devices);
                    }

                    // Returned only after the file is written. A write failure is not caught here,
                    // so it throws out of the method instead of returning a list.
                    return Devices.ToArray();
                }
                else
                {
                    ErrorMessage = "Error: No ASIO driver found on this PC.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Error: No ASIO driver found on this PC.";
                return null;
            }
            
        }


        /// <summary>
        /// Does the work for SelectDevice. It marks entry deviceIndex (1-based) as selected in
        /// Detected Devices.xml, opens the driver at that position to read its channel counts, and
        /// writes or loads the channel XML files. It then stores the driver name and calls
        /// ForceSampleRate. Each failure returns null with ErrorMessage set.
        /// </summary>
        private Device SelectDevicePrivate(int deviceIndex, bool overWriteChannels)
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute CompanyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assem, typeof(AssemblyCompanyAttribute));



            // Same derivation as in DetectDevices, giving the same folder that SelectDevice
            // computed before starting this thread.
            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath = userAppDataPath + "\\" + CompanyAttr.Company;
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Name.Replace('_', ' ');
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Version.ToString();

            DirectoryInfo dInfo = Directory.GetParent(userAppDataPath);
            userAppDataPath = dInfo.FullName;





            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn\'t exist.";
                return null;
            }


            List<Device> Devices = new List<Device>();

            // Placeholder only: every return path either returns null or replaces this with the
            // list entry before returning it.
            Device SelectedDevice = new Device();




            // Requires an earlier DetectDevices call on this machine. Without the file, the method
            // ends in the else branch at the bottom.
            if (File.Exists(userAppDataPath + "\\Detected Devices.xml"))
            {


                try
                {
                    // Load Detected Devices XML file

                    XmlSerializer s = new XmlSerializer(typeof(List<Device>));

                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Detected Devices.xml"))
                    {
                        // A file whose content is not a serialized device list makes Deserialize
                        // throw, and the catch reports that as corruption.
                        Devices = (s.Deserialize(reader) as List<Device>);
                    }
                }
                catch
                {
                    ErrorMessage = "Error: " + "Detected Devices.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }

                try
                {
                    // deviceIndex is 1-based. A value of 0, a negative value or one past the end
                    // lands in the catch below as an unknown index, not as an exception to the
                    // caller. Only this device stays selected.
                    Devices.ForEach(x => x.Selected = false);
                    Devices[deviceIndex - 1].Selected = true;
                }
                catch
                {
                    ErrorMessage = "Error: " + "Device with index " + deviceIndex + " doesn\'t exist.";
                    return null;
                }




                // Write to XML
                XmlSerializer xmls = new XmlSerializer(typeof(List<Device>));

                // The new selection is written before the driver is opened. If the driver check or
                // channel probe below fails, the file still records this device as selected.
                using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Detected Devices.xml", false))
                {
                    xmls.Serialize(writer, Devices);
                }


                // The same index already resolved in the try above, so this lookup stays in range.
                SelectedDevice = Devices[deviceIndex - 1];




                // Check if selected device has input and output channels



                List<InputChannel> InputChannels = new List<InputChannel>();
                List<OutputChannel> OutputChannels = new List<OutputChannel>();




                try
                {

                    // Opens the driver by its position in the system's ASIO driver list, not by
                    // the name stored in the XML. It picks the intended driver only while the
                    // driver order matches the order at detection.
                    AsioOut asioOut = new AsioOut(deviceIndex - 1);



                    // Only drivers whose name has this prefix are accepted. Any other driver is
                    // disposed and rejected here, even though DetectDevices lists it.
                    if (!asioOut.DriverName.StartsWith("OBLAVEL"))
                    {

                        asioOut.Dispose();
                        asioOut = null;

                        ErrorMessage = "Error: Selected device is not allowed.";
                        return null;

                    }



                    // Get Input and Output Channels


                    for (int i = 0; i < asioOut.DriverInputChannelCount; i++)
                    {
                        // Channel numbers are 1-based: a driver with 8 inputs and 2 outputs yields
                        // input channels 1 to 8 and output channels 1 to 2.
                        InputChannels.Add(new InputChannel(i + 1));

                    }

                    for (int i = 0; i < asioOut.DriverOutputChannelCount; i++)
                    {
                        OutputChannels.Add(new OutputChannel(i + 1));

                    }

                    asioOut.Dispose();
                    asioOut = null;

                }
                catch (Exception ex)
                {

                    // Any failure while opening the driver or reading its counts becomes this
                    // message, carrying the exception text.
                    ErrorMessage = "Error: " + ex.Message + ".";
                    return null;

                }






                // Check the overWriteChannels flag

                if (!overWriteChannels)
                {

                    // Without overwriting, an existing readable channel file is loaded and left as
                    // it is. The driver-derived list is written only when the file is missing or
                    // cannot be read, so a readable file with different channel counts stays in
                    // place.
                    if (!File.Exists(userAppDataPath + "\\Input Channels.xml"))
                    {

                        // Write to XML
                        XmlSerializer xmli = new XmlSerializer(typeof(List<InputChannel>));

                        using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                        {
                            xmli.Serialize(writer, InputChannels);
                        }

                    }
                    else
                    {

                        try
                        {

                            XmlSerializer sx = new XmlSerializer(typeof(List<InputChannel>));

                            using (StreamReader reader = new StreamReader(userAppDataPath + "\\Input Channels.xml"))
                            {
                                // A successful read replaces the driver-derived list with the
                                // file's contents.
                                InputChannels = (sx.Deserialize(reader) as List<InputChannel>);
                            }



                        }
                        catch
                        {

                            // Write to XML
                            XmlSerializer xmli = new XmlSerializer(typeof(List<InputChannel>));

                            // An unreadable channel file is replaced with the fresh list instead
                            // of being reported, unlike an unreadable Detected Devices.xml.
                            using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                            {
                                xmli.Serialize(writer, InputChannels);
                            }

                        }

                    }

                    // Output channels follow the same rules as inputs, independently of them, so
                    // one file can be regenerated while the other is kept.
                    if (!File.Exists(userAppDataPath + "\\Output Channels.xml"))
                    {
                        // Write to XML
                        XmlSerializer xmlo = new XmlSerializer(typeof(List<OutputChannel>));

                        using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                        {
                            xmlo.Serialize(writer, OutputChannels);
                        }



                    }
                    else
                    {

                        try
                        {

                            XmlSerializer sx = new XmlSerializer(typeof(List<OutputChannel>));

                            using (StreamReader reader = new StreamReader(userAppDataPath + "\\Output Channels.xml"))
                            {
                                OutputChannels = (sx.Deserialize(reader) as List<OutputChannel>);
                            }


                        }
                        catch
                        {

                            // Write to XML
                            XmlSerializer xmlo = new XmlSerializer(typeof(List<OutputChannel>));

                            using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                            {
                                xmlo.Serialize(writer, OutputChannels);
                            }

                        }

                    }



                }
                else
                {
                    // Write to Input Channels XML
                    XmlSerializer xmli = new XmlSerializer(typeof(List<InputChannel>));

                    // With overwriting, both files are replaced by the lists just built from the
                    // driver's channel counts, whatever they held before.
                    using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                    {
                        xmli.Serialize(writer, InputChannels);
                    }




                    // Write to Output Channels XML
                    XmlSerializer xmlo = new XmlSerializer(typeof(List<OutputChannel>));

                    using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                    {
                        xmlo.Serialize(writer, OutputChannels);
                    }

                }







                // The 001 program writes Selected Device Capabilities.xml for the selected device.
                this.SelectedDevice = SelectedDevice.ASIODriverName;
                ForceSampleRate(installDir);
                return SelectedDevice;
            }
            else
            {
                // This missing-file message has no "Error: " prefix, unlike the other failures
                // here. The missing-file messages in the other methods of this class follow the
                // same form.
                ErrorMessage = "Detected Devices.xml doesn\'t exist in " + userAppDataPath + ".";
                return null;
            }

        }


        /// <summary>
        /// Function to select a device
        /// </summary>
        /// <returns>Selected device</returns>
        public Device SelectDevice(int deviceindex, bool overwritechannels)
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute CompanyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assem, typeof(AssemblyCompanyAttribute));
         
            // Sets the userAppDataPath field before the worker thread starts. SelectDevicePrivate
            // recomputes the same value on that thread.
            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath = userAppDataPath + "\\" + CompanyAttr.Company;
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Name.Replace('_', ' ');
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Version.ToString();

            DirectoryInfo dInfo = Directory.GetParent(userAppDataPath);
            userAppDataPath = dInfo.FullName;



            // Written by the worker thread through the lambda's captured variable. It stays null
            // when selection fails.
            Device retDevice = null;

            Thread Device_Thread = new Thread(() => { retDevice = SelectDevicePrivate(deviceindex, overwritechannels);} );

            // ASIO drivers are loaded as COM objects, and running the selection on its own thread
            // gives them a single-threaded apartment whatever the caller's apartment is.
            Device_Thread.SetApartmentState(ApartmentState.STA);

            Device_Thread.Start();
            // Join blocks the caller until selection finishes. The method is therefore
            // synchronous, and retDevice is read only after the worker has written it.
            Device_Thread.Join();


            return retDevice;
        }

        /// <summary>
        /// Function to return capabilities of the selected device
        /// </summary>
        /// <returns>Device capabilities of selected device</returns>
        public DeviceCapabilities GetSelectedDeviceCapabilities()
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute CompanyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assem, typeof(AssemblyCompanyAttribute));




            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath = userAppDataPath + "\\" + CompanyAttr.Company;
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Name.Replace('_', ' ');
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Version.ToString();

            DirectoryInfo dInfo = Directory.GetParent(userAppDataPath);
            userAppDataPath = dInfo.FullName;







            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn\'t exist.";
                return null;
            }


            // Returned only when deserialization succeeds. Every failure path returns null instead
            // of this empty object.
            DeviceCapabilities dCaps = new DeviceCapabilities();

            if (File.Exists(userAppDataPath + "\\Selected Device Capabilities.xml"))
            {

                try
                {

                    XmlSerializer sdCaps = new XmlSerializer(typeof(DeviceCapabilities));

                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Selected Device Capabilities.xml"))
                    {
                        // Any read or format failure is reported as corruption in ErrorMessage
                        // rather than passed on as an exception.
                        dCaps = (sdCaps.Deserialize(reader) as DeviceCapabilities);
                    }

                    return dCaps;


                }
                catch
                {
                    ErrorMessage = "Error: " + "Selected Device Capabilities.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Selected Device Capabilities.xml doesn\'t exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// Function to get the detected devices from XML
        /// </summary>
        /// <returns>List of Device</returns>
        public Device[] GetDetectedDevices()
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute CompanyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assem, typeof(AssemblyCompanyAttribute));



            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath = userAppDataPath + "\\" + CompanyAttr.Company;
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Name.Replace('_', ' ');
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Version.ToString();

            DirectoryInfo dInfo = Directory.GetParent(userAppDataPath);
            userAppDataPath = dInfo.FullName;








            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn\'t exist.";
                return null;
            }


            List<Device> Devices = new List<Device>();

            // Only reads the file written by DetectDevices or SelectDevicePrivate and opens no
            // ASIO driver. The list can be out of date if drivers changed after detection, and its
            // Selected flags reflect the last selection that got far enough to rewrite the file.
            if (File.Exists(userAppDataPath + "\\Detected Devices.xml"))
            {
                try
                {
                    XmlSerializer s = new XmlSerializer(typeof(List<Device>));

                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Detected Devices.xml"))
                    {
                        Devices = (s.Deserialize(reader) as List<Device>);
                    }


                    return Devices.ToArray();


                }
                catch
                {
                    ErrorMessage = "Error: " + "Detected Devices.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Detected Devices.xml doesn\'t exist in " + userAppDataPath + ".";
                return null;
            }

        }
        


        /// <summary>
        /// Function to set the Engine settings.
        /// </summary>
        /// <param name="datafolder">Data folder string.</param>
        /// <param name="settlingtime">Settling time double.</param>
        /// <param name="integratedifferentiate">Integrate/Differentiate integer. 0 for Acceleration, 1 for Velocity, 2 for Displacement.</param>
        /// <param name="calibrationthreshold">Calibration threshold double.</param>
        /// <returns>Returns the ApplicationSettings object.</returns>
        /// <remarks>
        /// Default values:
        /// * settlingTime = 0.00
        /// * integrateDifferentiate = 0 (Acceleration)
        /// * calibrationThreshold = 0.001
        /// </remarks>
        public ApplicationSettings SetEngineSettings(string datafolder, double settlingtime = 0.0, int integratedifferentiate = 0, double calibrationthreshold = 0.001)
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute CompanyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assem, typeof(AssemblyCompanyAttribute));




            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath = userAppDataPath + "\\" + CompanyAttr.Company;
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Name.Replace('_', ' ');
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Version.ToString();

            DirectoryInfo dInfo = Directory.GetParent(userAppDataPath);
            userAppDataPath = dInfo.FullName;






            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn\'t exist.";
                return null;
            }


            // Discarded once the file loads. It never reaches the caller, because a missing file
            // returns null.
            ApplicationSettings applicationSettings = new ApplicationSettings();

            // This overload only updates an existing file. Without Engine Settings.xml it creates
            // nothing and returns null, while the other overload creates the file.
            if (File.Exists(userAppDataPath + "\\Engine Settings.xml"))
            {

                try
                {
                    XmlSerializer s = new XmlSerializer(typeof(ApplicationSettings));

                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Engine Settings.xml"))
                    {
                        applicationSettings = (s.Deserialize(reader) as ApplicationSettings);
                    }



                    // Change values

                    applicationSettings.DataFolder = datafolder;
                    // Only these four values change, and every other property keeps what the file
                    // held. Example: passing only datafolder stores SettlingTime 0.0,
                    // IntegrateDifferentiate 0 and CalibrationThreshold 0.001, replacing any
                    // values stored earlier.
                    applicationSettings.SettlingTime = settlingtime;
                
                    applicationSettings.IntegrateDifferentiate = integratedifferentiate;
                    applicationSettings.CalibrationThreshold = calibrationthreshold;


                    // Write to XML
                    s = new XmlSerializer(typeof(ApplicationSettings));

                    // The rewrite sits inside the same try, so a failed write is also reported
                    // with the corruption message.
                    using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Engine Settings.xml", false))
                    {
                        s.Serialize(writer, applicationSettings);
                    }



                    // Returns the local object. The applicationSettings field is not updated.
                    return applicationSettings;

                }
                catch
                {
                    ErrorMessage = "Error: " + "Engine Settings.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Engine Settings.xml doesn\'t exist in " + userAppDataPath + ".";
                return null;
            }
        }

        /// <summary>
        /// Function to set the Engine settings.
        /// </summary>
        /// <param name="applicationSettings">ApplicationSettings object.</param>
        /// <returns>Returns nothing.</returns>
        public void SetEngineSettings(ApplicationSettings applicationSettings)
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute CompanyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assem, typeof(AssemblyCompanyAttribute));




            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath = userAppDataPath + "\\" + CompanyAttr.Company;
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Name.Replace('_', ' ');
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Version.ToString();

            DirectoryInfo dInfo = Directory.GetParent(userAppDataPath);
            userAppDataPath = dInfo.FullName;






            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn\'t exist.";
                return;
            }




            // Write to XML
            XmlSerializer s = new XmlSerializer(typeof(ApplicationSettings));

            // Writes the whole object, creating the file if it is absent and replacing it
            // otherwise. There is no try/catch here, so an I/O or serialization failure reaches
            // the caller as an exception instead of appearing in ErrorMessage.
            using (TextWriter writer = new StreamWriter(userAppDataPath + "\\Engine Settings.xml", false))
            {
                s.Serialize(writer, applicationSettings);
            }



        }

        /// <summary>
        /// Function to get the Engine settings
        /// </summary>
        /// <returns>The ApplicationSettings object, or null if it could not be loaded.</returns>
        public ApplicationSettings GetEngineSettings()
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute CompanyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assem, typeof(AssemblyCompanyAttribute));




            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath = userAppDataPath + "\\" + CompanyAttr.Company;
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Name.Replace('_', ' ');
            userAppDataPath = userAppDataPath + "\\" + assem.GetName().Version.ToString();

            DirectoryInfo dInfo = Directory.GetParent(userAppDataPath);
            userAppDataPath = dInfo.FullName;





            ErrorMessage = "";

            if (!Directory.Exists(userAppDataPath))
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn\'t exist.";
                return null;
            }


            ApplicationSettings applicationSettings = new ApplicationSettings();

            if (File.Exists(userAppDataPath + "\\Engine Settings.xml"))
            {

                try
                {
                    XmlSerializer s = new XmlSerializer(typeof(ApplicationSettings));

                    using (StreamReader reader = new StreamReader(userAppDataPath + "\\Engine Settings.xml"))
                    {
                        applicationSettings = (s.Deserialize(reader) as ApplicationSettings);
                    }



                    // Returns whatever the file holds, without checking any values. The
                    // applicationSettings field is left unchanged.
                    return applicationSettings;

                }
                catch
                {
                    ErrorMessage = "Error: " + "Engine Settings.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Engine Settings.xml doesn\'t exist in " + userAppDataPath + ".";
                return null;
            }
        }


        #endregion
    }
}
