/*
 * Reads a device list from Detected Devices.xml in the folder given as the only argument and opens
 * the ASIO driver of the first entry marked Selected. It asks that driver for a 96000 Hz sample
 * rate, then writes the resulting rate, preferred buffer size and latencies to Selected Device
 * Capabilities.xml in the same folder. Every failure prints a line starting with Error: and
 * returns early. Once the COM driver has been obtained by name, it is released on each exit path.
 * Device and DeviceCapabilities serve only as the XML shapes for input and output.
 */
using NAudio.Wave.Asio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace PriraTo_Force_Sample_Rate
{
    class Program
    {
        /// <summary>
        /// Runs the main thread as a single-threaded COM apartment, which is the thread that
        /// creates the ASIO COM driver.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Error: Complete path to Detected Devices.xml must be passed in argument.");
                return;
            }
            // The argument must be a folder, because the input and output file names are appended
            // to it after a backslash.
            if (!Directory.Exists(args[0]))
            {
                Console.WriteLine("Error: " + args[0] + " doesn't exist.");
                return;
            }
            List<Device> deserializedList = new List<Device>();
            XmlSerializer serializer = null;
            if (File.Exists(args[0] + @"\Detected Devices.xml"))
            {
                try
                {
                    serializer = new XmlSerializer(typeof(List<Device>));
                    using (StreamReader sr = new StreamReader(args[0] + @"\Detected Devices.xml"))
                    {
                        deserializedList = serializer.Deserialize(sr) as List<Device>;
                    }
                }
                catch
                {
                    // Any exception while reading or deserializing, including an I/O failure, is
                    // reported as a corrupted file.
                    Console.WriteLine("Error: Detected Devices.xml in " + args[0] + " is corrupted.");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Error: Detected Devices.xml doesn't exist in " + args[0] + ".");
                return;
            }
            // The as cast gives null when the deserialized object is not a List<Device>.
            if (deserializedList != null)
            {
                // Find returns the first match, so if several entries are Selected, the earliest
                // one in the file is used.
                if (deserializedList.Find(x => x.Selected == true) != null)
                {
                    Device selected = deserializedList.Find(x => x.Selected == true);
                    AsioDriver pasiodrv = null;
                    AsioDriverExt pasioext = null;
                    try
                    {
                        pasiodrv = AsioDriver.GetAsioDriverByName(selected.ASIODriverName);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: " + e.Message);
                        return;
                    }
                    try
                    {
                        pasioext = new AsioDriverExt(pasiodrv);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: " + e.Message);
                        // From here on the COM driver is open, so each failure branch releases it
                        // before returning.
                        pasiodrv.ReleaseComAsioDriver();
                        pasiodrv = null;
                        return;
                    }
                    DeviceCapabilities deviceCapabilities = new DeviceCapabilities();
                    try
                    {
                        pasiodrv.SetSampleRate(96000);
                        // The wrapper is rebuilt after the rate change, and the values below are
                        // read from the new instance's Capabilities.
                        pasioext = new AsioDriverExt(pasiodrv);
                        deviceCapabilities.SampleRate = pasioext.Capabilities.SampleRate;
                        deviceCapabilities.BufferSize = pasioext.Capabilities.BufferPreferredSize;
                        deviceCapabilities.InputLatency = pasioext.Capabilities.InputLatency;
                        // Latency times are divided by the rate read back from the driver, not by
                        // the requested 96000.
                        deviceCapabilities.InputLatencyTime = deviceCapabilities.InputLatency * 1000.0 / deviceCapabilities.SampleRate;
                        deviceCapabilities.OutputLatency = pasioext.Capabilities.OutputLatency;
                        deviceCapabilities.OutputLatencyTime = deviceCapabilities.OutputLatency * 1000.0 / deviceCapabilities.SampleRate;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: " + e.Message);
                        pasiodrv.ReleaseComAsioDriver();
                        pasiodrv = null;
                        return;
                    }
                    pasioext.ReleaseDriver();
                    pasioext = null;
                    pasiodrv.ReleaseComAsioDriver();
                    pasiodrv = null;
                    if (deviceCapabilities != null)
                    {
                        serializer = new XmlSerializer(typeof(DeviceCapabilities));
                        // Passing false overwrites any existing output file instead of appending
                        // to it.
                        using (StreamWriter sw = new StreamWriter(args[0] + @"\Selected Device Capabilities.xml", false))
                        {
                            serializer.Serialize(sw, deviceCapabilities);
                        }
                        Console.WriteLine();
                    }
                    else
                    {
                        Console.WriteLine("Error: Cannot get selected device capabilities.");
                    }
                    return;
                }
                else
                {
                    Console.WriteLine("Error: No selected device found.");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Error: No device detected.");
                return;
            }
        }
    }
}
