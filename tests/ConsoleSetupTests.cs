/*
 * Runs console commands through Home and checks both the text they print and the XML files they
 * leave in the settings folder. Most tests first select a device, either through Home.SelectDevice
 * or by running Detect_Devices and then Select_Device with the index read from the listing. The
 * files are then checked with SetupXml.Get, regular expressions over the raw XML, or file and
 * folder counts. Two tests change the environment Home passes on, through home.Env, to add a
 * second registry driver or to point the USB device root at an empty folder.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PriraTo.Tests
{
    public class ConsoleSetupTests
    {
        [Fact]
        public void VersionPrintsProductAndVersion()
        {
            // Version is expected to work on a fresh Home, before any device has been detected or
            // selected.
            string output = new Home().Console("Version");
            Assert.Contains("PriraTo - Version 1.0.0.0", output);
        }

        [Fact]
        public void NoArgumentsIsReported()
        {
            // Calling Console with no arguments at all must still produce output, namely this
            // message.
            Assert.Contains("No arguments found.", new Home().Console());
        }

        [Fact]
        public void UnknownCommandIsReported()
        {
            var home = new Home();
            // A device is selected first, so the only problem left with the command is the unknown
            // first word.
            home.SelectDevice();
            Assert.Contains("First argument not recognized.", home.Console("Calibrate"));
        }

        [Fact]
        public void ResetSettingsWritesTheEightSettingsFilesWithDefaults()
        {
            var home = new Home();
            home.SelectDevice();
            string cal = Path.Combine(home.Settings, "Calibration Settings.xml");
            // Duration is changed away from its default so the test can prove the reset writes it
            // back.
            SetupXml.Set(cal, "Duration", "2");
            // One of the eight files is deleted so the test can prove the reset also creates
            // missing files, not only rewrites existing ones.
            File.Delete(Path.Combine(home.Settings, "Step Sine Test Settings.xml"));
            string output = home.Console("Reset_Settings");
            // The eight settings are reported in this fixed order, one per line, after the
            // heading.
            Assert.Contains("Resetting settings:\nInput calibration settings...\nOutput calibration settings...\nOutput equalization settings...\nTime data recording settings...\nRandom noise test settings...\nWaveform streaming test settings...\nSwept sine test settings...\nStep sine test settings...", output);
            // Back to the default of 10 after it was set to 2 above.
            Assert.Equal("10", SetupXml.Get(cal, "Duration"));
            // Calibration Settings.xml is checked through its Duration above; the loop checks the
            // other seven, including the step sine file that was deleted.
            foreach (string f in new[] { "Output Calibration", "Equalization", "Time Data Recording", "Random Noise Test", "Waveform Streaming Test", "Swept Sine Test", "Step Sine Test" })
                Assert.True(File.Exists(Path.Combine(home.Settings, f + " Settings.xml")), f);
        }

        [Fact]
        public void DetectDevicesListsTheStandInAndWritesTheList()
        {
            var home = new Home();
            string output = home.Console("Detect_Devices");
            Assert.Contains("List of detected devices:", output);
            // The index is read from the printed listing rather than assumed. int.Parse throws if
            // the device line is missing, which fails the test.
            int index = int.Parse(Regex.Match(output, @"Index (\d+): 3670-A-082 \(Production Test with 8 Input, 2 Output\)").Groups[1].Value);
            string xml = File.ReadAllText(Path.Combine(home.Settings, "Detected Devices.xml"));
            // The written list must hold the same index, the model name and the driver name, with
            // Selected still false because only detection has run.
            Assert.Matches("<Index>" + index + "</Index>\\s*<Name>3670-A-082[^<]*</Name>\\s*<ASIODriverName>OBLAVEL Loopback</ASIODriverName>\\s*<Selected>false", xml);
        }

        [Fact]
        public void SelectDevicePrintsCapabilitiesAndWritesTheFiles()
        {
            var home = new Home();
            string index = Regex.Match(home.Console("Detect_Devices"), @"Index (\d+): 3670-A-082").Groups[1].Value;
            // The third argument, true, is the only form used in these tests. Its effect is not
            // checked here.
            string output = home.Console("Select_Device", index, "true");
            Assert.Contains("Selected device:\nIndex " + index + ": 3670-A-082 (Production Test with 8 Input, 2 Output)", output);
            // The latency in ms is samples divided by the sample rate: 1024 / 96000 s = 10.666…
            // ms, printed with two decimals as 10.67.
            Assert.Contains("Sample rate (Hz): 96000\nBuffer size: 1024\nInput latency (samples): 1024\nInput latency (ms): 10.67\nOutput latency (samples): 1024\nOutput latency (ms): 10.67", output);
            Assert.Equal("96000", SetupXml.Get(Path.Combine(home.Settings, "Selected Device Capabilities.xml"), "SampleRate"));
            // Each channel list gets one element per hardware channel: 8 inputs and 2 outputs.
            Assert.Equal(8, Regex.Matches(File.ReadAllText(Path.Combine(home.Settings, "Input Channels.xml")), "<InputChannel>").Count);
            Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(home.Settings, "Output Channels.xml")), "<OutputChannel>").Count);
            // This is the total number of XML files in the settings folder once a device has been
            // selected.
            Assert.Equal(13, Directory.GetFiles(home.Settings, "*.xml").Length);
            Assert.True(Directory.Exists(Path.Combine(home.Settings, "Working Data")));
        }

        [Fact]
        public void SelectingAnotherDeviceMakesItTheOnlySelectedOne()
        {
            // A registry with two accepted driver names (and their lower-case twins) for the one stand-in.
            var home = new Home();
            // This is a registry tree in the layout that the registry path variable set below
            // points at.
            string asio = Path.Combine(home.Dir, "registry", "LocalMachine", "software", "asio");
            foreach (string name in new[] { "Loopback", "Second" })
            {
                // Made by ln: the test host maps file names case-insensitively (MONO_IOMAP).
                Directory.CreateDirectory(Path.Combine(asio, "oblavel " + name.ToLower()));
                // Each driver key gets a CLSID value. Both drivers share the same one.
                File.WriteAllText(Path.Combine(asio, "oblavel " + name.ToLower(), "values.xml"), "<values><value name=\"CLSID\" type=\"string\">{5A0C3D1E-7B42-4F6A-9C1D-3E8B2F4A6D70}</value></values>");
                // WaitForExit makes sure the link exists before the next iteration or
                // Detect_Devices runs.
                System.Diagnostics.Process.Start("ln", "-s \"oblavel " + name.ToLower() + "\" \"" + Path.Combine(asio, "OBLAVEL " + name) + "\"").WaitForExit();
            }
            // The variable only goes into home.Env, so it applies to the commands run through this
            // Home and not to the test process.
            home.Env["MONO_REGISTRY_PATH"] = Path.Combine(home.Dir, "registry");
            var found = Regex.Matches(home.Console("Detect_Devices"), @"Index (\d+): 3670-A-082").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            // Both driver names are expected to be listed with the same device model, which gives
            // two indexes.
            Assert.Equal(2, found.Length);
            home.Console("Select_Device", found[0], "true");
            Assert.Contains("Index " + found[1] + ": 3670-A-082", home.Console("Select_Device", found[1], "true"));
            // The tempered token (?:(?!</Device>).)* stops a match at the end of a Device element,
            // so an index is paired only with the Selected flag of its own device. Singleline lets
            // the dot cross line breaks.
            var selected = Regex.Matches(File.ReadAllText(Path.Combine(home.Settings, "Detected Devices.xml")), @"<Index>(\d+)</Index>(?:(?!</Device>).)*<Selected>true", RegexOptions.Singleline);
            // Only the second index may carry Selected true. The first selection must have been
            // cleared.
            Assert.Equal(new[] { found[1] }, selected.Cast<Match>().Select(m => m.Groups[1].Value).ToArray());
        }

        [Fact]
        public void SelectDeviceRefusesWrongArguments()
        {
            var home = new Home();
            string devices = home.Console("Detect_Devices");
            string index = Regex.Match(devices, @"Index (\d+): 3670-A-082").Groups[1].Value;
            home.Console("Select_Device", index, "true");
            // With only one argument after the command, the missing true/false is reported before
            // the index is checked.
            Assert.Contains("Not enough arguments.", home.Console("Select_Device", "1"));
            // An index that is not a number is refused.
            Assert.Contains("Select_Device: Second argument not recognized.", home.Console("Select_Device", "one", "true"));
            // A bad true/false word is reported with the index prefixed, here "1".
            Assert.Contains("1: Third argument not recognized. It must be true or false.", home.Console("Select_Device", "1", "yes"));
            // Only the OBLAVEL name is accepted; its lower-case twin is refused and the selection stays.
            string twin = Regex.Match(devices, @"Index (\d+): oblavel loopback").Groups[1].Value;
            // The twin's index comes from the same listing, so it is the lower-case entry and not
            // the accepted one.
            Assert.Contains("Selected device not allowed.", home.Console("Select_Device", twin, "true"));
            // Newlines are replaced instead of using Singleline, so the tempered pattern can run
            // over the whole file.
            Assert.Matches("<Index>" + index + "</Index>(?:(?!</Device>).)*<Selected>true", File.ReadAllText(Path.Combine(home.Settings, "Detected Devices.xml")).Replace("\n", " "));
        }

        [Fact]
        public void InputChannelIsSwitchedOffAndListed()
        {
            var home = new Home();
            home.SelectDevice();
            // Channel numbers given to the command are 1-based.
            Assert.Contains("Input channel 2 set to False", home.Console("Set_Input_Channel", "2", "false"));
            // The listing shows every input with its default name, in number order. Only channel 2
            // changed.
            Assert.Contains("Input channels status:\nInput: 1 -  Name: Input Channel 1 - Active: True\nInput: 2 -  Name: Input Channel 2 - Active: False\nInput: 3 -  Name: Input Channel 3 - Active: True", home.Console("Get_Input_Channels_Status"));
            // With 8 inputs the valid range is 1 to 8, so 9 is refused.
            Assert.Contains("Set_Input_Channel: Second argument must be between 1 and 8.", home.Console("Set_Input_Channel", "9", "true"));
            // With no arguments at all, the missing index is reported as an unrecognised second
            // argument.
            Assert.Contains("Set_Input_Channel: Second argument not recognized.", home.Console("Set_Input_Channel"));
        }

        [Fact]
        public void OutputChannelIsSwitchedOffAndListed()
        {
            var home = new Home();
            home.SelectDevice();
            string outputs = Path.Combine(home.Settings, "Output Channels.xml");
            // A unit without brackets is written in so the test can watch how saving the channel
            // rewrites it.
            SetupXml.Set(outputs, "SensitivityUnit", "m/s2/V");
            Assert.Contains("Output channel 1 set to False", home.Console("Set_Output_Channel", "1", "false"));
            // Setting a channel rewrites the whole file, and the unit comes back bracketed as
            // (m/s2)/V.
            Assert.Equal("(m/s2)/V", SetupXml.Get(outputs, "SensitivityUnit"));
            Assert.Contains("Output channels status:\nOutput: 1 -  Name: Generator 1 - Active: False\nOutput: 2 -  Name: Generator 2 - Active: True", home.Console("Get_Output_Channels_Status"));
            // Output numbers are 1-based too, so 0 is below the range of 1 to 2.
            Assert.Contains("Set_Output_Channel: Second argument must be between 1 and 2.", home.Console("Set_Output_Channel", "0", "true"));
        }

        [Fact]
        public void ForceSampleRateToolWritesTheCapabilities()
        {
            var home = new Home();
            home.SelectDevice();
            string caps = Path.Combine(home.Settings, "Selected Device Capabilities.xml");
            // The capabilities file is removed so the tool must write it from scratch.
            File.Delete(caps);
            // The tool is given the settings folder as its argument.
            Assert.DoesNotContain("Error", home.Mono("EA Engine Force Sample Rate.exe", home.Settings));
            Assert.Equal("96000", SetupXml.Get(caps, "SampleRate"));
            Assert.Equal("1024", SetupXml.Get(caps, "BufferSize"));
            // Given an empty folder, the tool names the file it lacks and the folder it looked in,
            // as passed.
            Assert.Contains("Error: Detected Devices.xml doesn't exist in " + home.Data + ".", home.Mono("EA Engine Force Sample Rate.exe", Directory.CreateDirectory(home.Data).FullName));
        }

        [Fact]
        public void EveryCommandNeedsThe3670Device()
        {
            var home = new Home();
            // An empty USB root means no device can be found.
            home.Env["USB_DEVICES_ROOT"] = Directory.CreateDirectory(Path.Combine(home.Dir, "usb")).FullName;
            // Every command, even Version, gets the same arguments and must refuse to run without
            // the device.
            foreach (string command in new[] { "Version", "Detect_Devices", "Reset_Settings", "Get_Input_Channels_Status", "Calibrate_Input_Channel" })
                Assert.Contains("Cannot find any 3670 device. Please check that it is properly powered", home.Console(command, "1", "true"));
        }
    }
}
