/*
 * Holds the shared state of the Program class as private static fields. This covers audio device
 * and ASIO driver handles, settings and processing objects for each test type, sample buffers,
 * wave file readers and writers, HDF5 identifiers, channel maps, calibration values and trigger
 * values. Because every field is static, all parts of the partial class read and write one shared
 * copy for the life of the process. Fields without an initializer start at their type defaults of
 * null, zero or false.
 */
using System.Windows.Forms;
using MathNet.Numerics.LinearAlgebra;
using NAudio.Wave;
using NAudio.Wave.Asio;
using SignalProcessing;
using SignalProcessing.Library;

namespace PriraTo
{
    partial class Program
    {
        private static ApplicationSettings applicationSettings;
        /// <summary>
        /// Starts as an empty string rather than null, so it can be read or concatenated before
        /// anything assigns it.
        /// </summary>
        private static string DAQError = "";
        private static System.Collections.Generic.List<Device> Devices;
        private static AsioOut asioOut;
        private static AsioDriver driver;
        private static AsioDriverExt driverExt;
        private static DeviceCapabilities deviceCapabilities;
        private static System.Collections.Generic.List<InputChannel> InputChannels;
        private static System.Collections.Generic.List<OutputChannel> OutputChannels;
        private static int SelectedDeviceIndex;
        private static string SelectedDevice;
        private static CalibrationSettings calibrationSettings;
        private static OutputCalibrationSettings outputCalibrationSettings;
        private static EqualizationSettings equalizationSettings;
        private static TimeDataRecordingSettings timeDataRecordingSettings;
        private static RandomNoiseTestSettings randomNoiseTestSettings;
        private static SweptSineTestSettings sweptSineTestSettings;
        private static StepSineTestSettings stepSineTestSettings;
        private static WaveformStreamingTestSettings waveformStreamingTestSettings;
        private static NISOFFTProcessing calibrationProcessing;
        private static NISOFFTProcessing outputCalibrationProcessing;
        private static MultiSIMOFFTProcessing equalizationProcessing;
        private static MultiSIMOFFTProcessing randomnoiseFFTProcessing;
        private static CPBProcessing randomnoiseCPBProcessing;
        private static CPBSynthesisProcessing randomnoiseCPBSynthesisProcessing;
        private static MultiSIMOFFTProcessing sweptsineFFTProcessing;
        private static CPBProcessing sweptsineCPBProcessing;
        private static CPBSynthesisProcessing sweptsineCPBSynthesisProcessing;
        private static MultiSIMOFFTProcessing waveformstreamingFFTProcessing;
        private static CPBProcessing waveformstreamingCPBProcessing;
        private static CPBSynthesisProcessing waveformstreamingCPBSynthesisProcessing;
        private static System.Threading.Thread processDataThread;
        private static bool processDataThreadRunning;
        private static float[] dataIn;
        private static double[,] timeSignalIn;
        private static float[] timeSignalInFloat;
        private static MultiplexingWaveProvider multiplexingWaveProvider;
        private static IWaveProvider[] waveProviderGen;
        private static float[] interleavedSamplesIn;
        /// <summary>
        /// Each element of this buffer is a whole float array, so one slot holds a block of samples
        /// rather than a single sample.
        /// </summary>
        private static CircularBuffer<float[]> circularBufferIn;
        private static WaveFileWriter _writerIn; // wav audio file readers and writers
        /// <summary>
        /// Set explicitly to null, which is the same as the default for a reference field.
        /// </summary>
        private static WaveFileReader waveFileReaderGen = null;
        private static WaveFileWriter recordingWriterIn = null;
        private static WaveFormat recordingWaveFormatIn;
        private static string recordingFilenameIn;
        private static bool recording = false;

        // Variables for HDF5 input saving
        private static long h5fileId;
        /// <summary>
        /// HDF5 identifiers are kept as 64-bit long values and start at zero until assigned.
        /// </summary>
        private static long h5datagroupId;
        private static long h5datasetId;
        private static long h5spaceId;
        private static long h5propId;
        private static int rank;   /* Rank of the dataset */
        /// <summary>
        /// Both this array and maxDims have exactly two entries, so the dataset they describe can
        /// have at most two dimensions. Each entry starts at zero.
        /// </summary>
        private static ulong[] currentDims = new ulong[2]; /* current Dimension sizes of the dataset */
        private static ulong[] maxDims = new ulong[2];     /* maximum Dimension sizes of the dataset */
 
        /// <summary>
        /// Starts true, unlike the other flags in this class, which start false.
        /// </summary>
        private static bool firstTime = true;

        private static string userAppDataPath;

        private static string activeInputsString;
        private static string activeOutputsString;
        /// <summary>
        /// Maps an integer key to a string name. The dictionary stays null until a dictionary
        /// instance is assigned.
        /// </summary>
        private static System.Collections.Generic.IDictionary<int, string> activeInputs;
        private static System.Collections.Generic.IDictionary<int, string> activeOutputs;

        private static System.Collections.Generic.List<ActiveChannel> activeChannels;

        private static System.Collections.Generic.List<CrossChannel> crossChannels;

        private static Vector<double> calibSignal;
        /// <summary>
        /// The calibration read position starts at index 0.
        /// </summary>
        private static int calibIdx = 0;
        /// <summary>
        /// Starts at 1 rather than the default 0, so the ratio holds a non-zero value before any
        /// assignment.
        /// </summary>
        private static int calibRatio = 1;

        // Variables for trigger
        private static bool triggered = false;
        private static int triggerchan = 0;
        private static double triggerlevel = 0;
    }
}
