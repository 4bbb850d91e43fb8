/*
 * Runs the example engine program through Home.Mono, one command per run, and checks its console
 * text and the XML files it leaves under h.Settings. Each test starts from a fresh Home. Most
 * tests first call Select, which runs Detect_Devices and selects listed 3670-A-082 entries, so
 * that later commands run against a selected device. CopyRegistry builds a throwaway registry copy
 * with a second driver for each prefix, for tests that need two devices of one prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PriraTo.Tests
{
    /// <summary>Engine.Execute as started by the example program (bin/EngineExample.exe).</summary>
    public class EngineSetupTests
    {
        /// <summary>A copy of stubs/registry with a second driver of each prefix ("BKSV Second", "OBLAVEL Second").</summary>
        internal static string CopyRegistry()
        {
            // By shell: under MONO_IOMAP "BKSV Second" and "bksv second" are one name here.
            string dir = Path.Combine(Path.GetTempPath(), "prirato-tests", "registry-" + Guid.NewGuid().ToString("N"));
            // $0 is the stub registry and $1 the new directory. For each pair such as bksv:BKSV,
            // ${d%:*} gives "bksv" and ${d#*:} gives "BKSV", so "bksv loopback" is copied to "bksv
            // second" and "BKSV Second" is linked to that copy.
            string script = "cp -a $0 $1 && cd $1/LocalMachine/software/asio && for d in bksv:BKSV oblavel:OBLAVEL; do"
                + " cp -r \"${d%:*} loopback\" \"${d%:*} second\" && ln -s \"${d%:*} second\" \"${d#*:} Second\"; done";
            // The script is wrapped in single quotes so that sh gets it as one -c argument, with
            // the two trailing paths as $0 and $1. Asserting exit code 0 makes any failed cp or ln
            // fail the calling test.
            using (var p = System.Diagnostics.Process.Start("sh", "-c '" + script + "' " + Home.Stubs + "/registry " + dir)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            return dir;
        }

        private static string Run(Home h, params string[] args) { return h.Mono("EngineExample.exe", args); }

        /// <summary>Execute's Detect_Devices, then Select_Device of each listed 3670-A-082 in turn; returns the last index.</summary>
        private static string Select(Home h, int count = 1)
        {
            // Holds the index of the last selection, and stays null when Detect_Devices lists no
            // 3670-A-082.
            string n = null;
            // Take(count) keeps the first count entries in listing order. Each Select_Device call
            // passes "true" as its second argument, because the call is refused without it.
            foreach (Match m in Regex.Matches(Run(h, "Detect_Devices"), @"Index (\d+): 3670-A-082").Cast<Match>().Take(count))
                Assert.Contains("INFO: Sample rate (Hz): 96000", Run(h, "Select_Device", n = m.Groups[1].Value, "true"));
            return n;
        }

        [Fact]
        public void VersionIsAnsweredAfterTheUsbGate()
        {
            var h = new Home();
            Assert.Equal("START: Execution started.\nINFO: PriraTo - Version 1.0.0.0\n", Run(h, "Version"));
            // Pointing USB_DEVICES_ROOT at the empty home directory makes even Version fail with
            // the device error, so the device check runs before any command is answered.
            h.Env["USB_DEVICES_ROOT"] = h.Dir;
            Assert.Equal("START: Execution started.\nERROR: Cannot find any 3670 device. Please check that it is properly powered and connected to your computer before running the application again.\n", Run(h, "Version"));
        }

        [Fact]
        public void EmptyAndUnknownCommandsAreRefused()
        {
            var h = new Home();
            // The exact match shows that a call with no arguments prints no END line.
            Assert.Equal("START: Execution started.\nERROR: No arguments found.\n", Run(h));
            Select(h);
            Assert.EndsWith("ERROR: First argument not recognized.\nEND: Execution Finished.\n", Run(h, "Foo", "1"));
        }

        [Fact]
        public void DetectDevicesListsTheStandInOnceAndNeedsNoSelection()
        {
            var h = new Home();
            // A second detection must still list the device once and must not ask for a selection.
            foreach (int run in new[] { 1, 2 })
            {
                string output = Run(h, "Detect_Devices");
                Assert.DoesNotContain("automatically", output);
                Assert.DoesNotContain("No device selected", output);
                Assert.Single(Regex.Matches(output, @"INFO: Index \d+: 3670-A-082 \(Production Test with 8 Input, 2 Output\)").Cast<Match>());
                Assert.EndsWith("END: Execution Finished.\n", output);
            }
            Assert.Contains("<ASIODriverName>BKSV Loopback</ASIODriverName>", File.ReadAllText(Path.Combine(h.Settings, "Detected Devices.xml")));
        }

        [Fact]
        public void SelectDeviceWritesCapabilitiesAndChannelsAndALaterSelectionTakesEffect()
        {
            var h = new Home();
            // Select(h, 2) selects two entries in turn and returns the index of the second one.
            h.Env["MONO_REGISTRY_PATH"] = EngineHome.Registry;
            string second = Select(h, 2);
            string devices = File.ReadAllText(Path.Combine(h.Settings, "Detected Devices.xml"));
            // Only one entry is marked selected after two selections, so the later selection
            // replaces the earlier one.
            Assert.Single(Regex.Matches(devices, "<Selected>true</Selected>").Cast<Match>());
            Assert.Matches(@"<Index>" + second + @"</Index>\s*<Name>[^<]*</Name>\s*<ASIODriverName>BKSV \w+</ASIODriverName>\s*<Selected>true", devices);
            Assert.Contains("<SampleRate>96000</SampleRate>", File.ReadAllText(Path.Combine(h.Settings, "Selected Device Capabilities.xml")));
            // The counts of eight and two match the "8 Input, 2 Output" description printed by
            // Detect_Devices.
            Assert.Equal(8, Regex.Matches(File.ReadAllText(Path.Combine(h.Settings, "Input Channels.xml")), "<InputChannel>").Count);
            Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(h.Settings, "Output Channels.xml")), "<OutputChannel>").Count);
            Assert.True(Directory.Exists(Path.Combine(h.Settings, "Working Data")));

            string oblavel = Regex.Match(Run(h, "Detect_Devices"), @"Index (\d+): OBLAVEL Loopback").Groups[1].Value;
            // OBLAVEL Loopback is listed by Detect_Devices but cannot be selected.
            Assert.Contains("ERROR: Selected device not allowed.", Run(h, "Select_Device", oblavel, "true"));
            Assert.Contains("ERROR: Not enough arguments.", Run(h, "Select_Device", second));
        }

        [Fact]
        public void ResetSettingsRewritesTheEightSettingsFiles()
        {
            var h = new Home();
            Select(h);
            // One file is removed and another is corrupted, so Reset_Settings must recreate the
            // first and overwrite the second.
            File.Delete(Path.Combine(h.Settings, "Step Sine Test Settings.xml"));
            File.WriteAllText(Path.Combine(h.Settings, "Calibration Settings.xml"), "corrupt");
            string output = Run(h, "Reset_Settings");
            Assert.Equal(9, Regex.Matches(output, "SETTINGS: ").Count);
            Assert.EndsWith("SETTINGS: Step sine test settings...\nEND: Execution Finished.\n", output);
            Assert.True(File.Exists(Path.Combine(h.Settings, "Step Sine Test Settings.xml")));
            Assert.Contains("<ReferenceFrequency>", File.ReadAllText(Path.Combine(h.Settings, "Calibration Settings.xml")));
        }

        [Fact]
        public void InputChannelIsSwitchedAndItsStatusListed()
        {
            var h = new Home();
            Select(h);
            Assert.Contains("INFO: Input channel 3 set to False", Run(h, "Set_Input_Channel", "3", "false"));
            string status = Run(h, "Get_Input_Channels_Status");
            Assert.Contains("INFO: Input: 3 -  Name: Input Channel 3 - Active: False", status);
            Assert.Equal(7, Regex.Matches(status, "Active: True").Count);
            // The command name counts as the first argument, so the channel number is the second.
            Assert.Contains("ERROR: Set_Input_Channel: Second argument must be between 1 and 8.", Run(h, "Set_Input_Channel", "9", "true"));
            Assert.Contains("ERROR: Not enough arguments.", Run(h, "Set_Input_Channel", "3"));
        }

        [Fact]
        public void OutputChannelIsSwitchedAndTheConsoleSeesIt()
        {
            var h = new Home();
            h.SelectDevice();
            string outputs = Path.Combine(h.Settings, "Output Channels.xml");
            // After Set_Output_Channel, the file holds the unit as "(m/s2)/V", so the command
            // rewrites the unit in its own form.
            SetupXml.Set(outputs, "SensitivityUnit", "m/s2/V");
            Assert.Contains("INFO: Output channel 2 set to False", Run(h, "Set_Output_Channel", "2", "false"));
            Assert.Equal("(m/s2)/V", SetupXml.Get(outputs, "SensitivityUnit"));
            Assert.Contains("INFO: Output: 2 -  Name: Generator 2 - Active: False", Run(h, "Get_Output_Channels_Status"));
            Assert.Contains("Output: 2 -  Name: Generator 2 - Active: False", h.Console("Get_Output_Channels_Status"));
            Assert.Contains("ERROR: Set_Output_Channel: Second argument not recognized.", Run(h, "Set_Output_Channel", "x", "true"));
        }
    }
}
