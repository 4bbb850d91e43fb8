/*
 * Finds the ASIO drivers on the PC, reads the chosen driver's channel counts and timing, and
 * builds one playback source per output channel. DetectDevices fills Devices with one numbered
 * entry per driver name. SelectDevice takes that 1-based number, accepts only OBLAVEL drivers, and
 * rebuilds InputChannels and OutputChannels from the driver's channel counts.
 * GetDeviceCapabilities reads sample rate, buffer size and latencies for the Device flagged
 * Selected into deviceCapabilities. PrepareGenerators needs both OutputChannels and
 * deviceCapabilities, so it must run after those two; it writes and opens a WAV file per active
 * channel and joins all channels in multiplexingWaveProvider.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Wave.Asio;
namespace PriraTo
{
    partial class Program
    {
        //Return true if device was found else return false
        static bool DetectDevices()
        {
            // The list is replaced on every call, so entries and any Selected flags from an
            // earlier scan are discarded.
            Devices = new List<Device>();
            DAQError = "";

            // Drivers are probed in the order this array gives. SelectDevice relies on that order,
            // because it opens a driver by index and reads Devices at the same index.
            string[] Asio = AsioDriver.GetAsioDriverNames();
            if (Asio != null && Asio.Length > 0)
            {
                // Device numbers start at 1 and rise with each driver name, so number n refers to
                // Devices[n - 1] and driver index n - 1.
                int iDAQ = 1;
                foreach (string dev in Asio)
                {
                    try
                    {
                        // The shared asioOut field is used only to probe the driver here. It is
                        // disposed and cleared a few lines down so the driver is not left open.
                        asioOut = new AsioOut(dev);
                        if (dev.StartsWith("OBLAVEL"))
                        {
                            // An OBLAVEL driver is labelled by its output count: exactly 2 outputs
                            // gives the first label, and any other count, even 0 or 1, gives the
                            // second.
                            if (asioOut.DriverOutputChannelCount == 2)
                            {
                                Devices.Add(new Device(iDAQ, "3670-A-082 (Production Test with 8 Input, 2 Output)", dev));
                            }
                            else
                            {
                                Devices.Add(new Device(iDAQ, "3670-B-088 (Production Test with 8 Input, 8 Output)", dev));
                            }
                        }
                        else
                        {
                            // Other drivers are listed under their own driver name as both display
                            // name and driver name.
                            Devices.Add(new Device(iDAQ, dev, dev));
                        }
                        iDAQ++;
                        asioOut.Dispose();
                        asioOut = null;
                    }
                    catch
                    {
                        // A driver that throws while opening still gets a numbered entry, so
                        // numbering keeps following the driver list.
                        Devices.Add(new Device(iDAQ, "No device is connected to the PC", dev));
                        iDAQ++;
                    }
                }
            }
            else
            {
                // Devices stays empty in this case, so the method returns false.
                DAQError = "No ASIO driver found on this PC";
            }

            // This is true whenever at least one driver name exists, even if every driver failed
            // to open and only "No device is connected" entries were added.
            return Devices.Count != 0;
        }

        //Return true if device was selected successfully else return false
        private static bool SelectDevice(int index)
        {
            DAQError = "";
            try
            {
                // The 1-based device number is turned into the driver's position in the ASIO
                // driver list. For example, device 3 opens driver index 2.
                asioOut = new AsioOut(index - 1);
                // Only drivers whose names start with OBLAVEL are accepted. Any other driver is
                // closed again so it is not held.
                if (!asioOut.DriverName.StartsWith("OBLAVEL"))
                {
                    asioOut.Dispose();
                    asioOut = null;
                    DAQError = "Selected device not allowed.";
                    return false;
                }
                // The 0-based index and the driver name are stored only after the name check
                // passes, so a rejected driver leaves the earlier selection in place.
                SelectedDeviceIndex = index - 1;
                SelectedDevice = Devices[index - 1].ASIODriverName;
                //set Input chaannel names according to selected Device
                InputChannels = new List<InputChannel>();
                // Channel numbers are 1-based, so a driver with 8 inputs yields InputChannel 1 to
                // 8. Both lists are rebuilt from scratch, which drops any per-channel settings
                // they held.
                for (int channel = 0; channel < asioOut.DriverInputChannelCount; ++channel)
                {
                    InputChannels.Add(new InputChannel(channel + 1));
                }
                //set Output chaannel names according to selected Device
                OutputChannels = new List<OutputChannel>();
                for (int channel = 0; channel < asioOut.DriverOutputChannelCount; ++channel)
                {
                    OutputChannels.Add(new OutputChannel(channel + 1));
                }
                // The driver is opened only to read its channel counts and is released before
                // returning.
                asioOut.Dispose();
                asioOut = null;
            }
            catch (Exception ex)
            {
                // Any failure while opening or reading the driver is reported through DAQError and
                // a false return.
                DAQError = ex.Message;
                return false;
            }
            return true;
        }

        //Return true if device capabilities or optimum sample rate/bit depth was found else return false
        private static bool GetDeviceCapabilities()
        {
            // The driver comes from the Device whose Selected flag is set, not from
            // SelectedDeviceIndex. The first match is used, and the method returns false when no
            // Device is flagged.
            if (Devices.Find(x => x.Selected == true) != null)
            {
                deviceCapabilities = new DeviceCapabilities();
                // The driver is fetched by its stored driver name, which DetectDevices copied from
                // the ASIO driver list.
                driver = AsioDriver.GetAsioDriverByName(Devices.Find(x => x.Selected == true).ASIODriverName);
                driverExt = new AsioDriverExt(driver);
                // The rate is set before the second wrapper is built, and all values below are
                // read from that second wrapper's Capabilities.
                driver.SetSampleRate(96000);
                driverExt = new AsioDriverExt(driver);
                deviceCapabilities.SampleRate = driverExt.Capabilities.SampleRate;
                deviceCapabilities.BufferSize = driverExt.Capabilities.BufferPreferredSize;
                deviceCapabilities.InputLatency = driverExt.Capabilities.InputLatency;
                // Latency is given in samples and turned into milliseconds with the current rate.
                // For example, 480 samples at 96000 Hz is 480 * 1000 / 96000 = 5 ms.
                deviceCapabilities.InputLatencyTime = (deviceCapabilities.InputLatency * 1000d) / deviceCapabilities.SampleRate;
                deviceCapabilities.OutputLatency = driverExt.Capabilities.OutputLatency;
                deviceCapabilities.OutputLatencyTime = (deviceCapabilities.OutputLatency * 1000d) / deviceCapabilities.SampleRate;
                // Both the wrapper and the COM driver are released, so no driver stays open after
                // the values are copied.
                driverExt.ReleaseDriver();
                driverExt = null;
                driver.ReleaseComAsioDriver();
                driver = null;
                return true;
            }
            else
            {
                return false;
            }
        }

        //Prepare generators
        private static GenResult[] PrepareGenerators(bool applyEQ)
        {
            string dataFolder = applicationSettings.DataFolder;
            // Both arrays have one slot per output channel. Slot i always ends up holding a
            // provider, either the opened WAV file or a zero-gain sine.
            GenResult[] generatorResult = new GenResult[OutputChannels.Count];
            waveProviderGen = new IWaveProvider[OutputChannels.Count];
            // Each case follows the same steps. It scales the level, builds a file named after the
            // signal type and the 1-based channel (index 2 gives "... Output channel 3.wav"),
            // restores the level, and on success opens the file and stores its path.
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                if (OutputChannels[i].IsActive)
                {
                    switch (OutputChannels[i].SignalType)
                    {
                        case GeneratorSignalType.White:
                            // Slope is written into the channel's Random settings and is not
                            // reset, so a later pink run that sets it to 6 also leaves it at 6.
                            OutputChannels[i].Random.Slope = 0;
                            // The stored level is divided by the channel's Sensitivity for the
                            // generator and multiplied back afterwards, so the saved setting stays
                            // the same. For example, level 2 with sensitivity 0.5 passes 4 and
                            // restores 2.
                            OutputChannels[i].Random.Level = OutputChannels[i].Random.Level / OutputChannels[i].Sensitivity;
                            if (applyEQ)
                            {
                                // The two branches differ only in the EQ file argument. It is the
                                // channel's EQFile when applyEQ is true and an empty string
                                // otherwise. This holds for every signal type below.
                                generatorResult[i] = GeneratorHelper.CreateRandomSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].Random, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\" + "White noise - Output channel " + (i + 1).ToString() + ".wav", OutputChannels[i].Random.IsFiltered, 8192, (int)deviceCapabilities.SampleRate);
                            }
                            else
                            {
                                generatorResult[i] = GeneratorHelper.CreateRandomSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].Random, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\" + "White noise - Output channel " + (i + 1).ToString() + ".wav", OutputChannels[i].Random.IsFiltered, 8192, (int)deviceCapabilities.SampleRate);
                            }
                            // The restore happens whether or not generation succeeded.
                            OutputChannels[i].Random.Level = OutputChannels[i].Random.Level * OutputChannels[i].Sensitivity;
                            // The file is opened only when generation succeeded; a failed channel
                            // gets a silent sine below.
                            if (generatorResult[i].succeed)
                            {
                                // waveFileReaderGen is overwritten for each channel, so it holds
                                // only the last opened reader. Every reader stays reachable
                                // through its slot in waveProviderGen.
                                waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\" + "White noise - Output channel " + (i + 1).ToString() + ".wav");
                                waveProviderGen[i] = waveFileReaderGen;
                            }

                            // The result string is replaced with the file's path only for a
                            // successful channel.
                            if (generatorResult[i].succeed)
                                generatorResult[i].result = userAppDataPath + "\\Working Data\\" + "White noise - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.Pink:
                            // Unlike the noise cases, sine, sweep, step and streaming settings
                            // have no Slope written.
                            OutputChannels[i].Random.Slope = 6;
                            OutputChannels[i].Random.Level = OutputChannels[i].Random.Level / OutputChannels[i].Sensitivity;
                            if (applyEQ)
                            {
                                generatorResult[i] = GeneratorHelper.CreateRandomSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].Random, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\" + "Pink Noise - Output channel " + (i + 1).ToString() + ".wav", OutputChannels[i].Random.IsFiltered, 8192, (int)deviceCapabilities.SampleRate);
                            }
                            else
                            {
                                generatorResult[i] = GeneratorHelper.CreateRandomSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].Random, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\" + "Pink Noise - Output channel " + (i + 1).ToString() + ".wav", OutputChannels[i].Random.IsFiltered, 8192, (int)deviceCapabilities.SampleRate);
                            }
                            OutputChannels[i].Random.Level = OutputChannels[i].Random.Level * OutputChannels[i].Sensitivity;
                            if (generatorResult[i].succeed)
                            {
                                waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\" + "Pink Noise - Output channel " + (i + 1).ToString() + ".wav");
                                waveProviderGen[i] = waveFileReaderGen;
                            }

                            if (generatorResult[i].succeed)
                                generatorResult[i].result = userAppDataPath + "\\Working Data\\" + "Pink Noise - Output channel " + (i+1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.Sine:
                            // The settling time is added to the stored duration for the generator
                            // and taken off again below, like the level.
                            OutputChannels[i].FixedSine.Duration = OutputChannels[i].FixedSine.Duration + applicationSettings.SettlingTime;
                            // Duration is restored last, after the level. For example, a 5 s sine
                            // with 2 s settling time is generated as 7 s and then stored back as 5
                            // s.
                            OutputChannels[i].FixedSine.Level = OutputChannels[i].FixedSine.Level / OutputChannels[i].Sensitivity;
                            if (applyEQ)
                            {
                                generatorResult[i] = GeneratorHelper.CreateFixedSineSignal(OutputChannels[i].VMax, OutputChannels[i].FixedSine, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\" + "Fixed Sine - Output channel " + (i + 1).ToString() + ".wav", ((int)deviceCapabilities.SampleRate));
                            }
                            else
                            {
                                generatorResult[i] = GeneratorHelper.CreateFixedSineSignal(OutputChannels[i].VMax, OutputChannels[i].FixedSine, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\" + "Fixed Sine - Output channel " + (i + 1).ToString() + ".wav", ((int)deviceCapabilities.SampleRate));
                            }
                            OutputChannels[i].FixedSine.Level = OutputChannels[i].FixedSine.Level * OutputChannels[i].Sensitivity;
                            OutputChannels[i].FixedSine.Duration = OutputChannels[i].FixedSine.Duration - applicationSettings.SettlingTime;
                            if (generatorResult[i].succeed)
                            {
                                waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\" + "Fixed Sine - Output channel " + (i + 1).ToString() + ".wav");
                                waveProviderGen[i] = waveFileReaderGen;
                            }

                            if (generatorResult[i].succeed)
                                generatorResult[i].result = userAppDataPath + "\\Working Data\\" + "Fixed Sine - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.Sweep:
                            // Sweep and step pass the settling time to the generator as an
                            // argument instead of adding it to the stored duration.
                            OutputChannels[i].SweepSine.Level = OutputChannels[i].SweepSine.Level / OutputChannels[i].Sensitivity;
                            if (applyEQ)
                            {
                                generatorResult[i] = GeneratorHelper.CreateSweepSineSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].SweepSine, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\" + "Sweep Sine - Output channel " + (i + 1).ToString() + ".wav", ((int)deviceCapabilities.SampleRate));
                            }
                            else
                            {
                                generatorResult[i] = GeneratorHelper.CreateSweepSineSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].SweepSine, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\" + "Sweep Sine - Output channel " + (i + 1).ToString() + ".wav", ((int)deviceCapabilities.SampleRate));
                            }
                            OutputChannels[i].SweepSine.Level = OutputChannels[i].SweepSine.Level * OutputChannels[i].Sensitivity;
                            if (generatorResult[i].succeed)
                            {
                                waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\" + "Sweep Sine - Output channel " + (i + 1).ToString() + ".wav");
                                waveProviderGen[i] = waveFileReaderGen;
                            }

                            if (generatorResult[i].succeed)
                                generatorResult[i].result = userAppDataPath + "\\Working Data\\" + "Sweep Sine - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.Step:
                            OutputChannels[i].StepSine.Level = OutputChannels[i].StepSine.Level / OutputChannels[i].Sensitivity;
                            if (applyEQ)
                            {
                                generatorResult[i] = GeneratorHelper.CreateStepSineSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].StepSine, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\" + "Step Sine - Output channel " + (i + 1).ToString() + ".wav", ((int)deviceCapabilities.SampleRate));
                            }
                            else
                            {
                                generatorResult[i] = GeneratorHelper.CreateStepSineSignal(OutputChannels[i].VMax, applicationSettings.SettlingTime, OutputChannels[i].StepSine, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\" + "Step Sine - Output channel " + (i + 1).ToString() + ".wav", ((int)deviceCapabilities.SampleRate));
                            }
                            OutputChannels[i].StepSine.Level = OutputChannels[i].StepSine.Level * OutputChannels[i].Sensitivity;
                            if (generatorResult[i].succeed)
                            {
                                waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\" + "Step Sine - Output channel " + (i + 1).ToString() + ".wav");
                                waveProviderGen[i] = waveFileReaderGen;
                            }

                            if (generatorResult[i].succeed)
                                generatorResult[i].result = userAppDataPath + "\\Working Data\\" + "Step Sine - Output channel " + (i + 1).ToString() + ".wav";
                            break;
                        case GeneratorSignalType.WaveformStreaming:
                            // Streaming receives no settling time at all, whether as an argument
                            // or added to a duration.
                            OutputChannels[i].WaveformStreaming.Level = OutputChannels[i].WaveformStreaming.Level / OutputChannels[i].Sensitivity;
                            if (applyEQ)
                            {
                                generatorResult[i] = GeneratorHelper.CreateWaveformStreaming(OutputChannels[i].VMax, OutputChannels[i].WaveformStreaming, equalizationSettings, dataFolder, OutputChannels[i].EQFile, userAppDataPath + "\\Working Data\\" + "Waveform Streaming - Output channel " + (i + 1).ToString() + ".wav", ((int)deviceCapabilities.SampleRate));
                            }
                            else
                            {
                                generatorResult[i] = GeneratorHelper.CreateWaveformStreaming(OutputChannels[i].VMax, OutputChannels[i].WaveformStreaming, equalizationSettings, dataFolder, "", userAppDataPath + "\\Working Data\\" + "Waveform Streaming - Output channel " + (i + 1).ToString() + ".wav", ((int)deviceCapabilities.SampleRate));
                            }
                            OutputChannels[i].WaveformStreaming.Level = OutputChannels[i].WaveformStreaming.Level * OutputChannels[i].Sensitivity;
                            if (generatorResult[i].succeed)
                            {
                                waveFileReaderGen = new WaveFileReader(userAppDataPath + "\\Working Data\\" + "Waveform Streaming - Output channel " + (i + 1).ToString() + ".wav");
                                waveProviderGen[i] = waveFileReaderGen;

                                // Here the path is stored inside the same success block that opens
                                // the file, which matches the split checks in the other cases.
                                generatorResult[i].result = userAppDataPath + "\\Working Data\\" + "Waveform Streaming - Output channel " + (i + 1).ToString() + ".wav";
                            }
                            break;
                        // A signal type not listed leaves the slot without a provider, so the
                        // check below replaces it with a zero-gain sine.
                        default:
                            break;
                    }
                    // A channel whose signal was not generated gets a silent sine in its slot, so
                    // the multiplexer still has an input for it.
                    if (waveProviderGen[i] == null && !generatorResult[i].succeed)
                    {
                        // The fallback runs at the device sample rate with one channel, like the
                        // other inputs to the multiplexer, and takes its frequency from the
                        // channel's FixedSine settings.
                        CustomSignalGenerator customSignalGenerator = new CustomSignalGenerator(((int)deviceCapabilities.SampleRate), 1);
                        customSignalGenerator.GenSignalType = GeneratorSignalType.Sine;
                        customSignalGenerator.Frequency = OutputChannels[i].FixedSine.Frequency;
                        customSignalGenerator.Gain = 0;
                        waveProviderGen[i] = customSignalGenerator.ToWaveProvider();
                    }
                }
                else
                {
                    // An inactive channel still needs an input so that channel numbers stay
                    // aligned. Its entry is marked successful with peak 0, no file and eqfound
                    // set, so it is not reported as failed.
                    CustomSignalGenerator customSignalGenerator = new CustomSignalGenerator(((int)deviceCapabilities.SampleRate), 1);
                    customSignalGenerator.GenSignalType = GeneratorSignalType.Sine;
                    customSignalGenerator.Frequency = OutputChannels[i].FixedSine.Frequency;
                    customSignalGenerator.Gain = 0;
                    waveProviderGen[i] = customSignalGenerator.ToWaveProvider();
                    generatorResult[i].succeed = true;
                    generatorResult[i].peak = 0;
                    generatorResult[i].result = "";
                    generatorResult[i].eqfound = true;
                }
            }
            // The multiplexer receives all providers in channel order and has one output per
            // output channel. The device sample rate is used everywhere so that the inputs'
            // formats agree.
            multiplexingWaveProvider = new MultiplexingWaveProvider(waveProviderGen, OutputChannels.Count);
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                // Input channels are numbered across all providers in order. This one-to-one
                // mapping puts provider i on output i only while each provider contributes a
                // single channel, as the one-channel fallback generators do.
                multiplexingWaveProvider.ConnectInputToOutput(i, i);
            }
            return generatorResult;
        }
    }
}
