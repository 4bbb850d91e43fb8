using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The programs share process-wide state (console, environment, the one stand-in device).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTo.Tests
{
    /// <summary>
    /// Runs the built programs from the output folder under Mono with the device stand-ins of
    /// stubs/, each test in a home folder of its own (settings in .config/PriraTo/PriraTo, data in
    /// PriraTo).
    /// </summary>
    internal sealed class Home
    {
        public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Home).Assembly.CodeBase).LocalPath);
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "stubs"));

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "prirato-tests", Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public Home() { Directory.CreateDirectory(Dir); }

        public string Settings { get { return Path.Combine(Dir, ".config", "PriraTo", "PriraTo"); } }
        public string Data { get { return Path.Combine(Dir, "PriraTo"); } }

        /// <summary>The console program with its arguments; returns what it printed.</summary>
        public string Console(params string[] args) { return Mono("PriraTo.exe", args); }

        /// <summary>
        /// Detect_Devices, then Select_Device with the index the console lists the stand-in under
        /// (the driver list follows the registry folder's order on disk); returns that index.
        /// </summary>
        public int SelectDevice(bool overwriteChannels = true)
        {
            var match = System.Text.RegularExpressions.Regex.Match(Console("Detect_Devices"), @"Index (\d+): 3670-A-082");
            Assert.True(match.Success, "the stand-in device is not listed");
            Console("Select_Device", match.Groups[1].Value, overwriteChannels ? "true" : "false");
            return int.Parse(match.Groups[1].Value);
        }

        /// <summary>
        /// Engine.Execute of each command in turn, in a child mono (the Engine's '\' paths need
        /// MONO_IOMAP from the start), through a driver compiled once with mcs: it prints the Feedback
        /// events ("TYPE: message") as the example program does, then "EVENT name count" for each
        /// other event raised.
        /// </summary>
        public string Engine(params string[] commands)
        {
            Env["MONO_PATH"] = Bin;
            return Mono(EngineDriver.Value, new[] { Bin }.Concat(commands).ToArray());
        }

        /// <summary>Execute's Detect_Devices, then Select_Device of "BKSV Loopback", the name it accepts.</summary>
        public void SelectEngineDevice()
        {
            Engine("Detect_Devices");
            string index = XDocument.Load(Path.Combine(Settings, "Detected Devices.xml")).Root.Elements("Device")
                .First(d => d.Element("ASIODriverName").Value == "BKSV Loopback").Element("Index").Value;
            string selected = Engine("Select_Device " + index + " true");
            Assert.True(selected.Contains("END: Execution Finished."), selected);
        }

        /// <summary>How often a run of Engine(…) raised that event.</summary>
        public static int Events(string output, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(output, "EVENT " + name + @" (\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        const string EngineDriverSource = @"using System; class EngineTestDriver { string k; static System.Collections.Generic.SortedDictionary<string, int> n = new System.Collections.Generic.SortedDictionary<string, int>();
    public void Count(object s, EventArgs x) { lock (n) { int v; n.TryGetValue(k, out v); n[k] = v + 1; } }
    static void Main(string[] a) {
        var e = new PriraTo.Engine(a[0]);
        e.Feedback += (s, x) => Console.WriteLine(x.MessageType + "": "" + x.Message);
        foreach (var ev in e.GetType().GetEvents())
            if (ev.Name != ""Feedback"") ev.AddEventHandler(e, Delegate.CreateDelegate(ev.EventHandlerType, new EngineTestDriver { k = ev.Name }, typeof(EngineTestDriver).GetMethod(""Count"")));
        for (int i = 1; i < a.Length; i++) e.Execute(a[i]);
        foreach (var k in n) Console.WriteLine(""EVENT "" + k.Key + "" "" + k.Value);
} }";

        static readonly Lazy<string> EngineDriver = new Lazy<string>(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "prirato-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "EngineTestDriver.cs"), EngineDriverSource);
            using (var p = Process.Start(new ProcessStartInfo("mcs", "-out:" + dir + "/EngineTestDriver.exe \"-r:" + Path.Combine(Bin, "PriraTo.exe") + "\" " + dir + "/EngineTestDriver.cs") { UseShellExecute = false }))
            { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            return Path.Combine(dir, "EngineTestDriver.exe");
        });

        public string Mono(string exe, params string[] args)
        {
            var psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            psi.Arguments = Quote(Path.Combine(Bin, exe));
            foreach (string a in args) psi.Arguments += " " + Quote(a);
            psi.EnvironmentVariables["HOME"] = Dir;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, ".config");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Stubs, "registry");
            psi.EnvironmentVariables["USB_DEVICES_ROOT"] = Path.Combine(Stubs, "usb");
            foreach (var e in Env) psi.EnvironmentVariables[e.Key] = e.Value;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(300000), "timed out: " + psi.Arguments);
                return output + err.Result;
            }
        }

        private static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
    }

    /// <summary>Edits of the settings files of a test's home.</summary>
    internal static class SettingsXml
    {
        /// <summary>Loads a settings file of the home, edits it and saves it.</summary>
        public static void Edit(Home home, string file, Action<XDocument> edit)
        {
            string path = Path.Combine(home.Settings, file);
            XDocument doc = XDocument.Load(path);
            edit(doc);
            doc.Save(path);
        }

        /// <summary>Calls edit with each channel of a channel list, numbered from 1.</summary>
        public static void Each(XDocument doc, Action<int, XElement> edit)
        {
            int n = 0;
            foreach (XElement c in doc.Root.Elements()) edit(++n, c);
        }

        /// <summary>Sets every element of that name below e (e.g. both AcousticWeightingType).</summary>
        public static void Set(XElement e, string name, string value)
        {
            foreach (XElement x in e.DescendantsAndSelf(name).ToList()) x.Value = value;
        }
    }
}
