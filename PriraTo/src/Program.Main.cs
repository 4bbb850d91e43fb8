/*
 * Runs one engine command per process start, chosen by args[0]. Main rebuilds its working folder,
 * loads or creates Engine Settings.xml, and stops unless a USB device with the expected product
 * id, vendor id and device release number is attached. It then fills the shared static state of
 * Program (device list, selected device, capabilities, channel lists and eight settings objects)
 * from XML files, and a final switch runs the command through methods such as DetectDevices,
 * SelectDevice, ForceSampleRate and the test runners. Before a runner, Main builds activeInputs,
 * activeOutputs, activeChannels and, for FRF-type modes, crossChannels; afterwards changed channel
 * lists are written back to XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using LibUsbDotNet.LibUsb;
using NAudio.Wave;

namespace PriraTo
{
    internal partial class Program
    {
        /// <summary>
        /// args[0] names the command, for example "Select_Device" or "Random_Noise_Test". Later
        /// positions depend on the command: a 1-based input channel number in args[1], a 1-based
        /// output channel number or a true/false flag in args[2], and an optional "v" in args[3]
        /// for output equalization. With no arguments Main still creates or checks Engine
        /// Settings.xml before printing that no arguments were found and returning.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // userAppDataPath is the parent of the folder named by UserAppDataPath. Every XML file
            // this method reads or writes (engine settings, detected devices, capabilities,
            // channels and the test settings) is built from this parent path plus a backslash and
            // a fixed file name.
            DirectoryInfo p = Directory.GetParent(Application.UserAppDataPath);
            userAppDataPath = p.FullName;

            // Reading UserAppDataPath creates the folder if it does not exist. It is then deleted
            // with everything in it, so each run leaves only the parent folder in use.
            DirectoryInfo v = new DirectoryInfo(Application.UserAppDataPath);
            v.Delete(true);

            // Defaults are built before the file is read, so applicationSettings is never null in
            // the paths that follow: it holds these values when the file is missing, and still
            // holds them when reading the file throws.
            applicationSettings = new ApplicationSettings();
            // The data folder is the user's Personal (Documents) folder followed by a backslash
            // and the product name, joined by plain string concatenation rather than Path.Combine.
            applicationSettings.DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" + Application.ProductName;
            // PressEnter defaults to true, so every exit that checks it waits for Enter unless the
            // saved settings turn it off.
            applicationSettings.PressEnter = true;
            // SettlingTime is shown by the test commands; when it is 0 the random noise and swept
            // sine commands print only their Duration, and the step sine command leaves out its
            // settling-time line.
            applicationSettings.SettlingTime = 0;
            applicationSettings.IntegrateDifferentiate = 0;
            applicationSettings.CalibrationThreshold = 0.001;
            // When Engine Settings.xml exists it replaces all the defaults above; when it does
            // not, the defaults are written out so the user gets a file to edit.
            if (File.Exists(userAppDataPath + @"\Engine Settings.xml") == true)
            {
                try
                {
                    XmlSerializer xml = new XmlSerializer(typeof(ApplicationSettings));
                    using (var reader = new StreamReader(userAppDataPath + @"\Engine Settings.xml"))
                    {
                        // XmlSerializer builds a fresh ApplicationSettings and fills only the
                        // elements present in the file, so any value missing from the XML takes
                        // the type's own default instead of the values set above.
                        applicationSettings = xml.Deserialize(reader) as ApplicationSettings;
                    }
                }
                catch
                {
                    // Reached when opening or deserializing the file throws. The assignment inside
                    // the try never ran, so applicationSettings still holds the defaults set
                    // above; those defaults are written over the unreadable file and the program
                    // exits so the user can review them before the next run.
                    Console.WriteLine("Engine Settings.xml is corrupted. The application will create a new file with default settings. Please check them before running the application again.");
                    Console.WriteLine();

                    XmlSerializer xml = new XmlSerializer(typeof(ApplicationSettings));
                    // The second argument false makes StreamWriter truncate and overwrite the file
                    // instead of appending to it.
                    using (var writer = new StreamWriter(userAppDataPath + @"\Engine Settings.xml", false))
                    {
                        xml.Serialize(writer, applicationSettings);
                    }

                    // PressEnter here is the default value true, because the unreadable file was
                    // never loaded.
                    if (applicationSettings.PressEnter == true)
                    {
                        Console.WriteLine("Press Enter to exit...");
                        Console.ReadLine();
                    }
                    return;
                }
            }
            else
            {
                // A missing settings file is created from the defaults and, unlike the unreadable
                // case, the run continues with them.
                XmlSerializer xml = new XmlSerializer(typeof(ApplicationSettings));
                using (var writer = new StreamWriter(userAppDataPath + @"\Engine Settings.xml", false))
                {
                    xml.Serialize(writer, applicationSettings);
                }
            }

            // This check comes after the settings block, so even a run with no arguments leaves a
            // valid Engine Settings.xml behind.
            if (args.Length == 0)
            {
                Console.WriteLine("No arguments found.");
                Console.WriteLine();
                if (applicationSettings.PressEnter == true)
                {
                    Console.WriteLine("Press Enter to exit...");
                    Console.ReadLine();
                }
                return;
            }

            // Checking if there is a 3670 USB device connected on the computer and its right firmware version
            string prodID = "0x0E56";
            // The ids are kept as text so they can be compared directly with the formatted ids
            // built in the loop below.
            string vendID = "0x12E4";
            // fw must equal the device release number read from the USB device descriptor exactly;
            // any other value cancels the run.
            ushort fw = 2548;
            UsbDevice d = null;

            // A libusb context is created only to list the attached devices. The context and the
            // list are disposed on every branch below before the command runs.
            UsbContext context = new UsbContext();
            UsbDeviceCollection usbDevices = context.List();
            // Each listed device is compared; the loop has no break, so if several devices match,
            // d ends up as the last match in list order.
            foreach (IUsbDevice dev in usbDevices)
            {
                UsbDevice dev2 = dev as UsbDevice;
                // ToString("X4") gives four uppercase hex digits, padded with zeros, and "0x" is
                // prepended, so an id of 0x0E56 becomes "0x0E56" and matches prodID exactly.
                // Ordinal string comparison means the constants must stay in this uppercase,
                // four-digit form.
                string prodID2 = "0x" + dev2.ProductId.ToString("X4");
                string vendID2 = "0x" + dev2.VendorId.ToString("X4");
                if ((prodID2 == prodID) && (vendID2 == vendID))
                {
                    d = dev2;
                }
            }

            // No match leaves d null. The list and context are disposed and the run ends, before
            // any device list or settings file is read.
            if (d == null)
            {
                usbDevices.Dispose();
                usbDevices = null;
                context.Dispose();
                context = null;

                Console.WriteLine("Cannot find any 3670 device. Please check that it is properly powered and connected to your computer before running the application again.");
                Console.WriteLine();
                if (applicationSettings.PressEnter == true)
                {
                    Console.WriteLine("Press Enter to exit...");
                    Console.ReadLine();
                }
                return;
            }
            else
            {
                // Descriptor.Device is the device release number from the USB descriptor. A
                // matching device with any other value is disposed along with the list and
                // context, and the run is canceled.
                if (d.Descriptor.Device != fw)
                {
                    d.Dispose();
                    d = null;
                    usbDevices.Dispose();
                    usbDevices = null;
                    context.Dispose();
                    context = null;

                    Console.WriteLine("The detected 3670 device doesn't have the right firmware version. Operation canceled.");
                    Console.WriteLine();
                    if (applicationSettings.PressEnter == true)
                    {
                        Console.WriteLine("Press Enter to exit...");
                        Console.ReadLine();
                    }
                    return;
                }
                else
                {
                    // On success the device handle, the list and the context are all released;
                    // nothing from this check is kept for the command that follows.
                    d.Dispose();
                    d = null;
                    usbDevices.Dispose();
                    usbDevices = null;
                    context.Dispose();
                    context = null;
                }
            }

            // "Version" is handled here, after the USB check, so printing the version still needs
            // the device attached. It returns before any device or channel file is read.
            if (args[0] == "Version")
            {
                Console.WriteLine(Application.ProductName + " - Version " + Application.ProductVersion);
                if (applicationSettings.PressEnter == true)
                {
                    Console.WriteLine("Press Enter to exit...");
                    Console.ReadLine();
                }
                return;
            }

            // The device globals are reset before loading, so a missing file leaves an empty list
            // with no selection (index -1, empty driver name).
            Devices = new List<Device>();
            SelectedDeviceIndex = -1;
            SelectedDevice = "";

            // Detected Devices.xml holds the device list from the last detection, including which
            // device carries the Selected flag.
            if (File.Exists(userAppDataPath + @"\Detected Devices.xml") == true)
            {
                try
                {
                    XmlSerializer xml = new XmlSerializer(typeof(List<Device>));
                    using (var reader = new StreamReader(userAppDataPath + @"\Detected Devices.xml"))
                    {
                        Devices = xml.Deserialize(reader) as List<Device>;
                    }
                }
                catch
                {
                    // An unreadable device list stops every command except Detect_Devices. That
                    // command goes on with the empty list set above and later overwrites the file
                    // with a fresh detection.
                    if (args[0] != "Detect_Devices")
                    {
                        Console.WriteLine("Detected Devices.xml is corrupted. Please run a \"Detect_Devices\" command.");
                        Console.WriteLine();
                        if (applicationSettings.PressEnter == true)
                        {
                            Console.WriteLine("Press Enter to exit...");
                            Console.ReadLine();
                        }
                        return;
                    }
                }
            }

            // For any command but Detect_Devices, a device must end up selected before the switch
            // runs; Detect_Devices skips this block because it rebuilds the list itself.
            if (args[0] != "Detect_Devices")
            {
                // An empty list, because the file was missing or held no devices, triggers the
                // same detection and save as the Detect_Devices command before the selection
                // check.
                if (Devices.Count == 0)
                {
                    Console.WriteLine("No device detected. A \"Detect_Devices\" command will be automatically executed.");
                    Console.WriteLine();
                    // DetectDevices reports success as a bool and leaves its error text in
                    // DAQError. On failure the message is printed and Main goes on to the Count
                    // check below, which stops the run if the list is still empty.
                    if (DetectDevices() == false)
                    {
                        Console.WriteLine(DAQError);
                    }
                    else
                    {
                        Console.WriteLine("List of detected devices:");
                        for (int i = 0; i < Devices.Count; i++)
                        {
                            // Each device is printed with its Index property, the number the user
                            // later passes to Select_Device.
                            Console.WriteLine("Index " + Devices[i].Index + ": " + Devices[i].Name);
                        }
                        Console.WriteLine();

                        // A successful detection is saved at once, so the next run reads this list
                        // instead of detecting again.
                        XmlSerializer xml = new XmlSerializer(typeof(List<Device>));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Detected Devices.xml", false))
                        {
                            xml.Serialize(writer, Devices);
                        }
                    }
                }

                if (Devices.Count != 0)
                {
                    // List.Find returns the first device flagged Selected. Select_Device clears
                    // all flags before setting one, so normally only one device can match.
                    if (Devices.Find(x => x.Selected == true) != null)
                    {
                        // SelectedDeviceIndex comes from the device's Index property and
                        // SelectedDevice from its ASIODriverName; both are read by other Program
                        // methods once the command runs.
                        SelectedDeviceIndex = Devices.Find(x => x.Selected == true).Index;
                        SelectedDevice = Devices.Find(x => x.Selected == true).ASIODriverName;
                    }
                    else
                    {
                        // Only Select_Device may run with no device selected, since that command
                        // is what sets the flag.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("No device selected. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }
                else
                {
                    // A list that is still empty after detection ends the run for every command
                    // here, Select_Device included.
                    Console.WriteLine("No compatible device detected. Please check your configuration.");
                    Console.WriteLine();
                    if (applicationSettings.PressEnter == true)
                    {
                        Console.WriteLine("Press Enter to exit...");
                        Console.ReadLine();
                    }
                    return;
                }
            }

            // deviceCapabilities starts as a default instance, so a missing capabilities file
            // leaves these defaults in use.
            deviceCapabilities = new DeviceCapabilities();

            if (File.Exists(userAppDataPath + @"\Selected Device Capabilities.xml") == true)
            {
                try
                {
                    XmlSerializer xml = new XmlSerializer(typeof(DeviceCapabilities));
                    using (var reader = new StreamReader(userAppDataPath + @"\Selected Device Capabilities.xml"))
                    {
                        deviceCapabilities = xml.Deserialize(reader) as DeviceCapabilities;
                    }
                }
                catch
                {
                    // For Select_Device an unreadable capabilities file is ignored and the
                    // defaults stay in memory; when GetDeviceCapabilities succeeds that command
                    // writes a new Selected Device Capabilities.xml.
                    if (args[0] != "Select_Device")
                    {
                        Console.WriteLine("Selected Device Capabilities.xml is corrupted. Please run a \"Select_Device\" command.");
                        Console.WriteLine();
                        if (applicationSettings.PressEnter == true)
                        {
                            Console.WriteLine("Press Enter to exit...");
                            Console.ReadLine();
                        }
                        return;
                    }
                }
            }

            // InputChannels starts empty. If Input Channels.xml is missing, the list stays empty
            // unless other Program methods fill it, and every 1-based channel check below then
            // rejects any channel number.
            InputChannels = new List<InputChannel>();

            if (File.Exists(userAppDataPath + @"\Input Channels.xml") == true)
            {
                try
                {
                    XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                    using (var reader = new StreamReader(userAppDataPath + @"\Input Channels.xml"))
                    {
                        InputChannels = xml.Deserialize(reader) as List<InputChannel>;
                    }
                }
                catch
                {
                    // As with the other channel and settings files, only Select_Device may go on
                    // after a read failure; it keeps the empty list set above.
                    if (args[0] != "Select_Device")
                    {
                        Console.WriteLine("Input Channels.xml is corrupted. Please run a \"Select_Device\" command.");
                        Console.WriteLine();
                        if (applicationSettings.PressEnter == true)
                        {
                            Console.WriteLine("Press Enter to exit...");
                            Console.ReadLine();
                        }
                        return;
                    }
                }
            }

            // Units are stored as "mV/" plus an engineering unit. A compound unit is wrapped in
            // parentheses so the ratio reads unambiguously: "mV/m/s²" loses "mV/" to give "m/s²",
            // which holds a slash, so the stored unit becomes "mV/(m/s²)". "mV/Pa" gives "Pa",
            // which has no slash and stays as it is.
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // Replace removes every "mV/" in the text, not only a leading one, before the
                // slash test.
                string iUnit = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                // Both the StartsWith and EndsWith tests must fail before wrapping, so a unit
                // already saved as "mV/(m/s²)" gives "(m/s²)" and is left alone; running this
                // normalization on every start does not add further parentheses.
                if ((iUnit.Contains("/") == true) && (iUnit.StartsWith("(") == false) && (iUnit.EndsWith(")") == false))
                {
                    iUnit = "(" + iUnit + ")";
                    InputChannels[i].SensitivityUnit = "mV/" + iUnit;
                }
            }

            // OutputChannels follows the same pattern as the input list: empty by default,
            // replaced by the file's content when it can be read.
            OutputChannels = new List<OutputChannel>();

            if (File.Exists(userAppDataPath + @"\Output Channels.xml") == true)
            {
                try
                {
                    XmlSerializer xml = new XmlSerializer(typeof(List<OutputChannel>));
                    using (var reader = new StreamReader(userAppDataPath + @"\Output Channels.xml"))
                    {
                        OutputChannels = xml.Deserialize(reader) as List<OutputChannel>;
                    }
                }
                catch
                {
                    // Only Select_Device tolerates an unreadable output channel file; it continues
                    // with the empty list.
                    if (args[0] != "Select_Device")
                    {
                        Console.WriteLine("Output Channels.xml is corrupted. Please run a \"Select_Device\" command.");
                        Console.WriteLine();
                        if (applicationSettings.PressEnter == true)
                        {
                            Console.WriteLine("Press Enter to exit...");
                            Console.ReadLine();
                        }
                        return;
                    }
                }
            }

            // This does the same for output units, whose suffix is "/V". For example, "m/s²/V"
            // becomes "(m/s²)/V".
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                // Replace drops every "/V" in the text. A simple unit such as "Pa/V" gives "Pa",
                // which has no slash and is left alone; "(m/s²)/V" gives "(m/s²)", which starts
                // with a parenthesis and is also left alone.
                string oUnit = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                if ((oUnit.Contains("/") == true) && (oUnit.StartsWith("(") == false) && (oUnit.EndsWith(")") == false))
                {
                    oUnit = "(" + oUnit + ")";
                    OutputChannels[i].SensitivityUnit = oUnit + "/V";
                }
            }

            // Reset_Settings skips loading the eight settings files, because its case below
            // replaces each of them with a new default instance and writes it out, whatever the
            // current files contain.
            if (args[0] != "Reset_Settings")
            {
                // Each settings object is first given a default instance so a missing file leaves
                // usable defaults in memory.
                calibrationSettings = new CalibrationSettings();

                // The calibration settings hold the reference frequency, level, unit, duration,
                // result file format and THD harmonics used by Calibrate_Input_Channel.
                if (File.Exists(userAppDataPath + @"\Calibration Settings.xml") == true)
                {
                    try
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(CalibrationSettings));
                        using (var reader = new StreamReader(userAppDataPath + @"\Calibration Settings.xml"))
                        {
                            calibrationSettings = xml.Deserialize(reader) as CalibrationSettings;
                        }
                    }
                    catch
                    {
                        // Every settings file in this block follows one rule: a read failure ends
                        // the run unless the command is Select_Device, which continues with the
                        // default instance created just before the read.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("Calibration Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }

                // The output calibration settings hold the frequency, level and duration copied
                // into a Sine output by Calibrate_Output_Channel.
                outputCalibrationSettings = new OutputCalibrationSettings();

                if (File.Exists(userAppDataPath + @"\Output Calibration Settings.xml") == true)
                {
                    try
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(OutputCalibrationSettings));
                        using (var reader = new StreamReader(userAppDataPath + @"\Output Calibration Settings.xml"))
                        {
                            outputCalibrationSettings = xml.Deserialize(reader) as OutputCalibrationSettings;
                        }
                    }
                    catch
                    {
                        // Same failure rule as above: only Select_Device continues, with a default
                        // OutputCalibrationSettings.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("Output Calibration Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }

                // The equalization settings carry the reference frequency, frequency range, filter
                // length, latency option and result format printed by Equalize_Output_Channel.
                equalizationSettings = new EqualizationSettings();

                if (File.Exists(userAppDataPath + @"\Equalization Settings.xml") == true)
                {
                    try
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(EqualizationSettings));
                        using (var reader = new StreamReader(userAppDataPath + @"\Equalization Settings.xml"))
                        {
                            equalizationSettings = xml.Deserialize(reader) as EqualizationSettings;
                        }
                    }
                    catch
                    {
                        // Only Select_Device continues past an unreadable equalization file, using
                        // a default EqualizationSettings.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("Equalization Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }

                // The time data recording settings give the file name, file format, trigger and
                // recording time used by Time_Data_Recording.
                timeDataRecordingSettings = new TimeDataRecordingSettings();

                if (File.Exists(userAppDataPath + @"\Time Data Recording Settings.xml") == true)
                {
                    try
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(TimeDataRecordingSettings));
                        using (var reader = new StreamReader(userAppDataPath + @"\Time Data Recording Settings.xml"))
                        {
                            timeDataRecordingSettings = xml.Deserialize(reader) as TimeDataRecordingSettings;
                        }
                    }
                    catch
                    {
                        // Only Select_Device continues past an unreadable recording settings file,
                        // using a default TimeDataRecordingSettings.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("Time Data Recording Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }

                // Random noise test settings carry the measurement mode, duration, analysis
                // settings and optional recording settings for Random_Noise_Test.
                randomNoiseTestSettings = new RandomNoiseTestSettings();

                if (File.Exists(userAppDataPath + @"\Random Noise Test Settings.xml") == true)
                {
                    try
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(RandomNoiseTestSettings));
                        using (var reader = new StreamReader(userAppDataPath + @"\Random Noise Test Settings.xml"))
                        {
                            randomNoiseTestSettings = xml.Deserialize(reader) as RandomNoiseTestSettings;
                        }
                    }
                    catch
                    {
                        // Only Select_Device continues past an unreadable random noise settings
                        // file, using the default instance.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("Random Noise Test Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }

                // Waveform streaming test settings carry the same kinds of fields; their duration
                // is later overridden by the shortest WAV file in use.
                waveformStreamingTestSettings = new WaveformStreamingTestSettings();

                if (File.Exists(userAppDataPath + @"\Waveform Streaming Test Settings.xml") == true)
                {
                    try
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                        using (var reader = new StreamReader(userAppDataPath + @"\Waveform Streaming Test Settings.xml"))
                        {
                            waveformStreamingTestSettings = xml.Deserialize(reader) as WaveformStreamingTestSettings;
                        }
                    }
                    catch
                    {
                        // Only Select_Device continues past an unreadable waveform streaming
                        // settings file, using the default instance.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("Waveform Streaming Test Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }

                // Swept sine test settings are used by Swept_Sine_Test, whose outputs must have
                // the Sweep signal type.
                sweptSineTestSettings = new SweptSineTestSettings();

                if (File.Exists(userAppDataPath + @"\Swept Sine Test Settings.xml") == true)
                {
                    try
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(SweptSineTestSettings));
                        using (var reader = new StreamReader(userAppDataPath + @"\Swept Sine Test Settings.xml"))
                        {
                            sweptSineTestSettings = xml.Deserialize(reader) as SweptSineTestSettings;
                        }
                    }
                    catch
                    {
                        // Only Select_Device continues past an unreadable swept sine settings
                        // file, using the default instance.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("Swept Sine Test Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }

                // Step sine test settings also carry the distortion settings from which the THD
                // and Rub & Buzz harmonic lists are built.
                stepSineTestSettings = new StepSineTestSettings();

                if (File.Exists(userAppDataPath + @"\Step Sine Test Settings.xml") == true)
                {
                    try
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(StepSineTestSettings));
                        using (var reader = new StreamReader(userAppDataPath + @"\Step Sine Test Settings.xml"))
                        {
                            stepSineTestSettings = xml.Deserialize(reader) as StepSineTestSettings;
                        }
                    }
                    catch
                    {
                        // Only Select_Device continues past an unreadable step sine settings file,
                        // using the default instance.
                        if (args[0] != "Select_Device")
                        {
                            Console.WriteLine("Step Sine Test Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                    }
                }
            }

            // Dispatch on the command name. The comparison is exact and case-sensitive, so
            // "select_device" falls through to the default case.
            switch (args[0])
            {
                // "Version" has already printed and returned above, so this case only keeps the
                // name from reaching the default branch.
                case "Version":
                    {
                        break;
                    }

                // Each of the eight settings objects is replaced with a new default instance and
                // written over its file in turn. Engine settings, the device list, capabilities
                // and the channel lists are not touched.
                case "Reset_Settings":
                    {
                        Console.WriteLine("Resetting settings:");

                        Console.WriteLine("Input calibration settings...");
                        calibrationSettings = new CalibrationSettings();
                        // One serializer variable is reused and reassigned for each type, because
                        // an XmlSerializer only handles the type it was built for.
                        XmlSerializer xml = new XmlSerializer(typeof(CalibrationSettings));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Calibration Settings.xml", false))
                        {
                            xml.Serialize(writer, calibrationSettings);
                        }

                        Console.WriteLine("Output calibration settings...");
                        outputCalibrationSettings = new OutputCalibrationSettings();
                        xml = new XmlSerializer(typeof(OutputCalibrationSettings));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Output Calibration Settings.xml", false))
                        {
                            xml.Serialize(writer, outputCalibrationSettings);
                        }

                        Console.WriteLine("Output equalization settings...");
                        equalizationSettings = new EqualizationSettings();
                        xml = new XmlSerializer(typeof(EqualizationSettings));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Equalization Settings.xml", false))
                        {
                            xml.Serialize(writer, equalizationSettings);
                        }

                        Console.WriteLine("Time data recording settings...");
                        timeDataRecordingSettings = new TimeDataRecordingSettings();
                        xml = new XmlSerializer(typeof(TimeDataRecordingSettings));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Time Data Recording Settings.xml", false))
                        {
                            xml.Serialize(writer, timeDataRecordingSettings);
                        }

                        Console.WriteLine("Random noise test settings...");
                        randomNoiseTestSettings = new RandomNoiseTestSettings();
                        xml = new XmlSerializer(typeof(RandomNoiseTestSettings));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Random Noise Test Settings.xml", false))
                        {
                            xml.Serialize(writer, randomNoiseTestSettings);
                        }

                        Console.WriteLine("Waveform streaming test settings...");
                        waveformStreamingTestSettings = new WaveformStreamingTestSettings();
                        xml = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Waveform Streaming Test Settings.xml", false))
                        {
                            xml.Serialize(writer, waveformStreamingTestSettings);
                        }

                        Console.WriteLine("Swept sine test settings...");
                        sweptSineTestSettings = new SweptSineTestSettings();
                        xml = new XmlSerializer(typeof(SweptSineTestSettings));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Swept Sine Test Settings.xml", false))
                        {
                            xml.Serialize(writer, sweptSineTestSettings);
                        }

                        Console.WriteLine("Step sine test settings...");
                        stepSineTestSettings = new StepSineTestSettings();
                        xml = new XmlSerializer(typeof(StepSineTestSettings));
                        using (var writer = new StreamWriter(userAppDataPath + @"\Step Sine Test Settings.xml", false))
                        {
                            xml.Serialize(writer, stepSineTestSettings);
                        }

                        break;
                    }

                // Detect_Devices always detects again, even when a list was loaded. On success the
                // new list is printed and overwrites Detected Devices.xml; any previous Selected
                // flag is kept only if DetectDevices keeps it.
                case "Detect_Devices":
                    {
                        if (DetectDevices() == false)
                        {
                            Console.WriteLine(DAQError);
                        }
                        else
                        {
                            Console.WriteLine("List of detected devices:");
                            for (int i = 0; i < Devices.Count; i++)
                            {
                                Console.WriteLine("Index " + Devices[i].Index + ": " + Devices[i].Name);
                            }
                            Console.WriteLine();

                            XmlSerializer xml = new XmlSerializer(typeof(List<Device>));
                            using (var writer = new StreamWriter(userAppDataPath + @"\Detected Devices.xml", false))
                            {
                                xml.Serialize(writer, Devices);
                            }
                        }

                        break;
                    }

                // Expected form: Select_Device <device number> <true|false>. The device number is
                // 1-based in the device list; the flag decides whether the channel files are
                // rewritten from the lists in memory.
                case "Select_Device":
                    {
                        // Three arguments are required; with fewer the run ends before anything is
                        // changed.
                        if (args.Length < 3)
                        {
                            Console.WriteLine("Not enough arguments.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        // isNumber is the parsed third argument. bool.TryParse accepts "true" or
                        // "false" in any letter case, with surrounding white space; any other text
                        // stops this command through break, so the final Press Enter prompt still
                        // appears.
                        bool isNumber = true;
                        if (bool.TryParse(args[2], out isNumber) == false)
                        {
                            Console.WriteLine(args[1] + ": Third argument not recognized. It must be true or false.");
                            break;
                        }

                        // An empty list is filled by detection and saved before the device number
                        // is used.
                        if (Devices.Count == 0)
                        {
                            if (DetectDevices() == false)
                            {
                                Console.WriteLine(DAQError);
                            }
                            else
                            {
                                Console.WriteLine("List of detected devices:");
                                for (int i = 0; i < Devices.Count; i++)
                                {
                                    Console.WriteLine("Index " + Devices[i].Index + ": " + Devices[i].Name);
                                }
                                Console.WriteLine();

                                XmlSerializer xml = new XmlSerializer(typeof(List<Device>));
                                using (var writer = new StreamWriter(userAppDataPath + @"\Detected Devices.xml", false))
                                {
                                    xml.Serialize(writer, Devices);
                                }
                            }
                        }

                        // DevNum is 1-based: "Select_Device 2 true" selects Devices[1]. A second
                        // argument that is not an integer reaches the message at the end of this
                        // case.
                        int DevNum = 0;
                        if (int.TryParse(args[1], out DevNum) == true)
                        {
                            // SelectDevice does the device-level selection and returns false with
                            // DAQError set when it fails; only on success are the Selected flags
                            // and files updated.
                            if (SelectDevice(DevNum) == true)
                            {
                                // The previous device's flag is cleared, so only the new device is flagged.
                                Devices.ForEach(x => x.Selected = false);
                                // DevNum - 1 converts the 1-based command argument to the list
                                // index.
                                Devices[DevNum - 1].Selected = true;
                                Console.WriteLine("Selected device:");
                                Console.WriteLine("Index " + Devices[DevNum - 1].Index + ": " + Devices[DevNum - 1].Name);
                                Console.WriteLine();

                                // The updated flags are saved immediately, so the next run's
                                // selection check finds this device.
                                XmlSerializer xml3 = new XmlSerializer(typeof(List<Device>));
                                using (var writer = new StreamWriter(userAppDataPath + @"\Detected Devices.xml", false))
                                {
                                    xml3.Serialize(writer, Devices);
                                }
                                // On success the capabilities are printed, saved to Selected
                                // Device Capabilities.xml, and the Working Data folder under
                                // userAppDataPath is created if missing.
                                if (GetDeviceCapabilities() == true)
                                {
                                    Console.WriteLine("Selected device capabilities:");
                                    Console.WriteLine("Sample rate (Hz): " + deviceCapabilities.SampleRate);
                                    Console.WriteLine("Buffer size: " + deviceCapabilities.BufferSize);
                                    Console.WriteLine("Input latency (samples): " + deviceCapabilities.InputLatency);
                                    // Latencies are shown both in samples and in milliseconds, the
                                    // times formatted with two decimals.
                                    Console.WriteLine("Input latency (ms): " + deviceCapabilities.InputLatencyTime.ToString("0.00"));
                                    Console.WriteLine("Output latency (samples): " + deviceCapabilities.OutputLatency);
                                    Console.WriteLine("Output latency (ms): " + deviceCapabilities.OutputLatencyTime.ToString("0.00"));
                                    Console.WriteLine();

                                    XmlSerializer xml2 = new XmlSerializer(typeof(DeviceCapabilities));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Selected Device Capabilities.xml", false))
                                    {
                                        xml2.Serialize(writer, deviceCapabilities);
                                    }

                                    if (Directory.Exists(userAppDataPath + @"\Working Data") == false)
                                        Directory.CreateDirectory(userAppDataPath + @"\Working Data");
                                }
                                else
                                {
                                    Console.WriteLine("No selected device.");
                                    Console.WriteLine();
                                }

                                // With false, each channel file is written from the in-memory list
                                // only if it does not exist yet, so channel settings already on
                                // disk are kept.
                                if (isNumber == false)
                                {
                                    if (File.Exists(userAppDataPath + @"\Input Channels.xml") == false)
                                    {
                                        XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                                        using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                        {
                                            xml.Serialize(writer, InputChannels);
                                        }
                                    }

                                    if (File.Exists(userAppDataPath + @"\Output Channels.xml") == false)
                                    {
                                        XmlSerializer xml = new XmlSerializer(typeof(List<OutputChannel>));
                                        using (var writer = new StreamWriter(userAppDataPath + @"\Output Channels.xml", false))
                                        {
                                            xml.Serialize(writer, OutputChannels);
                                        }
                                    }
                                }
                                else
                                {
                                    XmlSerializer xml2 = new XmlSerializer(typeof(List<InputChannel>));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                    {
                                        xml2.Serialize(writer, InputChannels);
                                    }

                                    XmlSerializer xml4 = new XmlSerializer(typeof(List<OutputChannel>));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Output Channels.xml", false))
                                    {
                                        xml4.Serialize(writer, OutputChannels);
                                    }
                                }

                                // Each settings file is written from the current in-memory object
                                // only when the file is absent; a file that already exists is left
                                // as it is.
                                if (File.Exists(userAppDataPath + @"\Calibration Settings.xml") == false)
                                {
                                    XmlSerializer xml = new XmlSerializer(typeof(CalibrationSettings));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Calibration Settings.xml", false))
                                    {
                                        xml.Serialize(writer, calibrationSettings);
                                    }
                                }

                                if (File.Exists(userAppDataPath + @"\Output Calibration Settings.xml") == false)
                                {
                                    XmlSerializer xml = new XmlSerializer(typeof(OutputCalibrationSettings));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Output Calibration Settings.xml", false))
                                    {
                                        xml.Serialize(writer, outputCalibrationSettings);
                                    }
                                }

                                if (File.Exists(userAppDataPath + @"\Equalization Settings.xml") == false)
                                {
                                    XmlSerializer xml = new XmlSerializer(typeof(EqualizationSettings));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Equalization Settings.xml", false))
                                    {
                                        xml.Serialize(writer, equalizationSettings);
                                    }
                                }

                                if (File.Exists(userAppDataPath + @"\Time Data Recording Settings.xml") == false)
                                {
                                    XmlSerializer xml = new XmlSerializer(typeof(TimeDataRecordingSettings));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Time Data Recording Settings.xml", false))
                                    {
                                        xml.Serialize(writer, timeDataRecordingSettings);
                                    }
                                }

                                if (File.Exists(userAppDataPath + @"\Random Noise Test Settings.xml") == false)
                                {
                                    XmlSerializer xml = new XmlSerializer(typeof(RandomNoiseTestSettings));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Random Noise Test Settings.xml", false))
                                    {
                                        xml.Serialize(writer, randomNoiseTestSettings);
                                    }
                                }

                                if (File.Exists(userAppDataPath + @"\Waveform Streaming Test Settings.xml") == false)
                                {
                                    XmlSerializer xml = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Waveform Streaming Test Settings.xml", false))
                                    {
                                        xml.Serialize(writer, waveformStreamingTestSettings);
                                    }
                                }

                                if (File.Exists(userAppDataPath + @"\Swept Sine Test Settings.xml") == false)
                                {
                                    XmlSerializer xml = new XmlSerializer(typeof(SweptSineTestSettings));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Swept Sine Test Settings.xml", false))
                                    {
                                        xml.Serialize(writer, sweptSineTestSettings);
                                    }
                                }

                                if (File.Exists(userAppDataPath + @"\Step Sine Test Settings.xml") == false)
                                {
                                    XmlSerializer xml = new XmlSerializer(typeof(StepSineTestSettings));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Step Sine Test Settings.xml", false))
                                    {
                                        xml.Serialize(writer, stepSineTestSettings);
                                    }
                                }
                            }
                            else
                            {
                                // SelectDevice returned false: its error text is printed, and no
                                // flag, capability or settings file is changed.
                                Console.WriteLine(DAQError);
                            }
                        }
                        else
                        {
                            // Printed when args[1] is not an integer.
                            Console.WriteLine(args[0] + ": Second argument not recognized.");
                        }
                        break;
                    }

                // Expected form: Set_Input_Channel <channel> [true|false]. The channel is 1-based,
                // for example 3 sets InputChannels[2].
                case "Set_Input_Channel":
                    {
                        int channel = 0;
                        if ((args.Length > 1) && (int.TryParse(args[1], out channel) == true))
                        {
                            // The range test runs before indexing, so 0, negative numbers and
                            // numbers above the channel count print the allowed range instead of
                            // throwing.
                            if ((channel > 0) && (channel <= InputChannels.Count))
                            {
                                bool isActive = false;
                                // A missing or unparsable third argument makes TryParse return
                                // false and leaves isActive false, so "Set_Input_Channel 3"
                                // deactivates channel 3.
                                bool.TryParse(args.Length > 2 ? args[2] : null, out isActive);
                                InputChannels[channel - 1].IsActive = isActive;
                                Console.WriteLine("Input channel " + channel + " set to " + isActive);
                                Console.WriteLine();

                                // Only Input Channels.xml is rewritten; the change takes effect
                                // for the next command that reads the file.
                                XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                                using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                {
                                    xml.Serialize(writer, InputChannels);
                                }
                            }
                            else
                            {
                                Console.WriteLine(args[0] + ": Second argument must be between 1 and " + InputChannels.Count + ".");
                            }
                        }
                        else
                        {
                            Console.WriteLine(args[0] + ": Second argument not recognized.");
                        }
                        break;
                    }

                // Lists every input channel with its Number, Name and IsActive flag as loaded from
                // Input Channels.xml.
                case "Get_Input_Channels_Status":
                    {
                        Console.WriteLine("Input channels status:");
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            Console.WriteLine("Input: " + InputChannels[i].Number + " -  Name: " + InputChannels[i].Name + " - Active: " + InputChannels[i].IsActive);
                        }
                        Console.WriteLine();
                        break;
                    }

                // Same form and rules as Set_Input_Channel, applied to OutputChannels and saved to
                // Output Channels.xml; a missing or unparsable flag deactivates the channel.
                case "Set_Output_Channel":
                    {
                        int channel = 0;
                        if ((args.Length > 1) && (int.TryParse(args[1], out channel) == true))
                        {
                            if ((channel > 0) && (channel <= OutputChannels.Count))
                            {
                                bool isActive = false;
                                bool.TryParse(args.Length > 2 ? args[2] : null, out isActive);
                                OutputChannels[channel - 1].IsActive = isActive;
                                Console.WriteLine("Output channel " + channel + " set to " + isActive);
                                Console.WriteLine();

                                XmlSerializer xml = new XmlSerializer(typeof(List<OutputChannel>));
                                using (var writer = new StreamWriter(userAppDataPath + @"\Output Channels.xml", false))
                                {
                                    xml.Serialize(writer, OutputChannels);
                                }
                            }
                            else
                            {
                                Console.WriteLine(args[0] + ": Second argument must be between 1 and " + OutputChannels.Count + ".");
                            }
                        }
                        else
                        {
                            Console.WriteLine(args[0] + ": Second argument not recognized.");
                        }
                        break;
                    }

                // Lists every output channel with its Number, Name and IsActive flag.
                case "Get_Output_Channels_Status":
                    {
                        Console.WriteLine("Output channels status:");
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            Console.WriteLine("Output: " + OutputChannels[i].Number + " -  Name: " + OutputChannels[i].Name + " - Active: " + OutputChannels[i].IsActive);
                        }
                        Console.WriteLine();
                        break;
                    }

                // Expected form: Calibrate_Input_Channel <input channel>, with the channel
                // 1-based.
                case "Calibrate_Input_Channel":
                    {
                        try
                        {
                            // Any exception from ForceSampleRate is taken to mean no device is
                            // reachable, and the run ends before any argument is checked.
                            ForceSampleRate();
                        }
                        catch
                        {
                            Console.WriteLine("No device connected to this computer.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        // harmonics stays empty unless THD is enabled; the empty list is still
                        // passed to InputChannelCalibration.
                        List<double> harmonics = new List<double>();
                        int channel = 0;
                        if ((args.Length > 1) && (int.TryParse(args[1], out channel) == true))
                        {
                            if ((channel > 0) && (channel <= InputChannels.Count))
                            {
                                Console.WriteLine("Calibration settings:");
                                Console.WriteLine("Reference Frequency = " + calibrationSettings.ReferenceFrequency + " Hz");
                                Console.WriteLine("Reference Level = " + calibrationSettings.ReferenceLevel + " " + calibrationSettings.ReferenceUnit + " rms");
                                Console.WriteLine("Duration = " + calibrationSettings.Duration + " s");
                                Console.WriteLine("Result file format = " + calibrationSettings.ResultFileFormatType.ToString());
                                // HarmonicsTHD is a comma-separated list. 1 is always added first,
                                // and each parsed value other than 1 and not above 10 follows in
                                // order: "2,3,15,1,x" gives 1, 2, 3, since 15 is too high, 1 is
                                // already present and "x" does not parse. Repeated values are
                                // kept.
                                if (calibrationSettings.CalculateTHD == true)
                                {
                                    string str = calibrationSettings.HarmonicsTHD;
                                    string[] hs = str.Split(',');
                                    harmonics.Add(1);
                                    str = "1";
                                    for (int i = 0; i < hs.Length; i++)
                                    {
                                        double hd = 0;
                                        // double.TryParse uses the current culture and allows
                                        // white space around the number, so "2, 3" parses " 3" as
                                        // 3.
                                        if (double.TryParse(hs[i], out hd) == true)
                                        {
                                            if (hd != 1 && hd <= 10)
                                            {
                                                harmonics.Add(hd);
                                                str = str + ", " + harmonics[harmonics.Count - 1];
                                            }
                                        }
                                    }
                                    Console.WriteLine("THD calculated with harmonics " + str);
                                }
                                Console.WriteLine();

                                Console.WriteLine("Calibration running on input channel " + channel + ":");
                                // recording is a shared static flag set before the calibration
                                // runs; output calibration sets it to false instead.
                                recording = true;
                                // InputChannelCalibration returns true only when the result passes
                                // its own checks; false is reported below as a sensitivity that is
                                // too low.
                                if (InputChannelCalibration(calibrationSettings, channel, harmonics) == true)
                                {
                                    // The calibrated sensitivity lives in InputChannels, so the
                                    // whole list is written back to keep it.
                                    XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                                    using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                    {
                                        xml.Serialize(writer, InputChannels);
                                    }
                                    // The new sensitivity is printed with three decimals, followed
                                    // by the channel's unit as normalized at start-up.
                                    Console.WriteLine("Input channel " + channel + " calibrated. New sensitivity = " + InputChannels[channel - 1].Sensitivity.ToString("0.000") + " " + InputChannels[channel - 1].SensitivityUnit);
                                    Console.WriteLine();
                                }
                                else
                                {
                                    Console.WriteLine("Calculated sensitivity is too low. Please check the calibrator.");
                                    Console.WriteLine("Operation canceled.");
                                    Console.WriteLine();
                                }
                            }
                            else
                            {
                                Console.WriteLine(args[0] + ": Second argument must be between 1 and " + InputChannels.Count + ".");
                            }
                        }
                        else
                        {
                            Console.WriteLine(args[0] + ": Second argument not recognized.");
                        }
                        break;
                    }

                // Expected form: Calibrate_Output_Channel <input channel> <output channel>, both
                // 1-based; the input channel measures what the output produces.
                case "Calibrate_Output_Channel":
                    {
                        try
                        {
                            ForceSampleRate();
                        }
                        catch
                        {
                            Console.WriteLine("No device connected to this computer.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        int channelIn = 0;
                        int channelOut = 0;
                        // The checks are nested: first that both arguments parse, then that both
                        // lie in range, each failure printing its own message and ending the case
                        // without exiting early.
                        if ((args.Length > 1) && (int.TryParse(args[1], out channelIn) == true))
                        {
                            if ((args.Length > 2) && (int.TryParse(args[2], out channelOut) == true))
                            {
                                if ((channelIn > 0) && (channelIn <= InputChannels.Count))
                                {
                                    if ((channelOut > 0) && (channelOut <= OutputChannels.Count))
                                    {
                                        Console.WriteLine("Calibration settings:");
                                        Console.WriteLine("Frequency = " + outputCalibrationSettings.Frequency + " Hz");
                                        // The level unit is the output unit without "/V", so
                                        // "(m/s²)/V" prints as "(m/s²)".
                                        Console.WriteLine("Level = " + outputCalibrationSettings.Level + " " + OutputChannels[channelOut - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                        Console.WriteLine("Duration = " + outputCalibrationSettings.Duration + " s");
                                        Console.WriteLine();

                                        bool signaltypeRightForCalibration = true;
                                        // Any equalization file on this output is cleared before
                                        // calibrating. The cleared value is saved only if
                                        // calibration succeeds, together with the rest of the
                                        // output list.
                                        OutputChannels[channelOut - 1].EQFile = "";
                                        Console.WriteLine("Output channel " + OutputChannels[channelOut - 1].Number + " settings:");
                                        Console.WriteLine("Signal Type = " + OutputChannels[channelOut - 1].SignalType.ToString());
                                        // Only a Sine output can be calibrated; any other signal
                                        // type prints that it is not supported and skips
                                        // calibration.
                                        switch (OutputChannels[channelOut - 1].SignalType)
                                        {
                                            case GeneratorSignalType.Sine:
                                                {
                                                    // The output's fixed sine takes its level, frequency
                                                    // and duration from the output calibration settings,
                                                    // overwriting the channel's own values in memory.
                                                    OutputChannels[channelOut - 1].FixedSine.Level = outputCalibrationSettings.Level;
                                                    OutputChannels[channelOut - 1].FixedSine.Frequency = outputCalibrationSettings.Frequency;
                                                    OutputChannels[channelOut - 1].FixedSine.Duration = outputCalibrationSettings.Duration;
                                                    Console.WriteLine("Level = " + OutputChannels[channelOut - 1].FixedSine.Level + " " + OutputChannels[channelOut - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                    Console.WriteLine("Frequency = " + OutputChannels[channelOut - 1].FixedSine.Frequency + " Hz");
                                                    Console.WriteLine("Duration = " + OutputChannels[channelOut - 1].FixedSine.Duration + " s");
                                                    break;
                                                }
                                            default:
                                                {
                                                    Console.WriteLine("Signal Type = " + OutputChannels[channelOut - 1].SignalType.ToString() + " not supported for calibration.");
                                                    signaltypeRightForCalibration = false;
                                                    break;
                                                }
                                        }
                                        Console.WriteLine();

                                        if (signaltypeRightForCalibration == true)
                                        {
                                            Console.WriteLine("Calibration running on input channel " + channelIn + " and output channel " + channelOut + ":");
                                            // recording is set to false for output calibration,
                                            // unlike the input calibration and test commands.
                                            recording = false;
                                            // On success the updated Output Channels.xml is
                                            // written and the new sensitivity printed; a false
                                            // result prints nothing further here.
                                            if (OutputChannelCalibration(outputCalibrationSettings, channelIn, channelOut) == true)
                                            {
                                                XmlSerializer xml = new XmlSerializer(typeof(List<OutputChannel>));
                                                using (var writer = new StreamWriter(userAppDataPath + @"\Output Channels.xml", false))
                                                {
                                                    xml.Serialize(writer, OutputChannels);
                                                }
                                                Console.WriteLine();
                                                Console.WriteLine("Output channel " + channelOut + " calibrated. New sensitivty = " + OutputChannels[channelOut - 1].Sensitivity.ToString("0.000") + " " + OutputChannels[channelOut - 1].SensitivityUnit);
                                                Console.WriteLine();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine(args[0] + ": Third argument (output channel number) must be between 1 and " + OutputChannels.Count + ".");
                                    }
                                }
                                else
                                {
                                    Console.WriteLine(args[0] + ": Second argument (input channel number) must be between 1 and " + InputChannels.Count + ".");
                                }
                            }
                            else
                            {
                                Console.WriteLine(args[0] + ": Third argument (output channel number) not recognized.");
                            }
                        }
                        else
                        {
                            Console.WriteLine(args[0] + ": Second argument (input channel number) not recognized.");
                        }
                        break;
                    }

                // Input equalization is not implemented; the command prints a notice and does
                // nothing else.
                case "Equalize_Input_Channel":
                    {
                        Console.WriteLine("FUTURE DEVELOPMENT.");
                        break;
                    }

                // Expected form: Equalize_Output_Channel <input channel> <output channel> [v],
                // both channel numbers 1-based.
                case "Equalize_Output_Channel":
                    {
                        try
                        {
                            ForceSampleRate();
                        }
                        catch
                        {
                            Console.WriteLine("No device connected to this computer.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        int channelIn = 0;
                        int channelOut = 0;
                        if ((args.Length > 1) && (int.TryParse(args[1], out channelIn) == true))
                        {
                            if ((args.Length > 2) && (int.TryParse(args[2], out channelOut) == true))
                            {
                                if ((channelIn > 0) && (channelIn <= InputChannels.Count))
                                {
                                    if ((channelOut > 0) && (channelOut <= OutputChannels.Count))
                                    {
                                        Console.WriteLine("Equalization settings:");
                                        Console.WriteLine("Reference Frequency = " + equalizationSettings.ReferenceFrequency + " Hz");
                                        Console.WriteLine("Frequency Start = " + equalizationSettings.FrequencyStart + " Hz");
                                        Console.WriteLine("Frequency End = " + equalizationSettings.FrequencyEnd + " Hz");
                                        Console.WriteLine("Filter Length = " + equalizationSettings.FilterLength);
                                        Console.WriteLine("Measure and remove extra latency = " + equalizationSettings.MeasureAndRemoveExtraLatency);
                                        Console.WriteLine("Result file format = " + equalizationSettings.ResultFileFormatType.ToString());
                                        Console.WriteLine();

                                        bool signaltypeRightForEqualization = true;
                                        bool isAWeighted = false;
                                        // Only with exactly four arguments and a fourth argument
                                        // of exactly "v" is the output's existing EQFile kept;
                                        // isAWeighted is then true when EQFile is not empty. In
                                        // every other case EQFile is cleared and isAWeighted stays
                                        // false.
                                        if (args.Length == 4)
                                        {
                                            if (args[3] == "v")
                                            {
                                                if (OutputChannels[channelOut - 1].EQFile == "")
                                                {
                                                    isAWeighted = false;
                                                }
                                                else
                                                {
                                                    isAWeighted = true;
                                                }
                                            }
                                            else
                                            {
                                                OutputChannels[channelOut - 1].EQFile = "";
                                            }
                                        }
                                        else
                                        {
                                            OutputChannels[channelOut - 1].EQFile = "";
                                        }
                                        Console.WriteLine("Output channel " + OutputChannels[channelOut - 1].Number + " settings:");
                                        Console.WriteLine("Signal Type = " + OutputChannels[channelOut - 1].SignalType.ToString());
                                        // The output's generator is prepared for the equalization
                                        // range according to its signal type; types outside the
                                        // cases below are rejected.
                                        switch (OutputChannels[channelOut - 1].SignalType)
                                        {
                                            case GeneratorSignalType.White:
                                                {
                                                    // Slope 0 makes white noise, and the filter is
                                                    // switched on so the noise is limited to the
                                                    // equalization range.
                                                    OutputChannels[channelOut - 1].Random.Slope = 0;
                                                    OutputChannels[channelOut - 1].Random.IsFiltered = true;
                                                    // The range is ordered so the high-pass cut-off is
                                                    // always the lower frequency: FrequencyStart 20000
                                                    // and FrequencyEnd 20 give HiPassFrequency 20 and
                                                    // LoPassFrequency 20000. Equal values set both
                                                    // cut-offs to that same frequency.
                                                    if (equalizationSettings.FrequencyStart < equalizationSettings.FrequencyEnd)
                                                    {
                                                        OutputChannels[channelOut - 1].Random.HiPassFrequency = equalizationSettings.FrequencyStart;
                                                        OutputChannels[channelOut - 1].Random.LoPassFrequency = equalizationSettings.FrequencyEnd;
                                                    }
                                                    else
                                                    {
                                                        OutputChannels[channelOut - 1].Random.HiPassFrequency = equalizationSettings.FrequencyEnd;
                                                        OutputChannels[channelOut - 1].Random.LoPassFrequency = equalizationSettings.FrequencyStart;
                                                    }
                                                    Console.WriteLine("Level = " + OutputChannels[channelOut - 1].Random.Level + " " + OutputChannels[channelOut - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                    Console.WriteLine("IsFiltered = " + OutputChannels[channelOut - 1].Random.IsFiltered);
                                                    Console.WriteLine("High-Pass Lower-Limit Frequency = " + OutputChannels[channelOut - 1].Random.HiPassFrequency + " Hz");
                                                    Console.WriteLine("Low-Pass Upper-Limit Frequency = " + OutputChannels[channelOut - 1].Random.LoPassFrequency + " Hz");
                                                    Console.WriteLine("Slope = " + OutputChannels[channelOut - 1].Random.Slope + " (0 for white noise, 6 for pink noise)");
                                                    Console.WriteLine("Duration = " + OutputChannels[channelOut - 1].Random.Duration + " s");
                                                    break;
                                                }
                                            case GeneratorSignalType.Pink:
                                                {
                                                    // Slope 6 selects pink noise, as the printed hint
                                                    // says; filtering and cut-off ordering are the same
                                                    // as for white noise.
                                                    OutputChannels[channelOut - 1].Random.Slope = 6;
                                                    OutputChannels[channelOut - 1].Random.IsFiltered = true;
                                                    if (equalizationSettings.FrequencyStart < equalizationSettings.FrequencyEnd)
                                                    {
                                                        OutputChannels[channelOut - 1].Random.HiPassFrequency = equalizationSettings.FrequencyStart;
                                                        OutputChannels[channelOut - 1].Random.LoPassFrequency = equalizationSettings.FrequencyEnd;
                                                    }
                                                    else
                                                    {
                                                        OutputChannels[channelOut - 1].Random.HiPassFrequency = equalizationSettings.FrequencyEnd;
                                                        OutputChannels[channelOut - 1].Random.LoPassFrequency = equalizationSettings.FrequencyStart;
                                                    }
                                                    Console.WriteLine("Level = " + OutputChannels[channelOut - 1].Random.Level + " " + OutputChannels[channelOut - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                    Console.WriteLine("IsFiltered = " + OutputChannels[channelOut - 1].Random.IsFiltered);
                                                    Console.WriteLine("High-Pass Lower-Limit Frequency = " + OutputChannels[channelOut - 1].Random.HiPassFrequency + " Hz");
                                                    Console.WriteLine("Low-Pass Upper-Limit Frequency = " + OutputChannels[channelOut - 1].Random.LoPassFrequency + " Hz");
                                                    Console.WriteLine("Slope = " + OutputChannels[channelOut - 1].Random.Slope + " (0 for white noise, 6 for pink noise)");
                                                    Console.WriteLine("Duration = " + OutputChannels[channelOut - 1].Random.Duration + " s");
                                                    break;
                                                }
                                            case GeneratorSignalType.Sweep:
                                                {
                                                    // Unlike the noise cases, the sweep takes start and
                                                    // end exactly as configured, so a start above the
                                                    // end is passed on unchanged.
                                                    OutputChannels[channelOut - 1].SweepSine.StartFrequency = equalizationSettings.FrequencyStart;
                                                    OutputChannels[channelOut - 1].SweepSine.EndFrequency = equalizationSettings.FrequencyEnd;
                                                    Console.WriteLine("Level = " + OutputChannels[channelOut - 1].SweepSine.Level + " " + OutputChannels[channelOut - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                    Console.WriteLine("Start Frequency = " + OutputChannels[channelOut - 1].SweepSine.StartFrequency + " Hz");
                                                    Console.WriteLine("End Frequency = " + OutputChannels[channelOut - 1].SweepSine.EndFrequency + " Hz");
                                                    Console.WriteLine("Sweep Mode = " + OutputChannels[channelOut - 1].SweepSine.SweepMode.ToString());
                                                    Console.WriteLine("Sweep Time = " + OutputChannels[channelOut - 1].SweepSine.SweepTime + " s");
                                                    break;
                                                }
                                            case GeneratorSignalType.Step:
                                                {
                                                    // The step sine also takes start and end as
                                                    // configured; the lines below only print how its
                                                    // steps are spaced.
                                                    OutputChannels[channelOut - 1].StepSine.StartFrequency = equalizationSettings.FrequencyStart;
                                                    OutputChannels[channelOut - 1].StepSine.EndFrequency = equalizationSettings.FrequencyEnd;
                                                    Console.WriteLine("Level = " + OutputChannels[channelOut - 1].StepSine.Level + " " + OutputChannels[channelOut - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                    Console.WriteLine("Start Frequency = " + OutputChannels[channelOut - 1].StepSine.StartFrequency + " Hz");
                                                    Console.WriteLine("End Frequency = " + OutputChannels[channelOut - 1].StepSine.EndFrequency + " Hz");
                                                    // R10 to R80 use the preferred frequency series and
                                                    // print minimum settling cycles and duration;
                                                    // UserDefined prints the step mode and increment
                                                    // instead.
                                                    switch (OutputChannels[channelOut - 1].StepSine.ResolutionType)
                                                    {
                                                        case StepSineResolutionType.R10:
                                                            {
                                                                Console.WriteLine("Step Increment = ISO preferred frequency serie R10");
                                                                Console.WriteLine("Minimum number of settling cycles = " + OutputChannels[channelOut - 1].StepSine.MinCycles);
                                                                Console.WriteLine("Minimum settling duration = " + OutputChannels[channelOut - 1].StepSine.MinDuration + " s");
                                                                break;
                                                            }
                                                        case StepSineResolutionType.R20:
                                                            {
                                                                Console.WriteLine("Step Increment = ISO preferred frequency serie R20");
                                                                Console.WriteLine("Minimum number of settling cycles = " + OutputChannels[channelOut - 1].StepSine.MinCycles);
                                                                Console.WriteLine("Minimum settling duration = " + OutputChannels[channelOut - 1].StepSine.MinDuration + " s");
                                                                break;
                                                            }
                                                        case StepSineResolutionType.R40:
                                                            {
                                                                Console.WriteLine("Step Increment = ISO preferred frequency serie R40");
                                                                Console.WriteLine("Minimum number of settling cycles = " + OutputChannels[channelOut - 1].StepSine.MinCycles);
                                                                Console.WriteLine("Minimum settling duration = " + OutputChannels[channelOut - 1].StepSine.MinDuration + " s");
                                                                break;
                                                            }
                                                        case StepSineResolutionType.R80:
                                                            {
                                                                Console.WriteLine("Step Increment = ISO preferred frequency serie R80");
                                                                Console.WriteLine("Minimum number of settling cycles = " + OutputChannels[channelOut - 1].StepSine.MinCycles);
                                                                Console.WriteLine("Minimum settling duration = " + OutputChannels[channelOut - 1].StepSine.MinDuration + " s");
                                                                break;
                                                            }
                                                        case StepSineResolutionType.UserDefined:
                                                            {
                                                                Console.WriteLine("Step Mode = " + OutputChannels[channelOut - 1].StepSine.StepMode.ToString());
                                                                // The increment's unit follows the step mode: Hz for
                                                                // Linear, steps per decade for Logarithmic, steps
                                                                // per octave for Octaves.
                                                                switch (OutputChannels[channelOut - 1].StepSine.StepMode)
                                                                {
                                                                    case ScanningModeType.Linear:
                                                                        {
                                                                            Console.WriteLine("Step Increment = " + OutputChannels[channelOut - 1].StepSine.StepIncrement + " Hz");
                                                                            break;
                                                                        }
                                                                    case ScanningModeType.Logarithmic:
                                                                        {
                                                                            Console.WriteLine("Step Increment = " + OutputChannels[channelOut - 1].StepSine.StepIncrement + " Steps/Decade");
                                                                            break;
                                                                        }
                                                                    case ScanningModeType.Octaves:
                                                                        {
                                                                            Console.WriteLine("Step Increment = " + OutputChannels[channelOut - 1].StepSine.StepIncrement + " Steps/Octave");
                                                                            break;
                                                                        }
                                                                }
                                                                Console.WriteLine("Settling time = " + OutputChannels[channelOut - 1].StepSine.SettlingPeriods + " periods");
                                                                break;
                                                            }
                                                    }
                                                    break;
                                                }
                                            // A streaming output must point to an existing WAV
                                            // file sampled at 96000 Hz; any failure ends the whole
                                            // run rather than only this case.
                                            case GeneratorSignalType.WaveformStreaming:
                                                {
                                                    string filename = OutputChannels[channelOut - 1].WaveformStreaming.Filename;
                                                    FileInfo fi = new FileInfo(filename);
                                                    if (fi.Exists == true)
                                                    {
                                                        // The extension test is an exact match on ".wav" or
                                                        // ".WAV"; mixed case such as ".Wav" gets the "must
                                                        // be a WAV file" message.
                                                        if ((fi.Extension == ".wav") || (fi.Extension == ".WAV"))
                                                        {
                                                            try
                                                            {
                                                                // Opening the file with NAudio also checks that it
                                                                // can be read as a WAV file; any exception from the
                                                                // reader is printed with its message and ends the
                                                                // run.
                                                                WaveFileReader wr = new WaveFileReader(filename);
                                                                if (wr.WaveFormat.SampleRate != 96000)
                                                                {
                                                                    Console.WriteLine(filename + ", associated with " + OutputChannels[channelOut - 1].Name + ", must be sampled at 96 kHz.");
                                                                    Console.WriteLine();
                                                                    if (applicationSettings.PressEnter == true)
                                                                    {
                                                                        Console.WriteLine("Press Enter to exit...");
                                                                        Console.ReadLine();
                                                                    }
                                                                    return;
                                                                }
                                                                // The reader is only needed for the header check and
                                                                // is closed before equalization starts.
                                                                wr.Close();
                                                                wr.Dispose();
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                Console.WriteLine("Error with " + filename + ", associated with " + OutputChannels[channelOut - 1].Name + ": " + ex.Message + ".");
                                                                Console.WriteLine();
                                                                if (applicationSettings.PressEnter == true)
                                                                {
                                                                    Console.WriteLine("Press Enter to exit...");
                                                                    Console.ReadLine();
                                                                }
                                                                return;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Console.WriteLine(filename + ", associated with " + OutputChannels[channelOut - 1].Name + ", must be a WAV file.");
                                                            Console.WriteLine();
                                                            if (applicationSettings.PressEnter == true)
                                                            {
                                                                Console.WriteLine("Press Enter to exit...");
                                                                Console.ReadLine();
                                                            }
                                                            return;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Console.WriteLine(filename + ", associated with " + OutputChannels[channelOut - 1].Name + ", doesn't exist.");
                                                        Console.WriteLine();
                                                        if (applicationSettings.PressEnter == true)
                                                        {
                                                            Console.WriteLine("Press Enter to exit...");
                                                            Console.ReadLine();
                                                        }
                                                        return;
                                                    }

                                                    Console.WriteLine("Filename = " + OutputChannels[channelOut - 1].WaveformStreaming.Filename);
                                                    Console.WriteLine("Channel index = " + OutputChannels[channelOut - 1].WaveformStreaming.ChannelIndex);
                                                    Console.WriteLine("Level = " + OutputChannels[channelOut - 1].WaveformStreaming.Level + " " + OutputChannels[channelOut - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                    break;
                                                }
                                            // Signal types other than White, Pink, Sweep, Step and
                                            // WaveformStreaming print that they are not supported
                                            // and skip equalization.
                                            default:
                                                {
                                                    Console.WriteLine("Signal Type = " + OutputChannels[channelOut - 1].SignalType.ToString() + " not supported for equalization.");
                                                    signaltypeRightForEqualization = false;
                                                    break;
                                                }
                                        }
                                        Console.WriteLine();

                                        if (signaltypeRightForEqualization == true)
                                        {
                                            // A single cross channel is built for equalization.
                                            // Going by the argument order used for cross channels
                                            // elsewhere in this method, the output is passed in
                                            // the response position with id 1 and the input in the
                                            // reference position with id 0, each with its unit
                                            // stripped of "/V" or "mV/".
                                            crossChannels = new List<CrossChannel>();
                                            crossChannels.Add(new CrossChannel(1, OutputChannels[channelOut - 1].Name, OutputChannels[channelOut - 1].SensitivityUnit.Replace("/V", ""), 0, InputChannels[channelIn - 1].Name, InputChannels[channelIn - 1].SensitivityUnit.Replace("mV/", "")));
                                            Console.WriteLine("Equalization running on input channel " + channelIn + " and output channel " + channelOut + ":");
                                            // recording is set to true before the equalization
                                            // run.
                                            recording = true;
                                            // OutputChannelEqualization receives the equalization
                                            // settings, both 1-based channel numbers and the
                                            // isAWeighted flag chosen above.
                                            OutputChannelEqualization(equalizationSettings, channelIn, channelOut, isAWeighted);

                                            // After equalization Input Channels.xml is written;
                                            // the output-channel changes made above are not
                                            // written by this case.
                                            XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                                            using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                            {
                                                xml.Serialize(writer, InputChannels);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine(args[0] + ": Third argument (output channel number) must be between 1 and " + OutputChannels.Count + ".");
                                    }
                                }
                                else
                                {
                                    Console.WriteLine(args[0] + ": Second argument (input channel number) must be between 1 and " + InputChannels.Count + ".");
                                }
                            }
                            else
                            {
                                Console.WriteLine(args[0] + ": Third argument (output channel number) not recognized.");
                            }
                        }
                        else
                        {
                            Console.WriteLine(args[0] + ": Second argument (input channel number) not recognized.");
                        }
                        break;
                    }

                // Records time data from every active input. Channel names are checked for
                // uniqueness first, and an active trigger channel is required when the trigger
                // type is InputChannel.
                case "Time_Data_Recording":
                    {
                        // Names must be unique because later steps look channels up by name; the
                        // first repeat ends the run.
                        List<string> names = new List<string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (names.Contains(InputChannels[i].Name) == false)
                            {
                                names.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        // activeInputs maps each active channel's 1-based position to its name,
                        // for example {1: "Mic A", 3: "Mic B"} when only the first and third
                        // inputs are active.
                        activeInputs = new Dictionary<int, string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (InputChannels[i].IsActive == true)
                            {
                                activeInputs.Add(i + 1, InputChannels[i].Name);
                            }
                        }
                        // A recording needs at least one active input; otherwise the run ends
                        // before the device is touched.
                        if (activeInputs.Count == 0)
                        {
                            Console.WriteLine("At least one input must be active. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        // ActiveChannel ids are assigned in order from 0, so with inputs 1 and 3
                        // active the ids are 0 for input 1 and 1 for input 3. ElementAt(i) walks
                        // the dictionary in its enumeration order.
                        activeChannels = new List<ActiveChannel>();
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                        }

                        // The device sample rate is forced only after the channel checks pass, and
                        // any exception here ends the run as if no device were connected.
                        try
                        {
                            ForceSampleRate();
                        }
                        catch
                        {
                            Console.WriteLine("No device connected to this computer.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        Console.WriteLine("Time data recording settings:");
                        Console.WriteLine("Filename = " + timeDataRecordingSettings.Filename);
                        Console.WriteLine("Recording File Format = " + timeDataRecordingSettings.RecordingFileFormatType);
                        Console.WriteLine("Auto Increment Filename = " + timeDataRecordingSettings.AutoIncrementFilename);
                        Console.WriteLine("Trigger = " + timeDataRecordingSettings.TriggerType);
                        // TriggerChannel is taken as 1-based. It must be between 1 and the number
                        // of input channels, otherwise the operation is canceled.
                        if (timeDataRecordingSettings.TriggerType == TriggerTypes.InputChannel)
                        {
                            // Because || stops at the first true test, InputChannels is only
                            // indexed when TriggerChannel lies in range: TriggerChannel 2 reads
                            // InputChannels[1], while 0 or a number above the count cancels
                            // without indexing.
                            if ((timeDataRecordingSettings.TriggerChannel < 1) || (timeDataRecordingSettings.TriggerChannel > InputChannels.Count) || (InputChannels[timeDataRecordingSettings.TriggerChannel - 1].IsActive == false))
                            {
                                Console.WriteLine("The trigger channel is inactive. Operation canceled.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                            Console.WriteLine("Trigger Channel = " + timeDataRecordingSettings.TriggerChannel);
                            Console.WriteLine("Trigger Level  = " + timeDataRecordingSettings.TriggerLevel + " %");
                        }
                        Console.WriteLine("Recording Time = " + timeDataRecordingSettings.RecordingTime + " s");
                        Console.WriteLine();

                        // The active input numbers are joined with ", " for the progress line:
                        // inputs 1, 3 and 4 give "1, 3, 4".
                        activeInputsString = "";
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            if (activeInputsString == "")
                            {
                                activeInputsString = activeInputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeInputsString += ", " + activeInputs.ElementAt(i).Key;
                            }
                        }

                        if (activeInputs.Count == 0)
                        {
                            Console.WriteLine("At least one input must be active. Operation canceled.");
                        }
                        else
                        {
                            Console.WriteLine("Time data recording running on input channels " + activeInputsString + ":");
                            // recording is set to true before TimeDataRecording runs with the
                            // loaded recording settings.
                            recording = true;
                            TimeDataRecording(timeDataRecordingSettings);
                            Console.WriteLine("Time data recording finished.");
                            Console.WriteLine();
                        }
                        break;
                    }

                // Runs a random noise test: active inputs are measured while active Pink or White
                // outputs are driven. All input and output names must be unique across both lists
                // before anything runs.
                case "Random_Noise_Test":
                    {
                        List<string> names = new List<string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (names.Contains(InputChannels[i].Name) == false)
                            {
                                names.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        activeInputs = new Dictionary<int, string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (InputChannels[i].IsActive == true)
                            {
                                activeInputs.Add(i + 1, InputChannels[i].Name);
                            }
                        }

                        // The same names list keeps growing across outputs, so an output named
                        // like any input also ends the run.
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            if (names.Contains(OutputChannels[i].Name) == false)
                            {
                                names.Add(OutputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two (input and/or output) channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        activeOutputs = new Dictionary<int, string>();
                        // Only active outputs whose signal type is Pink or White take part; other
                        // active outputs are ignored by this test.
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            if ((OutputChannels[i].IsActive == true) && ((OutputChannels[i].SignalType == GeneratorSignalType.Pink) || (OutputChannels[i].SignalType == GeneratorSignalType.White)))
                            {
                                // A filtered noise output needs its high-pass cut-off below its
                                // low-pass cut-off: HiPassFrequency 20 with LoPassFrequency 20000
                                // passes, while 1000 with 1000 cancels the run. Unfiltered outputs
                                // skip this test.
                                if (OutputChannels[i].Random.IsFiltered && (OutputChannels[i].Random.HiPassFrequency >= OutputChannels[i].Random.LoPassFrequency))
                                {
                                    Console.WriteLine("At least one active output, with its signal type set to a filtered Pink or White has its high-pass filter frequency higher than its low-pass filter frequency. Operation canceled.");
                                    Console.WriteLine();
                                    if (applicationSettings.PressEnter == true)
                                    {
                                        Console.WriteLine("Press Enter to exit...");
                                        Console.ReadLine();
                                    }
                                    return;
                                }
                                activeOutputs.Add(i + 1, OutputChannels[i].Name);
                            }
                        }

                        // Both an active input and a qualifying active output are required; each
                        // missing side ends the run with its own message.
                        if (activeInputs.Count == 0)
                        {
                            Console.WriteLine("At least one input must be active. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                        if (activeOutputs.Count == 0)
                        {
                            Console.WriteLine("At least one output must be active, with its signal type set to Pink or White. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        // Outputs take the first ids and inputs follow. With output 2 and inputs 1
                        // and 3 active, the ids are 0 for output 2, 1 for input 1 and 2 for input
                        // 3; the cross channels below refer to these ids.
                        activeChannels = new List<ActiveChannel>();
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i, "output", activeOutputs.ElementAt(i).Key, activeOutputs[activeOutputs.ElementAt(i).Key]));
                        }
                        int outputs = activeChannels.Count;
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i + outputs, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                        }

                        try
                        {
                            ForceSampleRate();
                        }
                        catch
                        {
                            Console.WriteLine("No device connected to this computer.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        Console.WriteLine("Random noise test settings:");
                        Console.WriteLine("Measurement Mode = " + randomNoiseTestSettings.MeasurementModeType);
                        // A non-zero engine SettlingTime is shown as extra seconds added to the
                        // duration.
                        if (applicationSettings.SettlingTime == 0)
                        {
                            Console.WriteLine("Duration = " + randomNoiseTestSettings.Duration + " s");
                        }
                        else
                        {
                            Console.WriteLine("Duration = " + randomNoiseTestSettings.Duration + " s (+ " + applicationSettings.SettlingTime + " s for settling time)");
                        }
                        Console.WriteLine("Filename = " + randomNoiseTestSettings.Filename);
                        Console.WriteLine("Result file format = " + randomNoiseTestSettings.ResultFileFormatType.ToString());
                        Console.WriteLine("Measure and remove latencies = " + randomNoiseTestSettings.MeasureAndRemoveExtraLatency);
                        Console.WriteLine("Apply EQ = " + randomNoiseTestSettings.ApplyEqualization);

                        // All three analysis settings and the embedded recording settings take
                        // their averaging or recording time from the test Duration, so one
                        // duration governs every mode.
                        randomNoiseTestSettings.AnalysisFFTSettings.AveragingTime = randomNoiseTestSettings.Duration;
                        randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = randomNoiseTestSettings.Duration;
                        randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime = randomNoiseTestSettings.Duration;
                        randomNoiseTestSettings.TimeDataRecordingSettings.RecordingTime = randomNoiseTestSettings.Duration;

                        // Only the analysis settings of the chosen measurement mode are printed:
                        // the FFT settings for Spectra, PhaseAssignedSpectra and FRF, otherwise
                        // the CPB synthesis or CPB settings.
                        switch (randomNoiseTestSettings.MeasurementModeType)
                        {
                            case MeasurementModeTypes.Spectra:
                            case MeasurementModeTypes.PhaseAssignedSpectra:
                            case MeasurementModeTypes.FRF:
                                {
                                    Console.WriteLine("Sampling Frequency = " + randomNoiseTestSettings.AnalysisFFTSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Frequency Lines = " + randomNoiseTestSettings.AnalysisFFTSettings.FrequencyLines);
                                    Console.WriteLine("Frequency Resolution = " + randomNoiseTestSettings.AnalysisFFTSettings.FrequencyResolution + " Hz");
                                    Console.WriteLine("Block Size = " + randomNoiseTestSettings.AnalysisFFTSettings.BlockSize);
                                    Console.WriteLine("Averaging Type = " + randomNoiseTestSettings.AnalysisFFTSettings.AveragingType);
                                    // Linear and MaxHold averaging print Averages and
                                    // AveragingTime; Exponential prints ExpAverages and
                                    // ExpAveragingTime instead.
                                    switch (randomNoiseTestSettings.AnalysisFFTSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                        case SignalProcessing.Library.AveragingTypes.MaxHold:
                                            {
                                                Console.WriteLine("Averages = " + randomNoiseTestSettings.AnalysisFFTSettings.Averages);
                                                Console.WriteLine("Averaging Time = " + randomNoiseTestSettings.AnalysisFFTSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averages = " + randomNoiseTestSettings.AnalysisFFTSettings.ExpAverages);
                                                Console.WriteLine("Averaging Time = " + randomNoiseTestSettings.AnalysisFFTSettings.ExpAveragingTime + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Overlap = " + randomNoiseTestSettings.AnalysisFFTSettings.Overlap);
                                    Console.WriteLine("Reference(s) Weighting Window = " + randomNoiseTestSettings.AnalysisFFTSettings.ReferenceWeightingType);
                                    Console.WriteLine("Response(s) Weighting Window = " + randomNoiseTestSettings.AnalysisFFTSettings.ResponseWeightingType);
                                    // The FRF estimator matters only for the FRF mode, so it is
                                    // printed only there.
                                    if (randomNoiseTestSettings.MeasurementModeType == MeasurementModeTypes.FRF)
                                    {
                                        Console.WriteLine("FRF Estimator = " + randomNoiseTestSettings.AnalysisFFTSettings.FRFEstimator);
                                    }
                                    break;
                                }
                            case MeasurementModeTypes.CPBSynthesis:
                                {
                                    Console.WriteLine("Sampling Frequency = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Frequency Lines = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.FrequencyLines);
                                    Console.WriteLine("Frequency Resolution = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.FrequencyResolution + " Hz");
                                    Console.WriteLine("Block Size = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                                    Console.WriteLine("Averaging Type = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingType);
                                    switch (randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                        case SignalProcessing.Library.AveragingTypes.MaxHold:
                                            {
                                                Console.WriteLine("Averages = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Averages);
                                                Console.WriteLine("Averaging Time = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averages = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.ExpAverages);
                                                Console.WriteLine("Averaging Time = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.ExpAveragingTime + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Overlap = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                                    Console.WriteLine("Weighting Window = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.WeightingType);
                                    Console.WriteLine("Acoustic Weighting = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType);
                                    break;
                                }
                            // CPB analysis prints its bandwidth type and frequency limits; for
                            // exponential averaging Tau is printed as well.
                            case MeasurementModeTypes.CPB:
                                {
                                    Console.WriteLine("Sampling Frequency = " + randomNoiseTestSettings.AnalysisCPBSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Bandwidth Type = " + randomNoiseTestSettings.AnalysisCPBSettings.BandwidthType);
                                    Console.WriteLine("Low Frequency = " + randomNoiseTestSettings.AnalysisCPBSettings.LowFrequency + " Hz");
                                    Console.WriteLine("High Frequency = " + randomNoiseTestSettings.AnalysisCPBSettings.HighFrequency + " Hz");
                                    Console.WriteLine("Averaging Type = " + randomNoiseTestSettings.AnalysisCPBSettings.AveragingType);
                                    switch (randomNoiseTestSettings.AnalysisCPBSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                            {
                                                Console.WriteLine("Averaging Time = " + randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averaging Time = " + randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                                Console.WriteLine("Tau = " + randomNoiseTestSettings.AnalysisCPBSettings.Tau + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Acoustic Weighting = " + randomNoiseTestSettings.AnalysisCPBSettings.AcousticWeightingType);
                                    Console.WriteLine("Skip Filters Settling Data = " + randomNoiseTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData);
                                    break;
                                }
                        }

                        // When the test also records time data, the embedded recording settings
                        // are printed.
                        if (randomNoiseTestSettings.Recording == true)
                        {
                            Console.WriteLine();
                            Console.WriteLine("Time data recording settings:");
                            Console.WriteLine("Filename = " + randomNoiseTestSettings.TimeDataRecordingSettings.Filename);
                            Console.WriteLine("Recording File Format = " + randomNoiseTestSettings.TimeDataRecordingSettings.RecordingFileFormatType);
                            Console.WriteLine("Auto Increment Filename = " + randomNoiseTestSettings.TimeDataRecordingSettings.AutoIncrementFilename);
                            // The embedded recording is forced to free run before printing, so the
                            // trigger channel and level lines just below are not printed in this
                            // path.
                            randomNoiseTestSettings.TimeDataRecordingSettings.TriggerType = TriggerTypes.FreeRun;
                            Console.WriteLine("Trigger = " + randomNoiseTestSettings.TimeDataRecordingSettings.TriggerType);
                            if (randomNoiseTestSettings.TimeDataRecordingSettings.TriggerType == TriggerTypes.InputChannel)
                            {
                                Console.WriteLine("Trigger Channel = " + randomNoiseTestSettings.TimeDataRecordingSettings.TriggerChannel);
                                Console.WriteLine("Trigger Level  = " + randomNoiseTestSettings.TimeDataRecordingSettings.TriggerLevel + " %");
                            }
                            Console.WriteLine("Recording Time = " + randomNoiseTestSettings.TimeDataRecordingSettings.RecordingTime + " s");
                        }
                        Console.WriteLine();

                        // The input and output number lists are joined with ", " for the progress
                        // line, the same way as in Time_Data_Recording.
                        activeInputsString = "";
                        activeOutputsString = "";
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            if (activeInputsString == "")
                            {
                                activeInputsString = activeInputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeInputsString += ", " + activeInputs.ElementAt(i).Key;
                            }
                        }
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            if (activeOutputsString == "")
                            {
                                activeOutputsString = activeOutputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeOutputsString += ", " + activeOutputs.ElementAt(i).Key;
                            }
                        }

                        // FRF and PhaseAssignedSpectra need response/reference pairs. Each active
                        // channel whose ReferenceChannelName names another active channel yields a
                        // cross channel; names that are empty, only spaces, "None" or not among
                        // the active channels yield none.
                        if ((randomNoiseTestSettings.MeasurementModeType == MeasurementModeTypes.FRF) || (randomNoiseTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra))
                        {
                            crossChannels = new List<CrossChannel>();
                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                switch (activeChannels[i].ChannelType)
                                {
                                    case "input":
                                        {
                                            // The input is found by its Number property, compared
                                            // with the 1-based position stored in the active
                                            // channel.
                                            InputChannel inchan = InputChannels.Find(x => x.Number == activeChannels[i].ChannelNumber);
                                            // The blank and "None" tests ignore surrounding
                                            // spaces, but the lookups below compare the untrimmed
                                            // name.
                                            if ((inchan.ReferenceChannelName != null) &&
                                                (inchan.ReferenceChannelName.Trim(' ') != "") &&
                                                (inchan.ReferenceChannelName.Trim(' ') != "None"))
                                            {
                                                // Only an active reference counts; a reference to an
                                                // inactive or non-qualifying channel is skipped
                                                // without a message.
                                                if (activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        OutputChannel outchan = OutputChannels.Find(x => x.Name == inchan.ReferenceChannelName);
                                                        // A pair is added only if no cross channel already
                                                        // has the same response id and reference id, so a
                                                        // channel pair appears once.
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == inchan.Number && y.ChannelType == "input").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == inchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            // Units are the channel units without their prefix
                                                            // or suffix: an input in "mV/Pa" referenced to an
                                                            // output in "Pa/V" gives a pair with response unit
                                                            // "Pa" and reference unit "Pa", with ids taken from
                                                            // activeChannels.
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, outchan.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // When the reference is another active input, its
                                                        // unit is taken from that input with "mV/" removed.
                                                        InputChannel inchan2 = InputChannels.Find(x => x.Name == inchan.ReferenceChannelName);
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == inchan.Number && y.ChannelType == "input").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == inchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, inchan2.SensitivityUnit.Replace("mV/", "")));
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    case "output":
                                        {
                                            // Outputs are found the same way, by Number against
                                            // the active channel's 1-based position.
                                            OutputChannel outchan = OutputChannels.Find(x => x.Number == activeChannels[i].ChannelNumber);
                                            if ((outchan.ReferenceChannelName != null) &&
                                                (outchan.ReferenceChannelName.Trim(' ') != "") &&
                                                (outchan.ReferenceChannelName.Trim(' ') != "None"))
                                            {
                                                if (activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName) != null)
                                                {
                                                    // An output may take another active output as
                                                    // reference, and the pair uses both outputs' units
                                                    // without "/V".
                                                    if (activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == outchan.Number && y.ChannelType == "output").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == outchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            OutputChannel outchan2 = OutputChannels.Find(x => x.Name == outchan.ReferenceChannelName);
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, outchan.SensitivityUnit.Replace("/V", ""), activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName).Id, outchan.ReferenceChannelName, outchan2.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An output whose reference is an active input gets
                                                        // no pair, and its ReferenceChannelName is set to
                                                        // "None" in memory.
                                                        outchan.ReferenceChannelName = "None";
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                }
                            }

                            // With no pair at all the test is canceled with a message and nothing
                            // is run or saved.
                            if (crossChannels.Count == 0)
                            {
                                Console.WriteLine("At least one reference channel name must be defined. The selected reference channel (input or output) must be active.");
                                Console.WriteLine("If this is an output channel, be sure that its signal type is set to Pink or White. Operation canceled.");
                            }
                            else
                            {
                                Console.WriteLine("Cross-spectra used for FRFs or phase assigned spectra calculation will be: ");
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    Console.WriteLine(crossChannels[i].RespChannelName + " / " + crossChannels[i].RefChannelName);
                                }
                                Console.WriteLine("");

                                Console.WriteLine("Random noise test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                                recording = true;
                                // RandomNoiseTest runs with the settings prepared above, and Input
                                // Channels.xml is written afterwards with the in-memory input
                                // list.
                                RandomNoiseTest(randomNoiseTestSettings);

                                XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                                using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                {
                                    xml.Serialize(writer, InputChannels);
                                }

                                Console.WriteLine("Random noise test finished.");
                                Console.WriteLine();
                            }
                        }
                        else
                        {
                            // Spectra, CPB and CPBSynthesis modes do not use cross channels and
                            // run directly.
                            Console.WriteLine("Random noise test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                            recording = true;
                            RandomNoiseTest(randomNoiseTestSettings);

                            XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                            using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                            {
                                xml.Serialize(writer, InputChannels);
                            }

                            Console.WriteLine("Random noise test finished.");
                            Console.WriteLine();
                        }
                        break;
                    }

                // Runs a swept sine test with the same checks and setup as the random noise test,
                // except that qualifying outputs must be active and set to Sweep, with no filter
                // check.
                case "Swept_Sine_Test":
                    {
                        // Input names must be unique; the run ends at the first repeated name.
                        List<string> names = new List<string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (names.Contains(InputChannels[i].Name) == false)
                            {
                                names.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        activeInputs = new Dictionary<int, string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (InputChannels[i].IsActive == true)
                            {
                                activeInputs.Add(i + 1, InputChannels[i].Name);
                            }
                        }

                        // Output names join the same list, so they must differ from each other and
                        // from every input name.
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            if (names.Contains(OutputChannels[i].Name) == false)
                            {
                                names.Add(OutputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two (input and/or output) channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        activeOutputs = new Dictionary<int, string>();
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            // Only active Sweep outputs are used; other active outputs are ignored
                            // by this test.
                            if ((OutputChannels[i].IsActive == true) && (OutputChannels[i].SignalType == GeneratorSignalType.Sweep))
                            {
                                activeOutputs.Add(i + 1, OutputChannels[i].Name);
                            }
                        }

                        // An active input and an active Sweep output are both required.
                        if (activeInputs.Count == 0)
                        {
                            Console.WriteLine("At least one input must be active. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                        if (activeOutputs.Count == 0)
                        {
                            Console.WriteLine("At least one output must be active, with its signal type set to Sweep. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        // Output ids come first, then input ids continue from the output count, so
                        // with one output and two inputs the ids are 0, 1 and 2.
                        activeChannels = new List<ActiveChannel>();
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i, "output", activeOutputs.ElementAt(i).Key, activeOutputs[activeOutputs.ElementAt(i).Key]));
                        }
                        int outputs = activeChannels.Count;
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i + outputs, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                        }

                        // Any exception while forcing the sample rate ends the run with the
                        // no-device message.
                        try
                        {
                            ForceSampleRate();
                        }
                        catch
                        {
                            Console.WriteLine("No device connected to this computer.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        Console.WriteLine("Swept sine test settings:");
                        Console.WriteLine("Measurement Mode = " + sweptSineTestSettings.MeasurementModeType);
                        // The settling time, when not zero, is shown as added to the duration.
                        if (applicationSettings.SettlingTime == 0)
                        {
                            Console.WriteLine("Duration = " + sweptSineTestSettings.Duration + " s");
                        }
                        else
                        {
                            Console.WriteLine("Duration = " + sweptSineTestSettings.Duration + " s (+ " + applicationSettings.SettlingTime + " s for settling time)");
                        }
                        Console.WriteLine("Filename = " + sweptSineTestSettings.Filename);
                        Console.WriteLine("Result file format = " + sweptSineTestSettings.ResultFileFormatType.ToString());
                        Console.WriteLine("Measure and remove latencies = " + sweptSineTestSettings.MeasureAndRemoveExtraLatency);
                        Console.WriteLine("Apply EQ = " + sweptSineTestSettings.ApplyEqualization);

                        // Every analysis averaging time and the embedded recording time are set to
                        // the test Duration before printing.
                        sweptSineTestSettings.AnalysisFFTSettings.AveragingTime = sweptSineTestSettings.Duration;
                        sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = sweptSineTestSettings.Duration;
                        sweptSineTestSettings.AnalysisCPBSettings.AveragingTime = sweptSineTestSettings.Duration;
                        sweptSineTestSettings.TimeDataRecordingSettings.RecordingTime = sweptSineTestSettings.Duration;

                        // The printed analysis block depends on the measurement mode, as in the
                        // random noise test.
                        switch (sweptSineTestSettings.MeasurementModeType)
                        {
                            case MeasurementModeTypes.Spectra:
                            case MeasurementModeTypes.PhaseAssignedSpectra:
                            case MeasurementModeTypes.FRF:
                                {
                                    Console.WriteLine("Sampling Frequency = " + sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Frequency Lines = " + sweptSineTestSettings.AnalysisFFTSettings.FrequencyLines);
                                    Console.WriteLine("Frequency Resolution = " + sweptSineTestSettings.AnalysisFFTSettings.FrequencyResolution + " Hz");
                                    Console.WriteLine("Block Size = " + sweptSineTestSettings.AnalysisFFTSettings.BlockSize);
                                    Console.WriteLine("Averaging Type = " + sweptSineTestSettings.AnalysisFFTSettings.AveragingType);
                                    // Linear and MaxHold print the linear averaging values;
                                    // Exponential prints ExpAverages and ExpAveragingTime.
                                    switch (sweptSineTestSettings.AnalysisFFTSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                        case SignalProcessing.Library.AveragingTypes.MaxHold:
                                            {
                                                Console.WriteLine("Averages = " + sweptSineTestSettings.AnalysisFFTSettings.Averages);
                                                Console.WriteLine("Averaging Time = " + sweptSineTestSettings.AnalysisFFTSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averages = " + sweptSineTestSettings.AnalysisFFTSettings.ExpAverages);
                                                Console.WriteLine("Averaging Time = " + sweptSineTestSettings.AnalysisFFTSettings.ExpAveragingTime + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Overlap = " + sweptSineTestSettings.AnalysisFFTSettings.Overlap);
                                    Console.WriteLine("Reference(s) Weighting Window = " + sweptSineTestSettings.AnalysisFFTSettings.ReferenceWeightingType);
                                    Console.WriteLine("Response(s) Weighting Window = " + sweptSineTestSettings.AnalysisFFTSettings.ResponseWeightingType);
                                    if (sweptSineTestSettings.MeasurementModeType == MeasurementModeTypes.FRF)
                                    {
                                        Console.WriteLine("FRF Estimator = " + sweptSineTestSettings.AnalysisFFTSettings.FRFEstimator);
                                    }
                                    break;
                                }
                            case MeasurementModeTypes.CPBSynthesis:
                                {
                                    Console.WriteLine("Sampling Frequency = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Frequency Lines = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.FrequencyLines);
                                    Console.WriteLine("Frequency Resolution = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.FrequencyResolution + " Hz");
                                    Console.WriteLine("Block Size = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                                    Console.WriteLine("Averaging Type = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingType);
                                    switch (sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                        case SignalProcessing.Library.AveragingTypes.MaxHold:
                                            {
                                                Console.WriteLine("Averages = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.Averages);
                                                Console.WriteLine("Averaging Time = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averages = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.ExpAverages);
                                                Console.WriteLine("Averaging Time = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.ExpAveragingTime + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Overlap = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                                    Console.WriteLine("Weighting Window = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.WeightingType);
                                    Console.WriteLine("Acoustic Weighting = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType);
                                    break;
                                }
                            case MeasurementModeTypes.CPB:
                                {
                                    Console.WriteLine("Sampling Frequency = " + sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Bandwidth Type = " + sweptSineTestSettings.AnalysisCPBSettings.BandwidthType);
                                    Console.WriteLine("Low Frequency = " + sweptSineTestSettings.AnalysisCPBSettings.LowFrequency + " Hz");
                                    Console.WriteLine("High Frequency = " + sweptSineTestSettings.AnalysisCPBSettings.HighFrequency + " Hz");
                                    Console.WriteLine("Averaging Type = " + sweptSineTestSettings.AnalysisCPBSettings.AveragingType);
                                    // For CPB, Exponential averaging also prints Tau; there is no
                                    // MaxHold case in this switch.
                                    switch (sweptSineTestSettings.AnalysisCPBSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                            {
                                                Console.WriteLine("Averaging Time = " + sweptSineTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averaging Time = " + sweptSineTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                                Console.WriteLine("Tau = " + sweptSineTestSettings.AnalysisCPBSettings.Tau + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Acoustic Weighting = " + sweptSineTestSettings.AnalysisCPBSettings.AcousticWeightingType);
                                    Console.WriteLine("Skip Filters Settling Data = " + sweptSineTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData);
                                    break;
                                }
                        }

                        // The embedded recording settings are printed only when Recording is
                        // enabled.
                        if (sweptSineTestSettings.Recording == true)
                        {
                            Console.WriteLine();
                            Console.WriteLine("Time data recording settings:");
                            Console.WriteLine("Filename = " + sweptSineTestSettings.TimeDataRecordingSettings.Filename);
                            Console.WriteLine("Recording File Format = " + sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType);
                            Console.WriteLine("Auto Increment Filename = " + sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename);
                            // The embedded recording trigger is forced to FreeRun, so the
                            // trigger-channel lines below are not printed here.
                            sweptSineTestSettings.TimeDataRecordingSettings.TriggerType = TriggerTypes.FreeRun;
                            Console.WriteLine("Trigger = " + sweptSineTestSettings.TimeDataRecordingSettings.TriggerType);
                            if (sweptSineTestSettings.TimeDataRecordingSettings.TriggerType == TriggerTypes.InputChannel)
                            {
                                Console.WriteLine("Trigger Channel = " + sweptSineTestSettings.TimeDataRecordingSettings.TriggerChannel);
                                Console.WriteLine("Trigger Level  = " + sweptSineTestSettings.TimeDataRecordingSettings.TriggerLevel + " %");
                            }
                            Console.WriteLine("Recording Time = " + sweptSineTestSettings.TimeDataRecordingSettings.RecordingTime + " s");
                        }
                        Console.WriteLine();

                        // Input and output numbers are joined with ", " for the progress message.
                        activeInputsString = "";
                        activeOutputsString = "";
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            if (activeInputsString == "")
                            {
                                activeInputsString = activeInputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeInputsString += ", " + activeInputs.ElementAt(i).Key;
                            }
                        }
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            if (activeOutputsString == "")
                            {
                                activeOutputsString = activeOutputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeOutputsString += ", " + activeOutputs.ElementAt(i).Key;
                            }
                        }

                        // Cross channels are built the same way as for the random noise test, from
                        // each active channel's ReferenceChannelName.
                        if ((sweptSineTestSettings.MeasurementModeType == MeasurementModeTypes.FRF) || (sweptSineTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra))
                        {
                            crossChannels = new List<CrossChannel>();
                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                switch (activeChannels[i].ChannelType)
                                {
                                    case "input":
                                        {
                                            // The input is located by Number against the 1-based
                                            // channel position held in activeChannels.
                                            InputChannel inchan = InputChannels.Find(x => x.Number == activeChannels[i].ChannelNumber);
                                            if ((inchan.ReferenceChannelName != null) &&
                                                (inchan.ReferenceChannelName.Trim(' ') != "") &&
                                                (inchan.ReferenceChannelName.Trim(' ') != "None"))
                                            {
                                                // Only a reference that is among the active channels
                                                // gives a pair.
                                                if (activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        OutputChannel outchan = OutputChannels.Find(x => x.Name == inchan.ReferenceChannelName);
                                                        // A response/reference id pair already present is
                                                        // not added twice.
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == inchan.Number && y.ChannelType == "input").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == inchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, outchan.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        InputChannel inchan2 = InputChannels.Find(x => x.Name == inchan.ReferenceChannelName);
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == inchan.Number && y.ChannelType == "input").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == inchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, inchan2.SensitivityUnit.Replace("mV/", "")));
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    case "output":
                                        {
                                            // Outputs may only reference active outputs; an active
                                            // input as reference turns the name into "None" in
                                            // memory.
                                            OutputChannel outchan = OutputChannels.Find(x => x.Number == activeChannels[i].ChannelNumber);
                                            if ((outchan.ReferenceChannelName != null) &&
                                                (outchan.ReferenceChannelName.Trim(' ') != "") &&
                                                (outchan.ReferenceChannelName.Trim(' ') != "None"))
                                            {
                                                if (activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == outchan.Number && y.ChannelType == "output").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == outchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            OutputChannel outchan2 = OutputChannels.Find(x => x.Name == outchan.ReferenceChannelName);
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, outchan.SensitivityUnit.Replace("/V", ""), activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName).Id, outchan.ReferenceChannelName, outchan2.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        outchan.ReferenceChannelName = "None";
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                }
                            }

                            // Without any pair the test is canceled and nothing is saved.
                            if (crossChannels.Count == 0)
                            {
                                Console.WriteLine("At least one reference channel name must be defined. The selected reference channel (input or output) must be active.");
                                Console.WriteLine("If this is an output channel, be sure that its signal type is set to Sweep. Operation canceled.");
                            }
                            else
                            {
                                Console.WriteLine("Cross-spectra used for FRFs or phase assigned spectra calculation will be: ");
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    Console.WriteLine(crossChannels[i].RespChannelName + " / " + crossChannels[i].RefChannelName);
                                }
                                Console.WriteLine("");

                                Console.WriteLine("Swept sine test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                                recording = true;
                                // SweptSineTest runs with the prepared settings; the input channel
                                // list is saved afterwards.
                                SweptSineTest(sweptSineTestSettings);

                                XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                                using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                {
                                    xml.Serialize(writer, InputChannels);
                                }

                                Console.WriteLine("Swept sine test finished.");
                                Console.WriteLine();
                            }
                        }
                        else
                        {
                            // Modes other than FRF and PhaseAssignedSpectra run without building
                            // cross channels.
                            Console.WriteLine("Swept sine test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                            recording = true;
                            SweptSineTest(sweptSineTestSettings);

                            XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                            using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                            {
                                xml.Serialize(writer, InputChannels);
                            }

                            Console.WriteLine("Swept sine test finished.");
                            Console.WriteLine();
                        }
                        break;
                    }

                // Runs a waveform streaming test. Qualifying outputs must be active, set to
                // WaveformStreaming and point to readable 96000 Hz WAV files, and the test
                // duration becomes the length of the shortest of those files.
                case "Waveform_Streaming_Test":
                    {
                        // The name check runs over inputs and then outputs, exactly as in the
                        // other tests.
                        List<string> names = new List<string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (names.Contains(InputChannels[i].Name) == false)
                            {
                                names.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        activeInputs = new Dictionary<int, string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (InputChannels[i].IsActive == true)
                            {
                                activeInputs.Add(i + 1, InputChannels[i].Name);
                            }
                        }

                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            if (names.Contains(OutputChannels[i].Name) == false)
                            {
                                names.Add(OutputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two (input and/or output) channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        activeOutputs = new Dictionary<int, string>();
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            // Only active WaveformStreaming outputs are used.
                            if ((OutputChannels[i].IsActive == true) && (OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming))
                            {
                                activeOutputs.Add(i + 1, OutputChannels[i].Name);
                            }
                        }

                        if (activeInputs.Count == 0)
                        {
                            Console.WriteLine("At least one input must be active. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                        if (activeOutputs.Count == 0)
                        {
                            Console.WriteLine("At least one output must be active, with its signal type set to WaveformStreaming. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        // Ids: outputs from 0, then inputs continuing from the number of outputs.
                        activeChannels = new List<ActiveChannel>();
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i, "output", activeOutputs.ElementAt(i).Key, activeOutputs[activeOutputs.ElementAt(i).Key]));
                        }
                        int outputs = activeChannels.Count;
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i + outputs, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                        }

                        try
                        {
                            ForceSampleRate();
                        }
                        catch
                        {
                            Console.WriteLine("No device connected to this computer.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        // duration 0 means no file has been measured yet, so the first file sets
                        // it and each later file can only lower it.
                        double duration = 0;
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            // The dictionary key is the 1-based output position, so Key - 1
                            // indexes OutputChannels.
                            string filename = OutputChannels[activeOutputs.ElementAt(i).Key - 1].WaveformStreaming.Filename;
                            FileInfo fi = new FileInfo(filename);
                            if (fi.Exists == true)
                            {
                                // Only ".wav" or ".WAV" is accepted; other extensions end the run.
                                if ((fi.Extension == ".wav") || (fi.Extension == ".WAV"))
                                {
                                    try
                                    {
                                        WaveFileReader wr = new WaveFileReader(filename);
                                        // Each streamed file must be sampled at 96000 Hz; the
                                        // first one that is not ends the run.
                                        if (wr.WaveFormat.SampleRate != 96000)
                                        {
                                            Console.WriteLine(filename + ", associated with " + activeOutputs.ElementAt(i).Value + ", must be sampled at 96 kHz.");
                                            Console.WriteLine();
                                            if (applicationSettings.PressEnter == true)
                                            {
                                                Console.WriteLine("Press Enter to exit...");
                                                Console.ReadLine();
                                            }
                                            return;
                                        }
                                        if (duration == 0)
                                        {
                                            // Length in seconds is SampleCount divided by the
                                            // sample rate: 960000 samples at 96000 Hz give 10 s.
                                            // With files of 10 s and 5 s the duration becomes 5 s.
                                            // A zero-length file leaves duration at 0, so the next
                                            // file's length replaces it.
                                            duration = (double)wr.SampleCount / (double)wr.WaveFormat.SampleRate;
                                        }
                                        else
                                        {
                                            duration = Math.Min(duration, (double)wr.SampleCount / (double)wr.WaveFormat.SampleRate);
                                        }
                                        wr.Close();
                                        wr.Dispose();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception while opening or reading the header ends
                                        // the run with the file name, the output name and the
                                        // exception message.
                                        Console.WriteLine("Error with " + filename + ", associated with " + activeOutputs.ElementAt(i).Value + ": " + ex.Message + ".");
                                        Console.WriteLine();
                                        if (applicationSettings.PressEnter == true)
                                        {
                                            Console.WriteLine("Press Enter to exit...");
                                            Console.ReadLine();
                                        }
                                        return;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine(filename + ", associated with " + activeOutputs.ElementAt(i).Value + ", must be a WAV file.");
                                    Console.WriteLine();
                                    if (applicationSettings.PressEnter == true)
                                    {
                                        Console.WriteLine("Press Enter to exit...");
                                        Console.ReadLine();
                                    }
                                    return;
                                }
                            }
                            else
                            {
                                Console.WriteLine(filename + ", associated with " + activeOutputs.ElementAt(i).Value + ", doesn't exist.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        Console.WriteLine("Waveform streaming test settings:");
                        Console.WriteLine("Measurement Mode = " + waveformStreamingTestSettings.MeasurementModeType);
                        // The configured Duration is not used here; the shortest file length is
                        // printed instead.
                        Console.WriteLine("Duration = " + duration + " s (adjusted to the shortest wave file defined)");
                        Console.WriteLine("Filename = " + waveformStreamingTestSettings.Filename);
                        Console.WriteLine("Result file format = " + waveformStreamingTestSettings.ResultFileFormatType.ToString());
                        Console.WriteLine("Measure and remove latencies = " + waveformStreamingTestSettings.MeasureAndRemoveExtraLatency);
                        Console.WriteLine("Apply EQ = " + waveformStreamingTestSettings.ApplyEqualization);

                        // The shortest file length becomes every analysis averaging time and the
                        // embedded recording time.
                        waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime = duration;
                        waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = duration;
                        waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime = duration;
                        waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingTime = duration;

                        // The analysis block printed depends on the measurement mode, with the
                        // same three groupings as the other tests.
                        switch (waveformStreamingTestSettings.MeasurementModeType)
                        {
                            case MeasurementModeTypes.Spectra:
                            case MeasurementModeTypes.PhaseAssignedSpectra:
                            case MeasurementModeTypes.FRF:
                                {
                                    Console.WriteLine("Sampling Frequency = " + waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Frequency Lines = " + waveformStreamingTestSettings.AnalysisFFTSettings.FrequencyLines);
                                    Console.WriteLine("Frequency Resolution = " + waveformStreamingTestSettings.AnalysisFFTSettings.FrequencyResolution + " Hz");
                                    Console.WriteLine("Block Size = " + waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize);
                                    Console.WriteLine("Averaging Type = " + waveformStreamingTestSettings.AnalysisFFTSettings.AveragingType);
                                    // Linear and MaxHold print the linear averaging values;
                                    // Exponential prints the exponential ones.
                                    switch (waveformStreamingTestSettings.AnalysisFFTSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                        case SignalProcessing.Library.AveragingTypes.MaxHold:
                                            {
                                                Console.WriteLine("Averages = " + waveformStreamingTestSettings.AnalysisFFTSettings.Averages);
                                                Console.WriteLine("Averaging Time = " + waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averages = " + waveformStreamingTestSettings.AnalysisFFTSettings.ExpAverages);
                                                Console.WriteLine("Averaging Time = " + waveformStreamingTestSettings.AnalysisFFTSettings.ExpAveragingTime + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Overlap = " + waveformStreamingTestSettings.AnalysisFFTSettings.Overlap);
                                    Console.WriteLine("Reference(s) Weighting Window = " + waveformStreamingTestSettings.AnalysisFFTSettings.ReferenceWeightingType);
                                    Console.WriteLine("Response(s) Weighting Window = " + waveformStreamingTestSettings.AnalysisFFTSettings.ResponseWeightingType);
                                    if (waveformStreamingTestSettings.MeasurementModeType == MeasurementModeTypes.FRF)
                                    {
                                        Console.WriteLine("FRF Estimator = " + waveformStreamingTestSettings.AnalysisFFTSettings.FRFEstimator);
                                    }
                                    break;
                                }
                            case MeasurementModeTypes.CPBSynthesis:
                                {
                                    Console.WriteLine("Sampling Frequency = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Frequency Lines = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.FrequencyLines);
                                    Console.WriteLine("Frequency Resolution = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.FrequencyResolution + " Hz");
                                    Console.WriteLine("Block Size = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                                    Console.WriteLine("Averaging Type = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingType);
                                    switch (waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                        case SignalProcessing.Library.AveragingTypes.MaxHold:
                                            {
                                                Console.WriteLine("Averages = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Averages);
                                                Console.WriteLine("Averaging Time = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averages = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.ExpAverages);
                                                Console.WriteLine("Averaging Time = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.ExpAveragingTime + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Overlap = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                                    Console.WriteLine("Weighting Window = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.WeightingType);
                                    Console.WriteLine("Acoustic Weighting = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType);
                                    break;
                                }
                            case MeasurementModeTypes.CPB:
                                {
                                    Console.WriteLine("Sampling Frequency = " + waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency + " Hz");
                                    Console.WriteLine("Bandwidth Type = " + waveformStreamingTestSettings.AnalysisCPBSettings.BandwidthType);
                                    Console.WriteLine("Low Frequency = " + waveformStreamingTestSettings.AnalysisCPBSettings.LowFrequency + " Hz");
                                    Console.WriteLine("High Frequency = " + waveformStreamingTestSettings.AnalysisCPBSettings.HighFrequency + " Hz");
                                    Console.WriteLine("Averaging Type = " + waveformStreamingTestSettings.AnalysisCPBSettings.AveragingType);
                                    // CPB prints Tau only for exponential averaging.
                                    switch (waveformStreamingTestSettings.AnalysisCPBSettings.AveragingType)
                                    {
                                        case SignalProcessing.Library.AveragingTypes.Linear:
                                            {
                                                Console.WriteLine("Averaging Time = " + waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                                break;
                                            }
                                        case SignalProcessing.Library.AveragingTypes.Exponential:
                                            {
                                                Console.WriteLine("Averaging Time = " + waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                                Console.WriteLine("Tau = " + waveformStreamingTestSettings.AnalysisCPBSettings.Tau + " s");
                                                break;
                                            }
                                    }
                                    Console.WriteLine("Acoustic Weighting = " + waveformStreamingTestSettings.AnalysisCPBSettings.AcousticWeightingType);
                                    Console.WriteLine("Skip Filters Settling Data = " + waveformStreamingTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData);
                                    break;
                                }
                        }

                        // Recording settings are shown only when the test also records.
                        if (waveformStreamingTestSettings.Recording == true)
                        {
                            Console.WriteLine();
                            Console.WriteLine("Time data recording settings:");
                            Console.WriteLine("Filename = " + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename);
                            Console.WriteLine("Recording File Format = " + waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType);
                            Console.WriteLine("Auto Increment Filename = " + waveformStreamingTestSettings.TimeDataRecordingSettings.AutoIncrementFilename);
                            // The embedded recording trigger is forced to FreeRun before being
                            // printed.
                            waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerType = TriggerTypes.FreeRun;
                            Console.WriteLine("Trigger = " + waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerType);
                            if (waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerType == TriggerTypes.InputChannel)
                            {
                                Console.WriteLine("Trigger Channel = " + waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerChannel);
                                Console.WriteLine("Trigger Level  = " + waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerLevel + " %");
                            }
                            Console.WriteLine("Recording Time = " + waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingTime + " s");
                        }
                        Console.WriteLine();

                        // The active channel numbers are joined for the progress message.
                        activeInputsString = "";
                        activeOutputsString = "";
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            if (activeInputsString == "")
                            {
                                activeInputsString = activeInputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeInputsString += ", " + activeInputs.ElementAt(i).Key;
                            }
                        }
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            if (activeOutputsString == "")
                            {
                                activeOutputsString = activeOutputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeOutputsString += ", " + activeOutputs.ElementAt(i).Key;
                            }
                        }

                        // For FRF and PhaseAssignedSpectra, pairs come from each active channel's
                        // reference name, with duplicates skipped.
                        if ((waveformStreamingTestSettings.MeasurementModeType == MeasurementModeTypes.FRF) || (waveformStreamingTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra))
                        {
                            crossChannels = new List<CrossChannel>();
                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                switch (activeChannels[i].ChannelType)
                                {
                                    case "input":
                                        {
                                            // Inputs are matched by Number against the active
                                            // channel's 1-based position.
                                            InputChannel inchan = InputChannels.Find(x => x.Number == activeChannels[i].ChannelNumber);
                                            if ((inchan.ReferenceChannelName != null) &&
                                                (inchan.ReferenceChannelName.Trim(' ') != "") &&
                                                (inchan.ReferenceChannelName.Trim(' ') != "None"))
                                            {
                                                // References to channels that are not active produce
                                                // no pair.
                                                if (activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        OutputChannel outchan = OutputChannels.Find(x => x.Name == inchan.ReferenceChannelName);
                                                        // A pair with the same response and reference ids is
                                                        // added only once.
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == inchan.Number && y.ChannelType == "input").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == inchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, outchan.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        InputChannel inchan2 = InputChannels.Find(x => x.Name == inchan.ReferenceChannelName);
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == inchan.Number && y.ChannelType == "input").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == inchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, inchan2.SensitivityUnit.Replace("mV/", "")));
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    case "output":
                                        {
                                            // Outputs pair only with active output references; an
                                            // active input reference resets the name to "None" in
                                            // memory.
                                            OutputChannel outchan = OutputChannels.Find(x => x.Number == activeChannels[i].ChannelNumber);
                                            if ((outchan.ReferenceChannelName != null) &&
                                                (outchan.ReferenceChannelName.Trim(' ') != "") &&
                                                (outchan.ReferenceChannelName.Trim(' ') != "None"))
                                            {
                                                if (activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == outchan.Number && y.ChannelType == "output").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == outchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            OutputChannel outchan2 = OutputChannels.Find(x => x.Name == outchan.ReferenceChannelName);
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, outchan.SensitivityUnit.Replace("/V", ""), activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName).Id, outchan.ReferenceChannelName, outchan2.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        outchan.ReferenceChannelName = "None";
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                }
                            }

                            // With no pair, the test is canceled.
                            if (crossChannels.Count == 0)
                            {
                                Console.WriteLine("At least one reference channel name must be defined. The selected reference channel (input or output) must be active.");
                                Console.WriteLine("If this is an output channel, be sure that its signal type is set to WaveformStreaming. Operation canceled.");
                            }
                            else
                            {
                                Console.WriteLine("Cross-spectra used for FRFs or phase assigned spectra calculation will be: ");
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    Console.WriteLine(crossChannels[i].RespChannelName + " / " + crossChannels[i].RefChannelName);
                                }
                                Console.WriteLine("");

                                Console.WriteLine("Waveform streaming test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                                recording = true;
                                // WaveformStreamingTest runs, then the input channel list is
                                // written back.
                                WaveformStreamingTest(waveformStreamingTestSettings);

                                XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                                using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                {
                                    xml.Serialize(writer, InputChannels);
                                }

                                Console.WriteLine("Waveform streaming test finished.");
                                Console.WriteLine();
                            }
                        }
                        else
                        {
                            // Other modes run directly without cross channels.
                            Console.WriteLine("Waveform streaming test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                            recording = true;
                            WaveformStreamingTest(waveformStreamingTestSettings);

                            XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                            using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                            {
                                xml.Serialize(writer, InputChannels);
                            }

                            Console.WriteLine("Waveform streaming test finished.");
                            Console.WriteLine();
                        }
                        break;
                    }

                // Runs a step sine test. Qualifying outputs must be active and set to Step.
                // Besides the shared setup, THD and Rub & Buzz harmonic lists are built from the
                // distortion settings and passed to the runner.
                case "Step_Sine_Test":
                    {
                        // Input names are checked for repeats first.
                        List<string> names = new List<string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (names.Contains(InputChannels[i].Name) == false)
                            {
                                names.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        activeInputs = new Dictionary<int, string>();
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (InputChannels[i].IsActive == true)
                            {
                                activeInputs.Add(i + 1, InputChannels[i].Name);
                            }
                        }

                        // Output names must differ from each other and from all input names.
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            if (names.Contains(OutputChannels[i].Name) == false)
                            {
                                names.Add(OutputChannels[i].Name);
                            }
                            else
                            {
                                Console.WriteLine("At least two (input and/or output) channels have the same name. Please check and correct it before launching again the EA engine.");
                                Console.WriteLine();
                                if (applicationSettings.PressEnter == true)
                                {
                                    Console.WriteLine("Press Enter to exit...");
                                    Console.ReadLine();
                                }
                                return;
                            }
                        }

                        activeOutputs = new Dictionary<int, string>();
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            // Only active Step outputs take part.
                            if ((OutputChannels[i].IsActive == true) && (OutputChannels[i].SignalType == GeneratorSignalType.Step))
                            {
                                activeOutputs.Add(i + 1, OutputChannels[i].Name);
                            }
                        }

                        // Both sides must have at least one qualifying channel.
                        if (activeInputs.Count == 0)
                        {
                            Console.WriteLine("At least one input must be active. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }
                        if (activeOutputs.Count == 0)
                        {
                            Console.WriteLine("At least one output must be active, with its signal type set to Step. Operation canceled.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        // Outputs take ids from 0, inputs continue after them.
                        activeChannels = new List<ActiveChannel>();
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i, "output", activeOutputs.ElementAt(i).Key, activeOutputs[activeOutputs.ElementAt(i).Key]));
                        }
                        int outputs = activeChannels.Count;
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            activeChannels.Add(new ActiveChannel(i + outputs, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                        }

                        // A failure to force the sample rate ends the run.
                        try
                        {
                            ForceSampleRate();
                        }
                        catch
                        {
                            Console.WriteLine("No device connected to this computer.");
                            Console.WriteLine();
                            if (applicationSettings.PressEnter == true)
                            {
                                Console.WriteLine("Press Enter to exit...");
                                Console.ReadLine();
                            }
                            return;
                        }

                        Console.WriteLine("Step sine test settings:");
                        Console.WriteLine("Measurement Mode = " + stepSineTestSettings.MeasurementModeType);
                        // Step sine has no duration line; the settling time is printed only when
                        // it is not zero.
                        if (applicationSettings.SettlingTime != 0)
                        {
                            Console.WriteLine("Settling time = " + applicationSettings.SettlingTime + " s");
                        }
                        Console.WriteLine("Filename = " + stepSineTestSettings.Filename);
                        Console.WriteLine("Result file format = " + stepSineTestSettings.ResultFileFormatType.ToString());
                        Console.WriteLine("Measure and remove latencies = " + stepSineTestSettings.MeasureAndRemoveExtraLatency);
                        Console.WriteLine("Apply EQ = " + stepSineTestSettings.ApplyEqualization);

                        // Only the FRF mode prints an extra line, its FRF estimator; every other
                        // mode prints nothing more here.
                        switch (stepSineTestSettings.MeasurementModeType)
                        {
                            case MeasurementModeTypes.FRF:
                                {
                                    Console.WriteLine("FRF Estimator = " + stepSineTestSettings.FRFEstimator);
                                    break;
                                }
                            default:
                                {
                                    break;
                                }
                        }

                        // THD harmonics follow the same rules as in input calibration: 1 first,
                        // then each parsed value other than 1 and not above 10, so "2,3,12" gives
                        // 1, 2, 3.
                        List<double> harmonicsTHD = new List<double>();
                        if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD == true)
                        {
                            string str = stepSineTestSettings.DistortionAnalysisSettings.HarmonicsTHD;
                            string[] hs = str.Split(',');
                            harmonicsTHD.Add(1);
                            str = "1";
                            for (int i = 0; i < hs.Length; i++)
                            {
                                double hd = 0;
                                if (double.TryParse(hs[i], out hd) == true)
                                {
                                    if (hd != 1 && hd <= 10)
                                    {
                                        harmonicsTHD.Add(hd);
                                        str = str + ", " + harmonicsTHD[harmonicsTHD.Count - 1];
                                    }
                                }
                            }
                            Console.WriteLine("THD calculated with harmonics " + str);
                        }

                        // Rub & Buzz harmonics keep 1 first, then only parsed values from 10 to 20
                        // inclusive: "10,12,25,5" gives 1, 10, 12, since 25 is too high and 5 too
                        // low.
                        List<double> harmonicsRubBuzz = new List<double>();
                        if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz == true)
                        {
                            string str = stepSineTestSettings.DistortionAnalysisSettings.HarmonicsRubAndBuzz;
                            string[] hs = str.Split(',');
                            harmonicsRubBuzz.Add(1);
                            str = "1";
                            for (int i = 0; i < hs.Length; i++)
                            {
                                double hd = 0;
                                if (double.TryParse(hs[i], out hd) == true)
                                {
                                    // The hd != 1 test can never be false inside the 10 to 20
                                    // range; the range alone decides which values are kept.
                                    if (hd != 1 && hd >= 10 && hd <= 20)
                                    {
                                        harmonicsRubBuzz.Add(hd);
                                        str = str + ", " + harmonicsRubBuzz[harmonicsRubBuzz.Count - 1];
                                    }
                                }
                            }
                            Console.WriteLine("Rub & Buzz calculated with harmonics " + str);
                        }

                        Console.WriteLine();

                        // The active input and output numbers are joined with ", " for the
                        // progress line.
                        activeInputsString = "";
                        activeOutputsString = "";
                        for (int i = 0; i < activeInputs.Count; i++)
                        {
                            if (activeInputsString == "")
                            {
                                activeInputsString = activeInputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeInputsString += ", " + activeInputs.ElementAt(i).Key;
                            }
                        }
                        for (int i = 0; i < activeOutputs.Count; i++)
                        {
                            if (activeOutputsString == "")
                            {
                                activeOutputsString = activeOutputs.ElementAt(i).Key.ToString();
                            }
                            else
                            {
                                activeOutputsString += ", " + activeOutputs.ElementAt(i).Key;
                            }
                        }

                        // Cross channels are built from reference names for FRF and
                        // PhaseAssignedSpectra, as in the other tests.
                        if ((stepSineTestSettings.MeasurementModeType == MeasurementModeTypes.FRF) || (stepSineTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra))
                        {
                            crossChannels = new List<CrossChannel>();
                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                switch (activeChannels[i].ChannelType)
                                {
                                    case "input":
                                        {
                                            // The input is looked up by Number against the 1-based
                                            // position stored in activeChannels.
                                            InputChannel inchan = InputChannels.Find(x => x.Number == activeChannels[i].ChannelNumber);
                                            if ((inchan.ReferenceChannelName != null) &&
                                                (inchan.ReferenceChannelName.Trim(' ') != "") &&
                                                (inchan.ReferenceChannelName.Trim(' ') != "None"))
                                            {
                                                // Only a reference that names an active channel
                                                // gives a pair.
                                                if (activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        OutputChannel outchan = OutputChannels.Find(x => x.Name == inchan.ReferenceChannelName);
                                                        // A response/reference id pair is added only once.
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == inchan.Number && y.ChannelType == "input").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == inchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, outchan.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        InputChannel inchan2 = InputChannels.Find(x => x.Name == inchan.ReferenceChannelName);
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == inchan.Number && y.ChannelType == "input").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == inchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(x => x.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, inchan2.SensitivityUnit.Replace("mV/", "")));
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    case "output":
                                        {
                                            // Outputs pair only with active output references; an
                                            // active input reference becomes "None" in memory.
                                            OutputChannel outchan = OutputChannels.Find(x => x.Number == activeChannels[i].ChannelNumber);
                                            if ((outchan.ReferenceChannelName != null) &&
                                                (outchan.ReferenceChannelName.Trim(' ') != "") &&
                                                (outchan.ReferenceChannelName.Trim(' ') != "None"))
                                            {
                                                if (activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        if (crossChannels.Find(x => (x.RespId == activeChannels.Find(y => y.ChannelNumber == outchan.Number && y.ChannelType == "output").Id) && (x.RefId == activeChannels.Find(y => y.ChannelName == outchan.ReferenceChannelName).Id)) == null)
                                                        {
                                                            OutputChannel outchan2 = OutputChannels.Find(x => x.Name == outchan.ReferenceChannelName);
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, outchan.SensitivityUnit.Replace("/V", ""), activeChannels.Find(x => x.ChannelName == outchan.ReferenceChannelName).Id, outchan.ReferenceChannelName, outchan2.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        outchan.ReferenceChannelName = "None";
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                }
                            }

                            // No pair cancels the test.
                            if (crossChannels.Count == 0)
                            {
                                Console.WriteLine("At least one reference channel name must be defined. The selected reference channel (input or output) must be active.");
                                Console.WriteLine("If this is an output channel, be sure that its signal type is set to Step. Operation canceled.");
                            }
                            else
                            {
                                Console.WriteLine("Cross-spectra used for FRFs or phase assigned spectra calculation will be: ");
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    Console.WriteLine(crossChannels[i].RespChannelName + " / " + crossChannels[i].RefChannelName);
                                }
                                Console.WriteLine("");

                                Console.WriteLine("Step sine test running on input channels " + activeInputsString + ", with output channel " + activeOutputsString + ":");
                                recording = true;
                                // StepSineTest receives the settings and both harmonic lists,
                                // which are empty when their analysis is off; the input list is
                                // saved after it returns.
                                StepSineTest(stepSineTestSettings, harmonicsTHD, harmonicsRubBuzz);

                                XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                                using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                                {
                                    xml.Serialize(writer, InputChannels);
                                }

                                Console.WriteLine("Step sine test finished.");
                                Console.WriteLine();
                            }
                        }
                        else
                        {
                            // Other modes run without cross channels.
                            Console.WriteLine("Step sine test running on input channels " + activeInputsString + ", with output channel " + activeOutputsString + ":");
                            recording = true;
                            StepSineTest(stepSineTestSettings, harmonicsTHD, harmonicsRubBuzz);

                            XmlSerializer xml = new XmlSerializer(typeof(List<InputChannel>));
                            using (var writer = new StreamWriter(userAppDataPath + @"\Input Channels.xml", false))
                            {
                                xml.Serialize(writer, InputChannels);
                            }

                            Console.WriteLine("Step sine test finished.");
                            Console.WriteLine();
                        }
                        break;
                    }

                // Any other first argument, including wrong letter case, prints this message and
                // falls through to the final prompt.
                default:
                    {
                        Console.WriteLine("First argument not recognized.");
                        break;
                    }
            }

            // Commands that end with break reach this shared exit; those that return have already
            // printed their own prompt.
            Console.WriteLine();
            if (applicationSettings.PressEnter == true)
            {
                Console.WriteLine("Press Enter to exit...");
                Console.ReadLine();
            }
        }
    }
}
