/*
 * Runs a complete swept-sine test. It checks that all active sweep outputs share one set of sweep
 * settings, has the generator files built, and plays them through the ASIO device while inputs are
 * recorded, waiting for the test length plus buffer and latency margins. The recorded inputs and
 * the generated outputs are then trimmed on disk for settling time and device latencies,
 * optionally aligned per input by a measured latency, and merged into one wave file with output
 * columns before input columns. That file is analysed in one of five modes, and the results are
 * saved as XML, CSV or MATLAB files using shared Program fields throughout.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Complex;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Single;
using MathNet.Numerics.LinearAlgebra.Double.Solvers;
using System.Management;
using SignalProcessing.Library;
using LibUsbDotNet;
using HDF.PInvoke;
using Complex = System.Numerics.Complex;

namespace PriraTo
{
    internal partial class Program
    {
        #region "Defs"

        /// <summary>
        /// Returns early, after printing a message, in any of these cases: the active sweep outputs
        /// disagree on their sweep settings, an EQ file is missing, a generated signal peaks above
        /// the output range, or the data is too short to settle the CPB filters. Changes already
        /// made to OutputChannels before such a return stay in place, namely the new SweepTime and
        /// the IsActive flags switched off. The analysis step edits sweptSineTestSettings and
        /// writes it back to the settings XML file, so the caller's object is changed as well.
        /// </summary>
        private static void SweptSineTest(SweptSineTestSettings sweptSineTestSettings)
        {

        #endregion defs


        #region "Sweep sine"

            //---------------------------------------------------------------
            //Sweep sine
            
            //SINE SWEEP - BEGIN

            //Search for saved sweep sine settings
            SweepSineSettings sweepSineSettingsTemp = new SweepSineSettings();
            // Stays false until the first active sweep output has been copied into
            // sweepSineSettingsTemp. Every later active sweep output is then compared field by
            // field against that copy rather than against its neighbour.
            var sineSettingsFilled = false;
            // Walks the output channels once, in list order. Active sweep outputs are given the
            // requested duration and checked for consistency. Any output whose signal is not a
            // sweep is switched off, so only sweep outputs take part in playback, result arrays
            // and lookups later on.
            foreach (var item in OutputChannels)

            {

                // Only sweep outputs reach the consistency check. A sweep output that is already
                // inactive is neither checked nor changed, and it keeps whatever sweep time it
                // had.
                if (item.SignalType == GeneratorSignalType.Sweep)

                {

                    // An inactive sweep output falls through without changes. It is also skipped
                    // later wherever results are built from outputs that are both active and
                    // sweeps.
                    if (item.IsActive == true)
                    {

                        // The test duration overwrites each active sweep output's own sweep time
                        // before the copy and the comparison. Sweep time therefore always matches
                        // between outputs and can never be the field that cancels the test.
                        item.SweepSine.SweepTime = sweptSineTestSettings.Duration;

                        // The first active sweep output in list order becomes the reference copy.
                        // Its settings, together with the first active sweep output found later
                        // for auxRef, define the frequency range used throughout the analysis.
                        if (sineSettingsFilled == false)
                        {
                            // Nine fields are copied one by one into the reference copy. The
                            // comparison below must test exactly the same fields, so a field added
                            // here also needs adding there.
                            sweepSineSettingsTemp.StartFrequency = item.SweepSine.StartFrequency;
                            sweepSineSettingsTemp.EndFrequency = item.SweepSine.EndFrequency;
                            sweepSineSettingsTemp.SweepMode = item.SweepSine.SweepMode;
                            sweepSineSettingsTemp.SweepTime = item.SweepSine.SweepTime;
                            sweepSineSettingsTemp.Repetitions = item.SweepSine.Repetitions;
                            sweepSineSettingsTemp.Silence = item.SweepSine.Silence;
                            sweepSineSettingsTemp.FadeMode = item.SweepSine.FadeMode;
                            sweepSineSettingsTemp.FadeIn = item.SweepSine.FadeIn;
                            sweepSineSettingsTemp.FadeOut = item.SweepSine.FadeOut;
                            // Marks the reference as filled, so every further active sweep output
                            // goes to the comparison branch instead of overwriting the copy.
                            sineSettingsFilled = true;
                        }
                        else
                        {
                            // All nine fields must match the reference copy. The single &
                            // operators evaluate every comparison, which has no side effect here.
                            // A mismatch, such as a start frequency of 20 Hz on one output and 50
                            // Hz on another, cancels the test before any generator file, thread or
                            // device is created.
                            if (!
                                (item.SweepSine.StartFrequency == sweepSineSettingsTemp.StartFrequency &
                                item.SweepSine.EndFrequency == sweepSineSettingsTemp.EndFrequency &
                                item.SweepSine.SweepMode == sweepSineSettingsTemp.SweepMode &
                                item.SweepSine.SweepTime == sweepSineSettingsTemp.SweepTime &
                                item.SweepSine.Repetitions == sweepSineSettingsTemp.Repetitions &
                                item.SweepSine.Silence == sweepSineSettingsTemp.Silence &
                                item.SweepSine.FadeMode == sweepSineSettingsTemp.FadeMode &
                                item.SweepSine.FadeIn == sweepSineSettingsTemp.FadeIn &
                                item.SweepSine.FadeOut == sweepSineSettingsTemp.FadeOut))
                            {
                                // The cancellation leaves OutputChannels partly updated: sweep
                                // times already overwritten and non-sweep outputs already
                                // deactivated in this pass stay that way.
                                Console.WriteLine("Inconsistency between outputs with the sweep sine settings. Please check these settings.");
                                Console.WriteLine("Operation canceled.");
                                Console.WriteLine();
                                return;
                            }
                        }

                    }

                }
                else
                {
                    // Deactivating non-sweep outputs here is what lets later code assume that
                    // "active output" means "active sweep output" when it counts columns of the
                    // merged file.
                    item.IsActive = false;
                }
            }

            //Input and output data
            GenResult[] outputSweepSineFilenames = PrepareGenerators(sweptSineTestSettings.ApplyEqualization);

            // One GenResult exists per output channel, indexed by d, so the array is expected to
            // line up position by position with OutputChannels. The checks run in order for each
            // channel: a missing EQ file cancels first, then a failed generation is examined. The
            // first failing channel ends the whole test.
            foreach (int d in Enumerable.Range(0, OutputChannels.Count))
            {
                // eqfound being false cancels the test regardless of the other fields of that
                // result. The message names the channel by its Name rather than by its number.
                if (!outputSweepSineFilenames[d].eqfound)
                {
                    Console.WriteLine("The EQ file for " + OutputChannels[d].Name + " doesn't exist.");
                    Console.WriteLine("Operation canceled.");
                    Console.WriteLine();
                    return;
                }

                // succeed being false covers three situations, told apart below by the result text
                // and the peak value.
                if (!outputSweepSineFilenames[d].succeed)
                {
                    // A failed result that still names a .wav file is treated as a level failure
                    // of a signal that was generated, so the peak is reported in volts together
                    // with the limit.
                    if (outputSweepSineFilenames[d].result.EndsWith(".wav"))
                    {

                        // peak is a fraction of full scale, so multiplying it by VMax gives volts.
                        // For example, a peak of 1.2 with VMax 5 prints "6.00 V. It exceeds 5 V."
                        // The channel number shown is d + 1, so the first output reads as Output
                        // Channel 1.
                        Console.WriteLine("The output (Output Channel " + (d + 1) + ") signal maximum peak value is " + (outputSweepSineFilenames[d].peak * OutputChannels[d].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[d].VMax.ToString() + " V.");
                        Console.WriteLine("You should reduce the level of this output signal and/or check the equalization results.");
                        Console.WriteLine("Operation canceled.");
                        Console.WriteLine();
                        return;
                    }
                    else
                    {

                        // When there is no .wav path, a peak above 1, meaning above full scale, is
                        // still reported as a level problem with the same wording. Otherwise
                        // result holds the text to show and is printed as the error for that
                        // channel.
                        if (outputSweepSineFilenames[d].peak > 1)
                        {
                            Console.WriteLine("The output (Output Channel " + (d + 1) + ") signal maximum peak value is " + (outputSweepSineFilenames[d].peak * OutputChannels[d].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[d].VMax.ToString() + " V.");
                            Console.WriteLine("You should reduce the level of this output signal and/or check the equalization results.");
                            Console.WriteLine("Operation canceled.");
                            Console.WriteLine();
                            return;
                        }
                        else
                        {
                            // This last branch prints result verbatim, so the generator's own
                            // message reaches the user unchanged.
                            Console.WriteLine("Error with Output Channel " + (d + 1) + ":");
                            Console.WriteLine(outputSweepSineFilenames[d].result);
                            Console.WriteLine("Operation canceled.");
                            Console.WriteLine();
                            return;
                        }
                    }
                }
            }

            //Input and output data processing
            int auxRef = OutputChannels.FindIndex(x => x.IsActive && x.SignalType == GeneratorSignalType.Sweep);
            // The generated file of the first active sweep output gives the length of the whole test.
            WaveFileReader waveFileReaderGenAux = new WaveFileReader(outputSweepSineFilenames[auxRef].result);

            //Calculating the length in seconds of the output signal
            double testDuration = (waveFileReaderGenAux.SampleCount / deviceCapabilities.SampleRate);
            // Adds a margin after the sweep file's own length: four device buffers plus the input
            // and output latencies, which are given in milliseconds. For a 480000-frame file at
            // 48000 Hz, BufferSize 512 and latencies of 10 ms and 12 ms, this gives 10 +
            // 2048/48000 + 0.010 + 0.012, about 10.064 s of playback and recording.
            testDuration = testDuration + ((4.0 * deviceCapabilities.BufferSize) / deviceCapabilities.SampleRate) + (deviceCapabilities.InputLatencyTime / 1000.0) + (deviceCapabilities.OutputLatencyTime / 1000.0);
            // The reader is only needed for its SampleCount, so it is closed and released right
            // away.
            waveFileReaderGenAux.Close();
            waveFileReaderGenAux.Dispose();
            waveFileReaderGenAux = null;

            //Starting the thread process data
            processDataThread = new Thread(new ThreadStart(processSweptSineTestData));
            // The working buffers are created before the processing thread starts, so they exist
            // when it first runs. timeSignalIn holds one block of BufferSize frames for every
            // input channel, and timeSignalInFloat holds one interleaved block for the active
            // inputs only.
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];
            // The circular buffer can hold up to 1000 float blocks, so blocks can queue up between
            // the audio side and the processing thread.
            circularBufferIn = new CircularBuffer<float[]>(1000);
            // Set before Start and cleared after the playback wait, this flag is the stop signal
            // given to the processing thread. A second later, Abort ends the thread regardless.
            processDataThreadRunning = true;
            processDataThread.Start();

            //Prepare the ASIO device
            asioOut = new AsioOut(SelectedDevice);
            // With a zero offset, recording starts at the device's first input channel, so
            // recorded channel k is device input k.
            asioOut.InputChannelOffset = 0;

            #region "Recording inputs"

            //Recording inputs
            if (recording)
            {
                // When the recording field is set, the active inputs are also written as 32-bit
                // float frames with activeInputs.Count channels at the device sample rate. Every
                // trimming, alignment and concatenation step below reads back this working file.
                recordingWaveFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                // The working inputs file has a fixed name under the user data path, so each test
                // replaces the previous one.
                recordingFilenameIn = userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav";
                _writerIn = new WaveFileWriter(recordingFilenameIn, recordingWaveFormatIn);
            }

            #endregion recordingIn

            #region "Prepare recording path"

            //Prepare recording path
            string dataFolder = "";
            // fullFileName stays empty unless a time-data recording was requested. In that case it
            // names a temporary wave file that is trimmed after the test and then renamed or
            // converted according to the chosen format.
            string fullFileName = "";

            // This user recording is separate from the working inputs file above. It goes to the
            // data folder under a user-given name and is kept only when Recording is set.
            if (sweptSineTestSettings.Recording)
            {
                // All three formats record to a wave file first. They differ only in the extension
                // used when counting existing files and in the final step after trimming.
                switch (sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType)
                {

                    // For WAV, the final file is simply the trimmed temporary file under the final
                    // name.
                    case RecordingFileFormatTypes.WAV:

                        //Recording the data.

                        //Creating the folder path
                        dataFolder = applicationSettings.DataFolder;

                        // The data folder is created on first use, so the file enumeration and the
                        // writer below do not fail on a missing directory.
                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);

                        // With auto-increment, the next number is one more than the highest
                        // numeric suffix found. Existing "Test_0.wav" and "Test_3.wav" give
                        // "Test_4.wav", and an empty folder gives "Test_0.wav".
                        if (sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            // fileCount starts at 0, so the first file ever recorded under a given
                            // name gets suffix 0.
                            int fileCount = 0;

                            // The pattern only matches names of the form Filename_*.wav directly
                            // in the data folder, not in its subfolders.
                            var files = Directory.EnumerateFiles(dataFolder, sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_*.wav", SearchOption.TopDirectoryOnly);

                            // Files are visited in whatever order the file system returns them.
                            // The running maximum makes that order irrelevant.
                            foreach (var file in files)
                            {
                                // Splitting the full path on underscores and taking the last piece
                                // isolates the suffix. For example, "...\Test_12.wav" yields
                                // "12.wav", which becomes "12" once the extension is removed.
                                string[] nameParts = file.Split(new string[] { "_" }, StringSplitOptions.None);
                                var stringValue = nameParts[nameParts.GetLength(0) - 1].Replace(".wav", "");

                                int value;
                                // A suffix that does not parse leaves value at 0, so such a file
                                // still raises fileCount to at least 1.
                                int.TryParse(stringValue, out value);

                                // The comparison uses >=, so a file whose number equals the
                                // current candidate moves the candidate one past it.
                                if (value >= fileCount)
                                {
                                    fileCount = value + 1;
                                }
                            }
                            // The chosen number is joined to the folder and the base name with a
                            // backslash separator.
                            fullFileName = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_" + fileCount.ToString() + ".wav";
                        }
                        else
                        {
                            // Without auto-increment the same final name is used every time, and
                            // the final copy later overwrites a file already there.
                            fullFileName = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + ".wav";
                        }

                        //There are problems recording firectly with the final name, so, the solution is to record a temporary file
                        //and than rename the file.
                        fullFileName = fullFileName.Replace(".wav", "_temp.wav");
                        // Every case ends with fullFileName pointing at a "_temp.wav" file, which
                        // is what the writer below creates.
                        break;

                    // The HDF5 case also records into a wave file. The .h5 name only decides the
                    // numbering and the final file name after conversion.
                    case RecordingFileFormatTypes.HDF5:

                        //Recording the data.

                        //Creating the folder path
                        dataFolder = applicationSettings.DataFolder;
                        // The folder check is repeated per case because each case sets dataFolder
                        // itself.
                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);

                        // Numbering counts existing .h5 files, because the temporary wave file is
                        // deleted once the HDF5 file has been written. Only finished results
                        // therefore count.
                        if (sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            int fileCount = 0;

                            // For example, "Run_0.h5" and "Run_1.h5" already present make this
                            // recording "Run_2", recorded as "Run_2_temp.wav".
                            var files = Directory.EnumerateFiles(dataFolder, sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_*.h5", SearchOption.TopDirectoryOnly);

                            foreach (var file in files)
                            {
                                string[] nameParts = file.Split(new string[] { "_" }, StringSplitOptions.None);
                                // The ".h5" extension is removed from the last underscore piece
                                // before parsing, in the same way as for WAV.
                                var stringValue = nameParts[nameParts.GetLength(0) - 1].Replace(".h5", "");

                                int value;
                                int.TryParse(stringValue, out value);

                                if (value >= fileCount)
                                {
                                    fileCount = value + 1;
                                }
                            }
                            fullFileName = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_" + fileCount.ToString() + ".h5";
                        }
                        else
                        {
                            fullFileName = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + ".h5";
                        }

                        //There are problems recording firectly with the final name, so, the solution is to record a temporary file
                        //and than rename the file.
                        fullFileName = fullFileName.Replace(".h5", "_temp.wav");
                        break;

                    // MATLAB output follows the same pattern: count the existing .mat files,
                    // record to Name_N_temp.wav, and convert after trimming.
                    case RecordingFileFormatTypes.MATLAB:

                        //Recording the data.

                        //Creating the folder path
                        dataFolder = applicationSettings.DataFolder;

                        // The data folder is created here too if it is missing.
                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);

                        if (sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            int fileCount = 0;

                            // Only .mat files count toward the next number, for the same reason as
                            // in the HDF5 case.
                            var files = Directory.EnumerateFiles(dataFolder, sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_*.mat", SearchOption.TopDirectoryOnly);

                            foreach (var file in files)
                            {
                                string[] nameParts = file.Split(new string[] { "_" }, StringSplitOptions.None);
                                var stringValue = nameParts[nameParts.GetLength(0) - 1].Replace(".mat", "");

                                int value;
                                int.TryParse(stringValue, out value);

                                if (value >= fileCount)
                                {
                                    fileCount = value + 1;
                                }
                            }
                            fullFileName = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_" + fileCount.ToString() + ".mat";
                        }
                        else
                        {
                            fullFileName = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + ".mat";
                        }

                        //There are problems recording firectly with the final name, so, the solution is to record a temporary file
                        //and than rename the file.
                        fullFileName = fullFileName.Replace(".mat", "_temp.wav");
                        break;
                }

                //Start recording
                recordingWaveFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                // The writer is opened before playback so frames can be written to it while the
                // test runs. It is closed after playback to finalize its header before the file is
                // reopened for trimming.
                recordingWriterIn = new WaveFileWriter(fullFileName, recordingWaveFormatIn);

            }

            #endregion recordingPath

            //Start playback and measurement method
            asioOut.InitRecordAndPlayback(multiplexingWaveProvider, InputChannels.Count, (int)deviceCapabilities.SampleRate);

            // Sized for one device buffer of every input channel in interleaved order, matching
            // the InputChannels.Count channels passed to InitRecordAndPlayback. For example, 4
            // channels with BufferSize 512 give 2048 floats.
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];

            // The stopwatch, not the audio stream, decides when the test ends.
            Stopwatch stopwatch = new Stopwatch();
            // The handler is attached before Play, so no buffer delivered after playback starts is
            // missed. It is detached again before the device is disposed.
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            // Playback and recording start together, and the stopwatch starts right after, so the
            // timed window begins with the audio.
            asioOut.Play();
            stopwatch.Start();

            // Polls until the computed test duration has elapsed. Each pass pumps pending Windows
            // messages and rewrites the same console line using a carriage return. The loop has no
            // other exit.
            do
            {
                // DoEvents keeps the message queue serviced while this thread is busy polling.
                System.Windows.Forms.Application.DoEvents();
                // The elapsed time is shown with two decimals, for example "Time elapsed: 4.37 s".
                Console.Write("\rTime elapsed: " + stopwatch.Elapsed.TotalSeconds.ToString("0.00") + " s");
            }
            while (stopwatch.Elapsed.TotalSeconds < testDuration);

            Console.WriteLine();

            //Stop playback and measurement method. Free resources
            processDataThreadRunning = false;
            // Gives the processing thread one second after the flag is cleared, before Abort ends
            // it whatever it is doing.
            Thread.Sleep(1000);
            processDataThread.Abort();
            // asioOut is null only if it was never created. Otherwise playback is stopped if it is
            // still running, the handler is removed and the device is released.
            if (asioOut != null)
            {

                // Stop is only called when playback has not already stopped by itself.
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    stopwatch.Stop();
                    asioOut.Stop();
                }
                // Removing the handler before Dispose stops callbacks from reaching this class
                // once the device is gone.
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }

            //Recording inputs
            if (recording)
            {
                // Closing the writer finalizes the wave header, so the working inputs file can be
                // read back below with a correct length.
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }

            //Free resources
            waveFileReaderGen.Close();
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;
            // Each generator provider is closed if it is a WaveFileReader. The empty catch skips
            // entries that are null or of another provider type.
            for (int i = 0; i < waveProviderGen.Length; i++)
            {
                try
                {
                    // The cast is the test for whether an entry owns an open file that needs
                    // closing.
                    WaveFileReader waveFileReader = (WaveFileReader)waveProviderGen[i];
                    waveFileReader.Close();
                    waveFileReader.Dispose();
                }
                catch
                {

                }
            }
            // Clearing the references lets the next test build new generator providers from
            // scratch.
            waveProviderGen = null;
            multiplexingWaveProvider = null;

            //Finalize recording
            if (sweptSineTestSettings.Recording)
            {
                // The user recording must be closed here as well, since it is reopened below to
                // remove the input latency.
                recordingWriterIn.Close();
                recordingWriterIn.Dispose();
                recordingWriterIn = null;
            }

            // Scratch variables shared by the steps below. sample holds one frame during copies,
            // and chID counts active channels while result arrays are filled in channel order.
            float[] sample;
            int chID;

            //Initial Latency removal (settling time)
            if (applicationSettings.SettlingTime != 0)
            {
                // The settling time in seconds becomes a sample count, rounded up: 0.25 s at 44100
                // Hz gives 11025 samples. The same count is removed from the start of the inputs
                // file and from every generated output file, which keeps them aligned.
                int removeSampleStart = (int)Math.Ceiling(applicationSettings.SettlingTime * deviceCapabilities.SampleRate);
                // The whole working inputs file is read into memory at once.
                var waveFileReader2 = new WaveFileReader(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
                var waveStream2 = waveFileReader2.ToSampleProvider();
                var channels2 = waveFileReader2.WaveFormat.Channels;
                // SampleCount is in frames, so the buffer below holds channels × frames floats.
                // For example, 2 channels of 480000 frames take 960000 floats.
                var fileLength2 = (int)waveFileReader2.SampleCount;
                float[] interleavedSamplesInMeasure2 = new float[channels2 * fileLength2];
                // A single Read fills the whole buffer from the start of the data.
                waveStream2.Read(interleavedSamplesInMeasure2, 0, interleavedSamplesInMeasure2.Length); //interleaved content of the file
                waveFileReader2.Close();
                waveFileReader2.Dispose();
                waveFileReader2 = null;

                //De-interleaving
                Matrix<double> temp1 = Matrix<double>.Build.Dense(fileLength2, channels2);
                // Interleaved samples become a frames × channels matrix. Sample s belongs to
                // channel s % channels at frame s / channels, so with 3 channels s = 7 lands at
                // frame 2, channel 1.
                for (int s = 0; s < interleavedSamplesInMeasure2.Length; s++)
                {
                    int index = s % channels2;
                    int N = (int)(s / channels2);
                    temp1[N, index] = (double)interleavedSamplesInMeasure2[s];
                }
                // Each column is copied from removeSampleStart onward into a shorter vector. The
                // settling count must not exceed the file length for the vector size to stay
                // valid.
                Vector<double>[] deInterleavedSamplesIn1 = new Vector<double>[channels2];
                for (int c = 0; c < channels2; c++)
                {
                    deInterleavedSamplesIn1[c] = Vector<double>.Build.Dense(fileLength2 - removeSampleStart);
                    // CopySubVectorTo copies fileLength2 − removeSampleStart values starting at
                    // the settling offset into position 0 of the target, so the first sample kept
                    // is sample removeSampleStart.
                    temp1.Column(c).CopySubVectorTo(deInterleavedSamplesIn1[c], removeSampleStart, 0, fileLength2 - removeSampleStart);
                }
                // fileLength2 now holds the shortened frame count used by the rewrite loop.
                fileLength2 = deInterleavedSamplesIn1[0].Count;

                //Initial Latency removal (settling time)
                WaveFormat waveFormat1 = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, channels2);
                // The shortened data goes to a separate "Reduced" file because the original is
                // still the source. It then replaces the original by a delete followed by a move.
                WaveFileWriter wf1 = new WaveFileWriter(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs - Reduced.wav", waveFormat1);

                sample = new float[1];
                // Writes frame by frame and channel by channel, which restores interleaved order.
                for (int n = 0; n < fileLength2; n++)
                {
                    for (int c = 0; c < channels2; c++)
                    {
                        wf1.WriteSample((float)deInterleavedSamplesIn1[c][n]);
                    }
                }
                wf1.Close();
                wf1.Dispose();
                wf1 = null;

                // File.Move fails if the destination exists, so the original is deleted first.
                // Afterwards the trimmed data sits under the original name, where every later step
                // looks for it.
                File.Delete(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
                File.Move(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs - Reduced.wav", userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");

                //Initial Latency removal (settling time)
                for (int i = 0; i < outputSweepSineFilenames.Length; i++)
                {
                    // Entries with an empty result have no file and are skipped here, just as they
                    // are skipped when the merged file is written.
                    if (outputSweepSineFilenames[i].result != "")
                    {
                        //Initial Latency removal (settling time)
                        var waveFileReader2a = new WaveFileReader(outputSweepSineFilenames[i].result);
                        var waveStream2a = waveFileReader2a.ToSampleProvider();
                        var channels2a = waveFileReader2a.WaveFormat.Channels;
                        // Generated files are read whole, whatever their channel count.
                        var fileLength2a = (int)waveFileReader2a.SampleCount;
                        float[] interleavedSamplesInMeasure2a = new float[channels2a * fileLength2a];
                        waveStream2a.Read(interleavedSamplesInMeasure2a, 0, interleavedSamplesInMeasure2a.Length); //interleaved content of the file
                        waveFileReader2a.Close();
                        waveFileReader2a.Dispose();
                        waveFileReader2a = null;

                        //De-interleaving
                        Matrix<double> temp1a = Matrix<double>.Build.Dense(fileLength2a, channels2a);
                        for (int s = 0; s < interleavedSamplesInMeasure2a.Length; s++)
                        {
                            int index = s % channels2a;
                            int N = (int)(s / channels2a);
                            temp1a[N, index] = (double)interleavedSamplesInMeasure2a[s];
                        }
                        Vector<double>[] deInterleavedSamplesIn1a = new Vector<double>[channels2a];
                        for (int c = 0; c < channels2a; c++)
                        {
                            deInterleavedSamplesIn1a[c] = Vector<double>.Build.Dense(fileLength2a - removeSampleStart);
                            // Output files lose the same number of leading samples as the inputs.
                            // With 11025 samples removed from both, sample 0 of each file still
                            // refers to the same moment.
                            temp1a.Column(c).CopySubVectorTo(deInterleavedSamplesIn1a[c], removeSampleStart, 0, fileLength2a - removeSampleStart);
                        }
                        fileLength2a = deInterleavedSamplesIn1a[0].Count;

                        //Initial Latency removal (settling time)
                        WaveFormat waveFormat1a = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, channels2a);
                        // The temporary name inserts " - Reduced" before ".wav". After writing,
                        // the original is deleted and the trimmed file takes its name, so later
                        // steps open the same path.
                        WaveFileWriter wf1a = new WaveFileWriter(outputSweepSineFilenames[i].result.Replace(".wav", " - Reduced.wav"), waveFormat1a);

                        sample = new float[1];
                        for (int n = 0; n < fileLength2a; n++)
                        {
                            for (int c = 0; c < channels2a; c++)
                            {
                                wf1a.WriteSample((float)deInterleavedSamplesIn1a[c][n]);
                            }
                        }
                        wf1a.Close();
                        wf1a.Dispose();
                        wf1a = null;

                        // Deleting first is required because File.Move does not overwrite an
                        // existing file.
                        File.Delete(outputSweepSineFilenames[i].result);
                        File.Move(outputSweepSineFilenames[i].result.Replace(".wav", " - Reduced.wav"), outputSweepSineFilenames[i].result);
                    }
                }
            }

            #region "Inputs recording latency"

            //Final Latency removal (all samples before the latencies shift)
            if (sweptSineTestSettings.Recording)
            {
                // Only the user's time-data recording is trimmed here, and only by the input
                // latency.
                Console.WriteLine("Removing input latency (device characteristics) from inputs (time data recording)...");
                // fullFileName still names the "_temp.wav" recording at this point.
                var waveFileReader2 = new WaveFileReader(fullFileName);
                var waveStream2 = waveFileReader2.ToSampleProvider();
                // Wave reader positions are byte offsets into the data chunk. A 32-bit float frame
                // of activeInputs.Count channels takes 4 × channels bytes, so 2 inputs and an
                // input latency of 300 samples start the copy at byte 2400.
                waveFileReader2.Position = 4 * activeInputs.Count * deviceCapabilities.InputLatency;
                WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                WaveFileWriter wf = new WaveFileWriter(fullFileName.Replace("_temp.wav", "_temp2.wav"), waveFormat);
                // L is the number of frames left after skipping the latency, and exactly that many
                // frames are copied.
                int L = (int)waveFileReader2.SampleCount - deviceCapabilities.InputLatency;
                sample = new float[activeInputs.Count];
                // Reads one frame per pass into sample and writes its channels back in order, so
                // the output stays interleaved.
                for (int n = 0; n < L; n++)
                {
                    // Each Read asks for activeInputs.Count floats, which is one frame.
                    waveStream2.Read(sample, 0, activeInputs.Count);
                    for (int c = 0; c < activeInputs.Count; c++)
                    {
                        wf.WriteSample(sample[c]);
                    }
                }
                wf.Close();
                wf.Dispose();
                wf = null;
                waveFileReader2.Close();
                waveFileReader2.Dispose();
                waveFileReader2 = null;

                // The trimmed data is in _temp2. The _temp file is deleted, _temp2 is copied over
                // it with overwrite, and _temp2 is then deleted. This leaves the trimmed recording
                // under the _temp name for the format steps below.
                File.Delete(fullFileName);
                File.Copy(fullFileName.Replace("_temp.wav", "_temp2.wav"), fullFileName, true);
                File.Delete(fullFileName.Replace("_temp.wav", "_temp2.wav"));

                // For WAV the temporary file takes the final name, overwriting any existing file,
                // and fullFileName is updated to match.
                if (sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.WAV)
                {
                    File.Copy(fullFileName, fullFileName.Replace("_temp.wav", ".wav"), true);
                    File.Delete(fullFileName);
                    fullFileName = fullFileName.Replace("_temp.wav", ".wav");
                }

                // For HDF5 the trimmed temporary wave file is read into a frames × active-inputs
                // matrix, written as one dataset per active input, and then deleted.
                if (sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.HDF5)
                {

                    //Reading the inputs file
                    waveFileReader2 = new WaveFileReader(fullFileName);
                    // L is re-read from the trimmed file, which is InputLatency frames shorter
                    // than the original recording.
                    L = (int)waveFileReader2.SampleCount;
                    waveStream2 = waveFileReader2.ToSampleProvider();

                    // Row n holds frame n and column c holds active input c, in the order the
                    // channels were recorded.
                    Matrix<float> inputSignals = Matrix<float>.Build.Dense(L, activeInputs.Count);

                    sample = new float[activeInputs.Count];
                    for (int n = 0; n < L; n++)
                    {
                        waveStream2.Read(sample, 0, activeInputs.Count);
                        for (int c = 0; c < activeInputs.Count; c++)
                        {
                            inputSignals[n, c] = sample[c];
                        }
                    }

                    //Writing the HDF5 file
                    H5.open();
                    // ACC_TRUNC creates the .h5 file, replacing any file already there under that
                    // name.
                    h5fileId = H5F.create(fullFileName.Replace("_temp.wav", ".h5"), H5F.ACC_TRUNC);
                    // All datasets and the sampling-frequency attribute live in the group
                    // "time_data".
                    h5datagroupId = H5G.create(h5fileId, "time_data");

                    //File header
                    Hdf5DotNetTools.Hdf5.WriteAttribute(h5datagroupId, "sampling_frequency", deviceCapabilities.SampleRate);

                    // A one-dimensional dataspace of L elements, of fixed size because the maximum
                    // dimension equals the current one.
                    rank = 1;
                    currentDims = new ulong[rank];
                    maxDims = new ulong[rank];

                    // For example, 480000 frames give a dataspace of 480000 floats for each input.
                    currentDims[0] = (ulong)L;
                    maxDims[0] = currentDims[0];

                    h5spaceId = H5S.create_simple(rank, currentDims, maxDims);

                    // A dataset-creation property list is needed to set chunking before any
                    // dataset is created.
                    h5propId = H5P.create(H5P.DATASET_CREATE);

                    // The chunk size is set to the full length, so each dataset is stored as a
                    // single chunk.
                    var status = H5P.set_chunk(h5propId, rank, currentDims);

                    //signalData
                    chID = 0;
                    // chID counts only active inputs. Dataset names therefore run input_1,
                    // input_2, and so on, in InputChannels order, and chID also selects the
                    // matching matrix column.
                    for (int c = 0; c < InputChannels.Count; c++)
                    {

                        // Inactive inputs are passed over without advancing chID, so the column
                        // index keeps matching the recording order.
                        if (InputChannels[c].IsActive)
                        {
                            // Every dataset shares the same dataspace and property list and stores
                            // native 32-bit floats.
                            h5datasetId = H5D.create(h5datagroupId, "input_" + (chID + 1).ToString(), H5T.NATIVE_FLOAT, h5spaceId, H5P.DEFAULT, h5propId);
                            // The column is copied to an array and pinned, so H5D.write can read
                            // it through a native pointer. The handle is freed right after the
                            // write.
                            GCHandle handle = GCHandle.Alloc(inputSignals.Column(chID).ToArray(), GCHandleType.Pinned);
                            status = H5D.write(h5datasetId, H5T.NATIVE_FLOAT, H5S.ALL, H5S.ALL, H5P.DEFAULT, handle.AddrOfPinnedObject());
                            handle.Free();

                            // Five metadata attributes are written for each input: name,
                            // sensitivity, its unit, calibration date as text, and dB reference.
                            // Each call is given the input's dataset name.
                            Hdf5DotNetTools.Hdf5.WriteAttribute(h5datagroupId, "input_name", InputChannels[c].Name, "input_" + (chID + 1).ToString());
                            Hdf5DotNetTools.Hdf5.WriteAttribute(h5datagroupId, "sensitivity", InputChannels[c].Sensitivity, "input_" + (chID + 1).ToString());
                            Hdf5DotNetTools.Hdf5.WriteAttribute(h5datagroupId, "sensitivity_unit", InputChannels[c].SensitivityUnit, "input_" + (chID + 1).ToString());
                            Hdf5DotNetTools.Hdf5.WriteAttribute(h5datagroupId, "calibration_date", InputChannels[c].CalibrationDate.ToString(), "input_" + (chID + 1).ToString());
                            Hdf5DotNetTools.Hdf5.WriteAttribute(h5datagroupId, "dB_ref", InputChannels[c].dBRef, "input_" + (chID + 1).ToString());
                            H5D.close(h5datasetId);
                            // chID advances after an input's dataset and attributes are written,
                            // ready for the next active input.
                            chID++;
                        }
                    }

                    // Closes the group, then the file, then the library, in reverse order of
                    // opening, before the temporary file is removed.
                    H5G.close(h5datagroupId);
                    H5F.close(h5fileId);
                    H5.close();
                    waveFileReader2.Close();
                    waveFileReader2.Dispose();
                    waveFileReader2 = null;

                    // The temporary wave file is deleted and fullFileName is changed to the .h5
                    // name.
                    File.Delete(fullFileName);
                    fullFileName = fullFileName.Replace("_temp.wav", ".h5");
                }

                // For MATLAB, the trimmed recording is read into the same frames × inputs float
                // matrix and exported with Export.MatlabBinaryMatrix to the .mat name. The
                // temporary file is deleted afterwards.
                if (sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.MATLAB)
                {
                    //Reading the inputs file
                    waveFileReader2 = new WaveFileReader(fullFileName);
                    L = (int)waveFileReader2.SampleCount;
                    waveStream2 = waveFileReader2.ToSampleProvider();

                    Matrix<float> inputSignals = Matrix<float>.Build.Dense(L, activeInputs.Count);

                    sample = new float[activeInputs.Count];
                    for (int n = 0; n < L; n++)
                    {
                        waveStream2.Read(sample, 0, activeInputs.Count);
                        for (int c = 0; c < activeInputs.Count; c++)
                        {
                            inputSignals[n, c] = sample[c];
                        }
                    }

                    FileInfo fileInfo = new FileInfo(fullFileName);
                    Export.MatlabBinaryMatrix(inputSignals, fileInfo.Name.Replace(".mat", ""), fullFileName.Replace("_temp.wav", ".mat"), false);

                    waveFileReader2.Close();
                    waveFileReader2.Dispose();
                    waveFileReader2 = null;
                    File.Delete(fullFileName);
                    // fullFileName ends on the .mat name, matching the file just written.
                    fullFileName = fullFileName.Replace("_temp.wav", ".mat");

                }
            }

            #endregion inputsRecordingLatency

            #region "Remove input & output latencies from inputs"

            //Remove input & output latencies from inputs
            Console.WriteLine("Removing input & output latencies (device characteristics) from inputs...");
            // From here on, the working inputs file is trimmed by input plus output latency, which
            // the user recording was not. This copy is the one the analysis uses.
            var waveFileReader3 = new WaveFileReader(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
            var waveStream3 = waveFileReader3.ToSampleProvider();
            // The frame count is taken before seeking, because the copy length below is computed
            // from it.
            long inputsFileLength = waveFileReader3.SampleCount;
            // Skips InputLatency + OutputLatency frames. With 2 inputs and latencies of 256 and
            // 288 samples, Position is 4 × 2 × 544 = 4352 bytes.
            waveFileReader3.Position = 4 * activeInputs.Count * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency);
            WaveFormat waveFormat3 = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            // The trimmed copy goes to a separate file and then replaces the working inputs file
            // by delete and move.
            WaveFileWriter wf3 = new WaveFileWriter(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs - Latencies removed.wav", waveFormat3);
            sample = new float[activeInputs.Count];
            // Copies every remaining frame. The count is the file's frame total minus the skipped
            // frames.
            for (int n = 0; n < inputsFileLength - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency); n++)
            {
                waveStream3.Read(sample, 0, activeInputs.Count);
                for (int c = 0; c < activeInputs.Count; c++)
                {
                    wf3.WriteSample(sample[c]);
                }
            }
            wf3.Close();
            wf3.Dispose();
            wf3 = null;
            waveFileReader3.Close();
            waveFileReader3.Dispose();
            waveFileReader3 = null;
            // Replaces the working inputs file with the trimmed one under the same name.
            File.Delete(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
            File.Move(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs - Latencies removed.wav", userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");

            //Removing inputs extra latencies
            float[] interleavedSamplesInMeasure;
            float[] interleavedSamplesInMeasureAux;
            int[] latencySamples;
            int fileLength;
            Matrix<double> temp;
            Vector<double>[] deInterleavedSamplesIn;
            long dataCount;
            WaveFileReader[] outputReaders;
            ISampleProvider[] outputProviders;
            // With MeasureAndRemoveExtraLatency set, a latency is measured for each input against
            // a reference and stored on the input channel. Otherwise the stored latencies are
            // reused.
            if (sweptSineTestSettings.MeasureAndRemoveExtraLatency)
            {

                // FRF and phase-assigned modes print that inputs are matched to their reference
                // channel, and other modes print that the first active output is used. The
                // measurement code below is the same in every mode and depends only on whether
                // crossChannels exists.
                if (sweptSineTestSettings.MeasurementModeType == MeasurementModeTypes.FRF |
                    sweptSineTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra)
                {
                    Console.WriteLine("Calculating and removing latency between inputs and their associated reference channel");
                    Console.WriteLine("(or the first active output when no reference exists)...");
                }
                else
                {
                    Console.WriteLine("Calculating and removing latency between inputs and the first active output...");
                }

                //Calculate the latencies

                //Inputs
                waveFileReader3 = new WaveFileReader(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
                // The inputs reader stays open for the whole loop and is repositioned for each
                // input measured.
                waveStream3 = waveFileReader3.ToSampleProvider();
                // latencySamples holds one value per active input, indexed by latencyIndex.
                // latencyIndex advances only when an input is processed, while a walks every
                // active channel, outputs included.
                latencySamples = new int[activeInputs.Count];
                // latencyIndex is the position of the current input among the active inputs. It
                // selects both the interleaved column of the inputs file and the entry of
                // activeInputsString.
                int latencyIndex = 0;

                // activeChannels lists outputs and inputs. Outputs are skipped in each branch, and
                // the input order here must match the column order of the inputs file for
                // latencyIndex to pick the right column.
                foreach (int a in Enumerable.Range(0, activeChannels.Count))
                {
                    // When cross-channel pairs exist, each input listed as a response is measured
                    // against its own reference. Inputs without a pair use the first active sweep
                    // output, as they do when crossChannels is null.
                    if (crossChannels != null)
                    {
                        // The pair is found by response name, so an input that appears only as a
                        // reference is handled by the unpaired branch.
                        if (crossChannels.Find(x => x.RespChannelName == activeChannels[a].ChannelName) != null)
                        {

                            // The same predicate is run three times: the response name comes back
                            // equal to the active channel's name, and the reference name selects
                            // the second channel.
                            string response = crossChannels.Find(x => x.RespChannelName == activeChannels[a].ChannelName).RespChannelName;
                            string reference = crossChannels.Find(x => x.RespChannelName == activeChannels[a].ChannelName).RefChannelName;

                            // Both channels are looked up by name in activeChannels to learn their
                            // type and numbering.
                            ActiveChannel respChannel = activeChannels.Find(x => x.ChannelName == response);
                            ActiveChannel refChannel = activeChannels.Find(x => x.ChannelName == reference);

                            // Input response with an output reference: the output's 1-based
                            // ChannelNumber selects its generated file in
                            // outputSweepSineFilenames.
                            if (respChannel.ChannelType == "input" & refChannel.ChannelType == "output")
                            {
                                // The reference here is the generated signal itself, read from its
                                // file.
                                var waveFileReader4 = new WaveFileReader(outputSweepSineFilenames[refChannel.ChannelNumber - 1].result);
                                var waveStream4 = waveFileReader4.ToSampleProvider();
                                // Only the overlap of the two files is used, measured in frames.
                                dataCount = Math.Min(waveFileReader3.SampleCount, waveFileReader4.SampleCount);
                                // When more than `seconds` seconds overlap, only that many seconds
                                // are compared. The window comes from the end of the files when
                                // the first active output's start frequency is below its end
                                // frequency, and from the start otherwise, so it covers the
                                // high-frequency end of the sweep.
                                if (dataCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    // The input buffer holds the window for every active input,
                                    // interleaved, and the reference buffer holds it for the one
                                    // output.
                                    interleavedSamplesInMeasure = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedSamplesInMeasureAux = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    // startSample is measured on the output file and reused for
                                    // the inputs file, so both windows begin at the same frame
                                    // index. For example, a 10 s output at 48000 Hz with seconds =
                                    // 2 starts at frame 384000, which is byte 1536000 of the
                                    // output and 4 × inputs × 384000 in the inputs file.
                                    var startSample = waveFileReader4.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long startSampleInputs = startSample;

                                    // The direction test always uses the first entry of
                                    // activeOutputs, whichever output is the reference for this
                                    // input.
                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.EndFrequency)
                                    {
                                        waveFileReader3.Position = 4 * activeInputs.Count * startSampleInputs;
                                        waveFileReader4.Position = 4 * startSample;
                                    }
                                    else
                                    {
                                        // For a downward sweep the first seconds are used, so both
                                        // readers start at byte 0.
                                        waveFileReader3.Position = 0;
                                        waveFileReader4.Position = 0;
                                    }
                                }
                                else
                                {
                                    // Shorter overlaps use the whole overlap from the start,
                                    // dropping one frame if the count is odd: 9999 frames become
                                    // 9998.
                                    if (dataCount % 2 != 0)
                                    {
                                        interleavedSamplesInMeasure = new float[activeInputs.Count * (dataCount - 1)];
                                        interleavedSamplesInMeasureAux = new float[dataCount - 1];

                                    }
                                    else
                                    {
                                        interleavedSamplesInMeasure = new float[activeInputs.Count * dataCount];
                                        interleavedSamplesInMeasureAux = new float[dataCount];

                                    }

                                    // Both readers are rewound to byte 0 for the full-overlap
                                    // case.
                                    waveFileReader3.Position = 0;
                                    waveFileReader4.Position = 0;
                                }
                                // Read fills both buffers from the positions set above.
                                waveStream3.Read(interleavedSamplesInMeasure, 0, interleavedSamplesInMeasure.Length);
                                waveStream4.Read(interleavedSamplesInMeasureAux, 0, interleavedSamplesInMeasureAux.Length);
                                waveFileReader4.Close();
                                waveFileReader4.Dispose();
                                waveFileReader4 = null;

                                //De-interleaving
                                Vector<double> channel1 = Vector<double>.Build.Dense(interleavedSamplesInMeasureAux.Length);
                                Vector<double> channel2 = Vector<double>.Build.Dense(interleavedSamplesInMeasureAux.Length);
                                // Only samples whose channel index equals latencyIndex are kept.
                                // For example, with 3 active inputs and latencyIndex 1, samples 1,
                                // 4 and 7 fill channel1[0], [1] and [2].
                                for (int s = 0; s < interleavedSamplesInMeasure.Length; s++)
                                {
                                    int index = s % activeInputs.Count;
                                    int N = (int)(s / activeInputs.Count);
                                    if (index == latencyIndex)
                                        channel1[N] = (double)interleavedSamplesInMeasure[s];
                                }
                                // The reference file is mono here, so its samples are copied
                                // straight across.
                                for (int s = 0; s < interleavedSamplesInMeasureAux.Length; s++)
                                {
                                    channel2[s] = (double)interleavedSamplesInMeasureAux[s];
                                }

                                //Calculating specific latency
                                latencySamples[latencyIndex] = CalculateInputChannelLatency(channel1, channel2);
                                // Forces a collection so the large window arrays of this input are
                                // reclaimed before the next input's arrays are allocated.
                                GC.Collect();

                                // Prints the pair and the latency in samples, for example "Latency
                                // for Mic 1 / Out 1 (samples): 37".
                                Console.WriteLine("Latency for " + response + " / " + reference + " (samples): " + latencySamples[latencyIndex].ToString());

                                // activeInputsString is a comma-separated list of 1-based input
                                // numbers. With "2, 5" and latencyIndex 1, the value is stored on
                                // InputChannels[4]. Stored latencies are what the branch without
                                // measurement reads on later runs.
                                int inputIndex = int.Parse(activeInputsString.Split(',')[latencyIndex].Trim());
                                InputChannels[inputIndex - 1].Latency = latencySamples[latencyIndex];
                                // Advances to the next active input only after its latency has
                                // been stored.
                                latencyIndex++;
                            }

                            // Input response with an input reference: RecursiveSearch is given the
                            // reference name and its result replaces refChannel. That channel's Id
                            // indexes outputSweepSineFilenames, and its name is printed.
                            if (respChannel.ChannelType == "input" & refChannel.ChannelType == "input")
                            {
                                refChannel = RecursiveSearch(activeChannels, crossChannels, reference);
                                reference = refChannel.ChannelName;

                                // This branch indexes the generated files with Id rather than with
                                // ChannelNumber − 1.
                                var waveFileReader4 = new WaveFileReader(outputSweepSineFilenames[refChannel.Id].result);
                                var waveStream4 = waveFileReader4.ToSampleProvider();
                                // The overlap is again the shorter of the inputs file and the
                                // chosen reference file.
                                dataCount = Math.Min(waveFileReader3.SampleCount, waveFileReader4.SampleCount);
                                // The window choice and the even-length rule are the same as in
                                // the output-reference case, so inputs measured through either
                                // branch use matching window lengths.
                                if (dataCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    interleavedSamplesInMeasure = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedSamplesInMeasureAux = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    var startSample = waveFileReader4.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long startSampleInputs = startSample;

                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.EndFrequency)
                                    {
                                        waveFileReader3.Position = 4 * activeInputs.Count * startSampleInputs;
                                        waveFileReader4.Position = 4 * startSample;
                                    }
                                    else
                                    {
                                        waveFileReader3.Position = 0;
                                        waveFileReader4.Position = 0;
                                    }
                                }
                                else
                                {
                                    if (dataCount % 2 != 0)
                                    {
                                        interleavedSamplesInMeasure = new float[activeInputs.Count * (dataCount - 1)];
                                        interleavedSamplesInMeasureAux = new float[dataCount - 1];

                                    }
                                    else
                                    {
                                        interleavedSamplesInMeasure = new float[activeInputs.Count * dataCount];
                                        interleavedSamplesInMeasureAux = new float[dataCount];

                                    }


                                    waveFileReader3.Position = 0;
                                    waveFileReader4.Position = 0;
                                }
                                waveStream3.Read(interleavedSamplesInMeasure, 0, interleavedSamplesInMeasure.Length);
                                waveStream4.Read(interleavedSamplesInMeasureAux, 0, interleavedSamplesInMeasureAux.Length);

                                waveFileReader4.Close();
                                waveFileReader4.Dispose();
                                waveFileReader4 = null;

                                //De-interleaving
                                Vector<double> channel1 = Vector<double>.Build.Dense(interleavedSamplesInMeasureAux.Length);
                                Vector<double> channel2 = Vector<double>.Build.Dense(interleavedSamplesInMeasureAux.Length);
                                // Same de-interleave as above. With 2 active inputs and
                                // latencyIndex 0, even sample indexes fill channel1.
                                for (int s = 0; s < interleavedSamplesInMeasure.Length; s++)
                                {
                                    int index = s % activeInputs.Count;
                                    int N = (int)(s / activeInputs.Count);
                                    if (index == latencyIndex)
                                        channel1[N] = (double)interleavedSamplesInMeasure[s];
                                }
                                for (int s = 0; s < interleavedSamplesInMeasureAux.Length; s++)
                                {
                                    channel2[s] = (double)interleavedSamplesInMeasureAux[s];
                                }

                                //Calculating specific latency
                                latencySamples[latencyIndex] = CalculateInputChannelLatency(channel1, channel2);
                                GC.Collect();

                                Console.WriteLine("Latency for " + response + " / " + reference + " (samples): " + latencySamples[latencyIndex].ToString());

                                // The stored latency is mapped back to its input channel exactly
                                // as in the output-reference branch.
                                int inputIndex = int.Parse(activeInputsString.Split(',')[latencyIndex].Trim());
                                InputChannels[inputIndex - 1].Latency = latencySamples[latencyIndex];
                                latencyIndex++;
                            }

                            // Output-to-output pairs need no latency, because only inputs are in
                            // the recorded file.
                            if (respChannel.ChannelType == "output" & refChannel.ChannelType == "output")
                            {
                                //Nothing to do here
                            }

                        }
                        else
                        {
                            // An active channel without a cross-channel pair: inputs are measured
                            // against the first active sweep output (auxRef), and the printout
                            // names the first entry of activeOutputs.
                            ActiveChannel respChannel = activeChannels[a];

                            if (respChannel.ChannelType == "input")
                            {
                                // auxRef is the list index of the first active sweep output, so
                                // its generated file is the reference for every unpaired input.
                                var waveFileReader4 = new WaveFileReader(outputSweepSineFilenames[auxRef].result);
                                var waveStream4 = waveFileReader4.ToSampleProvider();
                                dataCount = Math.Min(waveFileReader3.SampleCount, waveFileReader4.SampleCount);
                                // The window and even-length rules are the same as for paired
                                // inputs.
                                if (dataCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    interleavedSamplesInMeasure = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedSamplesInMeasureAux = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    var startSample = waveFileReader4.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long startSampleInputs = startSample;

                                    // The sweep direction is read from activeOutputs' first entry,
                                    // which has the same orientation as auxRef because all active
                                    // sweep outputs were checked to share settings.
                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.EndFrequency)
                                    {
                                        waveFileReader3.Position = 4 * activeInputs.Count * startSampleInputs;
                                        waveFileReader4.Position = 4 * startSample;
                                    }
                                    else
                                    {
                                        waveFileReader3.Position = 0;
                                        waveFileReader4.Position = 0;
                                    }
                                }
                                else
                                {
                                    // For example, an overlap of 1.5 s at 48000 Hz (72000 frames,
                                    // even) with seconds = 2 is used whole from byte 0.
                                    if (dataCount % 2 != 0)
                                    {
                                        interleavedSamplesInMeasure = new float[activeInputs.Count * (dataCount - 1)];
                                        interleavedSamplesInMeasureAux = new float[dataCount - 1];

                                    }
                                    else
                                    {
                                        interleavedSamplesInMeasure = new float[activeInputs.Count * dataCount];
                                        interleavedSamplesInMeasureAux = new float[dataCount];

                                    }


                                    waveFileReader3.Position = 0;
                                    waveFileReader4.Position = 0;
                                }
                                waveStream3.Read(interleavedSamplesInMeasure, 0, interleavedSamplesInMeasure.Length);
                                waveStream4.Read(interleavedSamplesInMeasureAux, 0, interleavedSamplesInMeasureAux.Length);
                                waveFileReader4.Close();
                                waveFileReader4.Dispose();
                                waveFileReader4 = null;

                                //De-interleaving
                                Vector<double> channel1 = Vector<double>.Build.Dense(interleavedSamplesInMeasureAux.Length);
                                Vector<double> channel2 = Vector<double>.Build.Dense(interleavedSamplesInMeasureAux.Length);
                                // Extracts this input's column from the interleaved window, as in
                                // the paired branches.
                                for (int s = 0; s < interleavedSamplesInMeasure.Length; s++)
                                {
                                    int index = s % activeInputs.Count;
                                    int N = (int)(s / activeInputs.Count);
                                    if (index == latencyIndex)
                                        channel1[N] = (double)interleavedSamplesInMeasure[s];
                                }
                                for (int s = 0; s < interleavedSamplesInMeasureAux.Length; s++)
                                {
                                    channel2[s] = (double)interleavedSamplesInMeasureAux[s];
                                }

                                //Calculating specific latency
                                latencySamples[latencyIndex] = CalculateInputChannelLatency(channel1, channel2);
                                GC.Collect();

                                // The printout pairs the input name with the first active output's
                                // name, taken from activeOutputs.
                                Console.WriteLine("Latency for " + respChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + latencySamples[latencyIndex].ToString());

                                int inputIndex = int.Parse(activeInputsString.Split(',')[latencyIndex].Trim());
                                InputChannels[inputIndex - 1].Latency = latencySamples[latencyIndex];
                                latencyIndex++;
                            }

                            // Outputs without a pair are passed over without advancing
                            // latencyIndex.
                            if (respChannel.ChannelType == "output")
                            {
                                //Nothing to do here
                            }
                        }
                    }
                    else
                    {

                        // No cross-channel list at all: every active input is measured against the
                        // first active sweep output.
                        ActiveChannel channel = activeChannels[a];

                        // Only inputs are measured. latencyIndex therefore ends equal to the
                        // number of active inputs.
                        if (channel.ChannelType == "input")
                        {
                            // Each input reopens the same auxRef file and reads its own window
                            // from it.
                            var waveFileReader4 = new WaveFileReader(outputSweepSineFilenames[auxRef].result);
                            var waveStream4 = waveFileReader4.ToSampleProvider();
                            dataCount = Math.Min(waveFileReader3.SampleCount, waveFileReader4.SampleCount);
                            // The seconds cap and the direction rule apply as in the other
                            // branches.
                            if (dataCount / deviceCapabilities.SampleRate > seconds)
                            {
                                interleavedSamplesInMeasure = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                interleavedSamplesInMeasureAux = new float[seconds * (int)deviceCapabilities.SampleRate];

                                var startSample = waveFileReader4.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                long startSampleInputs = startSample;

                                // For an upward sweep both windows are taken from the last
                                // `seconds` seconds of the output file's length.
                                if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.EndFrequency)
                                {
                                    waveFileReader3.Position = 4 * activeInputs.Count * startSampleInputs;
                                    waveFileReader4.Position = 4 * startSample;
                                }
                                else
                                {
                                    waveFileReader3.Position = 0;
                                    waveFileReader4.Position = 0;
                                }
                            }
                            else
                            {
                                // An odd overlap is cut to even, here as in the other branches.
                                if (dataCount % 2 != 0)
                                {
                                    interleavedSamplesInMeasure = new float[activeInputs.Count * (dataCount - 1)];
                                    interleavedSamplesInMeasureAux = new float[dataCount - 1];

                                }
                                else
                                {
                                    interleavedSamplesInMeasure = new float[activeInputs.Count * dataCount];
                                    interleavedSamplesInMeasureAux = new float[dataCount];

                                }


                                waveFileReader3.Position = 0;
                                waveFileReader4.Position = 0;
                            }
                            waveStream3.Read(interleavedSamplesInMeasure, 0, interleavedSamplesInMeasure.Length);
                            waveStream4.Read(interleavedSamplesInMeasureAux, 0, interleavedSamplesInMeasureAux.Length);
                            waveFileReader4.Close();
                            waveFileReader4.Dispose();
                            waveFileReader4 = null;

                            //De-interleaving
                            Vector<double> channel1 = Vector<double>.Build.Dense(interleavedSamplesInMeasureAux.Length);
                            Vector<double> channel2 = Vector<double>.Build.Dense(interleavedSamplesInMeasureAux.Length);
                            // Picks the column for this input out of the interleaved window.
                            for (int s = 0; s < interleavedSamplesInMeasure.Length; s++)
                            {
                                int index = s % activeInputs.Count;
                                int N = (int)(s / activeInputs.Count);
                                if (index == latencyIndex)
                                    channel1[N] = (double)interleavedSamplesInMeasure[s];
                            }
                            for (int s = 0; s < interleavedSamplesInMeasureAux.Length; s++)
                            {
                                channel2[s] = (double)interleavedSamplesInMeasureAux[s];
                            }

                            //Calculating specific latency
                            latencySamples[latencyIndex] = CalculateInputChannelLatency(channel1, channel2);
                            GC.Collect();

                            Console.WriteLine("Latency for " + channel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + latencySamples[latencyIndex].ToString());

                            int inputIndex = int.Parse(activeInputsString.Split(',')[latencyIndex].Trim());
                            InputChannels[inputIndex - 1].Latency = latencySamples[latencyIndex];
                            latencyIndex++;
                        }

                        // Outputs are ignored in the list-free case too.
                        if (channel.ChannelType == "output")
                        {
                            //Nothing to do here
                        }
                    }
                }
                // The inputs file is closed after the last measurement, having been repositioned
                // for every input.
                waveFileReader3.Close();
                waveFileReader3.Dispose();
                waveFileReader3 = null;

                Console.WriteLine();

                //Removing latencies in inputs BEGIN

                //Reading inputs
                waveFileReader3 = new WaveFileReader(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
                waveStream3 = waveFileReader3.ToSampleProvider();

                // The whole latency-trimmed inputs file is read into memory for the per-input
                // shift.
                fileLength = (int)waveFileReader3.SampleCount;

                // The buffer holds activeInputs.Count × fileLength floats, one full copy of the
                // file.
                interleavedSamplesInMeasure = new float[activeInputs.Count * fileLength];
                waveStream3.Read(interleavedSamplesInMeasure, 0, interleavedSamplesInMeasure.Length); //interleaved content of the file

                //De-interleaving
                temp = Matrix<double>.Build.Dense(fileLength, activeInputs.Count);
                // Interleaved samples become matrix rows per frame and columns per input, in the
                // order used by latencySamples.
                for (int s = 0; s < interleavedSamplesInMeasure.Length; s++)
                {
                    int index = s % activeInputs.Count;
                    int N = (int)(s / activeInputs.Count);
                    temp[N, index] = (double)interleavedSamplesInMeasure[s];
                }
                // One shifted vector per active input, in latencyIndex order.
                deInterleavedSamplesIn = new Vector<double>[activeInputs.Count];
                for (int c = 0; c < activeInputs.Count; c++)
                {
                    // Each input is moved earlier by its own latency, by dropping that many
                    // leading samples. A latency of 100 on a 480000-frame file leaves 479900
                    // samples, and the latency must not exceed the file length.
                    deInterleavedSamplesIn[c] = Vector<double>.Build.Dense(fileLength - latencySamples[c]);
                    temp.Column(c).CopySubVectorTo(deInterleavedSamplesIn[c], latencySamples[c], 0, fileLength - latencySamples[c]);
                }
                // dataCount becomes the length of the shortest shifted input, so every input has a
                // sample for each frame written below.
                dataCount = deInterleavedSamplesIn[0].Count;
                for (int a = 1; a < activeInputs.Count; a++)
                {
                    // For example, latencies of 40 and 100 on 480000 frames leave lengths 479960
                    // and 479900, so 479900 frames are written.
                    dataCount = Math.Min(dataCount, deInterleavedSamplesIn[a].Count);
                }

                // The inputs reader is closed once all samples are held in vectors.
                waveFileReader3.Close();
                waveFileReader3.Dispose();
                waveFileReader3 = null;
                //Removing latencies in inputs END


                //Opening the output files
                outputReaders = new WaveFileReader[OutputChannels.Count];
                outputProviders = new ISampleProvider[OutputChannels.Count];

                Console.WriteLine("Concatenating inputs & outputs in the same file...");

                // Each generated output file is opened and the common length is limited further by
                // its frame count. Output files are not shifted, so each is read from its first
                // frame.
                for (int i = 0; i < outputSweepSineFilenames.Length; i++)
                {
                    if (outputSweepSineFilenames[i].result != "")
                    {
                        outputReaders[i] = new WaveFileReader(outputSweepSineFilenames[i].result);
                        outputProviders[i] = outputReaders[i].ToSampleProvider();
                        // With outputs of 480000 frames and shifted inputs of 479900, the merged
                        // file has 479900 frames.
                        dataCount = Math.Min(dataCount, outputReaders[i].SampleCount);
                        outputReaders[i].Position = 0;
                    }
                }

                //Creating output file
                var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                // The merged file has activeChannels.Count channels: first one column per
                // generated output, then one per active input. This is the column order that the
                // result arrays assume later.
                wf3 = new WaveFileWriter(userAppDataPath + "\\Working Data\\Swept Sine Test - Concatenation.wav", waveFormat);

                sample = new float[1];
                // For each frame, one sample is read from each output provider and then the
                // shifted inputs are appended, so the file interleaves outputs and inputs frame by
                // frame.
                for (int n = 0; n < dataCount; n++)
                {
                    for (int i = 0; i < outputSweepSineFilenames.Length; i++)
                    {
                        if (outputSweepSineFilenames[i].result != "")
                        {
                            // Each Read takes one sample, which advances that output's provider by
                            // one frame because the generated files are read as single-channel.
                            outputProviders[i].Read(sample, 0, 1);
                            // Output samples are scaled by VMax × Sensitivity, turning a
                            // full-scale value into the output's physical unit. For example, 0.5 ×
                            // 2 V × 10 units/V gives 10.
                            wf3.WriteSample(sample[0] * (float)(OutputChannels[i].VMax * OutputChannels[i].Sensitivity)); //Outputs
                        }
                    }

                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        // Input samples are written as stored, already in the units they were
                        // recorded in.
                        wf3.WriteSample((float)deInterleavedSamplesIn[i][n]); //Inputs
                    }
                }
                wf3.Close();
                wf3.Dispose();
                wf3 = null;

                //Closing the output files
                for (int i = 0; i < outputSweepSineFilenames.Length; i++)
                {
                    // Only readers that were opened are closed, which again means those with a
                    // non-empty result.
                    if (outputSweepSineFilenames[i].result != "")
                    {
                        outputReaders[i].Close();
                        outputReaders[i].Dispose();
                        outputReaders[i] = null;
                    }
                }
                outputReaders = null;

                //Deleting files
                File.Delete(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
                File.Delete(userAppDataPath + "\\Working Data\\Swept Sine Test - Outputs and Inputs.wav");
                // The newly built merged file takes the fixed name that the analysis step opens.
                File.Move(userAppDataPath + "\\Working Data\\Swept Sine Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Swept Sine Test - Outputs and Inputs.wav");
            }
            else
            {
                // Without measurement, each input is shifted by the latency stored on its channel,
                // for example one saved by an earlier run with measurement on.
                Console.WriteLine("Reading and removing latency from inputs...");

                WaveFileReader waveFileReader;
                ISampleProvider waveStream;
                // One stored latency per active input, in active order.
                latencySamples = new int[activeInputs.Count];

                //Obtaining previously calculated latencies

                foreach (int a in Enumerable.Range(0, activeInputs.Count))
                {
                    // Maps position a in the active list to a 1-based input number through
                    // activeInputsString, as in the measuring branch.
                    int inputIndex = int.Parse(activeInputsString.Split(',')[a].Trim());
                    latencySamples[a] = InputChannels[inputIndex - 1].Latency;
                }


                //Inputs signal treatment / conditioning
                waveFileReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
                waveStream = waveFileReader.ToSampleProvider();

                // The full frame count of the latency-trimmed inputs file.
                fileLength = (int)waveFileReader.SampleCount;
                interleavedSamplesInMeasure = new float[activeInputs.Count * fileLength];
                waveStream.Read(interleavedSamplesInMeasure, 0, interleavedSamplesInMeasure.Length); //interleaved content of the file
                waveFileReader.Close();
                waveFileReader.Dispose();
                waveFileReader = null;


                //De-interleaving
                temp = Matrix<double>.Build.Dense(fileLength, activeInputs.Count);
                // Same de-interleave into a frames × inputs matrix as in the measuring branch.
                for (int s = 0; s < interleavedSamplesInMeasure.Length; s++)
                {
                    int index = s % activeInputs.Count;
                    int N = (int)(s / activeInputs.Count);
                    temp[N, index] = (double)interleavedSamplesInMeasure[s];
                }
                deInterleavedSamplesIn = new Vector<double>[activeInputs.Count];
                for (int c = 0; c < activeInputs.Count; c++)
                {
                    // The same per-input shift as in the measuring branch, using the stored
                    // latencies. A stored latency of 0 keeps the whole column.
                    deInterleavedSamplesIn[c] = Vector<double>.Build.Dense(fileLength - latencySamples[c]);
                    temp.Column(c).CopySubVectorTo(deInterleavedSamplesIn[c], latencySamples[c], 0, fileLength - latencySamples[c]);
                }
                // The merged length starts from the shortest shifted input.
                dataCount = deInterleavedSamplesIn[0].Count;
                for (int a = 1; a < activeInputs.Count; a++)
                {
                    dataCount = Math.Min(dataCount, deInterleavedSamplesIn[a].Count);
                }


                //Opening the output files
                outputReaders = new WaveFileReader[OutputChannels.Count];
                // Null slots remain for outputs without a generated file.
                outputProviders = new ISampleProvider[OutputChannels.Count];

                Console.WriteLine("Concatenating inputs & outputs in the same file...");

                //Opening the output files
                for (int i = 0; i < outputSweepSineFilenames.Length; i++)
                {
                    if (outputSweepSineFilenames[i].result != "")
                    {
                        outputReaders[i] = new WaveFileReader(outputSweepSineFilenames[i].result);
                        outputProviders[i] = outputReaders[i].ToSampleProvider();
                        // The common length is the minimum over the shifted inputs and the
                        // generated outputs.
                        dataCount = Math.Min(dataCount, outputReaders[i].SampleCount);
                    }
                }
                // Positions are reset in a second pass after all readers are open, which has the
                // same effect as resetting them inside the first loop.
                for (int i = 0; i < outputSweepSineFilenames.Length; i++)
                {
                    if (outputSweepSineFilenames[i].result != "")
                    {
                        outputReaders[i].Position = 0;
                    }
                }

                //Creating output file
                var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                // Same channel count and order as the measuring branch: outputs first, then
                // inputs.
                wf3 = new WaveFileWriter(userAppDataPath + "\\Working Data\\Swept Sine Test - Concatenation.wav", waveFormat);

                sample = new float[1];
                // Writes outputs scaled to physical units and then inputs, frame by frame, exactly
                // as in the measuring branch.
                for (int n = 0; n < dataCount; n++)
                {
                    for (int i = 0; i < outputSweepSineFilenames.Length; i++)
                    {
                        if (outputSweepSineFilenames[i].result != "")
                        {
                            outputProviders[i].Read(sample, 0, 1);
                            wf3.WriteSample(((float)sample[0]) * (float)(OutputChannels[i].VMax * OutputChannels[i].Sensitivity)); //Outputs
                        }
                    }

                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        wf3.WriteSample((float)deInterleavedSamplesIn[i][n]); //Inputs
                    }
                }
                wf3.Close();
                wf3.Dispose();
                wf3 = null;

                //Closing the output files
                for (int i = 0; i < outputSweepSineFilenames.Length; i++)
                {
                    if (outputSweepSineFilenames[i].result != "")
                    {
                        outputReaders[i].Close();
                        outputReaders[i].Dispose();
                        outputReaders[i] = null;
                    }
                }

                //Deleting files
                File.Delete(userAppDataPath + "\\Working Data\\Swept Sine Test - Inputs.wav");
                // The old merged file is replaced in the same delete-then-move order as above.
                File.Delete(userAppDataPath + "\\Working Data\\Swept Sine Test - Outputs and Inputs.wav");
                File.Move(userAppDataPath + "\\Working Data\\Swept Sine Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Swept Sine Test - Outputs and Inputs.wav");
            }
            //Removing inputs extras latencies END

            #endregion latenciesRemove

            //Processing the outputs and inputs file
            var waveFileReader5 = new WaveFileReader(userAppDataPath + "\\Working Data\\Swept Sine Test - Outputs and Inputs.wav");
            var waveStream5 = waveFileReader5.ToSampleProvider();

            // dataCount now counts the frames of the merged file and sets the averaging time of
            // each analysis.
            dataCount = waveFileReader5.SampleCount;

            // Name and unit scratch strings reused by every analysis mode below.
            string respName = "";
            string respString = "";
            string refName = "";
            string refString = "";
            string respString2 = "";

            // Exactly one analysis runs, chosen by the measurement mode. Each reads blocks of the
            // merged file, builds result objects, and saves them in the chosen result format.
            switch (sweptSineTestSettings.MeasurementModeType)
            {
                #region "Spectra"

                // Spectra mode computes one autospectrum per merged channel, outputs and inputs
                // alike.
                case MeasurementModeTypes.Spectra:
                    //---------------------------------------------------------------  

                    //Settings calculation
                    Console.WriteLine("Calculating Spectra...");

                    // The FFT settings get the device sample rate. The averaging time becomes the
                    // whole merged file in seconds, so 480000 frames at 48000 Hz give 10 s.
                    sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    sweptSineTestSettings.AnalysisFFTSettings.AveragingTime = dataCount / (double)sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency;

                    // Spectra mode turns off every cross-channel result, so only autospectra are
                    // computed and no response/reference pairs are passed.
                    sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    sweptSineTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples = null;

                    //Save settings
                    XmlSerializer sweptSineTestSettingsSerializer1 = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
                    {
                        sweptSineTestSettingsSerializer1.Serialize(sw, sweptSineTestSettings);
                    }

                    //Processing
                    sweptsineFFTProcessing = new MultiSIMOFFTProcessing(sweptSineTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    sweptsineFFTProcessing.ResultsUpdated += new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    // gen is one block of BlockSize frames for every merged channel, reused for
                    // each average.
                    Matrix<double> gen = Matrix<double>.Build.Dense(sweptSineTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    // Averages are counted from 1. Overlaping.Calculate_Offset gives the first
                    // frame of block i for the block size and overlap.
                    for (int i = 1; i <= sweptSineTestSettings.AnalysisFFTSettings.Averages; i++)
                    {
                        int offset = Overlaping.Calculate_Offset(i, sweptSineTestSettings.AnalysisFFTSettings.BlockSize, sweptSineTestSettings.AnalysisFFTSettings.Overlap);
                        // A new interleaved buffer is allocated for every block, one block of
                        // every channel.
                        interleavedSamplesInMeasure = new float[activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize];
                        // The byte position is 4 × channels × offset. Seeking before each read
                        // lets blocks overlap, since the offset of block i can fall inside block i
                        // − 1.
                        waveFileReader5.Position = 4 * activeChannels.Count * offset;
                        waveStream5.Read(interleavedSamplesInMeasure, 0, activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize);

                        //De-interleaving
                        for (int s = 0; s < activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize; s++)
                        {
                            // Column index is the channel and row index is the frame within the
                            // block, as in every de-interleave here.
                            int index = s % activeChannels.Count;
                            int N = (int)(s / activeChannels.Count);
                            gen[N, index] = (double)interleavedSamplesInMeasure[s];
                        }

                        //Processing 
                        sweptsineFFTProcessing.Processing(gen);
                    }
                    // The handler is removed once all averages have been fed.
                    sweptsineFFTProcessing.ResultsUpdated -= new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    //Free resources
                    waveFileReader5.Close();
                    waveFileReader5.Dispose();
                    waveFileReader5 = null;

                    //Data for saving the results
                    List<double> sweptsineFrequencies1 = new List<double>();
                    // Keeps only frequency bins inside the sweep range of the first active sweep
                    // output, whichever of start and end is lower. With 20 Hz to 2000 Hz and 1 Hz
                    // spacing, 1981 bins are kept, both edges included.
                    if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                    {
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            // Both limits are inclusive, so a bin exactly on the start or end
                            // frequency is kept.
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &&
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                            {
                                sweptsineFrequencies1.Add(sweptsineFFTProcessing.FrequencyAxis[j]);
                            }
                        }
                    }
                    else
                    {
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            // For a downward sweep the same band is kept with the limits swapped.
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &&
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                            {
                                sweptsineFrequencies1.Add(sweptsineFFTProcessing.FrequencyAxis[j]);
                            }
                        }
                    }

                    // One autospectrum per merged channel, filled in the merged file's column
                    // order: active sweep outputs first, then active inputs. Index chID therefore
                    // matches column k of AutoSpectrum.
                    AutoSpectrumData[] sweptsineLTFATSpectra1 = new AutoSpectrumData[activeChannels.Count];
                    chID = 0;
                    for (int b = 0; b < OutputChannels.Count; b++)
                    {
                        // Uses the same output filter, active and sweep, as the output columns of
                        // the merged file.
                        if (OutputChannels[b].IsActive && OutputChannels[b].SignalType == GeneratorSignalType.Sweep)
                        {
                            // Each result gets its own copy of the kept frequency list.
                            sweptsineLTFATSpectra1[chID] = new AutoSpectrumData(OutputChannels[b].Name, sweptsineFrequencies1.ToArray());
                            sweptsineLTFATSpectra1[chID].Comment1 = "Swept Sine Test";
                            // The unit label drops "/V" from an output's sensitivity unit, writes
                            // "²" as "^2", and wraps compound units in parentheses. "m/s²/V"
                            // becomes "(m/s^2)", giving the label "Autospectrum - Power
                            // [(m/s^2)^2]".
                            respString = OutputChannels[b].SensitivityUnit.Replace("/V", "");
                            respString = respString.Replace("²", "^2");
                            // Units with a slash get parentheses unless they already start or end
                            // with one, so "^2" squares the whole unit.
                            if (respString.Contains("/") & !respString.StartsWith("(") & !respString.EndsWith(")"))
                            {
                                respString = "(" + respString + ")";
                            }
                            sweptsineLTFATSpectra1[chID].Comment2 = "Autospectrum - Power [" + respString + "^2]";
                            chID++;
                        }
                    }

                    for (int b = 0; b < InputChannels.Count; b++)
                    {
                        if (InputChannels[b].IsActive)
                        {
                            // Inputs follow the outputs in the same array, continuing the chID
                            // count.
                            sweptsineLTFATSpectra1[chID] = new AutoSpectrumData(InputChannels[b].Name, sweptsineFrequencies1.ToArray());
                            sweptsineLTFATSpectra1[chID].Comment1 = "Swept Sine Test";
                            // For inputs the "mV/" prefix is removed instead: "mV/Pa" gives "Pa"
                            // and the label "[Pa^2]", while "mV/m/s²" gives "(m/s^2)".
                            respString = InputChannels[b].SensitivityUnit.Replace("mV/", "");
                            respString = respString.Replace("²", "^2");
                            if (respString.Contains("/") & !respString.StartsWith("(") & !respString.EndsWith(")"))
                            {
                                respString = "(" + respString + ")";
                            }
                            sweptsineLTFATSpectra1[chID].Comment2 = "Autospectrum - Power [" + respString + "^2]";
                            chID++;
                        }
                    }

                    //Data for saving the results
                    if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                    {
                        // xAxis1 counts kept bins, so j indexes the full processor axis and xAxis1
                        // indexes the shortened result arrays.
                        int xAxis1 = 0;
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            // The same inclusive band test as when the frequency list was built,
                            // so xAxis1 ends equal to the list length.
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                            {
                                // omega is the angular frequency of bin j. At 100 Hz it is about
                                // 628.3 rad/s.
                                double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                for (int k = 0; k < activeChannels.Count; k++)
                                {
                                    // The IntegrateDifferentiate setting converts power spectra
                                    // between displacement, velocity and acceleration by powers of
                                    // omega. One integration divides power by omega², two divide
                                    // by omega⁴, and differentiation multiplies. Only labels
                                    // recognised by the switch are converted, and every other unit
                                    // is copied unchanged.
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case (int)IntegrateDifferentiateTypes.Integrate2:
                                            // The case is chosen from the channel's current label.
                                            // That is why the label may only change after the last
                                            // bin.
                                            switch (sweptsineLTFATSpectra1[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    // Displacement is already the target of double
                                                    // integration, so its power is copied.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                // Velocity power is not converted under double
                                                // integration and keeps its label.
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    // Acceleration power becomes displacement power. At
                                                    // 10 Hz omega⁴ is about 1.56e7, so 1.56 (m/s²)²
                                                    // becomes about 1e-7 m².
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 4)));
                                                    // The label changes only once the last kept bin is
                                                    // written. The switch reads Comment2 for every bin,
                                                    // so relabelling earlier would send the remaining
                                                    // bins to a different case.
                                                    if (xAxis1 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;
                                                // Units outside the three recognised labels, such as
                                                // [Pa^2] or [N^2], are copied unconverted.
                                                default:
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Integrate1:
                                            switch (sweptsineLTFATSpectra1[k].Comment2)
                                            {
                                                // Displacement cannot be integrated further in this
                                                // scheme, so it is copied.
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    // One integration of velocity power divides by
                                                    // omega², giving displacement power.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 2)));
                                                    if (xAxis1 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    // Acceleration power integrated once becomes
                                                    // velocity power, so the label moves to [(m/s)^2]
                                                    // after the last bin.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 2)));
                                                    if (xAxis1 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.None:
                                            // With no conversion every channel is copied bin by
                                            // bin.
                                            sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate1:
                                            switch (sweptsineLTFATSpectra1[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    // Differentiation multiplies power by omega².
                                                    // Displacement power at 50 Hz, where omega is about
                                                    // 314.2, grows by about 98700.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 2);
                                                    // The new velocity label is set after the last bin
                                                    // only, for the same reason as in the integration
                                                    // cases.
                                                    if (xAxis1 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    // Velocity power differentiated once becomes
                                                    // acceleration power.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 2);
                                                    if (xAxis1 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    // Acceleration is not differentiated further in this
                                                    // scheme, so its power is copied unchanged.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate2:
                                            switch (sweptsineLTFATSpectra1[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    // Two differentiations take displacement power
                                                    // straight to acceleration power by omega⁴.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 4);
                                                    if (xAxis1 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    // Velocity power is left as it is under double
                                                    // differentiation.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis1] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;
                                    }
                                }
                                // Advances the result index only for bins inside the band.
                                xAxis1++;
                            }
                        }
                    }
                    else
                    {
                        // The same conversions for a sweep whose start frequency is above its end
                        // frequency. Only the limits of the band test are swapped.
                        int xAxis2 = 0;
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            // Bins between the end frequency (lower) and the start frequency
                            // (upper) are kept, inclusive.
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                            {
                                // omega again follows the kept bin's frequency, so the conversion
                                // factors vary across the band.
                                double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                for (int k = 0; k < activeChannels.Count; k++)
                                {
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case (int)IntegrateDifferentiateTypes.Integrate2:
                                            switch (sweptsineLTFATSpectra1[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    // At 1000 Hz omega⁴ is about 1.56e15, so high bins
                                                    // shrink far more than low bins when acceleration is
                                                    // integrated twice.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 4)));
                                                    if (xAxis2 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Integrate1:
                                            switch (sweptsineLTFATSpectra1[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    // Velocity power divided by omega² becomes
                                                    // displacement power, as in the upward-sweep branch.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 2)));
                                                    if (xAxis2 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    // Acceleration power divided by omega² becomes
                                                    // velocity power.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 2)));
                                                    if (xAxis2 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.None:
                                            sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate1:
                                            switch (sweptsineLTFATSpectra1[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    // Displacement power times omega² becomes velocity
                                                    // power.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 2);
                                                    if (xAxis2 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 2);
                                                    if (xAxis2 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate2:
                                            switch (sweptsineLTFATSpectra1[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    // Displacement power times omega⁴ becomes
                                                    // acceleration power.
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 4);
                                                    if (xAxis2 == sweptsineFrequencies1.Count - 1) sweptsineLTFATSpectra1[k].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra1[k].Amplitude[xAxis2] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;
                                    }
                                }
                                // xAxis2 ends equal to the number of kept frequencies.
                                xAxis2++;
                            }
                        }
                    }

                    //Save the results
                    dataFolder = applicationSettings.DataFolder;

                    // The data folder is created if it is missing, before any result file is
                    // opened.
                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    // date is captured once, so the CSV and MATLAB file names of this run share
                    // one timestamp.
                    DateTime date = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {

                        case ResultFileFormatTypes.XML:
                            XmlSerializer sweptsineFFTResults1 = new XmlSerializer(typeof(AutoSpectrumData[]));
                            // The XML name takes its own timestamp from DateTime.Now. The whole
                            // AutoSpectrumData array is serialized into one file.
                            using (StreamWriter sw2 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + System.DateTime.Now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                sweptsineFFTResults1.Serialize(sw2, sweptsineLTFATSpectra1);
                            }
                            break;

                        case ResultFileFormatTypes.CSV:

                            respString = "";
                            respString2 = "";
                            StreamWriter resultsCSV1;

                            //Saving the autospectrum
                            resultsCSV1 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.csv");

                            // The CSV has three header rows (Name, Comment1, Comment2), a blank
                            // line, a column-title row, and then one row per kept frequency with
                            // one amplitude column per channel.
                            respString2 = "Name";
                            for (int n = 0; n < sweptsineLTFATSpectra1.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineLTFATSpectra1[n].Name;
                            }
                            resultsCSV1.WriteLine(respString2);

                            respString2 = "Comment1";
                            for (int n = 0; n < sweptsineLTFATSpectra1.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineLTFATSpectra1[n].Comment1;
                            }
                            resultsCSV1.WriteLine(respString2);

                            respString2 = "Comment2";
                            for (int n = 0; n < sweptsineLTFATSpectra1.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineLTFATSpectra1[n].Comment2;
                            }
                            resultsCSV1.WriteLine(respString2);

                            resultsCSV1.WriteLine();

                            respString2 = "Frequency [Hz]";
                            for (int n = 0; n < sweptsineLTFATSpectra1.Length; n++)
                            {
                                // The unit for each column title is cut out of Comment2, so a
                                // label ending in "[(m/s^2)^2]" gives "Amplitude [(m/s^2)^2]".
                                respString = sweptsineLTFATSpectra1[n].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                respString2 = respString2 + ",Amplitude [" + respString + "]";
                            }
                            resultsCSV1.WriteLine(respString2);

                            // One row per kept frequency, with the frequency first and then each
                            // channel's value at that bin.
                            for (int k = 0; k < sweptsineFrequencies1.Count; k++)
                            {
                                respString2 = sweptsineFrequencies1[k].ToString();
                                for (int n = 0; n < sweptsineLTFATSpectra1.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineLTFATSpectra1[n].Amplitude[k].ToString();
                                }
                                resultsCSV1.WriteLine(respString2);
                            }

                            // Flushing and closing the writer completes the file on disk.
                            resultsCSV1.Flush();
                            resultsCSV1.Close();
                            resultsCSV1 = null;
                            break;

                        case ResultFileFormatTypes.MATLAB:
                            // Writes the frequency vector first, then one "data_<name>" array per
                            // channel, with spaces in the name replaced by underscores. Only the
                            // first call passes false as its last argument, and all calls target
                            // the same Spectra.mat path.
                            Export.MatlabBinaryArray(sweptsineFrequencies1.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.mat", false);
                            for (int i = 0; i < sweptsineLTFATSpectra1.Length; i++)
                            {
                                Export.MatlabBinaryArray(sweptsineLTFATSpectra1[i].Amplitude, "data_" + sweptsineLTFATSpectra1[i].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.mat", true);
                            }
                            break;
                    }

                    break;

                #endregion spectra

                #region "Phase assigned spectra"

                // Phase-assigned mode computes one complex spectrum per merged channel, using the
                // cross-channel pairs.
                case MeasurementModeTypes.PhaseAssignedSpectra:
                    //---------------------------------------------------------------

                    //Settings calculation
                    Console.WriteLine("Calculating Phase Assigned Spectra...");

                    
                    sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    // The averaging time is again the merged file's length in seconds.
                    sweptSineTestSettings.AnalysisFFTSettings.AveragingTime = dataCount / (double)sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency;

                    // Cross-spectra and phase-assigned spectra are switched on, while FRFs,
                    // coherence and principal force are off.
                    sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = true;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = true;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    sweptSineTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Each cross-channel pair is passed to the processor as a (response id,
                    // reference id) tuple, one entry per crossChannels item in list order.
                    sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples = new (int, int)[crossChannels.Count];
                    for (int a = 0; a < crossChannels.Count; a++)
                    {
                        sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples[a] = (crossChannels[a].RespId, crossChannels[a].RefId);
                    }

                    //Save the settings
                    XmlSerializer sweptSineTestSettingsSerializer2 = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
                    {
                        // The saved settings now include the response/reference couples of this
                        // run.
                        sweptSineTestSettingsSerializer2.Serialize(sw, sweptSineTestSettings);
                    }

                    //Processing
                    sweptsineFFTProcessing = new MultiSIMOFFTProcessing(sweptSineTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    sweptsineFFTProcessing.ResultsUpdated += new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    // Block reading matches the spectra case: the same block size, averages and
                    // overlap settings locate each block.
                    gen = Matrix<double>.Build.Dense(sweptSineTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= sweptSineTestSettings.AnalysisFFTSettings.Averages; i++)
                    {
                        int offset = Overlaping.Calculate_Offset(i, sweptSineTestSettings.AnalysisFFTSettings.BlockSize, sweptSineTestSettings.AnalysisFFTSettings.Overlap);
                        interleavedSamplesInMeasure = new float[activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize];
                        // The seek uses 4 × channels × offset bytes, as for spectra.
                        waveFileReader5.Position = 4 * activeChannels.Count * offset;
                        waveStream5.Read(interleavedSamplesInMeasure, 0, activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize);

                        //De-interleaving
                        for (int s = 0; s < activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize; s++)
                        {
                            int index = s % activeChannels.Count;
                            int N = (int)(s / activeChannels.Count);
                            gen[N, index] = (double)interleavedSamplesInMeasure[s];
                        }

                        //Processing 
                        sweptsineFFTProcessing.Processing(gen);
                    }
                    sweptsineFFTProcessing.ResultsUpdated -= new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    //Free resources
                    waveFileReader5.Close();
                    waveFileReader5.Dispose();
                    waveFileReader5 = null;

                    //Data for saving the results
                    List<double> sweptsineFrequencies2 = new List<double>();
                    // The kept band follows the sweep range of the first active sweep output.
                    if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                    {
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &&
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                            {
                                sweptsineFrequencies2.Add(sweptsineFFTProcessing.FrequencyAxis[j]);
                            }
                        }
                    }
                    else
                    {
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &&
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                            {
                                sweptsineFrequencies2.Add(sweptsineFFTProcessing.FrequencyAxis[j]);
                            }
                        }
                    }

                    // One phase-assigned spectrum per active channel, indexed like the processor's
                    // ResponsePhaseAssignedSpectrum columns.
                    PhaseAssignedSpectrumData[] sweptsinePhaseAssignedSpectra2 = new PhaseAssignedSpectrumData[activeChannels.Count];
                    respName = "";
                    respString = "";
                    refName = "";
                    refString = "";

                    for (int a = 0; a < activeChannels.Count; a++)
                    {
                        respName = activeChannels[a].ChannelName;
                        // A channel listed as a response gets its reference name, and any other
                        // channel gets an empty reference.
                        if (crossChannels.Find(x => x.RespChannelName == activeChannels[a].ChannelName) != null)
                        {
                            refName = crossChannels.Find(x => x.RespChannelName == activeChannels[a].ChannelName).RefChannelName;
                        }
                        else
                        {
                            refName = "";
                        }

                        // respString takes the output unit if the name is an output, and then the
                        // input unit if it is an input. The input lookup runs second, so it wins
                        // when both match.
                        if (OutputChannels.Find(x => x.Name == respName) != null)
                        {
                            respString = OutputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(x => x.Name == respName) != null)
                        {
                            respString = InputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("mV/", "");
                        }

                        if (OutputChannels.Find(x => x.Name == refName) != null)
                        {
                            refString = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                        }

                        // The name is "response - reference" when the channel has a pair, and just
                        // the channel name otherwise.
                        if (refName == "")
                        {
                            sweptsinePhaseAssignedSpectra2[a] = new PhaseAssignedSpectrumData(respName, sweptsineFrequencies2.Count);
                        }
                        else
                        {
                            sweptsinePhaseAssignedSpectra2[a] = new PhaseAssignedSpectrumData(respName + " - " + refName, sweptsineFrequencies2.Count);
                        }
                        sweptsinePhaseAssignedSpectra2[a].Comment1 = "Swept Sine Test";
                        respString = respString.Replace("²", "^2");
                        if (respString.Contains("/") & !respString.StartsWith("(") & !respString.EndsWith(")"))
                        {
                            respString = "(" + respString + ")";
                        }
                        // The label carries the response unit only, for example "Phase Assigned
                        // Spectrum - Power [(m/s^2)^2]".
                        sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [" + respString + "^2]";
                        sweptsinePhaseAssignedSpectra2[a].Frequencies = sweptsineFrequencies2.ToArray();

                        // The same band selection and result index scheme as for the autospectra.
                        if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                        {
                            int xAxis3 = 0;
                            for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                            {
                                if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &
                                    sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                                {
                                    // Complex values are converted by dividing or multiplying by
                                    // jω. Each step scales the magnitude by ω and rotates the
                                    // phase by 90 degrees.
                                    double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case (int)IntegrateDifferentiateTypes.Integrate2:
                                            switch (sweptsinePhaseAssignedSpectra2[a].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    // Values are copied from the processor's column a at
                                                    // full-axis bin j into result bin xAxis3.
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value2 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis3], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3]);
                                                    // Four divisions by jω scale the magnitude by 1/ω⁴
                                                    // and turn the phase by −360 degrees in total, so
                                                    // the value is divided by ω⁴ with no net phase
                                                    // change.
                                                    value2 = value2 / new Complex(0, omega);
                                                    value2 = value2 / new Complex(0, omega);
                                                    value2 = value2 / new Complex(0, omega);
                                                    value2 = value2 / new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = value2.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = value2.Imaginary;
                                                    // As with the autospectra, the label is switched
                                                    // only after the last kept bin, so every bin takes
                                                    // this case.
                                                    if (xAxis3 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                                    break;
                                                default:
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Integrate1:
                                            switch (sweptsinePhaseAssignedSpectra2[a].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value2 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis3], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3]);
                                                    // Two divisions by jω equal multiplying by −1/ω². At
                                                    // omega 100, the value 1+0i becomes −0.0001+0i.
                                                    value2 = value2 / new Complex(0, omega);
                                                    value2 = value2 / new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = value2.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = value2.Imaginary;
                                                    if (xAxis3 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value3 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis3], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3]);
                                                    // Acceleration integrated once also uses two
                                                    // divisions by jω here, and its label becomes
                                                    // velocity power after the last bin.
                                                    value3 = value3 / new Complex(0, omega);
                                                    value3 = value3 / new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = value3.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = value3.Imaginary;
                                                    if (xAxis3 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                                    break;
                                                default:
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.None:
                                            sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                            sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate1:
                                            switch (sweptsinePhaseAssignedSpectra2[a].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value4 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis3], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3]);
                                                    // Multiplying twice by jω gives −ω² times the value,
                                                    // which flips its sign and scales it by ω².
                                                    value4 = value4 * new Complex(0, omega);
                                                    value4 = value4 * new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = value4.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = value4.Imaginary;
                                                    if (xAxis3 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value5 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis3], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3]);
                                                    // The velocity label gets the same two
                                                    // multiplications and moves to acceleration power.
                                                    value5 = value5 * new Complex(0, omega);
                                                    value5 = value5 * new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = value5.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = value5.Imaginary;
                                                    if (xAxis3 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                default:
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate2:
                                            switch (sweptsinePhaseAssignedSpectra2[a].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value6 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis3], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3]);
                                                    // Four multiplications by jω scale by ω⁴ with no net
                                                    // rotation.
                                                    value6 = value6 * new Complex(0, omega);
                                                    value6 = value6 * new Complex(0, omega);
                                                    value6 = value6 * new Complex(0, omega);
                                                    value6 = value6 * new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = value6.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = value6.Imaginary;
                                                    if (xAxis3 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                default:
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis3] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                            }
                                            break;
                                    }
                                    xAxis3++;
                                }
                            }
                        }
                        else
                        {
                            // Downward-sweep band: the same conversions, bounded by the end
                            // frequency below and the start frequency above.
                            int xAxis4 = 0;
                            for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                            {
                                if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &
                                    sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                                {
                                    double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case (int)IntegrateDifferentiateTypes.Integrate2:
                                            switch (sweptsinePhaseAssignedSpectra2[a].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value7 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis4], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4]);
                                                    // For example, at omega 10 the four divisions divide
                                                    // the value by 10000.
                                                    value7 = value7 / new Complex(0, omega);
                                                    value7 = value7 / new Complex(0, omega);
                                                    value7 = value7 / new Complex(0, omega);
                                                    value7 = value7 / new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = value7.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = value7.Imaginary;
                                                    if (xAxis4 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                                    break;
                                                default:
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Integrate1:
                                            switch (sweptsinePhaseAssignedSpectra2[a].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value8 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis4], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4]);
                                                    // Two divisions by jω, the same as in the
                                                    // upward-sweep branch.
                                                    value8 = value8 / new Complex(0, omega);
                                                    value8 = value8 / new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = value8.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = value8.Imaginary;
                                                    if (xAxis4 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value9 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis4], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4]);
                                                    value9 = value9 / new Complex(0, omega);
                                                    value9 = value9 / new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = value9.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = value9.Imaginary;
                                                    if (xAxis4 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                                    break;
                                                default:
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.None:
                                            sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                            sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate1:
                                            switch (sweptsinePhaseAssignedSpectra2[a].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value10 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis4], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4]);
                                                    // Two multiplications by jω, as above.
                                                    value10 = value10 * new Complex(0, omega);
                                                    value10 = value10 * new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = value10.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = value10.Imaginary;
                                                    if (xAxis4 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value11 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis4], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4]);
                                                    value11 = value11 * new Complex(0, omega);
                                                    value11 = value11 * new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = value11.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = value11.Imaginary;
                                                    if (xAxis4 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                default:
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate2:
                                            switch (sweptsinePhaseAssignedSpectra2[a].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    //Correcting value
                                                    Complex value12 = new Complex(sweptsinePhaseAssignedSpectra2[a].Real[xAxis4], sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4]);
                                                    // Four multiplications by jω: at omega 10 the value
                                                    // grows 10000-fold.
                                                    value12 = value12 * new Complex(0, omega);
                                                    value12 = value12 * new Complex(0, omega);
                                                    value12 = value12 * new Complex(0, omega);
                                                    value12 = value12 * new Complex(0, omega);
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = value12.Real;
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = value12.Imaginary;
                                                    if (xAxis4 == sweptsineFrequencies2.Count - 1) sweptsinePhaseAssignedSpectra2[a].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                                default:
                                                    sweptsinePhaseAssignedSpectra2[a].Real[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Real()[j];
                                                    sweptsinePhaseAssignedSpectra2[a].Imaginary[xAxis4] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(a).Imaginary()[j];
                                                    break;
                                            }
                                            break;
                                    }
                                    xAxis4++;
                                }
                            }
                        }
                    }

                    //Save the results
                    dataFolder = applicationSettings.DataFolder;

                    // The results are saved in the data folder, with the timestamp taken once
                    // below.
                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    date = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {

                        case ResultFileFormatTypes.XML:
                            XmlSerializer sweptsineFFTResults2 = new XmlSerializer(typeof(PhaseAssignedSpectrumData[]));
                            // The XML case writes the whole PhaseAssignedSpectrumData array to
                            // Results.xml.
                            using (StreamWriter sw2 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                sweptsineFFTResults2.Serialize(sw2, sweptsinePhaseAssignedSpectra2);
                            }
                            break;

                        case ResultFileFormatTypes.CSV:

                            respString = "";
                            respString2 = "";
                            StreamWriter resultsCSV2;

                            //Saving the phase assigned spectra
                            resultsCSV2 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Phase Assigned Spectra.csv");

                            // Each phase-assigned channel spans four CSV columns (real, imaginary,
                            // amplitude, phase in degrees). The name and comment rows therefore
                            // pad each entry with three empty cells to line up.
                            respString2 = "Name";
                            for (int n = 0; n < sweptsinePhaseAssignedSpectra2.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsinePhaseAssignedSpectra2[n].Name + ",,,";
                            }
                            resultsCSV2.WriteLine(respString2);

                            respString2 = "Comment1";
                            for (int n = 0; n < sweptsinePhaseAssignedSpectra2.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsinePhaseAssignedSpectra2[n].Comment1 + ",,,";
                            }
                            resultsCSV2.WriteLine(respString2);

                            respString2 = "Comment2";
                            for (int n = 0; n < sweptsinePhaseAssignedSpectra2.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsinePhaseAssignedSpectra2[n].Comment2 + ",,,";
                            }
                            resultsCSV2.WriteLine(respString2);

                            resultsCSV2.WriteLine();

                            respString2 = "Frequency [Hz]";
                            for (int n = 0; n < sweptsinePhaseAssignedSpectra2.Length; n++)
                            {
                                // The unit in each column title is taken from the label between
                                // "Phase Assigned Spectrum - Power [" and "]".
                                respString = sweptsinePhaseAssignedSpectra2[n].Comment2.Replace("Phase Assigned Spectrum - Power [", "").Replace("]", "");
                                respString2 = respString2 + ",Real [" + respString + "]";
                                respString2 = respString2 + ",Imaginary [" + respString + "]";
                                respString2 = respString2 + ",Amplitude [" + respString + "]";
                                respString2 = respString2 + ",Phase [degrees]";
                            }
                            resultsCSV2.WriteLine(respString2);

                            for (int k = 0; k < sweptsineFrequencies2.Count; k++)
                            {
                                respString2 = sweptsineFrequencies2[k].ToString();
                                for (int n = 0; n < sweptsinePhaseAssignedSpectra2.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsinePhaseAssignedSpectra2[n].Real[k].ToString();
                                    respString2 = respString2 + "," + sweptsinePhaseAssignedSpectra2[n].Imaginary[k].ToString();
                                    // GetAmplitude and GetPhase are called with the bin index. The
                                    // true argument to GetPhase goes with the "degrees" column
                                    // title.
                                    respString2 = respString2 + "," + sweptsinePhaseAssignedSpectra2[n].GetAmplitude(k).ToString();
                                    respString2 = respString2 + "," + sweptsinePhaseAssignedSpectra2[n].GetPhase(k, true).ToString();
                                }
                                resultsCSV2.WriteLine(respString2);
                            }

                            resultsCSV2.Flush();
                            resultsCSV2.Close();
                            resultsCSV2 = null;
                            break;

                        case ResultFileFormatTypes.MATLAB:
                            Export.MatlabBinaryArray(sweptsineFrequencies2.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Phase Assigned Spectra.mat", false);
                            for (int i = 0; i < sweptsinePhaseAssignedSpectra2.Length; i++)
                            {
                                // MATLAB gets each spectrum as one complex vector built from the
                                // stored real and imaginary parts, saved under "data_" plus the
                                // name with spaces replaced.
                                Vector<System.Numerics.Complex> temp3 = CreateVector.Dense<System.Numerics.Complex>(sweptsineFrequencies2.Count);
                                for (int j = 0; j < sweptsineFrequencies2.Count; j++)
                                {
                                    temp3[j] = new System.Numerics.Complex(sweptsinePhaseAssignedSpectra2[i].Real[j], sweptsinePhaseAssignedSpectra2[i].Imaginary[j]);
                                }
                                Export.MatlabBinaryArray(temp3, "data_" + sweptsinePhaseAssignedSpectra2[i].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Phase Assigned Spectra.mat", true);
                            }
                            break;
                    }

                    break;

                #endregion "Phase assigned spectra"

                #region "FRFs"

                // FRF mode builds autospectra for every merged channel, plus FRFs, optional
                // cross-spectra and optional coherences for each cross-channel pair.
                case MeasurementModeTypes.FRF:

                    //---------------------------------------------------------------  

                    //Settings calculation
                    Console.WriteLine("Calculating FRFs...");


                    sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    sweptSineTestSettings.AnalysisFFTSettings.AveragingTime = dataCount / (double)sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency;

                    // FRF mode turns FRFs on but leaves CalcCrossSpectrum and
                    // CalcOrdinaryCoherence as the settings already hold them. Those two flags
                    // decide below whether cross-spectra and coherences are built and saved.
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcFRF = true;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    sweptSineTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Couples follow crossChannels order, so FRF column f belongs to pair f.
                    sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples = new (int, int)[crossChannels.Count];

                    for (int a = 0; a < crossChannels.Count; a++)
                    {
                        sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples[a] = (crossChannels[a].RespId, crossChannels[a].RefId);
                    }

                    //Save settings
                    XmlSerializer sweptSineTestSettingsSerializer3 = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
                    {
                        sweptSineTestSettingsSerializer3.Serialize(sw, sweptSineTestSettings);
                    }

                    //Processing
                    sweptsineFFTProcessing = new MultiSIMOFFTProcessing(sweptSineTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    sweptsineFFTProcessing.ResultsUpdated += new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    // Blocks are fed exactly as in the other FFT modes.
                    gen = Matrix<double>.Build.Dense(sweptSineTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= sweptSineTestSettings.AnalysisFFTSettings.Averages; i++)
                    {
                        int offset = Overlaping.Calculate_Offset(i, sweptSineTestSettings.AnalysisFFTSettings.BlockSize, sweptSineTestSettings.AnalysisFFTSettings.Overlap);
                        interleavedSamplesInMeasure = new float[activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize];
                        waveFileReader5.Position = 4 * activeChannels.Count * offset;
                        waveStream5.Read(interleavedSamplesInMeasure, 0, activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize);

                        //De-interleaving
                        for (int s = 0; s < activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize; s++)
                        {
                            int index = s % activeChannels.Count;
                            int N = (int)(s / activeChannels.Count);
                            gen[N, index] = (double)interleavedSamplesInMeasure[s];
                        }

                        //Processing 
                        sweptsineFFTProcessing.Processing(gen);
                    }
                    sweptsineFFTProcessing.ResultsUpdated -= new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    //Free resources
                    waveFileReader5.Close();
                    waveFileReader5.Dispose();
                    waveFileReader5 = null;

                    //Data for saving the results
                    List<double> sweptsineFrequencies3 = new List<double>();
                    // The kept frequency list follows the same sweep band as the other modes.
                    if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                    {
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &&
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                            {
                                sweptsineFrequencies3.Add(sweptsineFFTProcessing.FrequencyAxis[j]);
                            }
                        }
                    }
                    else
                    {
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &&
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                            {
                                sweptsineFrequencies3.Add(sweptsineFFTProcessing.FrequencyAxis[j]);
                            }
                        }
                    }
                    // Autospectra for FRF mode are built exactly as in spectra mode, outputs first
                    // and then inputs.
                    AutoSpectrumData[] sweptsineLTFATSpectra3 = new AutoSpectrumData[activeChannels.Count];
                    chID = 0;
                    for (int b = 0; b < OutputChannels.Count; b++)
                    {
                        if (OutputChannels[b].IsActive && OutputChannels[b].SignalType == GeneratorSignalType.Sweep)
                        {
                            sweptsineLTFATSpectra3[chID] = new AutoSpectrumData(OutputChannels[b].Name, sweptsineFrequencies3.ToArray());
                            sweptsineLTFATSpectra3[chID].Comment1 = "Swept Sine Test";
                            respString = OutputChannels[b].SensitivityUnit.Replace("/V", "");
                            respString = respString.Replace("²", "^2");
                            if (respString.Contains("/") & !respString.StartsWith("(") & !respString.EndsWith(")"))
                            {
                                respString = "(" + respString + ")";
                            }
                            sweptsineLTFATSpectra3[chID].Comment2 = "Autospectrum - Power [" + respString + "^2]";
                            chID++;
                        }
                    }

                    for (int b = 0; b < InputChannels.Count; b++)
                    {
                        if (InputChannels[b].IsActive)
                        {
                            sweptsineLTFATSpectra3[chID] = new AutoSpectrumData(InputChannels[b].Name, sweptsineFrequencies3.ToArray());
                            sweptsineLTFATSpectra3[chID].Comment1 = "Swept Sine Test";
                            respString = InputChannels[b].SensitivityUnit.Replace("mV/", "");
                            respString = respString.Replace("²", "^2");
                            if (respString.Contains("/") & !respString.StartsWith("(") & !respString.EndsWith(")"))
                            {
                                respString = "(" + respString + ")";
                            }
                            sweptsineLTFATSpectra3[chID].Comment2 = "Autospectrum - Power [" + respString + "^2]";
                            chID++;
                        }
                    }

                    //Data for saving the results
                    if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                    {
                        // The autospectra are converted with the same omega-power rules as in
                        // spectra mode.
                        int xAxis4 = 0;
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                            {
                                double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                for (int k = 0; k < activeChannels.Count; k++)
                                {
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case (int)IntegrateDifferentiateTypes.Integrate2:
                                            switch (sweptsineLTFATSpectra3[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    // Acceleration power over omega⁴ becomes
                                                    // displacement power.
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 4)));
                                                    if (xAxis4 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Integrate1:
                                            switch (sweptsineLTFATSpectra3[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    // Velocity power over omega² becomes displacement
                                                    // power.
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 2)));
                                                    if (xAxis4 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 2)));
                                                    if (xAxis4 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.None:
                                            sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate1:
                                            switch (sweptsineLTFATSpectra3[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    // Displacement power times omega² becomes velocity
                                                    // power.
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 2);
                                                    if (xAxis4 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 2);
                                                    if (xAxis4 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate2:
                                            switch (sweptsineLTFATSpectra3[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    // Displacement power times omega⁴ becomes
                                                    // acceleration power.
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 4);
                                                    if (xAxis4 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis4] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;
                                    }

                                }
                                xAxis4++;
                            }
                        }
                    }
                    else
                    {
                        // Downward-sweep band for the FRF-mode autospectra.
                        int xAxis5 = 0;
                        for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                        {
                            if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &
                                sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                            {
                                double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                for (int k = 0; k < activeChannels.Count; k++)
                                {
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case (int)IntegrateDifferentiateTypes.Integrate2:
                                            switch (sweptsineLTFATSpectra3[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 4)));
                                                    if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Integrate1:
                                            switch (sweptsineLTFATSpectra3[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 2)));
                                                    if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * ((1.0 / Math.Pow(omega, 2)));
                                                    if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.None:
                                            sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate1:
                                            switch (sweptsineLTFATSpectra3[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 2);
                                                    if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 2);
                                                    if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate2:
                                            switch (sweptsineLTFATSpectra3[k].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j] * Math.Pow(omega, 4);
                                                    if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATSpectra3[k].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;
                                                case "Autospectrum - Power [(m/s)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                                default:
                                                    sweptsineLTFATSpectra3[k].Amplitude[xAxis5] = sweptsineFFTProcessing.AutoSpectrum.Column(k)[j];
                                                    break;
                                            }
                                            break;

                                    }
                                }
                                xAxis5++;
                            }
                        }
                    }

                    #region "Cross-spectra"

                    //Cross-spectrum
                    CrossSpectrumData[] sweptsineLTFATCrossSpectra3 = new CrossSpectrumData[crossChannels.Count];
                    if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                    {
                        respName = "";
                        respString = "";
                        refName = "";
                        refString = "";
                        for (int c = 0; c < crossChannels.Count; c++)
                        {
                            // Both units are looked up for every pair. A name that matches neither
                            // list keeps the unit from the previous pair, or an empty one for the
                            // first pair.
                            respName = crossChannels[c].RespChannelName;
                            refName = crossChannels[c].RefChannelName;

                            if (OutputChannels.Find(x => x.Name == respName) != null)
                            {
                                respString = OutputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("/V", "");
                            }
                            if (InputChannels.Find(x => x.Name == respName) != null)
                            {
                                respString = InputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("mV/", "");
                            }

                            if (OutputChannels.Find(x => x.Name == refName) != null)
                            {
                                refString = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                            }
                            if (InputChannels.Find(x => x.Name == refName) != null)
                            {
                                refString = InputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("mV/", "");
                            }

                            sweptsineLTFATCrossSpectra3[c] = new CrossSpectrumData(respName + " - " + refName, sweptsineFrequencies3.Count);
                            sweptsineLTFATCrossSpectra3[c].Comment1 = "Swept Sine Test";
                            respString = respString.Replace("²", "^2");
                            if (respString.Contains("/") & !respString.StartsWith("(") & !respString.EndsWith(")"))
                            {
                                respString = "(" + respString + ")";
                            }
                            refString = refString.Replace("²", "^2");
                            if (refString.Contains("/") & !refString.StartsWith("(") & !refString.EndsWith(")"))
                            {
                                refString = "(" + refString + ")";
                            }
                            // The label joins the response and reference units with a dot, for
                            // example "Cross-spectrum - [(m/s^2).N]".
                            sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + respString + "." + refString + "]";
                            sweptsineLTFATCrossSpectra3[c].Frequencies = sweptsineFrequencies3.ToArray();

                            //Data for saving the results
                            if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                            {
                                int xAxis5 = 0;
                                for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                                {
                                    if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &
                                        sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                                    {
                                        double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                        sweptsineLTFATCrossSpectra3[c].Real[xAxis5] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(c).Real()[j];
                                        sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis5] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(c).Imaginary()[j];
                                        Complex value13 = new Complex(sweptsineLTFATCrossSpectra3[c].Real[xAxis5], sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis5]);

                                        // multiplyFactor collects the conversion for both ends of
                                        // the pair, since response and reference units each add
                                        // their own powers of jω. stringUnit12 and stringUnit21
                                        // track the new units for the label.
                                        Complex multiplyFactor = new Complex(1, 0);
                                        string stringUnit12 = respString;
                                        string stringUnit21 = refString;
                                        switch (applicationSettings.IntegrateDifferentiate)
                                        {
                                            case (int)IntegrateDifferentiateTypes.Integrate2:
                                                switch (respString)
                                                {
                                                    case "m":
                                                        stringUnit12 = "m";
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit12 = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit12 = "m";
                                                        // Acceleration is integrated twice by two divisions
                                                        // by jω, applied for the response here and again for
                                                        // the reference below if it is also an acceleration.
                                                        // With both ends at acceleration the factor is 1/ω⁴.
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                }
                                                switch (refString)
                                                {
                                                    case "m":
                                                        stringUnit21 = "m";
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit21 = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit21 = "m";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                }
                                                // The combined factor is applied once to the stored
                                                // value.
                                                value13 = value13 * multiplyFactor;
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis5] = value13.Real;
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis5] = value13.Imaginary;
                                                // The label is set after the last kept bin. Here the
                                                // switches test respString and refString, not
                                                // Comment2, so this timing only decides when the
                                                // label is written.
                                                if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + stringUnit12 + "." + stringUnit21 + "]";
                                                break;

                                            case (int)IntegrateDifferentiateTypes.Integrate1:
                                                switch (respString)
                                                {
                                                    case "m":
                                                        stringUnit12 = "m";
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit12 = "m";
                                                        // Velocity integrated once: a single division by jω,
                                                        // relabelled as displacement.
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit12 = "(m/s)";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                }
                                                switch (refString)
                                                {
                                                    case "m":
                                                        stringUnit21 = "m";
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit21 = "m";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit21 = "(m/s)";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                }
                                                value13 = value13 * multiplyFactor;
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis5] = value13.Real;
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis5] = value13.Imaginary;
                                                if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + stringUnit12 + "." + stringUnit21 + "]";
                                                break;

                                            case (int)IntegrateDifferentiateTypes.None:
                                                // With no conversion, the raw values are written
                                                // again unchanged.
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis5] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(c).Real()[j];
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis5] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(c).Imaginary()[j];
                                                break;

                                            case (int)IntegrateDifferentiateTypes.Differentiate1:
                                                switch (respString)
                                                {
                                                    case "m":
                                                        stringUnit12 = "(m/s)";
                                                        // Differentiation multiplies by jω per step, and
                                                        // acceleration is left unchanged.
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit12 = "(m/s^2)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit12 = "(m/s^2)";
                                                        break;
                                                }
                                                switch (refString)
                                                {
                                                    case "m":
                                                        stringUnit21 = "(m/s)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit21 = "(m/s^2)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit21 = "(m/s^2)";
                                                        break;
                                                }
                                                value13 = value13 * multiplyFactor;
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis5] = value13.Real;
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis5] = value13.Imaginary;
                                                if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + stringUnit12 + "." + stringUnit21 + "]";
                                                break;

                                            case (int)IntegrateDifferentiateTypes.Differentiate2:
                                                switch (respString)
                                                {
                                                    case "m":
                                                        stringUnit12 = "(m/s^2)";
                                                        // Displacement differentiated twice gains (jω)² =
                                                        // −ω². Velocity and acceleration stay as they are
                                                        // under this setting.
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit12 = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit12 = "(m/s^2)";
                                                        break;
                                                }
                                                switch (refString)
                                                {
                                                    case "m":
                                                        stringUnit21 = "(m/s^2)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit21 = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit21 = "(m/s^2)";
                                                        break;
                                                }
                                                value13 = value13 * multiplyFactor;
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis5] = value13.Real;
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis5] = value13.Imaginary;
                                                if (xAxis5 == sweptsineFrequencies3.Count - 1) sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + stringUnit12 + "." + stringUnit21 + "]";
                                                break;
                                        }
                                        xAxis5++;
                                    }
                                }
                            }
                            else
                            {
                                // The same cross-spectrum conversion for a downward sweep band.
                                int xAxis6 = 0;
                                for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                                {
                                    if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &
                                        sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                                    {
                                        double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                        sweptsineLTFATCrossSpectra3[c].Real[xAxis6] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(c).Real()[j];
                                        sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis6] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(c).Imaginary()[j];
                                        Complex value14 = new Complex(sweptsineLTFATCrossSpectra3[c].Real[xAxis6], sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis6]);

                                        Complex multiplyFactor = new Complex(1, 0);
                                        string stringUnit12 = respString;
                                        string stringUnit21 = refString;
                                        switch (applicationSettings.IntegrateDifferentiate)
                                        {
                                            case (int)IntegrateDifferentiateTypes.Integrate2:
                                                switch (respString)
                                                {
                                                    case "m":
                                                        stringUnit12 = "m";
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit12 = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit12 = "m";
                                                        // With both ends at acceleration and omega 10, the
                                                        // factor after both switches is 1/10000.
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                }
                                                switch (refString)
                                                {
                                                    case "m":
                                                        stringUnit21 = "m";
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit21 = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit21 = "m";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                }
                                                value14 = value14 * multiplyFactor;
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis6] = value14.Real;
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis6] = value14.Imaginary;
                                                if (xAxis6 == sweptsineFrequencies3.Count - 1) sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + stringUnit12 + "." + stringUnit21 + "]";
                                                break;

                                            case (int)IntegrateDifferentiateTypes.Integrate1:
                                                switch (respString)
                                                {
                                                    case "m":
                                                        stringUnit12 = "m";
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit12 = "m";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit12 = "(m/s)";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                }
                                                switch (refString)
                                                {
                                                    case "m":
                                                        stringUnit21 = "m";
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit21 = "m";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit21 = "(m/s)";
                                                        multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                        break;
                                                }
                                                value14 = value14 * multiplyFactor;
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis6] = value14.Real;
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis6] = value14.Imaginary;
                                                if (xAxis6 == sweptsineFrequencies3.Count - 1) sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + stringUnit12 + "." + stringUnit21 + "]";
                                                break;

                                            case (int)IntegrateDifferentiateTypes.None:
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis6] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(c).Real()[j];
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis6] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(c).Imaginary()[j];
                                                break;

                                            case (int)IntegrateDifferentiateTypes.Differentiate1:
                                                switch (respString)
                                                {
                                                    case "m":
                                                        stringUnit12 = "(m/s)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit12 = "(m/s^2)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit12 = "(m/s^2)";
                                                        break;
                                                }
                                                switch (refString)
                                                {
                                                    case "m":
                                                        stringUnit21 = "(m/s)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit21 = "(m/s^2)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit21 = "(m/s^2)";
                                                        break;
                                                }
                                                value14 = value14 * multiplyFactor;
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis6] = value14.Real;
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis6] = value14.Imaginary;
                                                if (xAxis6 == sweptsineFrequencies3.Count - 1) sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + stringUnit12 + "." + stringUnit21 + "]";
                                                break;

                                            case (int)IntegrateDifferentiateTypes.Differentiate2:
                                                switch (respString)
                                                {
                                                    case "m":
                                                        stringUnit12 = "(m/s^2)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit12 = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit12 = "(m/s^2)";
                                                        break;
                                                }
                                                switch (refString)
                                                {
                                                    case "m":
                                                        stringUnit21 = "(m/s^2)";
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        stringUnit21 = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        stringUnit21 = "(m/s^2)";
                                                        break;
                                                }
                                                value14 = value14 * multiplyFactor;
                                                sweptsineLTFATCrossSpectra3[c].Real[xAxis6] = value14.Real;
                                                sweptsineLTFATCrossSpectra3[c].Imaginary[xAxis6] = value14.Imaginary;
                                                if (xAxis6 == sweptsineFrequencies3.Count - 1) sweptsineLTFATCrossSpectra3[c].Comment2 = "Cross-spectrum - [" + stringUnit12 + "." + stringUnit21 + "]";
                                                break;
                                        }
                                        xAxis6++;
                                    }
                                }
                            }
                        }
                    }
                    #endregion crossSpectra

                    //FRFs
                    FRFData[] sweptsineLTFATFRFs3 = new FRFData[crossChannels.Count];
                    respName = "";
                    respString = "";
                    refName = "";
                    refString = "";
                    for (int f = 0; f < crossChannels.Count; f++)
                    {
                        respName = crossChannels[f].RespChannelName;
                        refName = crossChannels[f].RefChannelName;

                        if (OutputChannels.Find(x => x.Name == respName) != null)
                        {
                            respString = OutputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(x => x.Name == respName) != null)
                        {
                            respString = InputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("mV/", "");
                        }

                        if (OutputChannels.Find(x => x.Name == refName) != null)
                        {
                            refString = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(x => x.Name == refName) != null)
                        {
                            refString = InputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("mV/", "");
                        }

                        sweptsineLTFATFRFs3[f] = new FRFData(respName + " - " + refName, sweptsineFrequencies3.Count);
                        sweptsineLTFATFRFs3[f].Comment1 = "Swept Sine Test";
                        respString = respString.Replace("²", "^2");
                        if (respString.Contains("/") & !respString.StartsWith("(") & !respString.EndsWith(")"))
                        {
                            respString = "(" + respString + ")";
                        }
                        refString = refString.Replace("²", "^2");
                        if (refString.Contains("/") & !refString.StartsWith("(") & !refString.EndsWith(")"))
                        {
                            refString = "(" + refString + ")";
                        }
                        // The FRF label divides the response unit by the reference unit, for
                        // example "FRF - [(m/s^2)/N]".
                        sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + respString + "/" + refString + "]";
                        sweptsineLTFATFRFs3[f].Frequencies = sweptsineFrequencies3.ToArray();

                        //Data for saving the results
                        if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                        {
                            int xAxis6 = 0;
                            for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                            {
                                if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &
                                    sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                                {
                                    double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                    sweptsineLTFATFRFs3[f].Real[xAxis6] = sweptsineFFTProcessing.Frf.Column(f).Real()[j];
                                    sweptsineLTFATFRFs3[f].Imaginary[xAxis6] = sweptsineFFTProcessing.Frf.Column(f).Imaginary()[j];
                                    Complex value15 = new Complex(sweptsineLTFATFRFs3[f].Real[xAxis6], sweptsineLTFATFRFs3[f].Imaginary[xAxis6]);

                                    // For an FRF the reference sits in the denominator, so its
                                    // conversion uses the inverse factor: where the response
                                    // divides by jω, the reference multiplies by it.
                                    Complex multiplyFactor = new Complex(1, 0);
                                    string stringUnit12 = respString;
                                    string stringUnit21 = refString;
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case (int)IntegrateDifferentiateTypes.Integrate2:
                                            switch (respString)
                                            {
                                                case "m":
                                                    stringUnit12 = "m";
                                                    break;
                                                case "(m/s)":
                                                    stringUnit12 = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit12 = "m";
                                                    // Response acceleration becomes displacement by two
                                                    // divisions by jω.
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                            }
                                            switch (refString)
                                            {
                                                case "m":
                                                    stringUnit21 = "m";
                                                    break;
                                                case "(m/s)":
                                                    stringUnit21 = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit21 = "m";
                                                    // Reference acceleration becomes displacement by two
                                                    // multiplications by jω. An
                                                    // acceleration-over-acceleration FRF therefore gets
                                                    // the factor (1/(jω)²)·(jω)² = 1 and is only
                                                    // relabelled "[m/m]".
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                            }
                                            value15 = value15 * multiplyFactor;
                                            sweptsineLTFATFRFs3[f].Real[xAxis6] = value15.Real;
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis6] = value15.Imaginary;
                                            if (xAxis6 == sweptsineFrequencies3.Count - 1) sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + stringUnit12 + "/" + stringUnit21 + "]";
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Integrate1:
                                            switch (respString)
                                            {
                                                case "m":
                                                    stringUnit12 = "m";
                                                    break;
                                                case "(m/s)":
                                                    stringUnit12 = "m";
                                                    // One integration of the response divides by jω. At
                                                    // omega 200 the factor is 1/(200j) = −0.005j.
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit12 = "(m/s)";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                            }
                                            switch (refString)
                                            {
                                                case "m":
                                                    stringUnit21 = "m";
                                                    break;
                                                case "(m/s)":
                                                    stringUnit21 = "m";
                                                    // The reference integrated once is multiplied by jω,
                                                    // the inverse of the response step.
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit21 = "(m/s)";
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                            }
                                            value15 = value15 * multiplyFactor;
                                            sweptsineLTFATFRFs3[f].Real[xAxis6] = value15.Real;
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis6] = value15.Imaginary;
                                            if (xAxis6 == sweptsineFrequencies3.Count - 1) sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + stringUnit12 + "/" + stringUnit21 + "]";
                                            break;

                                        case (int)IntegrateDifferentiateTypes.None:
                                            sweptsineLTFATFRFs3[f].Real[xAxis6] = sweptsineFFTProcessing.Frf.Column(f).Real()[j];
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis6] = sweptsineFFTProcessing.Frf.Column(f).Imaginary()[j];
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate1:
                                            switch (respString)
                                            {
                                                case "m":
                                                    stringUnit12 = "(m/s)";
                                                    // Response differentiated once is multiplied by jω.
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                                case "(m/s)":
                                                    stringUnit12 = "(m/s^2)";
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit12 = "(m/s^2)";
                                                    break;
                                            }
                                            switch (refString)
                                            {
                                                case "m":
                                                    stringUnit21 = "(m/s)";
                                                    // Reference differentiated once is divided by jω.
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                                case "(m/s)":
                                                    stringUnit21 = "(m/s^2)";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit21 = "(m/s^2)";
                                                    break;
                                            }
                                            value15 = value15 * multiplyFactor;
                                            sweptsineLTFATFRFs3[f].Real[xAxis6] = value15.Real;
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis6] = value15.Imaginary;
                                            if (xAxis6 == sweptsineFrequencies3.Count - 1) sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + stringUnit12 + "/" + stringUnit21 + "]";
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate2:
                                            switch (respString)
                                            {
                                                case "m":
                                                    stringUnit12 = "(m/s^2)";
                                                    // Double differentiation applies (jω)² to a
                                                    // displacement response and its inverse to a
                                                    // displacement reference. Other units are unchanged.
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                                case "(m/s)":
                                                    stringUnit12 = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit12 = "(m/s^2)";
                                                    break;
                                            }
                                            switch (refString)
                                            {
                                                case "m":
                                                    stringUnit21 = "(m/s^2)";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                                case "(m/s)":
                                                    stringUnit21 = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit21 = "(m/s^2)";
                                                    break;
                                            }
                                            value15 = value15 * multiplyFactor;
                                            sweptsineLTFATFRFs3[f].Real[xAxis6] = value15.Real;
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis6] = value15.Imaginary;
                                            if (xAxis6 == sweptsineFrequencies3.Count - 1) sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + stringUnit12 + "/" + stringUnit21 + "]";
                                            break;
                                    }
                                    xAxis6++;
                                }
                            }
                        }
                        else
                        {
                            // Downward-sweep band with the same FRF conversions.
                            int xAxis7 = 0;
                            for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                            {
                                if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &
                                    sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                                {
                                    double omega = 2.0 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[j];
                                    sweptsineLTFATFRFs3[f].Real[xAxis7] = sweptsineFFTProcessing.Frf.Column(f).Real()[j];
                                    sweptsineLTFATFRFs3[f].Imaginary[xAxis7] = sweptsineFFTProcessing.Frf.Column(f).Imaginary()[j];
                                    Complex value16 = new Complex(sweptsineLTFATFRFs3[f].Real[xAxis7], sweptsineLTFATFRFs3[f].Imaginary[xAxis7]);

                                    Complex multiplyFactor = new Complex(1, 0);
                                    string stringUnit12 = respString;
                                    string stringUnit21 = refString;
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case (int)IntegrateDifferentiateTypes.Integrate2:
                                            switch (respString)
                                            {
                                                case "m":
                                                    stringUnit12 = "m";
                                                    break;
                                                case "(m/s)":
                                                    stringUnit12 = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit12 = "m";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                            }
                                            switch (refString)
                                            {
                                                case "m":
                                                    stringUnit21 = "m";
                                                    break;
                                                case "(m/s)":
                                                    stringUnit21 = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit21 = "m";
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                            }
                                            value16 = value16 * multiplyFactor;
                                            sweptsineLTFATFRFs3[f].Real[xAxis7] = value16.Real;
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis7] = value16.Imaginary;
                                            if (xAxis7 == sweptsineFrequencies3.Count - 1) sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + stringUnit12 + "/" + stringUnit21 + "]";
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Integrate1:
                                            switch (respString)
                                            {
                                                case "m":
                                                    stringUnit12 = "m";
                                                    break;
                                                case "(m/s)":
                                                    stringUnit12 = "m";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit12 = "(m/s)";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                            }
                                            switch (refString)
                                            {
                                                case "m":
                                                    stringUnit21 = "m";
                                                    break;
                                                case "(m/s)":
                                                    stringUnit21 = "m";
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit21 = "(m/s)";
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                            }
                                            value16 = value16 * multiplyFactor;
                                            sweptsineLTFATFRFs3[f].Real[xAxis7] = value16.Real;
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis7] = value16.Imaginary;
                                            if (xAxis7 == sweptsineFrequencies3.Count - 1) sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + stringUnit12 + "/" + stringUnit21 + "]";
                                            break;

                                        case (int)IntegrateDifferentiateTypes.None:
                                            sweptsineLTFATFRFs3[f].Real[xAxis7] = sweptsineFFTProcessing.Frf.Column(f).Real()[j];
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis7] = sweptsineFFTProcessing.Frf.Column(f).Imaginary()[j];
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate1:
                                            switch (respString)
                                            {
                                                case "m":
                                                    stringUnit12 = "(m/s)";
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                                case "(m/s)":
                                                    stringUnit12 = "(m/s^2)";
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit12 = "(m/s^2)";
                                                    break;
                                            }
                                            switch (refString)
                                            {
                                                case "m":
                                                    stringUnit21 = "(m/s)";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                                case "(m/s)":
                                                    stringUnit21 = "(m/s^2)";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit21 = "(m/s^2)";
                                                    break;
                                            }
                                            value16 = value16 * multiplyFactor;
                                            sweptsineLTFATFRFs3[f].Real[xAxis7] = value16.Real;
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis7] = value16.Imaginary;
                                            if (xAxis7 == sweptsineFrequencies3.Count - 1) sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + stringUnit12 + "/" + stringUnit21 + "]";
                                            break;

                                        case (int)IntegrateDifferentiateTypes.Differentiate2:
                                            switch (respString)
                                            {
                                                case "m":
                                                    stringUnit12 = "(m/s^2)";
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    multiplyFactor = multiplyFactor * new Complex(0, omega);
                                                    break;
                                                case "(m/s)":
                                                    stringUnit12 = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit12 = "(m/s^2)";
                                                    break;
                                            }
                                            switch (refString)
                                            {
                                                case "m":
                                                    stringUnit21 = "(m/s^2)";
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    multiplyFactor = multiplyFactor / new Complex(0, omega);
                                                    break;
                                                case "(m/s)":
                                                    stringUnit21 = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    stringUnit21 = "(m/s^2)";
                                                    break;
                                            }
                                            value16 = value16 * multiplyFactor;
                                            sweptsineLTFATFRFs3[f].Real[xAxis7] = value16.Real;
                                            sweptsineLTFATFRFs3[f].Imaginary[xAxis7] = value16.Imaginary;
                                            if (xAxis7 == sweptsineFrequencies3.Count - 1) sweptsineLTFATFRFs3[f].Comment2 = "FRF - [" + stringUnit12 + "/" + stringUnit21 + "]";
                                            break;
                                    }
                                    xAxis7++;
                                }
                            }
                        }

                    }
                    #region coherences
                    //Coherences
                    CoherenceData[] sweptsineLTFATCoherences3 = new CoherenceData[crossChannels.Count];
                    if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        respName = "";
                        refName = "";
                        for (int c = 0; c < crossChannels.Count; c++)
                        {
                            respName = crossChannels[c].RespChannelName;
                            refName = crossChannels[c].RefChannelName;

                            sweptsineLTFATCoherences3[c] = new CoherenceData(respName + " - " + refName, sweptsineFrequencies3.Count);
                            sweptsineLTFATCoherences3[c].Comment1 = "Swept Sine Test";
                            sweptsineLTFATCoherences3[c].Comment2 = "Coherence - []";
                            sweptsineLTFATCoherences3[c].Frequencies = sweptsineFrequencies3.ToArray();

                            //Data for saving the results
                            if (OutputChannels[auxRef].SweepSine.StartFrequency < OutputChannels[auxRef].SweepSine.EndFrequency)
                            {
                                int xAxis7 = 0;
                                for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                                {
                                    if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.StartFrequency &
                                        sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.EndFrequency)
                                    {
                                        // xAxis7 counts kept bins while j walks the full axis.
                                        sweptsineLTFATCoherences3[c].Value[xAxis7] = sweptsineFFTProcessing.Coherence.Column(c)[j];
                                        xAxis7++;
                                    }
                                }
                            }
                            else
                            {
                                int xAxis8 = 0;
                                for (int j = 0; j < sweptsineFFTProcessing.FrequencyAxis.Count; j++)
                                {
                                    if (sweptsineFFTProcessing.FrequencyAxis[j] >= OutputChannels[auxRef].SweepSine.EndFrequency &
                                        sweptsineFFTProcessing.FrequencyAxis[j] <= OutputChannels[auxRef].SweepSine.StartFrequency)
                                    {
                                        sweptsineLTFATCoherences3[c].Value[xAxis8] = sweptsineFFTProcessing.Coherence.Column(c)[j];
                                        xAxis8++;
                                    }
                                }
                            }
                        }

                    }
                    #endregion coherences

                    //Save the results
                    dataFolder = applicationSettings.DataFolder;

                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    date = DateTime.Now;

                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {

                        case ResultFileFormatTypes.XML:
                            // Name arrays feed the MixedData constructor. Cross-spectrum and
                            // coherence names are filled only when those results exist, and
                            // otherwise stay null.
                            string[] autoSpectrumNames = new string[sweptsineLTFATSpectra3.Length];
                            for (int i = 0; i < sweptsineLTFATSpectra3.Length; i++)
                            {
                                autoSpectrumNames[i] = sweptsineLTFATSpectra3[i].Name;
                            }
                            string[] crossSpectrumNames = new string[sweptsineLTFATCrossSpectra3.Length];
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                for (int i = 0; i < sweptsineLTFATCrossSpectra3.Length; i++)
                                {
                                    crossSpectrumNames[i] = sweptsineLTFATCrossSpectra3[i].Name;
                                }
                            }
                            string[] frfNames = new string[sweptsineLTFATFRFs3.Length];
                            for (int i = 0; i < sweptsineLTFATFRFs3.Length; i++)
                            {
                                frfNames[i] = sweptsineLTFATFRFs3[i].Name;
                            }
                            string[] coherenceNames = new string[sweptsineLTFATCoherences3.Length];
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                for (int i = 0; i < sweptsineLTFATCoherences3.Length; i++)
                                {
                                    coherenceNames[i] = sweptsineLTFATCoherences3[i].Name;
                                }
                            }
                            // The four flag combinations choose which sections MixedData receives.
                            // Each present section passes its count, names and the size of its
                            // first element, so each included array needs at least one entry. The
                            // fifth section is always empty.
                            MixedData mixedResults = null;
                            if (!sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum & !sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedResults = new MixedData(sweptsineLTFATSpectra3.Length, autoSpectrumNames, sweptsineLTFATSpectra3[0].Size,
                                                             0, null, 0,
                                                             sweptsineLTFATFRFs3.Length, frfNames, sweptsineLTFATFRFs3[0].Size,
                                                             0, null, 0,
                                                             0, null, 0);
                                for (int i = 0; i < sweptsineLTFATSpectra3.Length; i++)
                                {
                                    mixedResults.autoSpectrumDatas[i] = sweptsineLTFATSpectra3[i];
                                }
                                for (int i = 0; i < sweptsineLTFATFRFs3.Length; i++)
                                {
                                    mixedResults.frfDatas[i] = sweptsineLTFATFRFs3[i];
                                }
                            }
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum & !sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedResults = new MixedData(sweptsineLTFATSpectra3.Length, autoSpectrumNames, sweptsineLTFATSpectra3[0].Size,
                                                             sweptsineLTFATCrossSpectra3.Length, crossSpectrumNames, sweptsineLTFATCrossSpectra3[0].Size,
                                                             sweptsineLTFATFRFs3.Length, frfNames, sweptsineLTFATFRFs3[0].Size,
                                                             0, null, 0,
                                                             0, null, 0);
                                for (int i = 0; i < sweptsineLTFATSpectra3.Length; i++)
                                {
                                    mixedResults.autoSpectrumDatas[i] = sweptsineLTFATSpectra3[i];
                                }
                                for (int i = 0; i < sweptsineLTFATCrossSpectra3.Length; i++)
                                {
                                    mixedResults.crossSpectrumDatas[i] = sweptsineLTFATCrossSpectra3[i];
                                }
                                for (int i = 0; i < sweptsineLTFATFRFs3.Length; i++)
                                {
                                    mixedResults.frfDatas[i] = sweptsineLTFATFRFs3[i];
                                }
                            }
                            if (!sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum & sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedResults = new MixedData(sweptsineLTFATSpectra3.Length, autoSpectrumNames, sweptsineLTFATSpectra3[0].Size,
                                                             0, null, 0,
                                                             sweptsineLTFATFRFs3.Length, frfNames, sweptsineLTFATFRFs3[0].Size,
                                                             sweptsineLTFATCoherences3.Length, coherenceNames, sweptsineLTFATCoherences3[0].Size,
                                                             0, null, 0);
                                for (int i = 0; i < sweptsineLTFATSpectra3.Length; i++)
                                {
                                    mixedResults.autoSpectrumDatas[i] = sweptsineLTFATSpectra3[i];
                                }
                                for (int i = 0; i < sweptsineLTFATFRFs3.Length; i++)
                                {
                                    mixedResults.frfDatas[i] = sweptsineLTFATFRFs3[i];
                                }
                                for (int i = 0; i < sweptsineLTFATCoherences3.Length; i++)
                                {
                                    mixedResults.coherenceDatas[i] = sweptsineLTFATCoherences3[i];
                                }
                            }
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum & sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedResults = new MixedData(sweptsineLTFATSpectra3.Length, autoSpectrumNames, sweptsineLTFATSpectra3[0].Size,
                                                             sweptsineLTFATCrossSpectra3.Length, crossSpectrumNames, sweptsineLTFATCrossSpectra3[0].Size,
                                                             sweptsineLTFATFRFs3.Length, frfNames, sweptsineLTFATFRFs3[0].Size,
                                                             sweptsineLTFATCoherences3.Length, coherenceNames, sweptsineLTFATCoherences3[0].Size,
                                                             0, null, 0);
                                for (int i = 0; i < sweptsineLTFATSpectra3.Length; i++)
                                {
                                    mixedResults.autoSpectrumDatas[i] = sweptsineLTFATSpectra3[i];
                                }
                                for (int i = 0; i < sweptsineLTFATCrossSpectra3.Length; i++)
                                {
                                    mixedResults.crossSpectrumDatas[i] = sweptsineLTFATCrossSpectra3[i];
                                }
                                for (int i = 0; i < sweptsineLTFATFRFs3.Length; i++)
                                {
                                    mixedResults.frfDatas[i] = sweptsineLTFATFRFs3[i];
                                }
                                for (int i = 0; i < sweptsineLTFATCoherences3.Length; i++)
                                {
                                    mixedResults.coherenceDatas[i] = sweptsineLTFATCoherences3[i];
                                }
                            }

                            // The combined MixedData object goes into one Results.xml file.
                            XmlSerializer sweptsineLTFATResults3 = new XmlSerializer(typeof(MixedData));
                            using (StreamWriter sw2 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                sweptsineLTFATResults3.Serialize(sw2, mixedResults);
                            }
                            break;

                        // CSV writes up to four files sharing one timestamp. Spectra and FRFs are
                        // always written, while Cross-spectra and Coherences are written only when
                        // computed.
                        case ResultFileFormatTypes.CSV:

                            respString = "";
                            respString2 = "";
                            StreamWriter resultsCSV3;

                            //Saving the autospectrum
                            resultsCSV3 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.csv");

                            respString2 = "Name";
                            for (int n = 0; n < sweptsineLTFATSpectra3.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineLTFATSpectra3[n].Name;
                            }
                            resultsCSV3.WriteLine(respString2);

                            respString2 = "Comment1";
                            for (int n = 0; n < sweptsineLTFATSpectra3.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineLTFATSpectra3[n].Comment1;
                            }
                            resultsCSV3.WriteLine(respString2);

                            respString2 = "Comment2";
                            for (int n = 0; n < sweptsineLTFATSpectra3.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineLTFATSpectra3[n].Comment2;
                            }
                            resultsCSV3.WriteLine(respString2);

                            resultsCSV3.WriteLine();

                            respString2 = "Frequency [Hz]";
                            for (int n = 0; n < sweptsineLTFATSpectra3.Length; n++)
                            {
                                respString = sweptsineLTFATSpectra3[n].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                respString2 = respString2 + ",Amplitude [" + respString + "]";
                            }
                            resultsCSV3.WriteLine(respString2);

                            for (int k = 0; k < sweptsineFrequencies3.Count; k++)
                            {
                                respString2 = sweptsineFrequencies3[k].ToString();
                                for (int n = 0; n < sweptsineLTFATSpectra3.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineLTFATSpectra3[n].Amplitude[k].ToString();
                                }
                                resultsCSV3.WriteLine(respString2);
                            }

                            resultsCSV3.Flush();
                            resultsCSV3.Close();
                            resultsCSV3 = null;

                            //Saving Cross-spectra
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                resultsCSV3 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Cross-spectra.csv");

                                respString2 = "Name";
                                for (int n = 0; n < sweptsineLTFATCrossSpectra3.Length; n++)
                                {
                                    // Cross-spectrum columns come in groups of four, so names are
                                    // padded with three empty cells.
                                    respString2 = respString2 + "," + sweptsineLTFATCrossSpectra3[n].Name + ",,,";
                                }
                                resultsCSV3.WriteLine(respString2);

                                respString2 = "Comment1";
                                for (int n = 0; n < sweptsineLTFATCrossSpectra3.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineLTFATCrossSpectra3[n].Comment1 + ",,,";
                                }
                                resultsCSV3.WriteLine(respString2);

                                respString2 = "Comment2";
                                for (int n = 0; n < sweptsineLTFATCrossSpectra3.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineLTFATCrossSpectra3[n].Comment2 + ",,,";
                                }
                                resultsCSV3.WriteLine(respString2);

                                resultsCSV3.WriteLine();

                                respString2 = "Frequency [Hz]";
                                for (int n = 0; n < sweptsineLTFATCrossSpectra3.Length; n++)
                                {
                                    // Column units come from the label between "Cross-spectrum -
                                    // [" and "]".
                                    respString = sweptsineLTFATCrossSpectra3[n].Comment2.Replace("Cross-spectrum - [", "").Replace("]", "");
                                    respString2 = respString2 + ",Real [" + respString + "]";
                                    respString2 = respString2 + ",Imaginary [" + respString + "]";
                                    respString2 = respString2 + ",Amplitude [" + respString + "]";
                                    respString2 = respString2 + ",Phase [degrees]";
                                }
                                resultsCSV3.WriteLine(respString2);

                                for (int k = 0; k < sweptsineFrequencies3.Count; k++)
                                {
                                    respString2 = sweptsineFrequencies3[k].ToString();
                                    for (int n = 0; n < sweptsineLTFATCrossSpectra3.Length; n++)
                                    {
                                        respString2 = respString2 + "," + sweptsineLTFATCrossSpectra3[n].Real[k].ToString();
                                        respString2 = respString2 + "," + sweptsineLTFATCrossSpectra3[n].Imaginary[k].ToString();
                                        respString2 = respString2 + "," + sweptsineLTFATCrossSpectra3[n].GetAmplitude(k).ToString();
                                        respString2 = respString2 + "," + sweptsineLTFATCrossSpectra3[n].GetPhase(k, true).ToString();
                                    }
                                    resultsCSV3.WriteLine(respString2);
                                }

                                resultsCSV3.Flush();
                                resultsCSV3.Close();
                                resultsCSV3 = null;
                            }

                            //Saving FRFs
                            resultsCSV3 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - FRFs.csv");

                            respString2 = "Name";
                            for (int n = 0; n < sweptsineLTFATFRFs3.Length; n++)
                            {
                                // FRF columns come in groups of four like the cross-spectra, so
                                // names are padded the same way.
                                respString2 = respString2 + "," + sweptsineLTFATFRFs3[n].Name + ",,,";
                            }
                            resultsCSV3.WriteLine(respString2);

                            respString2 = "Comment1";
                            for (int n = 0; n < sweptsineLTFATFRFs3.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineLTFATFRFs3[n].Comment1 + ",,,";
                            }
                            resultsCSV3.WriteLine(respString2);

                            respString2 = "Comment2";
                            for (int n = 0; n < sweptsineLTFATFRFs3.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineLTFATFRFs3[n].Comment2 + ",,,";
                            }
                            resultsCSV3.WriteLine(respString2);

                            resultsCSV3.WriteLine();

                            respString2 = "Frequency [Hz]";
                            for (int n = 0; n < sweptsineLTFATFRFs3.Length; n++)
                            {
                                // The FRF unit, for example "(m/s^2)/N", is cut from between "FRF
                                // - [" and "]".
                                respString = sweptsineLTFATFRFs3[n].Comment2.Replace("FRF - [", "").Replace("]", "");
                                respString2 = respString2 + ",Real [" + respString + "]";
                                respString2 = respString2 + ",Imaginary [" + respString + "]";
                                respString2 = respString2 + ",Amplitude [" + respString + "]";
                                respString2 = respString2 + ",Phase [degrees]";
                            }
                            resultsCSV3.WriteLine(respString2);

                            for (int k = 0; k < sweptsineFrequencies3.Count; k++)
                            {
                                respString2 = sweptsineFrequencies3[k].ToString();
                                for (int n = 0; n < sweptsineLTFATFRFs3.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineLTFATFRFs3[n].Real[k].ToString();
                                    respString2 = respString2 + "," + sweptsineLTFATFRFs3[n].Imaginary[k].ToString();
                                    respString2 = respString2 + "," + sweptsineLTFATFRFs3[n].GetAmplitude(k).ToString();
                                    respString2 = respString2 + "," + sweptsineLTFATFRFs3[n].GetPhase(k, true).ToString();
                                }
                                resultsCSV3.WriteLine(respString2);
                            }

                            resultsCSV3.Flush();
                            resultsCSV3.Close();
                            resultsCSV3 = null;


                            //Saving Coherences
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                resultsCSV3 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Coherences.csv");

                                respString2 = "Name";
                                for (int n = 0; n < sweptsineLTFATCoherences3.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineLTFATCoherences3[n].Name;
                                }
                                resultsCSV3.WriteLine(respString2);

                                respString2 = "Comment1";
                                for (int n = 0; n < sweptsineLTFATCoherences3.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineLTFATCoherences3[n].Comment1;
                                }
                                resultsCSV3.WriteLine(respString2);

                                respString2 = "Comment2";
                                for (int n = 0; n < sweptsineLTFATCoherences3.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineLTFATCoherences3[n].Comment2;
                                }
                                resultsCSV3.WriteLine(respString2);

                                resultsCSV3.WriteLine();

                                respString2 = "Frequency [Hz]";
                                for (int n = 0; n < sweptsineLTFATCoherences3.Length; n++)
                                {
                                    // The coherence label's unit is empty, so the column titles
                                    // read "Value []".
                                    respString = sweptsineLTFATCoherences3[n].Comment2.Replace("Coherence - [", "").Replace("]", "");
                                    respString2 = respString2 + ",Value [" + respString + "]";
                                }
                                resultsCSV3.WriteLine(respString2);

                                for (int k = 0; k < sweptsineFrequencies3.Count; k++)
                                {
                                    respString2 = sweptsineFrequencies3[k].ToString();
                                    for (int n = 0; n < sweptsineLTFATCoherences3.Length; n++)
                                    {
                                        respString2 = respString2 + "," + sweptsineLTFATCoherences3[n].Value[k].ToString();
                                    }
                                    resultsCSV3.WriteLine(respString2);
                                }

                                resultsCSV3.Flush();
                                resultsCSV3.Close();
                                resultsCSV3 = null;
                            }
                            break;

                        case ResultFileFormatTypes.MATLAB:
                            // MATLAB output uses one file per result kind. Each starts with the
                            // frequency vector written with false, followed by one array per item
                            // written with true.
                            Export.MatlabBinaryArray(sweptsineFrequencies3.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.mat", false);
                            for (int i = 0; i < sweptsineLTFATSpectra3.Length; i++)
                            {
                                Export.MatlabBinaryArray(sweptsineLTFATSpectra3[i].Amplitude, "data_" + sweptsineLTFATSpectra3[i].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.mat", true);
                            }
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                Export.MatlabBinaryArray(sweptsineFrequencies3.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Cross-spectra.mat", false);
                                for (int i = 0; i < sweptsineLTFATCrossSpectra3.Length; i++)
                                {
                                    Vector<System.Numerics.Complex> temp3 = CreateVector.Dense<System.Numerics.Complex>(sweptsineFrequencies3.Count);
                                    for (int j = 0; j < sweptsineFrequencies3.Count; j++)
                                    {
                                        temp3[j] = new System.Numerics.Complex(sweptsineLTFATCrossSpectra3[i].Real[j], sweptsineLTFATCrossSpectra3[i].Imaginary[j]);
                                    }
                                    Export.MatlabBinaryArray(temp3, "data_" + sweptsineLTFATCrossSpectra3[i].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Cross-spectra.mat", true);
                                }
                            }
                            Export.MatlabBinaryArray(sweptsineFrequencies3.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - FRFs.mat", false);
                            for (int i = 0; i < sweptsineLTFATFRFs3.Length; i++)
                            {
                                // FRFs are stored as complex vectors rebuilt from their real and
                                // imaginary arrays.
                                Vector<System.Numerics.Complex> temp3 = CreateVector.Dense<System.Numerics.Complex>(sweptsineFrequencies3.Count);
                                for (int j = 0; j < sweptsineFrequencies3.Count; j++)
                                {
                                    temp3[j] = new System.Numerics.Complex(sweptsineLTFATFRFs3[i].Real[j], sweptsineLTFATFRFs3[i].Imaginary[j]);
                                }
                                Export.MatlabBinaryArray(temp3, "data_" + sweptsineLTFATFRFs3[i].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - FRFs.mat", true);
                            }
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                Export.MatlabBinaryArray(sweptsineFrequencies3.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Coherences.mat", false);
                                for (int i = 0; i < sweptsineLTFATCoherences3.Length; i++)
                                {
                                    Export.MatlabBinaryArray(sweptsineLTFATCoherences3[i].Value, "data_" + sweptsineLTFATCoherences3[i].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Coherences.mat", true);
                                }
                            }
                            break;
                    }
                    break;

                #endregion frfs

                #region"CPBSynthesis"

                // Synthesised CPB mode feeds blocks to a CPB synthesis processor and saves one
                // band spectrum per merged channel.
                case MeasurementModeTypes.CPBSynthesis:

                    //---------------------------------------------------------------  

                    //Settings calculation
                    Console.WriteLine("Calculating Synthesised CPBs...");

               
                    // The synthesis settings get the device sample rate, and the merged file's
                    // length becomes the averaging time.
                    sweptSineTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = dataCount / (double)sweptSineTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency;

             
                    //Save settings
                    XmlSerializer sweptSineTestSettingsSerializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
                    {
                        sweptSineTestSettingsSerializer.Serialize(sw, sweptSineTestSettings);
                    }

                    //Processing
                    sweptsineCPBSynthesisProcessing = new CPBSynthesisProcessing(sweptSineTestSettings.AnalysisCPBSynthesisSettings, activeChannels.Count);
                    sweptsineCPBSynthesisProcessing.ResultsUpdated += new CPBSynthesisProcessing.ResultsUpdatedEventHandler(SweptsineCPBSynthesisProcessing_ResultsUpdated);

                    // Blocks are located with the synthesis settings' own block size, number of
                    // averages and overlap.
                    gen = Matrix<double>.Build.Dense(sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= sweptSineTestSettings.AnalysisCPBSynthesisSettings.Averages; i++)
                    {
                        int offset = Overlaping.Calculate_Offset(i, sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize, sweptSineTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                        interleavedSamplesInMeasure = new float[activeChannels.Count * sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize];
                        waveFileReader5.Position = 4 * activeChannels.Count * offset;
                        waveStream5.Read(interleavedSamplesInMeasure, 0, activeChannels.Count * sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize);

                        //De-interleaving
                        for (int s = 0; s < activeChannels.Count * sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize; s++)
                        {
                            int index = s % activeChannels.Count;
                            int N = (int)(s / activeChannels.Count);
                            gen[N, index] = (double)interleavedSamplesInMeasure[s];
                        }

                        //Processing 
                        sweptsineCPBSynthesisProcessing.OnlineProcessing(gen);
                    }
                    sweptsineCPBSynthesisProcessing.ResultsUpdated -= new CPBSynthesisProcessing.ResultsUpdatedEventHandler(SweptsineCPBSynthesisProcessing_ResultsUpdated);

                    //Free resources
                    waveFileReader5.Close();
                    waveFileReader5.Dispose();
                    waveFileReader5 = null;

                    //Data for saving the results

                    List<double> sweptsineFrequencies4 = new List<double>();
                    // All synthesised band frequencies are kept, with no sweep-band filtering in
                    // this mode.
                    for (int j = 0; j < sweptsineCPBSynthesisProcessing.CPBFrequencyAxis.Count; j++)
                    {
                        sweptsineFrequencies4.Add(sweptsineCPBSynthesisProcessing.CPBFrequencyAxis[j]);
                    }

                    // filter is the suffix for weighted labels: " - L" for linear, " - A weighted"
                    // and so on. A type not listed leaves it empty.
                    string filter = "";
                    switch (sweptSineTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            filter = " - L";
                            break;
                        case AcousticWeightingTypes.A:
                            filter = " - A weighted";
                            break;
                        case AcousticWeightingTypes.B:
                            filter = " - B weighted";
                            break;
                        case AcousticWeightingTypes.C:
                            filter = " - C weighted";
                            break;
                        case AcousticWeightingTypes.D:
                            filter = " - D weighted";
                            break;
                    }


                    AutoSpectrumData[] sweptsineCPBSynthesisSpectra4 = new AutoSpectrumData[activeChannels.Count];
                    chID = 0;
                    for (int b = 0; b < OutputChannels.Count; b++)
                    {
                        // Outputs are always labelled linear (" - L"). Only inputs whose unit is
                        // exactly "Pa" after removing "mV/" get the weighting suffix.
                        if (OutputChannels[b].IsActive && OutputChannels[b].SignalType == GeneratorSignalType.Sweep)
                        {
                            sweptsineCPBSynthesisSpectra4[chID] = new AutoSpectrumData(OutputChannels[b].Name, sweptsineFrequencies4.ToArray());
                            sweptsineCPBSynthesisSpectra4[chID].Comment1 = "Swept Sine Test";
                            sweptsineCPBSynthesisSpectra4[chID].Comment2 = "CPB Synthesis Spectrum - Power [" + OutputChannels[b].SensitivityUnit.Replace("/V", "") + "^2]" + " - L";
                            chID++;
                        }
                    }

                    for (int b = 0; b < InputChannels.Count; b++)
                    {
                        if (InputChannels[b].IsActive)
                        {
                            sweptsineCPBSynthesisSpectra4[chID] = new AutoSpectrumData(InputChannels[b].Name, sweptsineFrequencies4.ToArray());
                            sweptsineCPBSynthesisSpectra4[chID].Comment1 = "Swept Sine Test";
                            if (InputChannels[b].SensitivityUnit.Replace("mV/", "") == "Pa")
                            {
                                sweptsineCPBSynthesisSpectra4[chID].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[b].SensitivityUnit.Replace("mV/", "") + "^2]" + filter;
                            }
                            else
                            {
                                sweptsineCPBSynthesisSpectra4[chID].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[b].SensitivityUnit.Replace("mV/", "") + "^2]" + " - L";
                            }
                            chID++;
                        }
                    }

                    // With linear weighting, every column takes ResCPBAutoSpectrum. With a
                    // weighting, columns labelled [Pa^2] take ResWeightedCPBAutoSpectrum and the
                    // others stay unweighted.
                    switch (sweptSineTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            for (int k = 0; k < activeChannels.Count; k++)
                            {
                                sweptsineCPBSynthesisSpectra4[k].Amplitude = sweptsineCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(k).ToArray();
                            }
                            break;
                        default:
                            for (int k = 0; k < activeChannels.Count; k++)
                            {
                                if (sweptsineCPBSynthesisSpectra4[k].Comment2.Contains("[Pa^2]"))
                                {
                                    sweptsineCPBSynthesisSpectra4[k].Amplitude = sweptsineCPBSynthesisProcessing.ResWeightedCPBAutoSpectrum.Column(k).ToArray();
                                }
                                else
                                {
                                    sweptsineCPBSynthesisSpectra4[k].Amplitude = sweptsineCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(k).ToArray();
                                }
                            }
                            break;
                    }


                    //Save the results
                    dataFolder = applicationSettings.DataFolder;

                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    date = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {

                        case ResultFileFormatTypes.XML:
                            XmlSerializer sweptsineFFTResults4 = new XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter sw2 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + System.DateTime.Now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                sweptsineFFTResults4.Serialize(sw2, sweptsineCPBSynthesisSpectra4);
                            }
                            break;

                        case ResultFileFormatTypes.CSV:

                            respString = "";
                            respString2 = "";
                            StreamWriter resultsCSV4;

                            //Saving the autospectrum
                            resultsCSV4 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Synthesis Spectra.csv");

                            respString2 = "Name";
                            for (int n = 0; n < sweptsineCPBSynthesisSpectra4.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineCPBSynthesisSpectra4[n].Name;
                            }
                            resultsCSV4.WriteLine(respString2);

                            respString2 = "Comment1";
                            for (int n = 0; n < sweptsineCPBSynthesisSpectra4.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineCPBSynthesisSpectra4[n].Comment1;
                            }
                            resultsCSV4.WriteLine(respString2);

                            respString2 = "Comment2";
                            for (int n = 0; n < sweptsineCPBSynthesisSpectra4.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineCPBSynthesisSpectra4[n].Comment2;
                            }
                            resultsCSV4.WriteLine(respString2);

                            resultsCSV4.WriteLine();

                            respString2 = "Frequency [Hz]";
                            for (int n = 0; n < sweptsineCPBSynthesisSpectra4.Length; n++)
                            {
                                // Strips the prefix and either the " - L" or the weighting suffix
                                // to leave the unit. "CPB Synthesis Spectrum - Power [Pa^2] - A
                                // weighted" gives "Pa^2".
                                respString = sweptsineCPBSynthesisSpectra4[n].Comment2.Replace("CPB Synthesis Spectrum - Power [", "").Replace("] - L", "").Replace("]" + filter,"");
                                respString2 = respString2 + ",Amplitude [" + respString + "]";
                            }
                            resultsCSV4.WriteLine(respString2);

                            for (int k = 0; k < sweptsineFrequencies4.Count; k++)
                            {
                                respString2 = sweptsineFrequencies4[k].ToString();
                                for (int n = 0; n < sweptsineCPBSynthesisSpectra4.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineCPBSynthesisSpectra4[n].Amplitude[k].ToString();
                                }
                                resultsCSV4.WriteLine(respString2);
                            }

                            resultsCSV4.Flush();
                            resultsCSV4.Close();
                            resultsCSV4 = null;
                            break;

                        case ResultFileFormatTypes.MATLAB:
                            // Frequencies go first, then one array per channel, into one CPB
                            // Synthesis Spectra.mat file.
                            Export.MatlabBinaryArray(sweptsineFrequencies4.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Synthesis Spectra.mat", false);
                            for (int i = 0; i < sweptsineCPBSynthesisSpectra4.Length; i++)
                            {
                                Export.MatlabBinaryArray(sweptsineCPBSynthesisSpectra4[i].Amplitude, "data_" + sweptsineCPBSynthesisSpectra4[i].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Synthesis Spectra.mat", true);
                            }
                            break;
                    }

                    break;
                #endregion"CPBSynthesis"

                #region "CPB"

                // Standardised CPB mode streams the merged file through band filters in fixed
                // blocks, with optional acoustic weighting of pressure inputs.
                case MeasurementModeTypes.CPB:

                    //---------------------------------------------------------------  

                    //Settings calculation
                    Console.WriteLine("Calculating Standardized CPBs...");

                    // Unlike the other modes, SamplingFrequency is taken from the CPB settings as
                    // stored, not from the device.
                    sweptSineTestSettings.AnalysisCPBSettings.AveragingTime = dataCount / (double)sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency;


                    //Save settings
                    XmlSerializer sweptSineTestSettingsSerializer4 = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
                    {
                        sweptSineTestSettingsSerializer4.Serialize(sw, sweptSineTestSettings);
                    }


                    //Processing
                    sweptsineCPBProcessing = new CPBProcessing(sweptSineTestSettings.AnalysisCPBSettings, activeChannels.Count);
                    // When filter settling data is to be skipped, the data must last longer than
                    // the first band's settling time plus one 4096-frame block. At 48000 Hz the
                    // block adds about 0.085 s.
                    if (sweptSineTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData)
                    {
                        // FiltersSettlingTime[0] is checked first. If it is too long, the first
                        // band index whose settling fits is searched for, so the message can
                        // suggest that band's centre frequency as a new lower limit.
                        if (sweptsineCPBProcessing.FiltersSettlingTime[0] + 4096.0 / sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency > sweptSineTestSettings.AnalysisCPBSettings.AveragingTime)
                        {
                            int checkValid = -1;
                            for (int i = 0; i < sweptsineCPBProcessing.FiltersSettlingTime.Length; i++)
                            {
                                if (sweptsineCPBProcessing.FiltersSettlingTime[i] + 4096.0 / sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency <= sweptSineTestSettings.AnalysisCPBSettings.AveragingTime)
                                {
                                    checkValid = i;
                                    break;
                                }
                            }
                            if (checkValid == -1)
                            {
                                Console.WriteLine("The test duration is too short to settle the nth octave band filters.");
                                Console.WriteLine("You should increase the test duration or include the filters settling data in the calculation.");
                            }
                            else
                            {
                                Console.WriteLine("The test duration is too short to settle the first nth octave band filter.");
                                Console.WriteLine("You should increase the test duration, or increase the low frequency value to " + sweptsineCPBProcessing.FrequencyAxis[checkValid].ToString() + " Hz or include the filters settling data in the calculation.");
                            }
                            Console.WriteLine("Operation canceled.");
                            Console.WriteLine();
                            // Cancelling here frees the CPB processor and closes the merged file
                            // before returning.
                            sweptsineCPBProcessing.Free();
                            waveFileReader5.Close();
                            waveFileReader5.Dispose();
                            waveFileReader5 = null;
                            return;
                        }
                    }

                    // firstTime is set to true before the handlers are attached, and again after
                    // they are removed.
                    firstTime = true;
                    sweptsineCPBProcessing.ResultsUpdated += new CPBProcessing.ResultsUpdatedEventHandler(SweptsineCPBProcessing_ResultsUpdated);
                    sweptsineCPBProcessing.WaitingSettling += new CPBProcessing.WaitingSettlingEventHandler(SweptsineCPBProcessing_WaitingSettling);

                    // CPB processing takes fixed 4096-frame blocks read one after another. The
                    // integer division drops a final partial block, so 480000 frames give 117
                    // blocks and leave 768 frames unused.
                    int filterLength = 4096;
                    int totalValues = (int)(dataCount / filterLength);
                    gen = Matrix<double>.Build.Dense(filterLength, activeChannels.Count);
                    for (int i = 0; i < totalValues; i++)
                    {
                        interleavedSamplesInMeasure = new float[activeChannels.Count * filterLength];
                        // There is no seek: each read continues where the previous block ended, so
                        // blocks do not overlap.
                        waveStream5.Read(interleavedSamplesInMeasure, 0, activeChannels.Count * filterLength);

                        //De-interleaving
                        for (int s = 0; s < activeChannels.Count * filterLength; s++)
                        {
                            int index = s % activeChannels.Count;
                            int N = (int)(s / activeChannels.Count);
                            gen[N, index] = (double)interleavedSamplesInMeasure[s];
                        }

                        // Weighting is applied to a copy, leaving the raw block in gen untouched
                        // and the output columns unweighted.
                        Matrix<double> weightedGen = gen.Clone();

                        switch (sweptSineTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                        {
                            case AcousticWeightingTypes.Linear:
                                //nothing to do
                                break;
                            case AcousticWeightingTypes.A:
                                // Weighting skips the output columns, which come first. Column j
                                // maps to active input j minus the number of active outputs.
                                // Units containing "Pa" are weighted.
                                for (int j = activeOutputs.Count; j < activeChannels.Count; j++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        // The second argument is true only for the first block (i
                                        // == 0). The sampling frequency comes from the CPB
                                        // settings.
                                        Vector<double> tempVal1 = AcousticWeigthing.AWeighting(weightedGen.Column(j), i == 0, sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        weightedGen.SetColumn(j, tempVal1);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.B:
                                // B, C and D weighting follow the same rule as A: only active
                                // inputs with "Pa" in their unit are weighted, and column j maps
                                // back to input index j − activeOutputs.Count.
                                for (int j = activeOutputs.Count; j < activeChannels.Count; j++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> tempVal2 = AcousticWeigthing.BWeighting(weightedGen.Column(j), i == 0, sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        weightedGen.SetColumn(j, tempVal2);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.C:
                                for (int j = activeOutputs.Count; j < activeChannels.Count; j++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> tempVal3 = AcousticWeigthing.CWeighting(weightedGen.Column(j), i == 0, sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        weightedGen.SetColumn(j, tempVal3);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.D:
                                for (int j = activeOutputs.Count; j < activeChannels.Count; j++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> tempVal4 = AcousticWeigthing.DWeighting(weightedGen.Column(j), i == 0, sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        weightedGen.SetColumn(j, tempVal4);
                                    }
                                }
                                break;
                        }

                        //Processing 
                        sweptsineCPBProcessing.Processing(weightedGen);
                    }
                    sweptsineCPBProcessing.WaitingSettling -= new CPBProcessing.WaitingSettlingEventHandler(SweptsineCPBProcessing_WaitingSettling);
                    sweptsineCPBProcessing.ResultsUpdated -= new CPBProcessing.ResultsUpdatedEventHandler(SweptsineCPBProcessing_ResultsUpdated);

                    firstTime = true;
                    // After the last block, the IIR filter of the weighting that was used is
                    // disposed. Linear weighting has none.
                    switch (sweptSineTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.A:
                            AcousticWeigthing.DisposeIIRAWeightingFilter();
                            break;
                        case AcousticWeightingTypes.B:
                            AcousticWeigthing.DisposeIIRBWeightingFilter();
                            break;
                        case AcousticWeightingTypes.C:
                            AcousticWeigthing.DisposeIIRCWeightingFilter();
                            break;
                        case AcousticWeightingTypes.D:
                            AcousticWeigthing.DisposeIIRDWeightingFilter();
                            break;
                    }

                    sweptsineCPBProcessing.Free();

                    //Free resources
                    waveFileReader5.Close();
                    waveFileReader5.Dispose();
                    waveFileReader5 = null;

                    //Data for saving the results

                    List<double> sweptsineFrequencies5 = new List<double>();
                    // All standardised band frequencies are kept.
                    for (int j = 0; j < sweptsineCPBProcessing.FrequencyAxis.Count; j++)

                    {
                        sweptsineFrequencies5.Add(sweptsineCPBProcessing.FrequencyAxis[j]);
                    }

                    filter = "";
                    switch (sweptSineTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            filter = " - L";
                            break;
                        case AcousticWeightingTypes.A:
                            filter = " - A weighted";
                            break;
                        case AcousticWeightingTypes.B:
                            filter = " - B weighted";
                            break;
                        case AcousticWeightingTypes.C:
                            filter = " - C weighted";
                            break;
                        case AcousticWeightingTypes.D:
                            filter = " - D weighted";
                            break;
                    }


                    AutoSpectrumData[] sweptsineCPBSpectra5 = new AutoSpectrumData[activeChannels.Count];
                    chID = 0;
                    for (int b = 0; b < OutputChannels.Count; b++)
                    {
                        if (OutputChannels[b].IsActive && OutputChannels[b].SignalType == GeneratorSignalType.Sweep)
                        {
                            sweptsineCPBSpectra5[chID] = new AutoSpectrumData(OutputChannels[b].Name, sweptsineFrequencies5.ToArray());
                            sweptsineCPBSpectra5[chID].Comment1 = "Swept Sine Test";
                            sweptsineCPBSpectra5[chID].Comment2 = "CPB Standardized Spectrum - Power [" + OutputChannels[b].SensitivityUnit.Replace("/V", "") + "^2]" + " - L";
                            chID++;
                        }
                    }

                    for (int b = 0; b < InputChannels.Count; b++)
                    {
                        if (InputChannels[b].IsActive)
                        {
                            sweptsineCPBSpectra5[chID] = new AutoSpectrumData(InputChannels[b].Name, sweptsineFrequencies5.ToArray());
                            sweptsineCPBSpectra5[chID].Comment1 = "Swept Sine Test";
                            // Only an exact "Pa" unit gets the weighting suffix in the label.
                            // Other inputs are labelled linear even though weighting was applied
                            // to any unit containing "Pa".
                            if (InputChannels[b].SensitivityUnit.Replace("mV/", "") == "Pa")
                            {
                                sweptsineCPBSpectra5[chID].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[b].SensitivityUnit.Replace("mV/", "") + "^2]" + filter;
                            }
                            else
                            {
                                sweptsineCPBSpectra5[chID].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[b].SensitivityUnit.Replace("mV/", "") + "^2]" + " - L";
                            }
                            chID++;
                        }
                    }

                    // Every merged column takes its CPB spectrum in order, outputs first. Any
                    // weighting was already applied to the time data before processing.
                    for (int k = 0; k < activeChannels.Count; k++)
                    {
                        sweptsineCPBSpectra5[k].Amplitude = sweptsineCPBProcessing.ResponseCPBSpectrum.Column(k).ToArray();
                    }


                    //Save the results
                    dataFolder = applicationSettings.DataFolder;

                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    date = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {

                        case ResultFileFormatTypes.XML:
                            XmlSerializer sweptsineFFTResults5 = new XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter sw2 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + System.DateTime.Now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                sweptsineFFTResults5.Serialize(sw2, sweptsineCPBSpectra5);
                            }
                            break;

                        case ResultFileFormatTypes.CSV:

                            respString = "";
                            respString2 = "";
                            StreamWriter resultsCSV5;

                            //Saving the autospectrum
                            resultsCSV5 = new StreamWriter(dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Standardized Spectra.csv");

                            respString2 = "Name";
                            for (int n = 0; n < sweptsineCPBSpectra5.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineCPBSpectra5[n].Name;
                            }
                            resultsCSV5.WriteLine(respString2);

                            respString2 = "Comment1";
                            for (int n = 0; n < sweptsineCPBSpectra5.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineCPBSpectra5[n].Comment1;
                            }
                            resultsCSV5.WriteLine(respString2);

                            respString2 = "Comment2";
                            for (int n = 0; n < sweptsineCPBSpectra5.Length; n++)
                            {
                                respString2 = respString2 + "," + sweptsineCPBSpectra5[n].Comment2;
                            }
                            resultsCSV5.WriteLine(respString2);

                            resultsCSV5.WriteLine();

                            respString2 = "Frequency [Hz]";
                            for (int n = 0; n < sweptsineCPBSpectra5.Length; n++)
                            {
                                // The same suffix stripping as in the synthesis CSV leaves just
                                // the squared unit for each column title.
                                respString = sweptsineCPBSpectra5[n].Comment2.Replace("CPB Standardized Spectrum - Power [", "").Replace("] - L", "").Replace("]" + filter, "");
                                respString2 = respString2 + ",Amplitude [" + respString + "]";
                            }
                            resultsCSV5.WriteLine(respString2);

                            for (int k = 0; k < sweptsineFrequencies5.Count; k++)
                            {
                                respString2 = sweptsineFrequencies5[k].ToString();
                                for (int n = 0; n < sweptsineCPBSpectra5.Length; n++)
                                {
                                    respString2 = respString2 + "," + sweptsineCPBSpectra5[n].Amplitude[k].ToString();
                                }
                                resultsCSV5.WriteLine(respString2);
                            }

                            resultsCSV5.Flush();
                            resultsCSV5.Close();
                            resultsCSV5 = null;
                            break;

                        case ResultFileFormatTypes.MATLAB:
                            // Frequencies go first, then one array per channel, into one CPB
                            // Standardized Spectra.mat file.
                            Export.MatlabBinaryArray(sweptsineFrequencies5.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Standardized Spectra.mat", false);
                            for (int i = 0; i < sweptsineCPBSpectra5.Length; i++)
                            {
                                Export.MatlabBinaryArray(sweptsineCPBSpectra5[i].Amplitude, "data_" + sweptsineCPBSpectra5[i].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + date.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Standardized Spectra.mat", true);
                            }
                            break;
                    }

                    break;
                    #endregion"CPB"
            }

            Console.WriteLine();

        #endregion sweepSine

        }
    }
}
