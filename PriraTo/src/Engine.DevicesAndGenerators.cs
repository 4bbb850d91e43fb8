/*
 * Finds the ASIO drivers on the PC, sets one up as the working device, reads its sample rate and
 * latencies, and turns each output channel's signal settings into one multi-channel audio source.
 * Detect_Devices fills Devices with entries numbered from 1 in driver-name order. Select_Device
 * takes such a number, accepts only drivers whose reported name starts with BKSV, and builds the
 * input and output channel lists from the driver's channel counts. GetDeviceCapabilities reads the
 * device whose Selected flag is true, not SelectedDeviceIndex, and fills deviceCapabilities.
 * PrepareGenerators needs that sample rate for every signal it writes, reads back and joins in
 * multiplexingWaveProvider.
 */
using System;
using System.Collections.Generic;
using System.Management;
using NAudio.Wave;
using NAudio.Wave.Asio;
using System.Linq;
using System.Security.AccessControl;

namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        /// <summary>
        /// Rebuilds Devices from scratch and clears DAQError on each call. Every driver name yields
        /// exactly one entry, even when the driver cannot be opened, so the result is true whenever
        /// at least one driver name is returned. It is false only when the name list is null or
        /// empty, and then DAQError holds the reason.
        /// </summary>
        bool Detect_Devices()
        {
            Devices = new List<Device>();
            DAQError = "";
            string[] Drivers = AsioDriver.GetAsioDriverNames();
            if (Drivers != null)
            {
                if (Drivers.Length != 0)
                {
                    // Device numbers start at 1 and follow the order of the driver names, so entry
                    // k stands for driver index k-1, which is the mapping Select_Device uses.
                    int count = 1;
                    foreach (string Driver in Drivers)
                    {
                        try
                        {
                            // Opening the driver is the step that throws when it cannot be used.
                            // Control then jumps to the catch, which still records an entry so the
                            // numbering stays aligned with the driver list.
                            asioOut = new AsioOut(Driver);

                            // For BKSV drivers the display name depends on the output channel
                            // count: exactly 2 outputs gives the 8-in/2-out label, and any other
                            // count gives the 8-in/8-out label. Other drivers are listed under
                            // their own driver name.
                            if (Driver.StartsWith("BKSV"))
                            {
                                if (asioOut.DriverOutputChannelCount == 2)
                                {

                                    Devices.Add(new Device(count, "3670-A-082 (Production Test with 8 Input, 2 Output)", Driver));
                                }
                                else
                                {
                                    Devices.Add(new Device(count, "3670-B-088 (Production Test with 8 Input, 8 Output)", Driver));
                                }

                            }
                            else
                            {
                                Devices.Add(new Device(count, Driver, Driver));
                            }

                            // count advances on both the success and the failure path, so a failed
                            // driver does not shift later numbers. For example, drivers A, B and C
                            // with B failing give devices 1, 2 (the not-connected label) and 3.
                            count++;
                            // The driver is closed right after probing, because only its name and
                            // output channel count are needed here.
                            asioOut.Dispose();
                            asioOut = null;
                        }
                        catch
                        {
                            // The entry keeps the driver name as ASIODriverName, so a later lookup
                            // by name can still reach this driver.
                            Devices.Add(new Device(count, "No device is connected to the PC", Driver));
                            count++;

                        }


                    }

                }
                else
                {
                    DAQError = "No ASIO driver found on this PC";
                }
            }
            else
            {
                DAQError = "No ASIO driver found on this PC";
            }



            return Devices.Count != 0 ? true : false;
        }

        /// <summary>
        /// Takes the 1-based device number from Detect_Devices and opens driver index-1, so index 1
        /// opens the first driver name. It returns false with DAQError set when the driver is not a
        /// BKSV one or when any step throws, in which case the exception message is copied. A
        /// rejected driver leaves the selection and channel lists unchanged. On success
        /// SelectedDeviceIndex (0-based), SelectedDevice and both channel lists are replaced.
        /// </summary>
        bool Select_Device(int index)
        {
            DAQError = "";
            try
            {
                asioOut = new AsioOut(index - 1);

                // The check uses the name the driver itself reports. The driver is disposed before
                // returning, so a rejected driver is not left open.
                if (!asioOut.DriverName.StartsWith("BKSV"))
                {
                    
                        // Close Device
                        asioOut.Dispose();
                        asioOut = null;


                        // Report the error
                        DAQError = "Selected device not allowed.";
                        return false;
                    

                }
                // Stored 0-based, while the caller's index is 1-based.
                SelectedDeviceIndex = index - 1;
                SelectedDevice = Devices[index - 1].Name;
                // Channels are numbered from 1 up to the driver's count. A driver with 8 inputs
                // and 2 outputs gives input channels 1 to 8 and output channels 1 to 2. Fresh
                // lists drop any per-channel settings made for a previously selected device.
                InputChannels = new List<InputChannel>();
                for (int i = 0; i < asioOut.DriverInputChannelCount; i++)
                {
                    InputChannels.Add(new InputChannel(i + 1));
                }

                OutputChannels = new List<OutputChannel>();
                for (int i = 0; i < asioOut.DriverOutputChannelCount; i++)
                {
                    OutputChannels.Add(new OutputChannel(i + 1));
                }


                // The driver is held open only long enough to read the channel counts.
                asioOut.Dispose();
                asioOut = null;

            }
            catch (Exception ex)
            {

                DAQError = ex.Message;
                return false;
            }

            return true;



        }

        /// <summary>
        /// Uses the first device with Selected true, found by List.Find, and returns false when
        /// there is none. It asks the driver for 96000 Hz and stores whatever rate the driver then
        /// reports. The try has no catch, so a driver exception reaches the caller after the
        /// finally block releases the driver, and deviceCapabilities is then a new object with only
        /// part of its fields set.
        /// </summary>
        bool GetDeviceCapabilities()
        {
            if (Devices.Find(x => x.Selected == true) != null)
            {
                deviceCapabilities = new DeviceCapabilities();
                driver = AsioDriver.GetAsioDriverByName(Devices.Find(x => x.Selected == true).ASIODriverName);
                driverExt = new AsioDriverExt(driver);
                try
                {
                // The rate is requested before the wrapper on the next line is built, so the
                // capabilities read through it reflect the new rate. SampleRate is copied from the
                // driver rather than assumed to be 96000.
                driver.SetSampleRate(96000);
                driverExt = new AsioDriverExt(driver);
                deviceCapabilities.SampleRate = driverExt.Capabilities.SampleRate;
                deviceCapabilities.BufferSize = driverExt.Capabilities.BufferPreferredSize;
                deviceCapabilities.InputLatency = driverExt.Capabilities.InputLatency;
                // Latencies arrive as sample counts, so dividing by samples per second and
                // multiplying by 1000 gives milliseconds. For example, 480 samples at 96000 Hz
                // gives 5 ms.
                deviceCapabilities.InputLatencyTime = deviceCapabilities.InputLatency * 1000d / deviceCapabilities.SampleRate;
                deviceCapabilities.OutputLatency = driverExt.Capabilities.OutputLatency;
                deviceCapabilities.OutputLatencyTime = deviceCapabilities.OutputLatency * 1000d / deviceCapabilities.SampleRate;
                }
                finally
                {


                // Runs whether or not reading succeeded. The wrapper is released first and the COM
                // driver last.
                driverExt.ReleaseDriver();
                driverExt = null;
                driver.ReleaseComAsioDriver();
                driver = null;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns one GenResult per output channel at the same index and fills waveProviderGen in
        /// parallel. deviceCapabilities must already be set, because every generator and filler
        /// takes its sample rate. Active channels get a WAV file named after the signal type and
        /// the 1-based channel number under userAppDataPath\Working Data. When applyEQ is false, an
        /// empty EQ file name is passed instead of the channel's EQFile. Inactive channels get a
        /// silent filler.
        /// </summary>
        GenResult[] PrepareGenerators(bool applyEQ)
        {


            string dataFolder = applicationSettings.DataFolder;
            // Index i in results, waveProviderGen and the multiplexer output all refer to
            // OutputChannels[i].
            GenResult[] results = new GenResult[OutputChannels.Count];
            waveProviderGen = new IWaveProvider[OutputChannels.Count];
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                if (OutputChannels[i].IsActive)
                {
                    // Each case divides the stored level by the channel's Sensitivity before
                    // generating and multiplies it back afterwards, so the generator works on the
                    // converted level while the saved setting is restored. For example, level 1.0
                    // with sensitivity 0.5 is generated at 2.0 and stored as 1.0 again.
                    // Sensitivity must not be zero.
                    var genSignal = OutputChannels[i].SignalType;
                    switch (genSignal)
                    {
                        case GeneratorSignalType.White:
                            // White noise is requested with Slope 0. Pink noise uses Slope 6 and
                            // otherwise follows the same call and file naming.
                            OutputChannels[i].Random.Slope = 0;

                            // Apply the sensitivity
                            OutputChannels[i].Random.Level = OutputChannels[i].Random.Level / OutputChannels[i].Sensitivity;

                            // Recreate the Noise 
                            if (applyEQ)
                                results[i] = GeneratorHelper.CreateRandomSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].Random, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\White noise - Output channel " + (i + 1).ToString() + ".wav", OutputChannels[i].Random.IsFiltered, 8192, (int)deviceCapabilities.SampleRate);
                            else
                                results[i] = GeneratorHelper.CreateRandomSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].Random, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\White noise - Output channel " + (i + 1).ToString() + ".wav", OutputChannels[i].Random.IsFiltered, 8192, (int)deviceCapabilities.SampleRate);

                            // Set back the sensitivity 
                            OutputChannels[i].Random.Level = OutputChannels[i].Random.Level * OutputChannels[i].Sensitivity;
                            // The reader opens the file named here only when the generator
                            // reported success. The generated file must therefore exist at this
                            // exact path.
                            if (results[i].succeed)
                            {
                            // The reader holds the WAV file open and becomes the channel's
                            // provider. waveFileReaderGen keeps only the last reader opened, and
                            // earlier readers stay reachable through waveProviderGen.
                            waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\White noise - Output channel " + (i + 1).ToString() + ".wav");
                            waveProviderGen[i] = waveFileReaderGen;
                            }
                            // The path is written into the result only on success. On failure,
                            // result keeps whatever the generator returned.
                            if (results[i].succeed) results[i].result = userAppDataPath + "\\Working Data\\White noise - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.Pink:
                            OutputChannels[i].Random.Slope = 6;
                            // Apply the sensitivity
                            OutputChannels[i].Random.Level = OutputChannels[i].Random.Level / OutputChannels[i].Sensitivity;

                            // Recreate the Noise 
                            if (applyEQ)
                                results[i] = GeneratorHelper.CreateRandomSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].Random, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\Pink Noise - Output channel " + (i + 1).ToString() + ".wav", OutputChannels[i].Random.IsFiltered, 8192, (int)deviceCapabilities.SampleRate);
                            else
                                results[i] = GeneratorHelper.CreateRandomSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].Random, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\Pink Noise - Output channel " + (i + 1).ToString() + ".wav", OutputChannels[i].Random.IsFiltered, 8192, (int)deviceCapabilities.SampleRate);

                            // Set back the sensitivity 
                            OutputChannels[i].Random.Level = OutputChannels[i].Random.Level * OutputChannels[i].Sensitivity;
                            if (results[i].succeed)
                            {
                            waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\Pink Noise - Output channel " + (i + 1).ToString() + ".wav");
                            waveProviderGen[i] = waveFileReaderGen;
                            }
                            if (results[i].succeed) results[i].result = userAppDataPath + "\\Working Data\\Pink Noise - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.Sine:
                            // The settling time is added to the stored duration for generation and
                            // taken off again afterwards, so the stored duration stays the same.
                            OutputChannels[i].FixedSine.Duration = OutputChannels[i].FixedSine.Duration + applicationSettings.SettlingTime;
                            // Apply the sensitivity
                            OutputChannels[i].FixedSine.Level = OutputChannels[i].FixedSine.Level / OutputChannels[i].Sensitivity;

                            // CreateFixedSineSignal takes no settling-time argument, which is why
                            // the duration is widened around it. For example, a 10 s tone with 2 s
                            // of settling is generated as 12 s and stored back as 10 s.
                            if (applyEQ)
                                results[i] = GeneratorHelper.CreateFixedSineSignal(OutputChannels[i].VMax, OutputChannels[i].FixedSine, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\Fixed Sine - Output channel " + (i + 1).ToString() + ".wav", (int)deviceCapabilities.SampleRate);
                            else
                                results[i] = GeneratorHelper.CreateFixedSineSignal(OutputChannels[i].VMax, OutputChannels[i].FixedSine, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\Fixed Sine - Output channel " + (i + 1).ToString() + ".wav", (int)deviceCapabilities.SampleRate);

                            // Set back the sensitivity 
                            OutputChannels[i].FixedSine.Level = OutputChannels[i].FixedSine.Level * OutputChannels[i].Sensitivity;
                            // The restore runs before the success check, so the stored duration is
                            // put back even when generation failed.
                            OutputChannels[i].FixedSine.Duration = OutputChannels[i].FixedSine.Duration - applicationSettings.SettlingTime;
                            if (results[i].succeed)
                            {
                            waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\Fixed Sine - Output channel " + (i + 1).ToString() + ".wav");
                            waveProviderGen[i] = waveFileReaderGen;
                            }
                            if (results[i].succeed) results[i].result = userAppDataPath + "\\Working Data\\Fixed Sine - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.Sweep:
                            // Apply the sensitivity
                            OutputChannels[i].SweepSine.Level = OutputChannels[i].SweepSine.Level / OutputChannels[i].Sensitivity;

                            // Sweep and step signals receive SettlingTime as an argument, so apart
                            // from the level their stored settings are not modified.
                            if (applyEQ)
                                results[i] = GeneratorHelper.CreateSweepSineSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].SweepSine, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\Sweep Sine - Output channel " + (i + 1).ToString() + ".wav", (int)deviceCapabilities.SampleRate);
                            else
                                results[i] = GeneratorHelper.CreateSweepSineSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].SweepSine, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\Sweep Sine - Output channel " + (i + 1).ToString() + ".wav", (int)deviceCapabilities.SampleRate);

                            // Set back the sensitivity 
                            OutputChannels[i].SweepSine.Level = OutputChannels[i].SweepSine.Level * OutputChannels[i].Sensitivity;
                            if (results[i].succeed)
                            {
                            waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\Sweep Sine - Output channel " + (i + 1).ToString() + ".wav");
                            waveProviderGen[i] = waveFileReaderGen;
                            }
                            if (results[i].succeed) results[i].result = userAppDataPath + "\\Working Data\\Sweep Sine - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.Step:
                            // Apply the sensitivity
                            OutputChannels[i].StepSine.Level = OutputChannels[i].StepSine.Level / OutputChannels[i].Sensitivity;

                            if (applyEQ)
                                results[i] = GeneratorHelper.CreateStepSineSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].StepSine, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\Step Sine - Output channel " + (i + 1).ToString() + ".wav", (int)deviceCapabilities.SampleRate);
                            else
                                results[i] = GeneratorHelper.CreateStepSineSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].StepSine, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\Step Sine - Output channel " + (i + 1).ToString() + ".wav", (int)deviceCapabilities.SampleRate);

                            // Set back the sensitivity 
                            OutputChannels[i].StepSine.Level = OutputChannels[i].StepSine.Level * OutputChannels[i].Sensitivity;

                            if (results[i].succeed)
                            {
                            waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine - Output channel " + (i + 1).ToString() + ".wav");
                            waveProviderGen[i] = waveFileReaderGen;
                            }
                            if (results[i].succeed) results[i].result = userAppDataPath + "\\Working Data\\Step Sine - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.WaveformStreaming:

                            // Apply the sensitivity
                            OutputChannels[i].WaveformStreaming.Level = OutputChannels[i].WaveformStreaming.Level / OutputChannels[i].Sensitivity;

                            // Waveform streaming is generated without any settling time.
                            if (applyEQ)
                                results[i] = GeneratorHelper.CreateWaveformStreaming(OutputChannels[i].VMax, OutputChannels[i].WaveformStreaming, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\Waveform Streaming - Output channel " + (i + 1).ToString() + ".wav", (int)deviceCapabilities.SampleRate);
                            else
                                results[i] = GeneratorHelper.CreateWaveformStreaming(OutputChannels[i].VMax, OutputChannels[i].WaveformStreaming, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\Waveform Streaming - Output channel " + (i + 1).ToString() + ".wav", (int)deviceCapabilities.SampleRate);


                            // Set back the sensitivity 
                            OutputChannels[i].WaveformStreaming.Level = OutputChannels[i].WaveformStreaming.Level * OutputChannels[i].Sensitivity;

                            // Unlike the other cases, the result path is set inside the same
                            // success block that opens the reader.
                            if (results[i].succeed)
                            {
                                waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\Waveform Streaming - Output channel " + (i + 1).ToString() + ".wav");
                                waveProviderGen[i] = waveFileReaderGen;
                                results[i].result = userAppDataPath + "\\Working Data\\Waveform Streaming - Output channel " + (i + 1).ToString() + ".wav";
                            }
                        
                            break;
                    }
                    // A channel whose signal was not generated still needs a provider so the
                    // multiplexer has an input for it; a zero-gain sine fills the slot and keeps
                    // the channel silent.
                    if (waveProviderGen[i] == null)
                    {
                        // The filler uses the device sample rate and one channel so that it
                        // matches the format of the other inputs. The frequency is copied from
                        // FixedSine, but a gain of 0 keeps it silent.
                        CustomSignalGenerator Generator = new CustomSignalGenerator((int)deviceCapabilities.SampleRate, 1);
                        Generator.GenSignalType = GeneratorSignalType.Sine;
                        Generator.Frequency = OutputChannels[i].FixedSine.Frequency;
                        Generator.Gain = 0;
                        waveProviderGen[i] = Generator.ToWaveProvider();
                    }


                }
                else
                {
                    // An inactive channel gets the same silent filler. Its result is filled in by
                    // hand as succeeded, with peak 0, an empty path and eqfound true, so callers
                    // that check the results see no error for it.
                    CustomSignalGenerator Generator = new CustomSignalGenerator((int)deviceCapabilities.SampleRate, 1);
                    Generator.GenSignalType = GeneratorSignalType.Sine;                    
                    Generator.Frequency = OutputChannels[i].FixedSine.Frequency;                    
                    Generator.Gain = 0;
                    waveProviderGen[i] = Generator.ToWaveProvider();
                    results[i].succeed = true;
                    results[i].peak = 0;
                    results[i].result = "";
                    results[i].eqfound = true;

                }

            }
            // NAudio's MultiplexingWaveProvider numbers input channels across the providers in
            // order and produces OutputChannels.Count output channels. It requires all inputs to
            // share one sample rate and format. ConnectInputToOutput(i, i) therefore routes
            // channel i's provider to output i only when each provider has a single channel.
            multiplexingWaveProvider = new MultiplexingWaveProvider(waveProviderGen, OutputChannels.Count);
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                multiplexingWaveProvider.ConnectInputToOutput(i, i);

            }


            // For channels that generated successfully, waveProviderGen holds open file readers at
            // this point.
            return results;
        }
    }
}
