/*
 * Runs one request for the measurement engine. Execute splits the argument string on spaces, uses
 * the first token as the command and the rest as positional parameters, and reports progress and
 * results through OnFeedback with tags such as START, SETTINGS, SETUP, MEASURE, RESULT, INFO,
 * ERROR and END. Before any command runs, it fixes the per-user settings folder and loads or
 * creates the engine settings file. It then requires a matching USB device to be attached. After
 * that it reloads the device list, the selection, the device capabilities, both channel lists and
 * each test's settings from XML files into fields of the partial Engine class. Those fields are
 * the state that the command cases read, change and write back to the same files, and that the
 * measurement methods called from the cases work on. Many problems return at once and send no END
 * message; others are reported, the case breaks, and END still follows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;

using Microsoft.Win32;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Complex;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Statistics;


using NAudio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

using SignalProcessing.Library;

using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;


namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        /// <summary>
        /// Runs one command described by arguments. The string is split on single spaces. The first
        /// token selects the command and later tokens are read by position: "Set_Input_Channel 2
        /// true" gives args[1] = "2" and args[2] = "true". Two spaces in a row produce an empty
        /// token, so "Set_Input_Channel  2 true" puts "" in args[1], and that token fails the
        /// number parse. The method returns nothing; every outcome, including errors, goes out
        /// through OnFeedback.
        /// </summary>
        public void Execute(string arguments)
        {
            // START is sent before any check, so every call produces at least this message. END at
            // the bottom is sent only when control reaches the end of the method without an early
            // return.
            OnFeedback("START", "Execution started.");

            // Get user application data path
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The company attribute names the first folder level below the roaming application
            // data folder. The candidate path is built as <ApplicationData>\<company>\<assembly
            // name>\<version>, and the last level is then split off below.
            AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppDataPath += @"\" + company.Company;
            // Underscores in the assembly name become spaces, so an assembly named "My_Tool" is
            // stored under a folder called "My Tool". The Version command below prints the name in
            // the same form.
            userAppDataPath += @"\" + assembly.GetName().Name.Replace('_', ' ');
            userAppDataPath += @"\" + assembly.GetName().Version.ToString();

            // Delete the version folder if it exists
            DirectoryInfo dirInfo = Directory.GetParent(userAppDataPath);
            // The full versioned path is kept aside before userAppDataPath is cut back to its
            // parent. That parent (company plus product name, no version) is where every XML file
            // in this method is read and written, so the files are shared by all versions of the
            // assembly.
            string versionFolder = userAppDataPath;
            userAppDataPath = dirInfo.FullName;
            // CreateDirectory also creates a missing company folder and does nothing when the
            // folder already exists. This gives the StreamWriter calls below a folder to write
            // into on a first run.
            Directory.CreateDirectory(userAppDataPath);
            dirInfo = new DirectoryInfo(versionFolder);
            // A folder named after the current version is deleted with all its contents whenever
            // it exists, so no settings are kept at that level.
            if (dirInfo.Exists)
                dirInfo.Delete(true);

            // Initalize global variables
            applicationSettings = new ApplicationSettings();
            // The default data folder is the user's documents folder plus the assembly name, with
            // underscores kept. This value survives only when the settings file is missing or
            // unreadable, because a loaded file replaces the whole object.
            applicationSettings.DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            // These defaults are the values written to Engine Settings.xml when the file is
            // created or replaced below.
            applicationSettings.PressEnter = false;
            applicationSettings.SettlingTime = 0.0;
            applicationSettings.IntegrateDifferentiate = 0;

            // Load application settings
            XmlSerializer serializer;

            // There are three outcomes. A readable file replaces the defaults. An unreadable file
            // is overwritten with the defaults and the run stops. A missing file is created from
            // the defaults and the run continues.
            if (File.Exists(userAppDataPath + "\\Engine Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(ApplicationSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Engine Settings.xml"))
                    {
                        // The assignment happens only if Deserialize returns. When it throws,
                        // applicationSettings still holds the defaults set above, and those are
                        // what the catch block writes out.
                        applicationSettings = serializer.Deserialize(sr) as ApplicationSettings;
                    }
                }
                catch
                {
                    // The bare catch takes any exception, including a read failure that is not
                    // corruption. In every such case the file is replaced by defaults.
                    OnFeedback("ERROR", "Engine Settings.xml is corrupted. The application will create a new file with default settings. Please check them before running the application again.");

                    serializer = new XmlSerializer(typeof(ApplicationSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Engine Settings.xml"))
                    {
                        serializer.Serialize(sw, applicationSettings);
                    }

                    // The run stops after rewriting so the new defaults can be checked. The next
                    // call finds a valid file and carries on past this point.
                    return;
                }
            }
            else
            {
                // First run for this folder: the defaults are saved, and execution continues with
                // the same in-memory object.
                serializer = new XmlSerializer(typeof(ApplicationSettings));
                using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Engine Settings.xml"))
                {
                    serializer.Serialize(sw, applicationSettings);
                }
            }

            // PressEnter is forced off for this run whatever the file holds. This happens after
            // the file has been read or written, so the value stored on disk is left as it was.
            applicationSettings.PressEnter = false;



            // Waiting for arguments
            if (arguments.Length == 0)
            {
                // Checked only after the settings file step, so even an empty call creates Engine
                // Settings.xml. The run stops here without reaching the USB check or sending END.
                OnFeedback("ERROR", "No arguments found.");
                return;
            }



            // Check for 3670 device before doing anything
            string vid = "0x12E4";
            // The vendor and product IDs are kept as text in "0x" plus four hex digits form,
            // because the loop below compares formatted strings rather than numbers. The value in
            // device is compared with the Device field of the matched descriptor.
            string pid = "0x0E56";
            ushort device = 2548;

            UsbDevice usbDevice = null;
            // A new library context enumerates the attached USB devices. The context and the
            // collection are disposed in each of the three branches below before the method moves
            // on.
            UsbContext context = new UsbContext();
            UsbDeviceCollection usbDeviceCollection = context.List();
            foreach (IUsbDevice usb in usbDeviceCollection)
            {
                UsbDevice usbdevice = (UsbDevice)usb;
                // Each ID is formatted as four uppercase hex digits behind "0x", so a product ID
                // of 255 becomes "0x00FF". The literals above must use the same zero-padded
                // uppercase form, or no device matches.
                if (("0x" + usbdevice.ProductId.ToString("X4") == pid) && ("0x" + usbdevice.VendorId.ToString("X4") == vid))
                {
                    // The loop has no break, so if several attached devices match, the one
                    // enumerated last is the one kept.
                    usbDevice = usbdevice;
                }
            }

            // No match: usbDevice is null, so only the collection and the context are released
            // before the run stops without END.
            if (usbDevice == null)
            {
                usbDeviceCollection.Dispose();
                usbDeviceCollection = null;
                context.Dispose();
                context = null;
                OnFeedback("ERROR", "Cannot find any 3670 device. Please check that it is properly powered and connected to your computer before running the application again.");
                return;
            }
            else if (usbDevice.Descriptor.Device != device)
            {
                // Vendor and product match, but the descriptor's Device value differs from device.
                // The device is released and the run stops, reported as a firmware mismatch.
                usbDevice.Dispose();
                usbDevice = null;
                usbDeviceCollection.Dispose();
                usbDeviceCollection = null;
                context.Dispose();
                context = null;
                OnFeedback("ERROR", "The detected 3670 device doesn't have the right firmware version. Operation canceled.");
                return;
            }
            else
            {
                // On success the handles are released straight away. Nothing from the USB check is
                // used later in this method; it only decides whether execution goes on.
                usbDevice.Dispose();
                usbDevice = null;
                usbDeviceCollection.Dispose();
                usbDeviceCollection = null;
                context.Dispose();
                context = null;
            }



            // Check the command
            switch (arguments.Split(new char[] { ' '})[0])
            {
                // Version is answered here, after the USB check but before the device list or any
                // file other than Engine Settings.xml is read. It therefore works even when those
                // later files are missing or unreadable.
                case "Version":
                    // The message joins the assembly name, with underscores shown as spaces, and
                    // its four-part version number.
                    OnFeedback("INFO", Assembly.GetExecutingAssembly().GetName().Name.Replace('_', ' ') + " - Version " + Assembly.GetExecutingAssembly().GetName().Version);

                    // Returning here skips END, so the Version reply is followed only by the START
                    // message sent earlier.
                    return;
            }



            // Load detected devices list for all commands but "detect_devices"
            Devices = new List<Device>();
            // -1 and an empty name mean nothing is selected. They stay that way unless a device
            // with Selected set is found further down.
            SelectedDeviceIndex = -1;
            SelectedDevice = "";
            // A missing file leaves Devices empty, which triggers the automatic detection below
            // for every command except Detect_Devices.
            if (File.Exists(userAppDataPath + "\\Detected Devices.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(List<Device>));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Detected Devices.xml"))
                    {
                        Devices = serializer.Deserialize(sr) as List<Device>;
                    }
                }
                catch
                {
                    // Detect_Devices rebuilds the list itself, so it may continue past an
                    // unreadable file with an empty list. Every other command stops here without
                    // END.
                    if (arguments.Split(new char[] { ' ' })[0] != "Detect_Devices")
                    {
                        OnFeedback("ERROR", "Detected Devices.xml is corrupted. Please run a \"Detect_Devices\" command.");
                        return;
                    }
                }
            }

            // An empty list triggers detection, except for Detect_Devices, which detects in its
            // own case.
            if (Devices.Count == 0 && arguments.Split(new char[] { ' ' })[0] != "Detect_Devices")
            {
                // Every command other than Detect_Devices comes here when the list file was
                // missing or held no devices. A failed detection is reported, but execution goes
                // on to the check below, which stops the run unless Devices has entries by then.
                OnFeedback("INFO", "No device detected. A \"Detect_Devices\" command will be automatically executed.");
                // Detect_Devices reports success as a bool and leaves its failure text in
                // DAQError. On success, the list printed and saved next is read from Devices after
                // the call.
                if (!Detect_Devices())
                    OnFeedback("ERROR", DAQError);
                else
                {
                    OnFeedback("INFO", "List of detected devices:");

                    for (int i = 0; i < Devices.Count; i++)
                    {
                        // Each line shows the device's stored Index value beside its Name, in list
                        // order.
                        OnFeedback("INFO", "Index " + Devices[i].Index + ": " + Devices[i].Name);
                    }

                    // Save the new list of detected audio devices
                    serializer = new XmlSerializer(typeof(List<Device>));
                    // The file is overwritten (append is false), so the saved list matches Devices
                    // exactly. A failed detection leaves the old file untouched.
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Detected Devices.xml", false))
                    {
                        serializer.Serialize(sw, Devices);
                    }
                }
            }

            // Reading the currently selected device
            if (Devices.Count > 0 || arguments.Split(new char[] { ' ' })[0] == "Detect_Devices")
            {
                // Find returns the first device with Selected set, so if the file marks several,
                // the earliest in the list wins. The same lookup is repeated for each value read.
                if (Devices.Find(x => x.Selected == true) != null)
                {
                    SelectedDeviceIndex = Devices.Find(x => x.Selected == true).Index;
                    // SelectedDevice takes the ASIO driver name rather than the display Name.
                    // SelectedDeviceIndex takes the stored Index value rather than the list
                    // position.
                    SelectedDevice = Devices.Find(x => x.Selected == true).ASIODriverName;
                }
                else
                {
                    // Select_Device and Detect_Devices may run with no device selected yet. Every
                    // other command needs a selection.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Detect_Devices")
                    {
                        // A command without a selected device stops here, before the capabilities,
                        // channel and settings files are read.
                        OnFeedback("ERROR", "No device selected. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }
            else
            {
                // Reached when the list is still empty for a command other than Detect_Devices,
                // which includes the case where the automatic detection above failed.
                OnFeedback("ERROR", "No compatible device detected. Please check your configuration.");
                return;
            }

            // Load device capabilities
            deviceCapabilities = new DeviceCapabilities();
            // Capabilities start as a default object, so a missing file means the run goes on with
            // defaults. Only a file that fails to deserialize can stop a command here.
            if (File.Exists(userAppDataPath + "\\Selected Device Capabilities.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(DeviceCapabilities));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Selected Device Capabilities.xml"))
                    {
                        deviceCapabilities = serializer.Deserialize(sr) as DeviceCapabilities;
                    }
                }
                catch
                {
                    // Only Select_Device may continue past an unreadable capabilities file. It
                    // keeps the default object and writes a new file once GetDeviceCapabilities
                    // succeeds.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device")
                    {
                        OnFeedback("ERROR", "Selected Device Capabilities.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Load input channels settings for all commands but "detect_devices" and "Select_Device"
            InputChannels = new List<InputChannel>();
            // A missing file leaves an empty input list. Commands that take a channel number then
            // reject every value, since their range check runs from 1 to Count.
            if (File.Exists(userAppDataPath + "\\Input Channels.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(List<InputChannel>));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Input Channels.xml"))
                    {
                        InputChannels = serializer.Deserialize(sr) as List<InputChannel>;
                    }
                }
                catch
                {
                    // Select_Device goes on with an empty input list. Depending on its third token
                    // and on whether the file exists, it may write that list to Input
                    // Channels.xml.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device")
                    {
                        OnFeedback("ERROR", "Input Channels.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Make sure that all sensitivity units have a "/" sign in parenthesis for proper y-axis labels in EQ plots
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // Example: "mV/m/s²" loses its "mV/" to give "m/s²", which has a slash and no
                // parentheses, so it is stored as "mV/(m/s²)". A plain unit such as "mV/Pa" leaves
                // "Pa" and is not touched. Replace removes every "mV/" in the string, not only a
                // leading one.
                string temp = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                // Only the first and last characters are tested for parentheses, so "(m/s²)" is
                // left alone and running the loop again changes nothing. The change is made in
                // memory and reaches the file when a later step saves the input list.
                if (temp.Contains("/") && !temp.StartsWith("(") && !temp.EndsWith(")"))
                {
                    temp = "(" + temp + ")";
                    InputChannels[i].SensitivityUnit = "mV/" + temp;
                }
            }

            // Load output channels settings for all commands but "detect_devices" and "Select_Device"
            OutputChannels = new List<OutputChannel>();
            // Output channels load the same way: an empty list when the file is missing, and the
            // stored list when it deserializes.
            if (File.Exists(userAppDataPath + "\\Output Channels.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(List<OutputChannel>));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Output Channels.xml"))
                    {
                        OutputChannels = serializer.Deserialize(sr) as List<OutputChannel>;
                    }
                }
                catch
                {
                    // As with the input list, only Select_Device may go on when this file cannot
                    // be read; it continues with an empty output list.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device")
                    {
                        OnFeedback("ERROR", "Output Channels.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Make sure that all sensitivity units have a "/" sign in parenthesis for proper y-axis labels in EQ plots
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                // Output units end in "/V": "m/s²/V" becomes "m/s²", then "(m/s²)", and is stored
                // as "(m/s²)/V". "Pa/V" gives "Pa" and stays as it was. Replace removes every
                // "/V", wherever it occurs.
                string temp = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                if (temp.Contains("/") && !temp.StartsWith("(") && !temp.EndsWith(")"))
                {
                    temp = "(" + temp + ")";
                    // The wrapped unit is put back in front of "/V", the reverse of the input
                    // layout, which puts "mV/" in front.
                    OutputChannels[i].SensitivityUnit = temp + "/V";
                }
            }

            // Load calibration settings for all commands but "detect_devices" and "Select_Device"
            // A corrupt settings file stops every command but Select_Device and Reset_Settings, which rewrites it.
            calibrationSettings = new CalibrationSettings();
            // Each of the eight settings objects below starts as a default instance, so a missing
            // file only means defaults for this run. Reset_Settings writes all eight files, and
            // Select_Device creates any that are missing.
            if (File.Exists(userAppDataPath + "\\Calibration Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(CalibrationSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Calibration Settings.xml"))
                    {
                        calibrationSettings = serializer.Deserialize(sr) as CalibrationSettings;
                    }
                }
                catch
                {
                    // Reset_Settings overwrites this file, so an unreadable copy need not stop it.
                    // Select_Device continues too, and writes defaults only where a file is
                    // missing. Every other command stops here without END.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Reset_Settings")
                    {
                        OnFeedback("ERROR", "Calibration Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Load equalization calibration settings for all commands but "detect_devices" and "Select_Device"
            outputCalibrationSettings = new OutputCalibrationSettings();
            // Output calibration settings feed Calibrate_Output_Channel. They follow the same
            // pattern: defaults first, then the stored copy if it deserializes.
            if (File.Exists(userAppDataPath + "\\Output Calibration Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(OutputCalibrationSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Output Calibration Settings.xml"))
                    {
                        outputCalibrationSettings = serializer.Deserialize(sr) as OutputCalibrationSettings;
                    }
                }
                catch
                {
                    // The same two commands are let through when this file cannot be read; any
                    // other command stops, and the message names this file.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Reset_Settings")
                    {
                        OnFeedback("ERROR", "Output Calibration Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Load equalizer settings for all commands but "detect_devices" and "Select_Device"
            equalizationSettings = new EqualizationSettings();
            // Equalization settings feed Equalize_Output_Channel: reference frequency, frequency
            // range, filter length, latency option and result format.
            if (File.Exists(userAppDataPath + "\\Equalization Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(EqualizationSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Equalization Settings.xml"))
                    {
                        equalizationSettings = serializer.Deserialize(sr) as EqualizationSettings;
                    }
                }
                catch
                {
                    // Select_Device and Reset_Settings continue with the default equalization
                    // object; the rest stop.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Reset_Settings")
                    {
                        OnFeedback("ERROR", "Equalization Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Load time data recording settings for all commands but "detect_devices" and "Select_Device"
            timeDataRecordingSettings = new TimeDataRecordingSettings();
            // Time data recording settings drive the Time_Data_Recording command. Each test below
            // carries its own nested recording settings, which are separate from these.
            if (File.Exists(userAppDataPath + "\\Time Data Recording Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(TimeDataRecordingSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Time Data Recording Settings.xml"))
                    {
                        timeDataRecordingSettings = serializer.Deserialize(sr) as TimeDataRecordingSettings;
                    }
                }
                catch
                {
                    // The same exemption rule applies: only Select_Device and Reset_Settings may
                    // go past an unreadable time data recording file.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Reset_Settings")
                    {
                        OnFeedback("ERROR", "Time Data Recording Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Load Random Noise Test settings for all commands but "detect_devices" and "Select_Device"
            randomNoiseTestSettings = new RandomNoiseTestSettings();
            // Random noise test settings hold the duration, the measurement mode and the analysis
            // settings objects that Random_Noise_Test prints and adjusts.
            if (File.Exists(userAppDataPath + "\\Random Noise Test Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(RandomNoiseTestSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Random Noise Test Settings.xml"))
                    {
                        randomNoiseTestSettings = serializer.Deserialize(sr) as RandomNoiseTestSettings;
                    }
                }
                catch
                {
                    // An unreadable random noise settings file stops every command except the two
                    // that can replace it.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Reset_Settings")
                    {
                        OnFeedback("ERROR", "Random Noise Test Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Load Waveform Streaming Test settings for all commands but "detect_devices" and "Select_Device"
            waveformStreamingTestSettings = new WaveformStreamingTestSettings();
            // Waveform streaming settings are used by Waveform_Streaming_Test, which takes its
            // duration from the wave files rather than from this object.
            if (File.Exists(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
                    {
                        waveformStreamingTestSettings = serializer.Deserialize(sr) as WaveformStreamingTestSettings;
                    }
                }
                catch
                {
                    // The same two commands are exempt; for any other command an unreadable
                    // waveform streaming file ends the run without END.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Reset_Settings")
                    {
                        OnFeedback("ERROR", "Waveform Streaming Test Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Load Swept Sine Test settings for all commands but "detect_devices" and "Select_Device"
            sweptSineTestSettings = new SweptSineTestSettings();
            // Swept sine settings are used by Swept_Sine_Test and are laid out like the random
            // noise settings.
            if (File.Exists(userAppDataPath + "\\Swept Sine Test Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Swept Sine Test Settings.xml"))
                    {
                        sweptSineTestSettings = serializer.Deserialize(sr) as SweptSineTestSettings;
                    }
                }
                catch
                {
                    // Only Select_Device and Reset_Settings get past an unreadable swept sine
                    // file.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Reset_Settings")
                    {
                        OnFeedback("ERROR", "Swept Sine Test Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }

            // Load Step Sine Test settings for all commands but "detect_devices" and "Select_Device"
            stepSineTestSettings = new StepSineTestSettings();
            // Step sine settings also carry the distortion analysis options that Step_Sine_Test
            // turns into harmonic lists.
            if (File.Exists(userAppDataPath + "\\Step Sine Test Settings.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(StepSineTestSettings));
                    using (StreamReader sr = new StreamReader(userAppDataPath + "\\Step Sine Test Settings.xml"))
                    {
                        stepSineTestSettings = serializer.Deserialize(sr) as StepSineTestSettings;
                    }
                }
                catch
                {
                    // This is the last settings file. Past it, every loaded object is in its field
                    // and the command dispatch begins.
                    if (arguments.Split(new char[] { ' ' })[0] != "Select_Device" && arguments.Split(new char[] { ' ' })[0] != "Reset_Settings")
                    {
                        OnFeedback("ERROR", "Step Sine Test Settings.xml is corrupted. Please run a \"Select_Device\" command.");
                        return;
                    }
                }
            }






            // Split arguments into arrays
            string[] args = arguments.Split(new char[] { ' '});
            // args holds the same space-split tokens the checks above looked at. allRecordedFiles
            // is declared once and refilled by each test case with channel names, to confirm that
            // no two channels share a name.
            List<string> allRecordedFiles;

            // Switch from the command
            switch (args[0])
            {
                case "Version":

                    break;




                // Replaces the eight measurement and calibration settings objects with new
                // defaults and overwrites their files. The device list, the capabilities, both
                // channel lists and Engine Settings.xml are left as they are.
                case "Reset_Settings":




                    // SETTINGS messages announce each file before it is rewritten, so the output
                    // shows how far the reset got if a write throws.
                    OnFeedback("SETTINGS", "Resetting settings:");

                    // Input Calibration Settings
                    OnFeedback("SETTINGS", "Input calibration settings...");

                    // The new default object replaces the one loaded above, and the file is
                    // overwritten with it (append is false). This also replaces an unreadable copy
                    // that let this command through.
                    calibrationSettings = new CalibrationSettings();

                    serializer = new XmlSerializer(typeof(CalibrationSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Calibration Settings.xml", false))
                    {
                        serializer.Serialize(sw, calibrationSettings);
                    }

                    // Output Calibration Settings
                    OnFeedback("SETTINGS", "Output calibration settings...");

                    // Output calibration defaults are written the same way, replacing the field
                    // and the file together.
                    outputCalibrationSettings = new OutputCalibrationSettings();

                    serializer = new XmlSerializer(typeof(OutputCalibrationSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Output Calibration Settings.xml", false))
                    {
                        serializer.Serialize(sw, outputCalibrationSettings);
                    }

                    // Output Equalization Settings
                    OnFeedback("SETTINGS", "Output equalization settings...");

                    // Equalization defaults replace both the field and Equalization Settings.xml.
                    equalizationSettings = new EqualizationSettings();

                    serializer = new XmlSerializer(typeof(EqualizationSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Equalization Settings.xml", false))
                    {
                        serializer.Serialize(sw, equalizationSettings);
                    }

                    // Time Data Recording Settings
                    OnFeedback("SETTINGS", "Time data recording settings...");

                    // The stand-alone time data recording settings are reset here. The copies
                    // nested inside each test's settings are reset with their own test below.
                    timeDataRecordingSettings = new TimeDataRecordingSettings();

                    serializer = new XmlSerializer(typeof(TimeDataRecordingSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Time Data Recording Settings.xml", false))
                    {
                        serializer.Serialize(sw, timeDataRecordingSettings);
                    }

                    // Random Noise Test Settings
                    OnFeedback("SETTINGS", "Random noise test settings...");

                    // Random noise defaults include their nested analysis and recording settings,
                    // because the whole object is replaced.
                    randomNoiseTestSettings = new RandomNoiseTestSettings();

                    serializer = new XmlSerializer(typeof(RandomNoiseTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
                    {
                        serializer.Serialize(sw, randomNoiseTestSettings);
                    }

                    // Waveform Streaming Test Settings
                    OnFeedback("SETTINGS", "Waveform streaming test settings...");

                    // Waveform streaming defaults are written the same way.
                    waveformStreamingTestSettings = new WaveformStreamingTestSettings();

                    serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
                    {
                        serializer.Serialize(sw, waveformStreamingTestSettings);
                    }

                    // Swept Sine Test Settings
                    OnFeedback("SETTINGS", "Swept sine test settings...");

                    // Swept sine defaults are written the same way.
                    sweptSineTestSettings = new SweptSineTestSettings();

                    serializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
                    {
                        serializer.Serialize(sw, sweptSineTestSettings);
                    }

                    // Step Sine Test Settings
                    OnFeedback("SETTINGS", "Step sine test settings...");

                    // Step sine defaults, including the distortion analysis options, replace the
                    // stored file.
                    stepSineTestSettings = new StepSineTestSettings();

                    serializer = new XmlSerializer(typeof(StepSineTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Step Sine Test Settings.xml", false))
                    {
                        serializer.Serialize(sw, stepSineTestSettings);
                    }

                    // The reset ends here; the device and channel files are not touched, and END
                    // follows.
                    break;




                // Runs detection in this case only. The automatic detection before the dispatch is
                // skipped for this command, so detection happens once per call.
                case "Detect_Devices":




                    // A failure reports DAQError and leaves Detected Devices.xml as it was; END is
                    // still sent.
                    if (!Detect_Devices())
                        OnFeedback("ERROR", DAQError);
                    else
                    {
                        OnFeedback("INFO", "List of detected devices:");

                        for (int i = 0; i < Devices.Count; i++)
                        {
                            OnFeedback("INFO", "Index " + Devices[i].Index + ": " + Devices[i].Name);
                        }

                        // Save the new list of detected audio devices
                        serializer = new XmlSerializer(typeof(List<Device>));
                        // The freshly detected list replaces the whole file, so the next run loads
                        // exactly what was printed.
                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Detected Devices.xml", false))
                        {
                            serializer.Serialize(sw, Devices);
                        }
                    }

                    break;




                // Usage: Select_Device <device number> <true|false>. The third token is parsed
                // first. Then the device is selected, the list and capabilities are saved, and the
                // per-feature settings files are created where missing.
                case "Select_Device":




                    // Fewer than three tokens stops the run at once, without END.
                    if (args.Length < 3)
                    {
                        OnFeedback("ERROR", "Not enough arguments.");
                        return;
                    }
                    else
                    {
                        bool resetOnlyASIODevice = true;

                        // The third token must parse as a bool. bool.TryParse accepts "true" or
                        // "false" in any letter case. Anything else is reported below, and nothing
                        // is selected.
                        if (bool.TryParse(args[2], out resetOnlyASIODevice))
                        {
                            // When the list is empty, detection runs here, and the result is
                            // printed and saved as in the Detect_Devices case.
                            if (Devices.Count == 0)
                            {
                                if (!Detect_Devices())
                                    OnFeedback("ERROR", DAQError);
                                else
                                {
                                    OnFeedback("INFO", "List of detected devices:");

                                    for (int i = 0; i < Devices.Count; i++)
                                    {
                                        OnFeedback("INFO", "Index " + Devices[i].Index + ": " + Devices[i].Name);
                                    }

                                    // Save the new list of detected audio devices
                                    serializer = new XmlSerializer(typeof(List<Device>));
                                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Detected Devices.xml", false))
                                    {
                                        serializer.Serialize(sw, Devices);
                                    }
                                }
                            }

                            int deviceIndex = 0;
                            // The second token is parsed as an int. Select_Device receives that
                            // number and decides whether it names a usable device.
                            if (int.TryParse(args[1], out deviceIndex))
                            {
                                // On failure DAQError is reported and no file is written, so the
                                // previous selection stays on disk.
                                if (Select_Device(deviceIndex))
                                {
                                    // deviceIndex is a 1-based position in Devices. Only this device stays selected.
                                    Devices.ForEach(x => x.Selected = false);
                                    Devices[deviceIndex - 1].Selected = true;

                                    // The confirmation prints the stored Index and Name of the
                                    // list entry just marked as selected.
                                    OnFeedback("INFO", "Selected device:");
                                    OnFeedback("INFO", "Index " + Devices[deviceIndex - 1].Index + ": " + Devices[deviceIndex - 1].Name);

                                    // Save the selected device
                                    serializer = new XmlSerializer(typeof(List<Device>));
                                    // Detected Devices.xml is rewritten with the new Selected
                                    // flags, so the selection lookup in the next run finds this
                                    // device.
                                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Detected Devices.xml", false))
                                    {
                                        serializer.Serialize(sw, Devices);
                                    }

                                    // Get device capabilities
                                    if (GetDeviceCapabilities())
                                    {
                                        // The printed values are whatever GetDeviceCapabilities
                                        // stored in deviceCapabilities.
                                        OnFeedback("INFO", "Selected device capabilities:");
                                        OnFeedback("INFO", "Sample rate (Hz): " + deviceCapabilities.SampleRate);
                                        OnFeedback("INFO", "Buffer size: " + deviceCapabilities.BufferSize);
                                        OnFeedback("INFO", "Input latency (samples): " + deviceCapabilities.InputLatency);
                                        // Latencies are shown both in samples and in milliseconds,
                                        // the millisecond values with two decimals.
                                        OnFeedback("INFO", "Input latency (ms): " + deviceCapabilities.InputLatencyTime.ToString("0.00"));
                                        OnFeedback("INFO", "Output latency (samples): " + deviceCapabilities.OutputLatency);
                                        OnFeedback("INFO", "Output latency (ms): " + deviceCapabilities.OutputLatencyTime.ToString("0.00"));

                                        // Save the new device capabilities
                                        serializer = new XmlSerializer(typeof(DeviceCapabilities));
                                        // Saved so that later commands load these capabilities
                                        // before they run, as in the capabilities step above.
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Selected Device Capabilities.xml", false))
                                        {
                                            serializer.Serialize(sw, deviceCapabilities);
                                        }

                                        // Create working data folder if it doesn't exist
                                        if (!Directory.Exists(userAppDataPath + "\\Working Data"))
                                            Directory.CreateDirectory(userAppDataPath + "\\Working Data");
                                    }
                                    else
                                    {
                                        // If capabilities cannot be read, the device selection has
                                        // already been saved, and the settings files below are
                                        // still created.
                                        OnFeedback("ERROR", "No selected device.");
                                    }

                                    // Create settings files for other tabs and current selected device capabilities for future measurements

                                    if (!resetOnlyASIODevice)
                                    {
                                        // Input Channels Settings
                                        if (!File.Exists(userAppDataPath + "\\Input Channels.xml"))
                                        {
                                            // With false, the channel files are written only when
                                            // missing, so existing channel names, units and
                                            // sensitivities on disk are kept.
                                            serializer = new XmlSerializer(typeof(List<InputChannel>));
                                            using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                            {
                                                serializer.Serialize(sw, InputChannels);
                                            }
                                        }

                                        // Output Channels Settings
                                        if (!File.Exists(userAppDataPath + "\\Output Channels.xml"))
                                        {
                                            // The output list is created from memory only if the
                                            // file is absent; with an empty in-memory list this
                                            // writes an empty list.
                                            serializer = new XmlSerializer(typeof(List<OutputChannel>));
                                            using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                                            {
                                                serializer.Serialize(sw, OutputChannels);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Reset Input Channels Settings
                                        serializer = new XmlSerializer(typeof(List<InputChannel>));
                                        // With true, both channel files are overwritten with the
                                        // in-memory lists, even when the files already exist.
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                        {
                                            serializer.Serialize(sw, InputChannels);
                                        }

                                        // Reset Output Channels Settings
                                        serializer = new XmlSerializer(typeof(List<OutputChannel>));
                                        // The output list is overwritten in the same way as the
                                        // input list just above.
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                                        {
                                            serializer.Serialize(sw, OutputChannels);
                                        }
                                    }

                                    // Calibration Settings
                                    if (!File.Exists(userAppDataPath + "\\Calibration Settings.xml"))
                                    {
                                        // The remaining settings files are created from the
                                        // in-memory objects only when missing. Existing files are
                                        // left alone whatever the third token says.
                                        serializer = new XmlSerializer(typeof(CalibrationSettings));
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Calibration Settings.xml", false))
                                        {
                                            serializer.Serialize(sw, calibrationSettings);
                                        }
                                    }

                                    // Output Calibration Settings
                                    if (!File.Exists(userAppDataPath + "\\Output Calibration Settings.xml"))
                                    {
                                        // Output calibration settings are created only if absent;
                                        // the object written holds defaults unless a stored file
                                        // was loaded.
                                        serializer = new XmlSerializer(typeof(OutputCalibrationSettings));
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Output Calibration Settings.xml", false))
                                        {
                                            serializer.Serialize(sw, outputCalibrationSettings);
                                        }
                                    }

                                    // Output Equalization Settings
                                    if (!File.Exists(userAppDataPath + "\\Equalization Settings.xml"))
                                    {
                                        // Equalization settings are created the same way.
                                        serializer = new XmlSerializer(typeof(EqualizationSettings));
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Equalization Settings.xml", false))
                                        {
                                            serializer.Serialize(sw, equalizationSettings);
                                        }
                                    }

                                    // Time Data Recording Settings
                                    if (!File.Exists(userAppDataPath + "\\Time Data Recording Settings.xml"))
                                    {
                                        // Time data recording settings are created the same way.
                                        serializer = new XmlSerializer(typeof(TimeDataRecordingSettings));
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Time Data Recording Settings.xml", false))
                                        {
                                            serializer.Serialize(sw, timeDataRecordingSettings);
                                        }
                                    }

                                    // Random Noise Test Settings
                                    if (!File.Exists(userAppDataPath + "\\Random Noise Test Settings.xml"))
                                    {
                                        // Random noise test settings are created the same way.
                                        serializer = new XmlSerializer(typeof(RandomNoiseTestSettings));
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
                                        {
                                            serializer.Serialize(sw, randomNoiseTestSettings);
                                        }
                                    }

                                    // Waveform Streaming Test Settings
                                    if (!File.Exists(userAppDataPath + "\\Waveform Streaming Test Settings.xml"))
                                    {
                                        // Waveform streaming test settings are created the same
                                        // way.
                                        serializer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
                                        {
                                            serializer.Serialize(sw, waveformStreamingTestSettings);
                                        }
                                    }

                                    // Swept Sine Test Settings
                                    if (!File.Exists(userAppDataPath + "\\Swept Sine Test Settings.xml"))
                                    {
                                        // Swept sine test settings are created the same way.
                                        serializer = new XmlSerializer(typeof(SweptSineTestSettings));
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
                                        {
                                            serializer.Serialize(sw, sweptSineTestSettings);
                                        }
                                    }

                                    // Step Sine Test Settings
                                    if (!File.Exists(userAppDataPath + "\\Step Sine Test Settings.xml"))
                                    {
                                        // Step sine test settings are the last file created here.
                                        serializer = new XmlSerializer(typeof(StepSineTestSettings));
                                        using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Step Sine Test Settings.xml", false))
                                        {
                                            serializer.Serialize(sw, stepSineTestSettings);
                                        }
                                    }
                                }
                                else
                                    OnFeedback("ERROR", DAQError);
                            }
                            else
                            {
                                // The device number token did not parse as an integer, so no
                                // selection is made.
                                OnFeedback("ERROR", args[0] + ": Second argument not recognized.");
                            }
                        }
                        else
                        {
                            // The true/false token did not parse as a bool, so nothing is selected
                            // or written.
                            OnFeedback("ERROR", args[1] + ": Third argument not recognized. It must be true or false.");
                        }
                    }

                    break;




                // Usage: Set_Input_Channel <channel number> <true|false>. It changes one channel's
                // IsActive flag and saves the whole input list.
                case "Set_Input_Channel":




                    {
                        // Too few tokens stops the run without END, unlike the range errors below,
                        // which break and still send END.
                        if (args.Length < 3)
                        {
                            OnFeedback("ERROR", "Not enough arguments.");
                            return;
                        }

                        int channelIndex = 0;
                        if (int.TryParse(args[1], out channelIndex))
                        {
                            // Channel numbers are 1-based: 1 maps to InputChannels[0] and Count
                            // maps to the last entry. With an empty list no number passes, and the
                            // message reads "between 1 and 0".
                            if ((channelIndex > 0) && (channelIndex <= InputChannels.Count))
                            {
                                bool isActive = false;
                                // The TryParse result is not checked. A token that is not "true"
                                // or "false" leaves isActive false, so the channel is switched
                                // off.
                                bool.TryParse(args[2], out isActive);
                                InputChannels[channelIndex - 1].IsActive = isActive;
                                OnFeedback("INFO", "Input channel " + channelIndex + " set to " + isActive);

                                // Save the channel setting
                                serializer = new XmlSerializer(typeof(List<InputChannel>));
                                // The full list is written back, so the change persists to the
                                // next run.
                                using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                {
                                    serializer.Serialize(sw, InputChannels);
                                }
                            }
                            else
                            {
                                // Out-of-range numbers are reported, nothing is written, and the
                                // case breaks normally.
                                OnFeedback("ERROR", args[0] + ": Second argument must be between 1 and " + InputChannels.Count + ".");
                            }
                        }
                        else
                        {
                            OnFeedback("ERROR", args[0] + ": Second argument not recognized.");
                        }
                    }

                    break;




                // Read-only report. It prints number, name and active flag for each input in list
                // order and writes nothing.
                case "Get_Input_Channels_Status":




                    OnFeedback("INFO", "Input channels status:");

                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        // Number is the channel's stored Number property, which is printed as is
                        // and is not the list position used by Set_Input_Channel.
                        OnFeedback("INFO", "Input: " + InputChannels[i].Number + " -  Name: " + InputChannels[i].Name + " - Active: " + InputChannels[i].IsActive);
                    }

                    break;




                // Usage: Set_Output_Channel <channel number> <true|false>. It mirrors
                // Set_Input_Channel on the output list and Output Channels.xml.
                case "Set_Output_Channel":




                    {
                        if (args.Length < 3)
                        {
                            OnFeedback("ERROR", "Not enough arguments.");
                            return;
                        }

                        int channelIndex = 0;
                        if (int.TryParse(args[1], out channelIndex))
                        {
                            // The range is 1 to OutputChannels.Count, mapped to position
                            // channelIndex - 1.
                            if ((channelIndex > 0) && (channelIndex <= OutputChannels.Count))
                            {
                                bool isActive = false;
                                // As with inputs, an unparseable token sets the output inactive.
                                bool.TryParse(args[2], out isActive);
                                OutputChannels[channelIndex - 1].IsActive = isActive;
                                OnFeedback("INFO", "Output channel " + channelIndex + " set to " + isActive);

                                // Save the channel setting
                                serializer = new XmlSerializer(typeof(List<OutputChannel>));
                                // The whole output list is saved after the single change.
                                using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                                {
                                    serializer.Serialize(sw, OutputChannels);
                                }
                            }
                            else
                            {
                                OnFeedback("ERROR", args[0] + ": Second argument must be between 1 and " + OutputChannels.Count + ".");
                            }
                        }
                        else
                        {
                            OnFeedback("ERROR", args[0] + ": Second argument not recognized.");
                        }
                    }

                    break;




                // Read-only report of every output's stored number, name and active flag.
                case "Get_Output_Channels_Status":




                    OnFeedback("INFO", "Output channels status:");

                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        OnFeedback("INFO", "Output: " + OutputChannels[i].Number + " -  Name: " + OutputChannels[i].Name + " - Active: " + OutputChannels[i].IsActive);
                    }

                    break;




                // Usage: Calibrate_Input_Channel <input number>. The device sample rate is forced
                // first. Then the calibration settings are printed, the THD harmonic list is
                // built, and the chosen channel is calibrated.
                case "Calibrate_Input_Channel":




                    try
                    {
                        // ForceSampleRate receives installDir. Any exception it throws is reported
                        // as no connected device and ends the run without END.
                        ForceSampleRate(installDir);
                    }
                    catch
                    {
                        OnFeedback("ERROR", "No device connected to this computer.");
                        return;
                    }

                    {
                        // The list stays empty when THD is not requested, and it is passed as it
                        // is to the calibration.
                        List<double> calibrationHarmonicsTHD = new List<double>();

                        // Checked after the sample rate is forced, so a call with too few tokens
                        // still touches the device first.
                        if (args.Length < 2)
                        {
                            OnFeedback("ERROR", "Not enough arguments.");
                            return;
                        }

                        int index = 0;
                        if (int.TryParse(args[1], out index))
                        {
                            // The same 1-based range as in Set_Input_Channel applies; position
                            // index - 1 is the channel calibrated.
                            if ((index > 0) && (index <= InputChannels.Count))
                            {
                                OnFeedback("SETUP", "Calibration settings:");
                                OnFeedback("SETUP", "Reference Frequency = " + calibrationSettings.ReferenceFrequency + " Hz");
                                // The reference level is printed with its stored unit and the word
                                // rms.
                                OnFeedback("SETUP", "Reference Level = " + calibrationSettings.ReferenceLevel + " " + calibrationSettings.ReferenceUnit + " rms");
                                OnFeedback("SETUP", "Duration = " + calibrationSettings.Duration + " s");
                                OnFeedback("SETUP", "Result file format = " + calibrationSettings.ResultFileFormatType);

                                if (calibrationSettings.CalculateTHD)
                                {
                                    string temp = calibrationSettings.HarmonicsTHD;
                                    // Tokens are split on commas only. double.TryParse accepts the
                                    // leading space left by ", " under its default number styles.
                                    string[] harmonics = temp.Split(new char[] { ',' });

                                    // The fundamental, 1.0, always comes first and is the only way
                                    // 1 enters the list; the display text starts as "1" to match.
                                    calibrationHarmonicsTHD.Add(1.0);
                                    temp = "1";

                                    for (int h = 0; h < harmonics.Length; h++)
                                    {
                                        double harmonic = 0.0;

                                        if (double.TryParse(harmonics[h], out harmonic))
                                        {
                                            // Example: "2, 3, 1, 15, x" keeps 2 and 3, drops 1
                                            // (already present), drops 15 (above 10) and skips x
                                            // (unparseable). This gives [1, 2, 3] and the text "1,
                                            // 2, 3". Repeated values such as "2, 2" are both kept.
                                            if ((harmonic != 1.0) && (harmonic <= 10.0))
                                            {
                                                calibrationHarmonicsTHD.Add(harmonic);
                                                temp = temp + ", " + calibrationHarmonicsTHD[calibrationHarmonicsTHD.Count - 1];
                                            }
                                        }
                                    }
                                    OnFeedback("SETUP", "THD calculated with harmonics " + temp);
                                }

                                OnFeedback("MEASURE", "Calibration running on input channel " + index + ":");
                                // recording is set true before the call; the output calibration
                                // case sets it false instead.
                                recording = true;
                                // InputChannelCalibration gets the settings, the 1-based channel
                                // number and the harmonic list, and returns false when it rejects
                                // the result.
                                bool ok = InputChannelCalibration(calibrationSettings, index, calibrationHarmonicsTHD);
                                if (ok)
                                {
                                    // Save the new sensitivity
                                    serializer = new XmlSerializer(typeof(List<InputChannel>));
                                    // The list is saved only on success, so a failed calibration
                                    // leaves Input Channels.xml as it was.
                                    using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                    {
                                        serializer.Serialize(sw, InputChannels);
                                    }

                                    // Sensitivity is read back from the list entry after the call
                                    // and shown with three decimals and the channel's unit.
                                    OnFeedback("RESULT", "Input channel " + index + " calibrated. New sensitivity = " + InputChannels[index - 1].Sensitivity.ToString("0.000") + " " + InputChannels[index - 1].SensitivityUnit);
                                }
                                else
                                {
                                    // A false result is reported as too low a sensitivity, and the
                                    // case then breaks with END.
                                    OnFeedback("ERROR", "Calculated sensitivity is too low. Please check the calibrator.");
                                }
                            }
                            else
                            {
                                OnFeedback("ERROR", args[0] + ": Second argument must be between 1 and " + InputChannels.Count + ".");
                            }
                        }
                        else
                        {
                            OnFeedback("ERROR", args[0] + ": Second argument not recognized.");
                        }
                    }

                    break;




                // Usage: Calibrate_Output_Channel <input number> <output number>. The output's
                // fixed sine takes its level, frequency and duration from the output calibration
                // settings, and the pair of channels is passed to OutputChannelCalibration.
                case "Calibrate_Output_Channel":




                    try
                    {
                        ForceSampleRate(installDir);
                    }
                    catch
                    {
                        OnFeedback("ERROR", "No device connected to this computer.");
                        return;
                    }

                    {
                        int indexI = 0, indexO = 0;

                        // As in input calibration, the token count is checked only after the
                        // sample rate has been forced.
                        if (args.Length < 3)
                        {
                            OnFeedback("ERROR", "Not enough arguments.");
                            return;
                        }

                        // Both tokens are parsed before either range is checked. The input number
                        // is range-checked first, so when both numbers are wrong only the input
                        // error is shown.
                        if (int.TryParse(args[1], out indexI))
                        {
                            if (int.TryParse(args[2], out indexO))
                            {
                                if ((indexI > 0) && (indexI <= InputChannels.Count))
                                {
                                    if ((indexO > 0) && (indexO <= OutputChannels.Count))
                                    {
                                        OnFeedback("SETUP", "Calibration settings:");
                                        OnFeedback("SETUP", "Frequency = " + outputCalibrationSettings.Frequency + " Hz");
                                        // The level unit is the output sensitivity unit with "/V"
                                        // removed, so "Pa/V" is shown as "Pa".
                                        OnFeedback("SETUP", "Level = " + outputCalibrationSettings.Level + " " + OutputChannels[indexO - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                        OnFeedback("SETUP", "Duration = " + outputCalibrationSettings.Duration + " s");

                                        bool canCalibrate = true;

                                        // The channel's EQ file name is cleared in memory before
                                        // calibrating, whatever the signal type. If the
                                        // calibration succeeds, the cleared value is saved with
                                        // the list.
                                        OutputChannels[indexO - 1].EQFile = "";

                                        OnFeedback("SETUP", "Output channel " + OutputChannels[indexO - 1].Number + " settings:");

                                        OnFeedback("SETUP", "Signal Type = " + OutputChannels[indexO - 1].SignalType);

                                        // Only Sine is handled. Every other signal type is
                                        // reported, and canCalibrate blocks the measurement.
                                        switch (OutputChannels[indexO - 1].SignalType)
                                        {
                                            case GeneratorSignalType.Sine:
                                                // The calibration values overwrite the channel's
                                                // FixedSine settings, so on success they are saved
                                                // to Output Channels.xml along with the new
                                                // sensitivity.
                                                OutputChannels[indexO - 1].FixedSine.Level = outputCalibrationSettings.Level;
                                                OutputChannels[indexO - 1].FixedSine.Frequency = outputCalibrationSettings.Frequency;
                                                OutputChannels[indexO - 1].FixedSine.Duration = outputCalibrationSettings.Duration;

                                                OnFeedback("SETUP", "Level = " + OutputChannels[indexO - 1].FixedSine.Level + " " + OutputChannels[indexO - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                OnFeedback("SETUP", "Frequency = " + OutputChannels[indexO - 1].FixedSine.Frequency + " Hz");
                                                OnFeedback("SETUP", "Duration = " + OutputChannels[indexO - 1].FixedSine.Duration + " s");

                                                break;

                                            default:
                                                OnFeedback("SETUP", "Signal Type = " + OutputChannels[indexO - 1].SignalType + " not supported for calibration.");
                                                canCalibrate = false;
                                                break;
                                        }

                                        if (canCalibrate)
                                        {
                                            OnFeedback("MEASURE", "Calibration running on input channel " + indexI + " and output channel " + indexO + ":");
                                            // recording is set false for this calibration only;
                                            // the other measurement calls set it true.
                                            recording = false;
                                            // A false result produces no message here, and the run
                                            // still ends with END.
                                            bool ok = OutputChannelCalibration(outputCalibrationSettings, indexI, indexO);
                                            if (ok)
                                            {
                                                // Save the new sensitivity
                                                serializer = new XmlSerializer(typeof(List<OutputChannel>));
                                                using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                                                {
                                                    serializer.Serialize(sw, OutputChannels);
                                                }

                                                // The new sensitivity is read back from the output
                                                // list entry and shown with three decimals and its
                                                // unit.
                                                OnFeedback("RESULT", "Output channel " + indexO + " calibrated. New sensitivty = " + OutputChannels[indexO - 1].Sensitivity.ToString("0.000") + " " + OutputChannels[indexO - 1].SensitivityUnit);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The output range error is reached only after the input
                                        // number has passed its own range check.
                                        OnFeedback("ERROR", args[0] + ": Third argument (output channel number) must be between 1 and " + OutputChannels.Count + ".");
                                    }
                                }
                                else
                                {
                                    OnFeedback("ERROR", args[0] + ": Second argument (input channel number) must be between 1 and " + InputChannels.Count + ".");
                                }
                            }
                            else
                            {
                                OnFeedback("ERROR", args[0] + ": Third argument (output channel number) not recognized.");
                            }
                        }
                        else
                        {
                            OnFeedback("ERROR", args[0] + ": Second argument (input channel number) not recognized.");
                        }
                    }

                    break;




                // Placeholder command: it prints a notice and performs no measurement or file
                // write.
                case "Equalize_Input_Channel":




                    OnFeedback("INFO", "FUTURE DEVELOPMENT.");

                    break;




                // Usage: Equalize_Output_Channel <input number> <output number> [v]. The output's
                // generator is set up over the equalization frequency range, and
                // OutputChannelEqualization runs on the chosen pair.
                case "Equalize_Output_Channel":




                    try
                    {
                        ForceSampleRate(installDir);
                    }
                    catch
                    {
                        OnFeedback("ERROR", "No device connected to this computer.");
                        return;
                    }

                    {
                        int indexI = 0, indexO = 0;

                        // The token count is checked after the sample rate has been forced, as in
                        // the calibration cases.
                        if (args.Length < 3)
                        {
                            OnFeedback("ERROR", "Not enough arguments.");
                            return;
                        }

                        if (int.TryParse(args[1], out indexI))
                        {
                            if (int.TryParse(args[2], out indexO))
                            {
                                if ((indexI > 0) && (indexI <= InputChannels.Count))
                                {
                                    if ((indexO > 0) && (indexO <= OutputChannels.Count))
                                    {
                                        OnFeedback("SETUP", "Equalization settings:");
                                        OnFeedback("SETUP", "Reference Frequency = " + equalizationSettings.ReferenceFrequency + " Hz");
                                        OnFeedback("SETUP", "Frequency Start = " + equalizationSettings.FrequencyStart + " Hz");
                                        OnFeedback("SETUP", "Frequency End = " + equalizationSettings.FrequencyEnd + " Hz");
                                        OnFeedback("SETUP", "Filter Length = " + equalizationSettings.FilterLength);
                                        OnFeedback("SETUP", "Measure and remove extra latency = " + equalizationSettings.MeasureAndRemoveExtraLatency);
                                        OnFeedback("SETUP", "Result file format = " + equalizationSettings.ResultFileFormatType);

                                        bool canEqualize = true;

                                        bool relativeMode = false;
                                        // relativeMode is true only when there are exactly four
                                        // tokens, the fourth is "v", and the output already has an
                                        // EQ file set. Any other fourth token, or a fifth token,
                                        // clears the EQ file name instead. Example:
                                        // "Equalize_Output_Channel 1 2 v" on a channel whose
                                        // EQFile is "" runs with relativeMode false and keeps the
                                        // empty name.
                                        if (args.Length == 4)
                                        {
                                            if (args[3] == "v")
                                            {
                                                if (OutputChannels[indexO - 1].EQFile == "")
                                                    relativeMode = false;
                                                else
                                                    relativeMode = true;
                                            }
                                            else
                                            {
                                                // A fourth token other than "v" clears the stored EQ
                                                // file name in memory.
                                                OutputChannels[indexO - 1].EQFile = "";
                                            }
                                        }
                                        else
                                        {
                                            // Without a fourth token the stored EQ file name is
                                            // cleared as well, and relativeMode stays false.
                                            OutputChannels[indexO - 1].EQFile = "";
                                        }

                                        OnFeedback("SETUP", "Output channel " + OutputChannels[indexO - 1].Number + " settings:");

                                        OnFeedback("SETUP", "Signal Type = " + OutputChannels[indexO - 1].SignalType);

                                        switch (OutputChannels[indexO - 1].SignalType)
                                        {
                                            // White and Pink differ only in Slope, 0 or 6, as the
                                            // printed message explains. Both are forced to
                                            // filtered noise between the equalization start and
                                            // end frequencies.
                                            case GeneratorSignalType.White:
                                                OutputChannels[indexO - 1].Random.Slope = 0;
                                                OutputChannels[indexO - 1].Random.IsFiltered = true;
                                                // The band is ordered so that the high-pass edge is
                                                // the lower value: start 20000 and end 20 give
                                                // HiPassFrequency 20 and LoPassFrequency 20000.
                                                // Equal values take the else branch, and both edges
                                                // get the same frequency.
                                                if (equalizationSettings.FrequencyStart < equalizationSettings.FrequencyEnd)
                                                {
                                                    OutputChannels[indexO - 1].Random.HiPassFrequency = equalizationSettings.FrequencyStart;
                                                    OutputChannels[indexO - 1].Random.LoPassFrequency = equalizationSettings.FrequencyEnd;
                                                }
                                                else
                                                {
                                                    OutputChannels[indexO - 1].Random.HiPassFrequency = equalizationSettings.FrequencyEnd;
                                                    OutputChannels[indexO - 1].Random.LoPassFrequency = equalizationSettings.FrequencyStart;
                                                }

                                                // Level and Duration are printed from the channel's
                                                // own Random settings; equalization does not change
                                                // them.
                                                OnFeedback("SETUP", "Level = " + OutputChannels[indexO - 1].Random.Level + " " + OutputChannels[indexO - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                OnFeedback("SETUP", "IsFiltered = " + OutputChannels[indexO - 1].Random.IsFiltered);
                                                OnFeedback("SETUP", "High-Pass Lower-Limit Frequency = " + OutputChannels[indexO - 1].Random.HiPassFrequency + " Hz");
                                                OnFeedback("SETUP", "Low-Pass Upper-Limit Frequency = " + OutputChannels[indexO - 1].Random.LoPassFrequency + " Hz");
                                                OnFeedback("SETUP", "Slope = " + OutputChannels[indexO - 1].Random.Slope + " (0 for white noise, 6 for pink noise)");
                                                OnFeedback("SETUP", "Duration = " + OutputChannels[indexO - 1].Random.Duration + " s");
                                                break;

                                            case GeneratorSignalType.Pink:
                                                // Pink sets the same band as White, using the same
                                                // ordering rule; only the slope value differs.
                                                OutputChannels[indexO - 1].Random.Slope = 6;
                                                OutputChannels[indexO - 1].Random.IsFiltered = true;
                                                if (equalizationSettings.FrequencyStart < equalizationSettings.FrequencyEnd)
                                                {
                                                    OutputChannels[indexO - 1].Random.HiPassFrequency = equalizationSettings.FrequencyStart;
                                                    OutputChannels[indexO - 1].Random.LoPassFrequency = equalizationSettings.FrequencyEnd;
                                                }
                                                else
                                                {
                                                    OutputChannels[indexO - 1].Random.HiPassFrequency = equalizationSettings.FrequencyEnd;
                                                    OutputChannels[indexO - 1].Random.LoPassFrequency = equalizationSettings.FrequencyStart;
                                                }

                                                OnFeedback("SETUP", "Level = " + OutputChannels[indexO - 1].Random.Level + " " + OutputChannels[indexO - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                OnFeedback("SETUP", "IsFiltered = " + OutputChannels[indexO - 1].Random.IsFiltered);
                                                OnFeedback("SETUP", "High-Pass Lower-Limit Frequency = " + OutputChannels[indexO - 1].Random.HiPassFrequency + " Hz");
                                                OnFeedback("SETUP", "Low-Pass Upper-Limit Frequency = " + OutputChannels[indexO - 1].Random.LoPassFrequency + " Hz");
                                                OnFeedback("SETUP", "Slope = " + OutputChannels[indexO - 1].Random.Slope + " (0 for white noise, 6 for pink noise)");
                                                OnFeedback("SETUP", "Duration = " + OutputChannels[indexO - 1].Random.Duration + " s");
                                                break;

                                            case GeneratorSignalType.Sweep:
                                                // Sweep copies start and end unchanged, so a start
                                                // above the end is kept as given, unlike the noise
                                                // types.
                                                OutputChannels[indexO - 1].SweepSine.StartFrequency = equalizationSettings.FrequencyStart;
                                                OutputChannels[indexO - 1].SweepSine.EndFrequency = equalizationSettings.FrequencyEnd;

                                                OnFeedback("SETUP", "Level = " + OutputChannels[indexO - 1].SweepSine.Level + " " + OutputChannels[indexO - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                OnFeedback("SETUP", "Start Frequency = " + OutputChannels[indexO - 1].SweepSine.StartFrequency + " Hz");
                                                OnFeedback("SETUP", "End Frequency = " + OutputChannels[indexO - 1].SweepSine.EndFrequency + " Hz");
                                                OnFeedback("SETUP", "Sweep Mode = " + OutputChannels[indexO - 1].SweepSine.SweepMode);
                                                OnFeedback("SETUP", "Sweep Time = " + OutputChannels[indexO - 1].SweepSine.SweepTime + " s");

                                                break;

                                            case GeneratorSignalType.Step:
                                                // Step also copies the range without reordering; its
                                                // resolution settings are only printed, not changed.
                                                OutputChannels[indexO - 1].StepSine.StartFrequency = equalizationSettings.FrequencyStart;
                                                OutputChannels[indexO - 1].StepSine.EndFrequency = equalizationSettings.FrequencyEnd;

                                                OnFeedback("SETUP", "Level = " + OutputChannels[indexO - 1].StepSine.Level + " " + OutputChannels[indexO - 1].SensitivityUnit.Replace("/V", "") + " rms");
                                                OnFeedback("SETUP", "Start Frequency = " + OutputChannels[indexO - 1].StepSine.StartFrequency + " Hz");
                                                OnFeedback("SETUP", "End Frequency = " + OutputChannels[indexO - 1].StepSine.EndFrequency + " Hz");

                                                // Only the printed text depends on the resolution
                                                // type. R10 to R80 print the preferred series and
                                                // the settling limits; UserDefined prints the mode,
                                                // the increment and the settling periods.
                                                switch (OutputChannels[indexO - 1].StepSine.ResolutionType)
                                                {
                                                    case StepSineResolutionType.R10:
                                                        OnFeedback("SETUP", "Step Increment = ISO preferred frequency serie R10");
                                                        OnFeedback("SETUP", "Minimum number of settling cycles = " + OutputChannels[indexO - 1].StepSine.MinCycles);
                                                        OnFeedback("SETUP", "Minimum settling duration = " + OutputChannels[indexO - 1].StepSine.MinDuration + " s");
                                                        break;

                                                    case StepSineResolutionType.R20:
                                                        OnFeedback("SETUP", "Step Increment = ISO preferred frequency serie R20");
                                                        OnFeedback("SETUP", "Minimum number of settling cycles = " + OutputChannels[indexO - 1].StepSine.MinCycles);
                                                        OnFeedback("SETUP", "Minimum settling duration = " + OutputChannels[indexO - 1].StepSine.MinDuration + " s");
                                                        break;

                                                    case StepSineResolutionType.R40:
                                                        OnFeedback("SETUP", "Step Increment = ISO preferred frequency serie R40");
                                                        OnFeedback("SETUP", "Minimum number of settling cycles = " + OutputChannels[indexO - 1].StepSine.MinCycles);
                                                        OnFeedback("SETUP", "Minimum settling duration = " + OutputChannels[indexO - 1].StepSine.MinDuration + " s");
                                                        break;

                                                    case StepSineResolutionType.R80:
                                                        OnFeedback("SETUP", "Step Increment = ISO preferred frequency serie R80");
                                                        OnFeedback("SETUP", "Minimum number of settling cycles = " + OutputChannels[indexO - 1].StepSine.MinCycles);
                                                        OnFeedback("SETUP", "Minimum settling duration = " + OutputChannels[indexO - 1].StepSine.MinDuration + " s");
                                                        break;

                                                    case StepSineResolutionType.UserDefined:
                                                        OnFeedback("SETUP", "Step Mode = " + OutputChannels[indexO - 1].StepSine.StepMode);
                                                        // The increment unit follows the step mode: hertz
                                                        // for Linear, steps per decade for Logarithmic and
                                                        // steps per octave for Octaves.
                                                        switch (OutputChannels[indexO - 1].StepSine.StepMode)
                                                        {
                                                            case ScanningModeType.Linear:
                                                                OnFeedback("SETUP", "Step Increment = " + OutputChannels[indexO - 1].StepSine.StepIncrement + " Hz");
                                                                break;

                                                            case ScanningModeType.Logarithmic:
                                                                OnFeedback("SETUP", "Step Increment = " + OutputChannels[indexO - 1].StepSine.StepIncrement + " Steps/Decade");
                                                                break;

                                                            case ScanningModeType.Octaves:
                                                                OnFeedback("SETUP", "Step Increment = " + OutputChannels[indexO - 1].StepSine.StepIncrement + " Steps/Octave");
                                                                break;
                                                        }
                                                        OnFeedback("SETUP", "Settling time = " + OutputChannels[indexO - 1].StepSine.SettlingPeriods + " periods");
                                                        break;
                                                }
                                                break;

                                            case GeneratorSignalType.WaveformStreaming:
                                                {
                                                    // The streaming file must exist, have a ".wav" or
                                                    // ".WAV" extension (other letter cases such as
                                                    // ".Wav" are refused) and be sampled at 96000 Hz.
                                                    // Each failure stops the run without END.
                                                    string filename = OutputChannels[indexO - 1].WaveformStreaming.Filename;
                                                    FileInfo fileInfo = new FileInfo(filename);
                                                    if (fileInfo.Exists)
                                                    {
                                                        if ((fileInfo.Extension == ".wav") || (fileInfo.Extension == ".WAV"))
                                                        {
                                                            try
                                                            {
                                                                // Opening the file with NAudio's WaveFileReader
                                                                // reads its header. A file it cannot read throws,
                                                                // and the catch below reports the exception message.
                                                                WaveFileReader waveFileReader = new WaveFileReader(filename);

                                                                if (waveFileReader.WaveFormat.SampleRate != 96000)
                                                                {
                                                                    OnFeedback("ERROR", filename + ", associated with " + OutputChannels[indexO - 1].Name + ", must be sampled at 96 kHz.");
                                                                    waveFileReader.Dispose();
                                                                    return;
                                                                }

                                                                // The reader is needed only for the sample-rate
                                                                // check and is closed before the measurement starts.
                                                                waveFileReader.Close();
                                                                waveFileReader.Dispose();
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                OnFeedback("ERROR", "Error with " + filename + ", associated with " + OutputChannels[indexO - 1].Name + ": " + ex.Message + ".");
                                                                return;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            OnFeedback("ERROR", filename + ", associated with " + OutputChannels[indexO - 1].Name + ", must be a WAV file.");
                                                            return;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        OnFeedback("ERROR", filename + ", associated with " + OutputChannels[indexO - 1].Name + ", doesn't exist.");
                                                        return;
                                                    }
                                                }

                                                // The file name, channel index and level are printed
                                                // only after the file has passed all three checks.
                                                OnFeedback("SETUP", "Filename = " + OutputChannels[indexO - 1].WaveformStreaming.Filename);
                                                OnFeedback("SETUP", "Channel index = " + OutputChannels[indexO - 1].WaveformStreaming.ChannelIndex);
                                                OnFeedback("SETUP", "Level = " + OutputChannels[indexO - 1].WaveformStreaming.Level + " " + OutputChannels[indexO - 1].SensitivityUnit.Replace("/V", "") + " rms");

                                                break;

                                            default:
                                                // Any other signal type is reported, and canEqualize
                                                // stops the measurement; the run still ends normally
                                                // with END.
                                                OnFeedback("ERROR", "Signal Type = " + OutputChannels[indexO - 1].SignalType + " not supported for equalization.");
                                                canEqualize = false;
                                                break;
                                        }

                                        if (canEqualize)
                                        {
                                            // crossChannels is rebuilt with one pair. By the
                                            // argument order used in the test cases below, the
                                            // output channel fills the response slot with id 1 and
                                            // the input channel fills the reference slot with id
                                            // 0. Each unit has "/V" or "mV/" removed.
                                            crossChannels = new List<CrossChannel>();
                                            crossChannels.Add(new CrossChannel(1,
                                                OutputChannels[indexO - 1].Name,
                                                OutputChannels[indexO - 1].SensitivityUnit.Replace("/V", ""),
                                                0,
                                                InputChannels[indexI - 1].Name,
                                                InputChannels[indexI - 1].SensitivityUnit.Replace("mV/", "")));

                                            OnFeedback("MEASURE", "Equalization running on input channel " + indexI + " and output channel " + indexO + ":");
                                            // recording is set true before the call. The call
                                            // returns nothing, so no success or failure is checked
                                            // here.
                                            recording = true;
                                            OutputChannelEqualization(equalizationSettings, indexI, indexO, relativeMode);

                                            // Save Input Channel settings file
                                            serializer = new XmlSerializer(typeof(List<InputChannel>));
                                            // Input Channels.xml is rewritten from the in-memory
                                            // list after equalization.
                                            using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                            {
                                                serializer.Serialize(sw, InputChannels);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        OnFeedback("ERROR", args[0] + ": Third argument (output channel number) must be between 1 and " + OutputChannels.Count + ".");
                                    }
                                }
                                else
                                {
                                    OnFeedback("ERROR", args[0] + ": Second argument (input channel number) must be between 1 and " + InputChannels.Count + ".");
                                }
                            }
                            else
                            {
                                OnFeedback("ERROR", args[0] + ": Third argument (output channel number) not recognized.");
                            }
                        }
                        else
                        {
                            OnFeedback("ERROR", args[0] + ": Second argument (input channel number) not recognized.");
                        }
                    }

                    break;




                // Usage: Time_Data_Recording, with no further tokens. Active inputs are collected,
                // the sample rate is forced, the settings are printed, and TimeDataRecording runs
                // with the stored recording settings.
                case "Time_Data_Recording":




                    {
                        // Make sure that all recorded files on works during the same measurement have different names

                        allRecordedFiles = new List<string>();

                        // Every input is checked, active or not. The first repeated name stops the
                        // run before anything is recorded.
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (!allRecordedFiles.Contains(InputChannels[i].Name))
                            {
                                allRecordedFiles.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                OnFeedback("ERROR", "At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                return;
                            }
                        }
                    }

                    // Get active inputs
                    activeInputs = new Dictionary<int, string>();
                    // activeInputs maps each active input's 1-based channel number to its name, in
                    // list order. With inputs 1 and 3 active it holds {1: name1, 3: name3}.
                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            activeInputs.Add(i + 1, InputChannels[i].Name);
                        }
                    }

                    // With no active input, the run stops before the device is touched.
                    if (activeInputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one input must be active. Operation canceled.");
                        return;
                    }

                    // Make activeChannels list
                    activeChannels = new List<ActiveChannel>();
                    // activeChannels gives each active input a running id from 0. Inputs 1 and 3
                    // become ids 0 and 1, and each keeps its channel number and name.
                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                    }

                    try
                    {
                        // The sample rate is forced only after the channel checks pass, so a
                        // configuration error is reported without touching the device.
                        ForceSampleRate(installDir);
                    }
                    catch
                    {
                        OnFeedback("ERROR", "No device connected to this computer.");
                        return;
                    }

                    // Print test settings
                    OnFeedback("SETUP", "Time data recording settings:");
                    OnFeedback("SETUP", "Filename = " + timeDataRecordingSettings.Filename);
                    OnFeedback("SETUP", "Recording File Format = " + timeDataRecordingSettings.RecordingFileFormatType);
                    OnFeedback("SETUP", "Auto Increment Filename = " + timeDataRecordingSettings.AutoIncrementFilename);
                    OnFeedback("SETUP", "Trigger = " + timeDataRecordingSettings.TriggerType);
                    // Trigger channel and level are printed only for the input-channel trigger
                    // type, with the level shown as a percentage.
                    if (timeDataRecordingSettings.TriggerType == TriggerTypes.InputChannel)
                    {
                        OnFeedback("SETUP", "Trigger Channel = " + timeDataRecordingSettings.TriggerChannel);
                        OnFeedback("SETUP", "Trigger Level  = " + timeDataRecordingSettings.TriggerLevel + " %");
                    }
                    OnFeedback("SETUP", "Recording Time = " + timeDataRecordingSettings.RecordingTime + " s");

                    activeInputsString = "";
                    // Builds a comma-separated list of active channel numbers for the MEASURE
                    // message; channels 1 and 3 give "1, 3".
                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        if (activeInputsString == "")
                        {
                            activeInputsString = activeInputs.ElementAt(i).Key.ToString();
                        }
                        else
                        {
                            activeInputsString += ", " + activeInputs.ElementAt(i).Key.ToString();
                        }
                    }

                    if (activeInputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one input must be active. Operation canceled.");
                        return;
                    }

                    OnFeedback("MEASURE", "Time data recording running on input channels " + activeInputsString + ":");
                    recording = true;
                    // TimeDataRecording receives the stored time data recording settings
                    // unchanged; recording is set true just before the call.
                    TimeDataRecording(timeDataRecordingSettings);

                    // This message follows the call without any result check, and END comes after
                    // it.
                    OnFeedback("INFO", "Time data recording finished.");

                    break;




                // Usage: Random_Noise_Test. Active inputs and active Pink or White outputs are
                // collected, ids are assigned, the sample rate is forced and the settings are
                // printed. For FRF or phase-assigned spectra, reference pairs are built before
                // RandomNoiseTest runs.
                case "Random_Noise_Test":




                    {
                        // Make sure that all recorded files on works during the same measurement have different names

                        allRecordedFiles = new List<string>();

                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (!allRecordedFiles.Contains(InputChannels[i].Name))
                            {
                                allRecordedFiles.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                OnFeedback("ERROR", "At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                return;
                            }
                        }
                    }

                    // Get active inputs
                    activeInputs = new Dictionary<int, string>();
                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            activeInputs.Add(i + 1, InputChannels[i].Name);
                        }
                    }

                    // Get active outputs and make sure no duplicate names exist between inputs and outputs
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        // Output names join the input names in the same list, so a name is
                        // rejected if it repeats among the outputs or matches any input. Inactive
                        // channels count too.
                        if (!allRecordedFiles.Contains(OutputChannels[i].Name))
                        {
                            allRecordedFiles.Add(OutputChannels[i].Name);
                        }
                        else
                        {
                            OnFeedback("ERROR", "At least two (input and/or output) channels have the same name. Please check and correct it before launching again the EA engine.");
                            return;
                        }
                    }

                    activeOutputs = new Dictionary<int, string>();
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        // Only active outputs whose signal type is Pink or White take part. Active
                        // outputs of other types are left out without a message.
                        if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Pink || OutputChannels[i].SignalType == GeneratorSignalType.White))
                        {
                            // A filtered noise output needs its high-pass edge strictly below its
                            // low-pass edge: 20 and 20000 pass, while 1000 and 1000 stop the run.
                            // Unfiltered outputs skip this test.
                            if (OutputChannels[i].Random.IsFiltered && OutputChannels[i].Random.HiPassFrequency >= OutputChannels[i].Random.LoPassFrequency)
                            {
                                OnFeedback("ERROR", "At least one active output, with its signal type set to a filtered Pink or White has its high-pass filter frequency higher than its low-pass filter frequency. Operation canceled.");
                                return;
                            }

                            // Output keys are 1-based channel numbers, as for inputs.
                            activeOutputs.Add(i + 1, OutputChannels[i].Name);
                        }
                    }

                    // Both checks run after the lists are built, so the duplicate-name and filter
                    // errors take precedence over these.
                    if (activeInputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one input must be active. Operation canceled.");
                        return;
                    }

                    if (activeOutputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one output must be active, with its signal type set to Pink or White. Operation canceled.");
                        return;
                    }

                    // Make activeChannels list
                    activeChannels = new List<ActiveChannel>();
                    // Outputs get the first ids and inputs follow. With outputs 2 and 4 and inputs
                    // 1, 2 and 3 active, the outputs get ids 0 and 1 and the inputs get 2, 3 and
                    // 4.
                    for (int i = 0; i < activeOutputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i, "output", activeOutputs.ElementAt(i).Key, activeOutputs[activeOutputs.ElementAt(i).Key]));
                    }

                    // missingFromActiveList holds the number of output entries, which is the
                    // offset added to each input's id.
                    int missingFromActiveList = activeChannels.Count;
                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i + missingFromActiveList, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                    }

                    try
                    {
                        ForceSampleRate(installDir);
                    }
                    catch
                    {
                        OnFeedback("ERROR", "No device connected to this computer.");
                        return;
                    }

                    // Print test settings
                    OnFeedback("SETUP", "Random noise test settings:");
                    OnFeedback("SETUP", "Measurement Mode = " + randomNoiseTestSettings.MeasurementModeType);

                    // Settling time does not change the duration used below; it only appears in
                    // the printed line when it is non-zero.
                    if (applicationSettings.SettlingTime == 0.0)
                    {
                        OnFeedback("SETUP", "Duration = " + randomNoiseTestSettings.Duration + " s");
                    }
                    else
                    {
                        OnFeedback("SETUP", "Duration = " + randomNoiseTestSettings.Duration + " s (+ " + applicationSettings.SettlingTime + " s for settling time)");
                    }

                    OnFeedback("SETUP", "Filename = " + randomNoiseTestSettings.Filename);
                    OnFeedback("SETUP", "Result file format = " + randomNoiseTestSettings.ResultFileFormatType);
                    OnFeedback("SETUP", "Measure and remove latencies = " + randomNoiseTestSettings.MeasureAndRemoveExtraLatency);
                    OnFeedback("SETUP", "Apply EQ = " + randomNoiseTestSettings.ApplyEqualization);

                    // All three analysis modes and the nested recording take the test duration as
                    // their averaging or recording time, overwriting the stored values before they
                    // are printed or used. The change is made in memory; this case does not save
                    // the settings file.
                    randomNoiseTestSettings.AnalysisFFTSettings.AveragingTime = randomNoiseTestSettings.Duration;
                    randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = randomNoiseTestSettings.Duration;
                    randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime = randomNoiseTestSettings.Duration;
                    randomNoiseTestSettings.TimeDataRecordingSettings.RecordingTime = randomNoiseTestSettings.Duration;

                    // The printed block depends on the measurement mode: Spectra,
                    // PhaseAssignedSpectra and FRF share the FFT settings, while CPBSynthesis and
                    // CPB each print their own.
                    switch (randomNoiseTestSettings.MeasurementModeType)
                    {
                        case MeasurementModeTypes.Spectra:
                        case MeasurementModeTypes.PhaseAssignedSpectra:
                        case MeasurementModeTypes.FRF:
                            OnFeedback("SETUP", "Sampling Frequency = " + randomNoiseTestSettings.AnalysisFFTSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Frequency Lines = " + randomNoiseTestSettings.AnalysisFFTSettings.FrequencyLines);
                            OnFeedback("SETUP", "Frequency Resolution = " + randomNoiseTestSettings.AnalysisFFTSettings.FrequencyResolution + " Hz");
                            OnFeedback("SETUP", "Block Size = " + randomNoiseTestSettings.AnalysisFFTSettings.BlockSize);
                            OnFeedback("SETUP", "Averaging Type = " + randomNoiseTestSettings.AnalysisFFTSettings.AveragingType);

                            // Linear and MaxHold print the plain averages and averaging time;
                            // Exponential prints the exponential counterparts instead.
                            switch (randomNoiseTestSettings.AnalysisFFTSettings.AveragingType)
                            {
                                case AveragingTypes.Linear:
                                case AveragingTypes.MaxHold:
                                    OnFeedback("SETUP", "Averages = " + randomNoiseTestSettings.AnalysisFFTSettings.Averages);
                                    OnFeedback("SETUP", "Averaging Time = " + randomNoiseTestSettings.AnalysisFFTSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averages = " + randomNoiseTestSettings.AnalysisFFTSettings.ExpAverages);
                                    OnFeedback("SETUP", "Averaging Time = " + randomNoiseTestSettings.AnalysisFFTSettings.ExpAveragingTime + " s");
                                    break;
                            }

                            OnFeedback("SETUP", "Overlap = " + randomNoiseTestSettings.AnalysisFFTSettings.Overlap);
                            OnFeedback("SETUP", "Reference(s) Weighting Window = " + randomNoiseTestSettings.AnalysisFFTSettings.ReferenceWeightingType);
                            OnFeedback("SETUP", "Response(s) Weighting Window = " + randomNoiseTestSettings.AnalysisFFTSettings.ResponseWeightingType);

                            // The FRF estimator line is added only in FRF mode, although all three
                            // FFT-based modes share the rest of the block.
                            if (randomNoiseTestSettings.MeasurementModeType == MeasurementModeTypes.FRF)
                            {
                                OnFeedback("SETUP", "FRF Estimator = " + randomNoiseTestSettings.AnalysisFFTSettings.FRFEstimator);
                            }
                            break;

                        case MeasurementModeTypes.CPBSynthesis:
                            // The CPB synthesis block prints its own sampling, line and block
                            // settings, independent of the FFT settings above.
                            OnFeedback("SETUP", "Sampling Frequency = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Frequency Lines = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.FrequencyLines);
                            OnFeedback("SETUP", "Frequency Resolution = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.FrequencyResolution + " Hz");
                            OnFeedback("SETUP", "Block Size = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                            OnFeedback("SETUP", "Averaging Type = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingType);

                            switch (randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingType)
                            {
                                case AveragingTypes.Linear:
                                case AveragingTypes.MaxHold:
                                    OnFeedback("SETUP", "Averages = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Averages);
                                    OnFeedback("SETUP", "Averaging Time = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averages = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.ExpAverages);
                                    OnFeedback("SETUP", "Averaging Time = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.ExpAveragingTime + " s");
                                    break;
                            }

                            OnFeedback("SETUP", "Overlap = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                            OnFeedback("SETUP", "Weighting Window = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.WeightingType);
                            OnFeedback("SETUP", "Acoustic Weighting = " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType);
                            break;

                        case MeasurementModeTypes.CPB:
                            OnFeedback("SETUP", "Sampling Frequency = " + randomNoiseTestSettings.AnalysisCPBSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Bandwidth Type = " + randomNoiseTestSettings.AnalysisCPBSettings.BandwidthType);
                            OnFeedback("SETUP", "Low Frequency = " + randomNoiseTestSettings.AnalysisCPBSettings.LowFrequency + " Hz");
                            OnFeedback("SETUP", "High Frequency = " + randomNoiseTestSettings.AnalysisCPBSettings.HighFrequency + " Hz");
                            OnFeedback("SETUP", "Averaging Type = " + randomNoiseTestSettings.AnalysisCPBSettings.AveragingType);

                            // For CPB, Linear prints the averaging time and Exponential adds Tau;
                            // any other averaging type prints nothing here.
                            switch (randomNoiseTestSettings.AnalysisCPBSettings.AveragingType)
                            {
                                case AveragingTypes.Linear:
                                    OnFeedback("SETUP", "Averaging Time = " + randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averaging Time = " + randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                    OnFeedback("SETUP", "Tau = " + randomNoiseTestSettings.AnalysisCPBSettings.Tau + " s");
                                    break;
                            }
                            
                            OnFeedback("SETUP", "Acoustic Weighting = " + randomNoiseTestSettings.AnalysisCPBSettings.AcousticWeightingType);
                            OnFeedback("SETUP", "Skip Filters Settling Data = " + randomNoiseTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData);
                            break;
                    }

                    // The recording block is printed only when the test also records time data.
                    if (randomNoiseTestSettings.Recording)
                    {
                        OnFeedback("SETUP", "Time data recording settings:");
                        OnFeedback("SETUP", "Filename = " + randomNoiseTestSettings.TimeDataRecordingSettings.Filename);
                        OnFeedback("SETUP", "Recording File Format = " + randomNoiseTestSettings.TimeDataRecordingSettings.RecordingFileFormatType);
                        OnFeedback("SETUP", "Auto Increment Filename = " + randomNoiseTestSettings.TimeDataRecordingSettings.AutoIncrementFilename);
                        // The nested recording's trigger is set to free run in memory before it is
                        // printed.
                        randomNoiseTestSettings.TimeDataRecordingSettings.TriggerType = TriggerTypes.FreeRun;
                        OnFeedback("SETUP", "Trigger = " + randomNoiseTestSettings.TimeDataRecordingSettings.TriggerType);
                        if (randomNoiseTestSettings.TimeDataRecordingSettings.TriggerType == TriggerTypes.InputChannel)
                        {
                            OnFeedback("SETUP", "Trigger Channel = " + randomNoiseTestSettings.TimeDataRecordingSettings.TriggerChannel);
                            OnFeedback("SETUP", "Trigger Level  = " + randomNoiseTestSettings.TimeDataRecordingSettings.TriggerLevel + " %");
                        }
                        OnFeedback("SETUP", "Recording Time = " + randomNoiseTestSettings.TimeDataRecordingSettings.RecordingTime + " s");
                    }

                    // Both number lists are rebuilt for the MEASURE text. Outputs list their
                    // 1-based channel numbers, not the ids in activeChannels.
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
                            activeInputsString += ", " + activeInputs.ElementAt(i).Key.ToString();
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
                            activeOutputsString += ", " + activeOutputs.ElementAt(i).Key.ToString();
                        }
                    }

                    // Reference pairs are needed only for FRF and phase-assigned spectra; the
                    // other modes go straight to the test.
                    switch (randomNoiseTestSettings.MeasurementModeType)
                    {
                        case MeasurementModeTypes.FRF:
                        case MeasurementModeTypes.PhaseAssignedSpectra:
                            // crossChannels is rebuilt from scratch on each run in these two
                            // modes.
                            crossChannels = new List<CrossChannel>();

                            // For each active channel with a reference name set, a pair is added
                            // when the referenced channel is active too; each response id gets at
                            // most one pair.
                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                InputChannel inchan;
                                OutputChannel outchan;
                                switch (activeChannels[i].ChannelType)
                                {
                                    case "input":
                                        // The name lookup returns this channel, because names were
                                        // checked for uniqueness above.
                                        inchan = InputChannels.Find(ch => ch.Name == activeChannels[i].ChannelName);
                                        if (inchan.ReferenceChannelName != null)
                                        {
                                            // A reference name that is null, blank or "None" means
                                            // no reference, and the channel adds no pair.
                                            if ((inchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "") && (inchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "None"))
                                            {
                                                // The referenced channel must be in activeChannels,
                                                // meaning an active input or an output that passed
                                                // this test's signal-type filter.
                                                if (activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        // outchanRef is looked up by name through
                                                        // activeChannels; with unique names it is the
                                                        // referenced output.
                                                        OutputChannel outchanRef = OutputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelName);
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            // Input response with output reference: an input
                                                            // unit such as "mV/Pa" and an output unit such as
                                                            // "Pa/V" are both reduced to "Pa" for the pair.
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, outchanRef.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Input response with input reference: both units
                                                        // have "mV/" removed.
                                                        InputChannel inchanRef = InputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelName);
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, inchanRef.SensitivityUnit.Replace("mV/", "")));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;

                                    case "output":
                                        // Output responses go through the same null, blank and
                                        // "None" checks on their own reference name.
                                        outchan = OutputChannels.Find(ch => ch.Name == activeChannels[i].ChannelName);
                                        if (outchan.ReferenceChannelName != null)
                                        {
                                            if ((outchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "") && (outchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "None"))
                                            {
                                                if (activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName) != null)
                                                {
                                                    // An output is paired only with another output; no
                                                    // other reference type adds a pair.
                                                    if (activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            OutputChannel outchanRef = OutputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).ChannelName);
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, outchan.SensitivityUnit.Replace("/V", ""), activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).Id, outchan.ReferenceChannelName, outchanRef.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An output that references an active input gets its
                                                        // reference name set to "None" in memory, so it adds
                                                        // no pair.
                                                        outchan.ReferenceChannelName = "None";
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }
                            }

                            // With no pairs the test is not run. The errors are reported and the
                            // case ends, still followed by END.
                            if (crossChannels.Count == 0)
                            {
                                OnFeedback("ERROR", "At least one reference channel name must be defined. The selected reference channel (input or output) must be active.");
                                OnFeedback("ERROR", "If this is an output channel, be sure that its signal type is set to Pink or White. Operation canceled.");
                            }
                            else
                            {
                                // Each pair is listed as response / reference before the
                                // measurement starts.
                                OnFeedback("SETUP", "Cross-spectra used for FRFs or phase assigned spectra calculation will be: ");
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    OnFeedback("SETUP", crossChannels[i].RespChannelName + " / " + crossChannels[i].RefChannelName);
                                }

                                OnFeedback("MEASURE", "Random noise test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                                recording = true;
                                // RandomNoiseTest receives the settings with the durations set
                                // above. crossChannels, activeChannels and the active maps stay
                                // set in their fields during the call.
                                RandomNoiseTest(randomNoiseTestSettings);

                                // Input Channels.xml is rewritten from the in-memory list after
                                // the test returns.
                                serializer = new XmlSerializer(typeof(List<InputChannel>));
                                using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                {
                                    serializer.Serialize(sw, InputChannels);
                                }

                                OnFeedback("INFO", "Random noise test finished.");
                            }
                            break;

                        // Spectra, CPBSynthesis and CPB run without building reference pairs and
                        // without checking crossChannels.
                        default:
                            OnFeedback("MEASURE", "Random noise test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                            recording = true;
                            RandomNoiseTest(randomNoiseTestSettings);

                            serializer = new XmlSerializer(typeof(List<InputChannel>));
                            using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                            {
                                serializer.Serialize(sw, InputChannels);
                            }

                            OnFeedback("INFO", "Random noise test finished.");
                            break;
                    }

                    break;




                // Usage: Swept_Sine_Test. The flow matches the random noise test, but active
                // outputs must use the Sweep signal type and there is no filter-edge check.
                case "Swept_Sine_Test":




                    {
                        // Make sure that all recorded files on works during the same measurement have different names

                        allRecordedFiles = new List<string>();

                        // Input names must be unique across the whole input list before anything
                        // else is prepared.
                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (!allRecordedFiles.Contains(InputChannels[i].Name))
                            {
                                allRecordedFiles.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                OnFeedback("ERROR", "At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                return;
                            }
                        }
                    }

                    // Get active inputs
                    activeInputs = new Dictionary<int, string>();
                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            activeInputs.Add(i + 1, InputChannels[i].Name);
                        }
                    }

                    // Get active outputs and make sure no duplicate names exist between inputs and outputs
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        // Output names must also differ from every input name and from each other.
                        if (!allRecordedFiles.Contains(OutputChannels[i].Name))
                        {
                            allRecordedFiles.Add(OutputChannels[i].Name);
                        }
                        else
                        {
                            OnFeedback("ERROR", "At least two (input and/or output) channels have the same name. Please check and correct it before launching again the EA engine.");
                            return;
                        }
                    }

                    activeOutputs = new Dictionary<int, string>();
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        // Outputs count only when active and set to Sweep; other active outputs
                        // are left out silently.
                        if (OutputChannels[i].IsActive && OutputChannels[i].SignalType == GeneratorSignalType.Sweep)
                        {
                            activeOutputs.Add(i + 1, OutputChannels[i].Name);
                        }
                    }

                    if (activeInputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one input must be active. Operation canceled.");
                        return;
                    }

                    if (activeOutputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one output must be active, with its signal type set to Sweep. Operation canceled.");
                        return;
                    }

                    // Make activeChannels list
                    activeChannels = new List<ActiveChannel>();
                    for (int i = 0; i < activeOutputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i, "output", activeOutputs.ElementAt(i).Key, activeOutputs[activeOutputs.ElementAt(i).Key]));
                    }

                    // This is the offset for input ids, so outputs take ids from 0 and inputs
                    // follow them.
                    int missingFromActiveListSwept = activeChannels.Count;
                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i + missingFromActiveListSwept, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                    }

                    try
                    {
                        ForceSampleRate(installDir);
                    }
                    catch
                    {
                        OnFeedback("ERROR", "No device connected to this computer.");
                        return;
                    }

                    // Print test settings
                    OnFeedback("SETUP", "Swept sine test settings:");
                    OnFeedback("SETUP", "Measurement Mode = " + sweptSineTestSettings.MeasurementModeType);

                    // As in the random noise test, settling time only changes the printed duration
                    // line.
                    if (applicationSettings.SettlingTime == 0.0)
                    {
                        OnFeedback("SETUP", "Duration = " + sweptSineTestSettings.Duration + " s");
                    }
                    else
                    {
                        OnFeedback("SETUP", "Duration = " + sweptSineTestSettings.Duration + " s (+ " + applicationSettings.SettlingTime + " s for settling time)");
                    }

                    OnFeedback("SETUP", "Filename = " + sweptSineTestSettings.Filename);
                    OnFeedback("SETUP", "Result file format = " + sweptSineTestSettings.ResultFileFormatType);
                    OnFeedback("SETUP", "Measure and remove latencies = " + sweptSineTestSettings.MeasureAndRemoveExtraLatency);
                    OnFeedback("SETUP", "Apply EQ = " + sweptSineTestSettings.ApplyEqualization);

                    // The test duration overwrites the averaging and recording times in memory, as
                    // in the random noise test.
                    sweptSineTestSettings.AnalysisFFTSettings.AveragingTime = sweptSineTestSettings.Duration;
                    sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = sweptSineTestSettings.Duration;
                    sweptSineTestSettings.AnalysisCPBSettings.AveragingTime = sweptSineTestSettings.Duration;
                    sweptSineTestSettings.TimeDataRecordingSettings.RecordingTime = sweptSineTestSettings.Duration;

                    switch (sweptSineTestSettings.MeasurementModeType)
                    {
                        case MeasurementModeTypes.Spectra:
                        case MeasurementModeTypes.PhaseAssignedSpectra:
                        case MeasurementModeTypes.FRF:
                            OnFeedback("SETUP", "Sampling Frequency = " + sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Frequency Lines = " + sweptSineTestSettings.AnalysisFFTSettings.FrequencyLines);
                            OnFeedback("SETUP", "Frequency Resolution = " + sweptSineTestSettings.AnalysisFFTSettings.FrequencyResolution + " Hz");
                            OnFeedback("SETUP", "Block Size = " + sweptSineTestSettings.AnalysisFFTSettings.BlockSize);
                            OnFeedback("SETUP", "Averaging Type = " + sweptSineTestSettings.AnalysisFFTSettings.AveragingType);

                            switch (sweptSineTestSettings.AnalysisFFTSettings.AveragingType)
                            {
                                case AveragingTypes.Linear:
                                case AveragingTypes.MaxHold:
                                    OnFeedback("SETUP", "Averages = " + sweptSineTestSettings.AnalysisFFTSettings.Averages);
                                    OnFeedback("SETUP", "Averaging Time = " + sweptSineTestSettings.AnalysisFFTSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averages = " + sweptSineTestSettings.AnalysisFFTSettings.ExpAverages);
                                    OnFeedback("SETUP", "Averaging Time = " + sweptSineTestSettings.AnalysisFFTSettings.ExpAveragingTime + " s");
                                    break;
                            }

                            OnFeedback("SETUP", "Overlap = " + sweptSineTestSettings.AnalysisFFTSettings.Overlap);
                            OnFeedback("SETUP", "Reference(s) Weighting Window = " + sweptSineTestSettings.AnalysisFFTSettings.ReferenceWeightingType);
                            OnFeedback("SETUP", "Response(s) Weighting Window = " + sweptSineTestSettings.AnalysisFFTSettings.ResponseWeightingType);

                            if (sweptSineTestSettings.MeasurementModeType == MeasurementModeTypes.FRF)
                            {
                                OnFeedback("SETUP", "FRF Estimator = " + sweptSineTestSettings.AnalysisFFTSettings.FRFEstimator);
                            }
                            break;

                        case MeasurementModeTypes.CPBSynthesis:
                            OnFeedback("SETUP", "Sampling Frequency = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Frequency Lines = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.FrequencyLines);
                            OnFeedback("SETUP", "Frequency Resolution = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.FrequencyResolution + " Hz");
                            OnFeedback("SETUP", "Block Size = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                            OnFeedback("SETUP", "Averaging Type = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingType);
                            switch (sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingType)
                            {
                                case AveragingTypes.Linear:
                                case AveragingTypes.MaxHold:
                                    OnFeedback("SETUP", "Averages = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.Averages);
                                    OnFeedback("SETUP", "Averaging Time = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averages = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.ExpAverages);
                                    OnFeedback("SETUP", "Averaging Time = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.ExpAveragingTime + " s");
                                    break;
                            }

                            OnFeedback("SETUP", "Overlap = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                            OnFeedback("SETUP", "Weighting Window = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.WeightingType);
                            OnFeedback("SETUP", "Acoustic Weighting = " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType);
                            break;

                        case MeasurementModeTypes.CPB:
                            OnFeedback("SETUP", "Sampling Frequency = " + sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Bandwidth Type = " + sweptSineTestSettings.AnalysisCPBSettings.BandwidthType);
                            OnFeedback("SETUP", "Low Frequency = " + sweptSineTestSettings.AnalysisCPBSettings.LowFrequency + " Hz");
                            OnFeedback("SETUP", "High Frequency = " + sweptSineTestSettings.AnalysisCPBSettings.HighFrequency + " Hz");
                            OnFeedback("SETUP", "Averaging Type = " + sweptSineTestSettings.AnalysisCPBSettings.AveragingType);

                            switch (sweptSineTestSettings.AnalysisCPBSettings.AveragingType)
                            {
                                case AveragingTypes.Linear:
                                    OnFeedback("SETUP", "Averaging Time = " + sweptSineTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averaging Time = " + sweptSineTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                    OnFeedback("SETUP", "Tau = " + sweptSineTestSettings.AnalysisCPBSettings.Tau + " s");
                                    break;
                            }

                            OnFeedback("SETUP", "Acoustic Weighting = " + sweptSineTestSettings.AnalysisCPBSettings.AcousticWeightingType);
                            OnFeedback("SETUP", "Skip Filters Settling Data = " + sweptSineTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData);
                            break;
                    }

                    if (sweptSineTestSettings.Recording)
                    {
                        OnFeedback("SETUP", "Time data recording settings:");
                        OnFeedback("SETUP", "Filename = " + sweptSineTestSettings.TimeDataRecordingSettings.Filename);
                        OnFeedback("SETUP", "Recording File Format = " + sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType);
                        OnFeedback("SETUP", "Auto Increment Filename = " + sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename);
                        // The nested recording trigger is set to free run here too before
                        // printing.
                        sweptSineTestSettings.TimeDataRecordingSettings.TriggerType = TriggerTypes.FreeRun;
                        OnFeedback("SETUP", "Trigger = " + sweptSineTestSettings.TimeDataRecordingSettings.TriggerType);
                        if (sweptSineTestSettings.TimeDataRecordingSettings.TriggerType == TriggerTypes.InputChannel)
                        {
                            OnFeedback("SETUP", "Trigger Channel = " + sweptSineTestSettings.TimeDataRecordingSettings.TriggerChannel);
                            OnFeedback("SETUP", "Trigger Level  = " + sweptSineTestSettings.TimeDataRecordingSettings.TriggerLevel + " %");
                        }
                        OnFeedback("SETUP", "Recording Time = " + sweptSineTestSettings.TimeDataRecordingSettings.RecordingTime + " s");
                    }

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
                            activeInputsString += ", " + activeInputs.ElementAt(i).Key.ToString();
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
                            activeOutputsString += ", " + activeOutputs.ElementAt(i).Key.ToString();
                        }
                    }

                    switch (sweptSineTestSettings.MeasurementModeType)
                    {
                        // The reference pairs follow the same rules as in the random noise test;
                        // only the error text differs, naming Sweep as the required output type.
                        case MeasurementModeTypes.FRF:
                        case MeasurementModeTypes.PhaseAssignedSpectra:
                            crossChannels = new List<CrossChannel>();

                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                InputChannel inchan;
                                OutputChannel outchan;
                                switch (activeChannels[i].ChannelType)
                                {
                                    case "input":
                                        inchan = InputChannels.Find(ch => ch.Name == activeChannels[i].ChannelName);
                                        if (inchan.ReferenceChannelName != null)
                                        {
                                            if ((inchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "") && (inchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "None"))
                                            {
                                                if (activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        OutputChannel outchanRef = OutputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelName);
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, outchanRef.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        InputChannel inchanRef = InputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelName);
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, inchanRef.SensitivityUnit.Replace("mV/", "")));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;

                                    case "output":
                                        outchan = OutputChannels.Find(ch => ch.Name == activeChannels[i].ChannelName);
                                        if (outchan.ReferenceChannelName != null)
                                        { 
                                            if ((outchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "") && (outchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "None"))
                                            {
                                                if (activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            OutputChannel outchanRef = OutputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).ChannelName);
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, outchan.SensitivityUnit.Replace("/V", ""), activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).Id, outchan.ReferenceChannelName, outchanRef.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // As above, an output that references an active
                                                        // input is reset to "None" in memory.
                                                        outchan.ReferenceChannelName = "None";
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }
                            }

                            if (crossChannels.Count == 0)
                            {
                                OnFeedback("ERROR", "At least one reference channel name must be defined. The selected reference channel (input or output) must be active.");
                                OnFeedback("ERROR", "If this is an output channel, be sure that its signal type is set to Sweep. Operation canceled.");
                            }
                            else
                            {
                                OnFeedback("SETUP", "Cross-spectra used for FRFs or phase assigned spectra calculation will be: ");
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    OnFeedback("SETUP", crossChannels[i].RespChannelName + " / " + crossChannels[i].RefChannelName);
                                }

                                OnFeedback("MEASURE", "Swept sine test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                                recording = true;
                                // SweptSineTest receives the settings with the adjusted durations;
                                // recording is set true just before.
                                SweptSineTest(sweptSineTestSettings);

                                // Input Channels.xml is saved after the test returns, in both
                                // branches of this switch.
                                serializer = new XmlSerializer(typeof(List<InputChannel>));
                                using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                {
                                    serializer.Serialize(sw, InputChannels);
                                }

                                OnFeedback("INFO", "Swept sine test finished.");
                            }
                            break;

                        // Modes without reference pairs run the test directly.
                        default:
                            OnFeedback("MEASURE", "Swept sine test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                            recording = true;
                            SweptSineTest(sweptSineTestSettings);

                            serializer = new XmlSerializer(typeof(List<InputChannel>));
                            using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                            {
                                serializer.Serialize(sw, InputChannels);
                            }

                            OnFeedback("INFO", "Swept sine test finished.");
                            break;
                    }

                    break;




                // Usage: Waveform_Streaming_Test. It runs like the swept sine test but with
                // WaveformStreaming outputs, and the test duration comes from the shortest
                // selected wave file instead of the settings.
                case "Waveform_Streaming_Test":




                    {
                        // Make sure that all recorded files on works during the same measurement have different names

                        allRecordedFiles = new List<string>();

                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (!allRecordedFiles.Contains(InputChannels[i].Name))
                            {
                                allRecordedFiles.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                OnFeedback("ERROR", "At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                return;
                            }
                        }
                    }

                    // Get active inputs
                    activeInputs = new Dictionary<int, string>();
                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            activeInputs.Add(i + 1, InputChannels[i].Name);
                        }
                    }

                    // Get active outputs and make sure no duplicate names exist between inputs and outputs
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        if (!allRecordedFiles.Contains(OutputChannels[i].Name))
                        {
                            allRecordedFiles.Add(OutputChannels[i].Name);
                        }
                        else
                        {
                            OnFeedback("ERROR", "At least two (input and/or output) channels have the same name. Please check and correct it before launching again the EA engine.");
                            return;
                        }
                    }

                    activeOutputs = new Dictionary<int, string>();
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        // Outputs count only when active and set to WaveformStreaming.
                        if (OutputChannels[i].IsActive && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            activeOutputs.Add(i + 1, OutputChannels[i].Name);
                        }
                    }

                    if (activeInputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one input must be active. Operation canceled.");
                        return;
                    }

                    if (activeOutputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one output must be active, with its signal type set to WaveformStreaming. Operation canceled.");
                        return;
                    }

                    // Make activeChannels list
                    activeChannels = new List<ActiveChannel>();
                    for (int i = 0; i < activeOutputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i, "output", activeOutputs.ElementAt(i).Key, activeOutputs[activeOutputs.ElementAt(i).Key]));
                    }

                    // This is the offset for input ids, so outputs take ids from 0 and inputs
                    // follow.
                    int missingFromActiveListWF = activeChannels.Count;
                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i + missingFromActiveListWF, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                    }

                    try
                    {
                        ForceSampleRate(installDir);
                    }
                    catch
                    {
                        OnFeedback("ERROR", "No device connected to this computer.");
                        return;
                    }

                    // Get minimum duration of outputs wave files
                    double minimumDuration = 0.0;
                    // Each active output's file is checked for existence, a ".wav" or ".WAV"
                    // extension and a 96000 Hz rate, and the shortest duration found becomes the
                    // test duration. The first failing file stops the run without END.
                    for (int i = 0; i < activeOutputs.Count; i++)
                    {
                        // activeOutputs keys are 1-based channel numbers, so subtracting 1 gives
                        // the list position.
                        string filename = OutputChannels[activeOutputs.ElementAt(i).Key - 1].WaveformStreaming.Filename;
                        FileInfo fileInfo = new FileInfo(filename);
                        if (fileInfo.Exists)
                        {
                            if ((fileInfo.Extension == ".wav") || (fileInfo.Extension == ".WAV"))
                            {
                                try
                                {
                                    WaveFileReader waveFileReader = new WaveFileReader(filename);

                                    if (waveFileReader.WaveFormat.SampleRate != 96000)
                                    {
                                        OnFeedback("ERROR", filename + ", associated with " + activeOutputs.ElementAt(i).Value + ", must be sampled at 96 kHz.");
                                        waveFileReader.Dispose();
                                        return;
                                    }

                                    if (minimumDuration == 0.0)
                                    {
                                        // Duration in seconds is sample count divided by sample
                                        // rate: 960000 samples at 96000 Hz give 10 s. Zero stands
                                        // for "not set yet", so a file with zero samples leaves it
                                        // at 0 and the next file's length replaces it.
                                        minimumDuration = (double)waveFileReader.SampleCount / (double)waveFileReader.WaveFormat.SampleRate;
                                    }
                                    else
                                    {
                                        // A second file of 480000 samples gives 5 s, and Math.Min
                                        // keeps 5.
                                        minimumDuration = Math.Min(minimumDuration, (double)waveFileReader.SampleCount / (double)waveFileReader.WaveFormat.SampleRate);
                                    }


                                    waveFileReader.Close();
                                    waveFileReader.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    OnFeedback("ERROR", "Error with " + filename + ", associated with " + activeOutputs.ElementAt(i).Value + ": " + ex.Message + ".");
                                    return;
                                }
                            }
                            else
                            {
                                OnFeedback("ERROR", filename + ", associated with " + activeOutputs.ElementAt(i).Value + ", must be a WAV file.");
                                return;
                            }
                        }
                        else
                        {
                            OnFeedback("ERROR", filename + ", associated with " + activeOutputs.ElementAt(i).Value + ", doesn't exist.");
                            return;
                        }
                    }

                    // Print test settings
                    OnFeedback("SETUP", "Waveform streaming test settings:");
                    OnFeedback("SETUP", "Measurement Mode = " + waveformStreamingTestSettings.MeasurementModeType);

                    // The printed duration is the shortest file length, not a stored duration.
                    OnFeedback("SETUP", "Duration = " + minimumDuration.ToString() + " s (adjusted to the shortest wave file defined)");


                    OnFeedback("SETUP", "Filename = " + waveformStreamingTestSettings.Filename);


                    OnFeedback("SETUP", "Result file format = " + waveformStreamingTestSettings.ResultFileFormatType);
                    OnFeedback("SETUP", "Measure and remove latencies = " + waveformStreamingTestSettings.MeasureAndRemoveExtraLatency);
                    OnFeedback("SETUP", "Apply EQ = " + waveformStreamingTestSettings.ApplyEqualization);

                    // The shortest file length overwrites all averaging and recording times, in
                    // the same way Duration does in the other tests.
                    waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime = minimumDuration;
                    waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = minimumDuration;
                    waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime = minimumDuration;
                    waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingTime = minimumDuration;

                    switch (waveformStreamingTestSettings.MeasurementModeType)
                    {
                        case MeasurementModeTypes.Spectra:
                        case MeasurementModeTypes.PhaseAssignedSpectra:
                        case MeasurementModeTypes.FRF:
                            OnFeedback("SETUP", "Sampling Frequency = " + waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Frequency Lines = " + waveformStreamingTestSettings.AnalysisFFTSettings.FrequencyLines);
                            OnFeedback("SETUP", "Frequency Resolution = " + waveformStreamingTestSettings.AnalysisFFTSettings.FrequencyResolution + " Hz");
                            OnFeedback("SETUP", "Block Size = " + waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize);
                            OnFeedback("SETUP", "Averaging Type = " + waveformStreamingTestSettings.AnalysisFFTSettings.AveragingType);

                            switch (waveformStreamingTestSettings.AnalysisFFTSettings.AveragingType)
                            {
                                case AveragingTypes.Linear:
                                case AveragingTypes.MaxHold:
                                    OnFeedback("SETUP", "Averages = " + waveformStreamingTestSettings.AnalysisFFTSettings.Averages);
                                    OnFeedback("SETUP", "Averaging Time = " + waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averages = " + waveformStreamingTestSettings.AnalysisFFTSettings.ExpAverages);
                                    OnFeedback("SETUP", "Averaging Time = " + waveformStreamingTestSettings.AnalysisFFTSettings.ExpAveragingTime + " s");
                                    break;
                            }

                            OnFeedback("SETUP", "Overlap = " + waveformStreamingTestSettings.AnalysisFFTSettings.Overlap);
                            OnFeedback("SETUP", "Reference(s) Weighting Window = " + waveformStreamingTestSettings.AnalysisFFTSettings.ReferenceWeightingType);
                            OnFeedback("SETUP", "Response(s) Weighting Window = " + waveformStreamingTestSettings.AnalysisFFTSettings.ResponseWeightingType);

                            if (waveformStreamingTestSettings.MeasurementModeType == MeasurementModeTypes.FRF)
                            {
                                OnFeedback("SETUP", "FRF Estimator = " + waveformStreamingTestSettings.AnalysisFFTSettings.FRFEstimator);
                            }
                            break;

                        case MeasurementModeTypes.CPBSynthesis:
                            OnFeedback("SETUP", "Sampling Frequency = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Frequency Lines = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.FrequencyLines);
                            OnFeedback("SETUP", "Frequency Resolution = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.FrequencyResolution + " Hz");
                            OnFeedback("SETUP", "Block Size = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                            OnFeedback("SETUP", "Averaging Type = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingType);
                            switch (waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingType)
                            {
                                case AveragingTypes.Linear:
                                case AveragingTypes.MaxHold:
                                    OnFeedback("SETUP", "Averages = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Averages);
                                    OnFeedback("SETUP", "Averaging Time = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averages = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.ExpAverages);
                                    OnFeedback("SETUP", "Averaging Time = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.ExpAveragingTime + " s");
                                    break;
                            }

                            OnFeedback("SETUP", "Overlap = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                            OnFeedback("SETUP", "Weighting Window = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.WeightingType);
                            OnFeedback("SETUP", "Acoustic Weighting = " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType);
                            break;

                        case MeasurementModeTypes.CPB:
                            OnFeedback("SETUP", "Sampling Frequency = " + waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency + " Hz");
                            OnFeedback("SETUP", "Bandwidth Type = " + waveformStreamingTestSettings.AnalysisCPBSettings.BandwidthType);
                            OnFeedback("SETUP", "Low Frequency = " + waveformStreamingTestSettings.AnalysisCPBSettings.LowFrequency + " Hz");
                            OnFeedback("SETUP", "High Frequency = " + waveformStreamingTestSettings.AnalysisCPBSettings.HighFrequency + " Hz");
                            OnFeedback("SETUP", "Averaging Type = " + waveformStreamingTestSettings.AnalysisCPBSettings.AveragingType);
                            switch (waveformStreamingTestSettings.AnalysisCPBSettings.AveragingType) 
                            {
                                case AveragingTypes.Linear:
                                    OnFeedback("SETUP", "Averaging Time = " + waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                    break;

                                case AveragingTypes.Exponential:
                                    OnFeedback("SETUP", "Averaging Time = " + waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime + " s");
                                    OnFeedback("SETUP", "Tau = " + waveformStreamingTestSettings.AnalysisCPBSettings.Tau + " s");
                                    break;
                            }
                            OnFeedback("SETUP", "Acoustic Weighting = " + waveformStreamingTestSettings.AnalysisCPBSettings.AcousticWeightingType);
                            OnFeedback("SETUP", "Skip Filters Settling Data = " + waveformStreamingTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData);
                            break;
                    }

                    if (waveformStreamingTestSettings.Recording)
                    {
                        OnFeedback("SETUP", "Time data recording settings:");
                        OnFeedback("SETUP", "Filename = " + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename);
                        OnFeedback("SETUP", "Recording File Format = " + waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType);
                        OnFeedback("SETUP", "Auto Increment Filename = " + waveformStreamingTestSettings.TimeDataRecordingSettings.AutoIncrementFilename);
                        // The nested recording trigger is set to free run before printing, as in
                        // the other tests.
                        waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerType = TriggerTypes.FreeRun;
                        OnFeedback("SETUP", "Trigger = " + waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerType);
                        if (waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerType == TriggerTypes.InputChannel)
                        {
                            OnFeedback("SETUP", "Trigger Channel = " + waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerChannel);
                            OnFeedback("SETUP", "Trigger Level  = " + waveformStreamingTestSettings.TimeDataRecordingSettings.TriggerLevel + " %");
                        }
                        OnFeedback("SETUP", "Recording Time = " + waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingTime + " s");
                    }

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
                            activeInputsString += ", " + activeInputs.ElementAt(i).Key.ToString();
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
                            activeOutputsString += ", " + activeOutputs.ElementAt(i).Key.ToString();
                        }
                    }

                    // The reference pairs follow the random noise rules; the error text names
                    // WaveformStreaming as the required output type.
                    switch (waveformStreamingTestSettings.MeasurementModeType)
                    {
                        case MeasurementModeTypes.FRF:
                        case MeasurementModeTypes.PhaseAssignedSpectra:
                            crossChannels = new List<CrossChannel>();

                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                InputChannel inchan;
                                OutputChannel outchan;
                                switch (activeChannels[i].ChannelType)
                                {
                                    case "input":
                                        inchan = InputChannels.Find(ch => ch.Name == activeChannels[i].ChannelName);
                                        if (inchan.ReferenceChannelName != null)
                                        {
                                            if ((inchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "") && (inchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "None"))
                                            {
                                                if (activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        OutputChannel outchanRef = OutputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelName);
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, outchanRef.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        InputChannel inchanRef = InputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelName);
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, inchanRef.SensitivityUnit.Replace("mV/", "")));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;

                                    case "output":
                                        outchan = OutputChannels.Find(ch => ch.Name == activeChannels[i].ChannelName);
                                        if (outchan.ReferenceChannelName != null)
                                        {
                                            if ((outchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "") && (outchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "None"))
                                            {
                                                if (activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            OutputChannel outchanRef = OutputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).ChannelName);
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, outchan.SensitivityUnit.Replace("/V", ""), activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).Id, outchan.ReferenceChannelName, outchanRef.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        outchan.ReferenceChannelName = "None";
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }
                            }

                            if (crossChannels.Count == 0)
                            {
                                OnFeedback("ERROR", "At least one reference channel name must be defined. The selected reference channel (input or output) must be active.");
                                OnFeedback("ERROR", "If this is an output channel, be sure that its signal type is set to WaveformStreaming. Operation canceled.");
                            }
                            else
                            {
                                OnFeedback("SETUP", "Cross-spectra used for FRFs or phase assigned spectra calculation will be: ");
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    OnFeedback("SETUP", crossChannels[i].RespChannelName + " / " + crossChannels[i].RefChannelName);
                                }

                                OnFeedback("MEASURE", "Waveform streaming test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                                recording = true;
                                // WaveformStreamingTest receives the settings with the duration
                                // taken from the wave files.
                                WaveformStreamingTest(waveformStreamingTestSettings);

                                serializer = new XmlSerializer(typeof(List<InputChannel>));
                                using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                {
                                    serializer.Serialize(sw, InputChannels);
                                }

                                OnFeedback("INFO", "Waveform streaming test finished.");
                            }
                            break;

                        default:
                            OnFeedback("MEASURE", "Waveform streaming test running on input channels " + activeInputsString + ", with output channels " + activeOutputsString + ":");
                            recording = true;
                            WaveformStreamingTest(waveformStreamingTestSettings);

                            serializer = new XmlSerializer(typeof(List<InputChannel>));
                            using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                            {
                                serializer.Serialize(sw, InputChannels);
                            }

                            OnFeedback("INFO", "Waveform streaming test finished.");
                            break;
                    }

                    break;




                // Usage: Step_Sine_Test. The preparation matches the other tests, with Step
                // outputs. It adds THD and rub-and-buzz harmonic lists and prints no duration,
                // since none is set in this case.
                case "Step_Sine_Test":




                    {
                        // Make sure that all recorded files on works during the same measurement have different names

                        allRecordedFiles = new List<string>();

                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (!allRecordedFiles.Contains(InputChannels[i].Name))
                            {
                                allRecordedFiles.Add(InputChannels[i].Name);
                            }
                            else
                            {
                                OnFeedback("ERROR", "At least two input channels have the same name. Please check and correct it before launching again the EA engine.");
                                return;
                            }
                        }
                    }

                    // Get active inputs
                    activeInputs = new Dictionary<int, string>();
                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            activeInputs.Add(i + 1, InputChannels[i].Name);
                        }
                    }

                    // Get active outputs and make sure no duplicate names exist between inputs and outputs
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        if (!allRecordedFiles.Contains(OutputChannels[i].Name))
                        {
                            allRecordedFiles.Add(OutputChannels[i].Name);
                        }
                        else
                        {
                            OnFeedback("ERROR", "At least two (input and/or output) channels have the same name. Please check and correct it before launching again the EA engine.");
                            return;
                        }
                    }

                    activeOutputs = new Dictionary<int, string>();
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        // Outputs count only when active and set to Step.
                        if (OutputChannels[i].IsActive && OutputChannels[i].SignalType == GeneratorSignalType.Step)
                        {
                            activeOutputs.Add(i + 1, OutputChannels[i].Name);
                        }
                    }

                    if (activeInputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one input must be active. Operation canceled.");
                        return;
                    }

                    if (activeOutputs.Count == 0)
                    {
                        OnFeedback("ERROR", "At least one output must be active, with its signal type set to Step. Operation canceled.");
                        return;
                    }

                    // Make activeChannels list
                    activeChannels = new List<ActiveChannel>();
                    for (int i = 0; i < activeOutputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i, "output", activeOutputs.ElementAt(i).Key, activeOutputs[activeOutputs.ElementAt(i).Key]));
                    }

                    // This is the offset for input ids, so outputs take ids from 0 and inputs
                    // follow.
                    int missingFromActiveListStep = activeChannels.Count;
                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        activeChannels.Add(new ActiveChannel(i + missingFromActiveListStep, "input", activeInputs.ElementAt(i).Key, activeInputs[activeInputs.ElementAt(i).Key]));
                    }

                    try
                    {
                        ForceSampleRate(installDir);
                    }
                    catch
                    {
                        OnFeedback("ERROR", "No device connected to this computer.");
                        return;
                    }

                    // Print test settings
                    OnFeedback("SETUP", "Step sine test settings:");
                    OnFeedback("SETUP", "Measurement Mode = " + stepSineTestSettings.MeasurementModeType);
                    // Settling time is printed only when it is non-zero.
                    if (applicationSettings.SettlingTime != 0.0)
                    {
                        OnFeedback("SETUP", "Settling time = " + applicationSettings.SettlingTime + " s");
                    }
                    OnFeedback("SETUP", "Filename = " + stepSineTestSettings.Filename);
                    OnFeedback("SETUP", "Result file format = " + stepSineTestSettings.ResultFileFormatType);
                    OnFeedback("SETUP", "Measure and remove latencies = " + stepSineTestSettings.MeasureAndRemoveExtraLatency);
                    OnFeedback("SETUP", "Apply EQ = " + stepSineTestSettings.ApplyEqualization);

                    // Only FRF adds a line here, using the estimator stored in the step sine
                    // settings themselves rather than in an analysis settings object.
                    switch (stepSineTestSettings.MeasurementModeType)
                    {
                        case MeasurementModeTypes.FRF:
                            OnFeedback("SETUP", "FRF Estimator = " + stepSineTestSettings.FRFEstimator);
                            break;
                    }

                    // Both lists stay empty when their analysis is off, and both are passed to
                    // StepSineTest either way.
                    List<double> harmonicsTHD = new List<double>();
                    List<double> harmonicsRubBuzz = new List<double>();

                    if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
                    {
                        string temp = stepSineTestSettings.DistortionAnalysisSettings.HarmonicsTHD;
                        string[] harmonics = temp.Split(new char[] { ',' });
                        
                        harmonicsTHD.Add(1.0);
                        temp = "1";

                        for (int h = 0; h < harmonics.Length; h++)
                        {
                            double harmonic = 0.0;

                            if (double.TryParse(harmonics[h], out harmonic))
                            {
                                // THD keeps harmonics up to 10, as in input calibration: "2, 3,
                                // 12" gives [1, 2, 3].
                                if ((harmonic != 1.0) && (harmonic <= 10.0))
                                {
                                    harmonicsTHD.Add(harmonic);
                                    temp = temp + ", " + harmonicsTHD[harmonicsTHD.Count - 1];
                                }
                            }
                        }
                        OnFeedback("SETUP", "THD calculated with harmonics " + temp);
                    }

                    if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
                    {
                        string temp = stepSineTestSettings.DistortionAnalysisSettings.HarmonicsRubAndBuzz;
                        string[] harmonics = temp.Split(new char[] { ',' });

                        harmonicsRubBuzz.Add(1.0);
                        temp = "1";

                        for (int h = 0; h < harmonics.Length; h++)
                        {
                            double harmonic = 0.0;

                            if (double.TryParse(harmonics[h], out harmonic))
                            {
                                // Rub and buzz keeps harmonics from 10 to 20 inclusive: "8, 12,
                                // 15, 25" gives [1, 12, 15]. The value 10 is accepted by both this
                                // list and the THD list.
                                if ((harmonic != 1.0) && (harmonic >= 10.0) && (harmonic <= 20.0))
                                {
                                    harmonicsRubBuzz.Add(harmonic);
                                    temp = temp + ", " + harmonicsRubBuzz[harmonicsRubBuzz.Count - 1];
                                }
                            }
                        }
                        // The printed text lists the kept harmonics, starting with 1.
                        OnFeedback("SETUP", "Rub & Buzz calculated with harmonics " + temp);
                    }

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
                            activeInputsString += ", " + activeInputs.ElementAt(i).Key.ToString();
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
                            activeOutputsString += ", " + activeOutputs.ElementAt(i).Key.ToString();
                        }
                    }

                    // The reference pairs follow the random noise rules; the error text names Step
                    // as the required output type.
                    switch (stepSineTestSettings.MeasurementModeType)
                    {
                        case MeasurementModeTypes.FRF:
                        case MeasurementModeTypes.PhaseAssignedSpectra:
                            crossChannels = new List<CrossChannel>();

                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                InputChannel inchan;
                                OutputChannel outchan;
                                switch (activeChannels[i].ChannelType)
                                {
                                    case "input":
                                        inchan = InputChannels.Find(ch => ch.Name == activeChannels[i].ChannelName);
                                        if (inchan.ReferenceChannelName != null)
                                        {
                                            if ((inchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "") && (inchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "None"))
                                            {
                                                if (activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        OutputChannel outchanRef = OutputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelName);
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, outchanRef.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        InputChannel inchanRef = InputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).ChannelName);
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, inchan.SensitivityUnit.Replace("mV/", ""), activeChannels.Find(act => act.ChannelName == inchan.ReferenceChannelName).Id, inchan.ReferenceChannelName, inchanRef.SensitivityUnit.Replace("mV/", "")));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;

                                    case "output":
                                        outchan = OutputChannels.Find(ch => ch.Name == activeChannels[i].ChannelName);
                                        if (outchan.ReferenceChannelName != null)
                                        {
                                            if ((outchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "") && (outchan.ReferenceChannelName.Trim(new char[] { ' ' }) != "None"))
                                            {
                                                if (activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName) != null)
                                                {
                                                    if (activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).ChannelType == "output")
                                                    {
                                                        if (crossChannels.Find(cros => cros.RespId == activeChannels[i].Id) == null)
                                                        {
                                                            OutputChannel outchanRef = OutputChannels.Find(ch => ch.Name == activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).ChannelName);
                                                            crossChannels.Add(new CrossChannel(activeChannels[i].Id, activeChannels[i].ChannelName, outchan.SensitivityUnit.Replace("/V", ""), activeChannels.Find(act => act.ChannelName == outchan.ReferenceChannelName).Id, outchan.ReferenceChannelName, outchanRef.SensitivityUnit.Replace("/V", "")));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        outchan.ReferenceChannelName = "None";
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }
                            }

                            if (crossChannels.Count == 0)
                            {
                                OnFeedback("ERROR", "At least one reference channel name must be defined. The selected reference channel (input or output) must be active.");
                                OnFeedback("ERROR", "If this is an output channel, be sure that its signal type is set to Step. Operation canceled.");
                            }
                            else
                            {
                                OnFeedback("SETUP", "Cross-spectra used for FRFs or phase assigned spectra calculation will be: ");
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    OnFeedback("SETUP", crossChannels[i].RespChannelName + " / " + crossChannels[i].RefChannelName);
                                }

                                OnFeedback("MEASURE", "Step sine test running on input channels " + activeInputsString + ", with output channel " + activeOutputsString + ":");
                                recording = true;
                                // StepSineTest receives the settings and both harmonic lists; each
                                // list starts with 1 when its analysis is on.
                                StepSineTest(stepSineTestSettings, harmonicsTHD, harmonicsRubBuzz);

                                serializer = new XmlSerializer(typeof(List<InputChannel>));
                                using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                                {
                                    serializer.Serialize(sw, InputChannels);
                                }

                                OnFeedback("INFO", "Step sine test finished.");
                            }
                            break;

                        default:
                            OnFeedback("MEASURE", "Step sine test running on input channels " + activeInputsString + ", with output channel " + activeOutputsString + ":");
                            recording = true;
                            StepSineTest(stepSineTestSettings, harmonicsTHD, harmonicsRubBuzz);

                            serializer = new XmlSerializer(typeof(List<InputChannel>));
                            using (StreamWriter sw = new StreamWriter(userAppDataPath + "\\Input Channels.xml", false))
                            {
                                serializer.Serialize(sw, InputChannels);
                            }

                            OnFeedback("INFO", "Step sine test finished.");
                            break;
                    }

                    break;




                // Any other first token lands here, but only after the USB check and all settings
                // files have loaded, so a misspelled command can still stop earlier with a
                // different error.
                default:




                    OnFeedback("ERROR", "First argument not recognized.");

                    break;
            }

            // Reached after every case that ends with break, including cases that reported an
            // error and then broke; the early returns skip it.
            OnFeedback("END", "Execution Finished.");
        }
    }
}
