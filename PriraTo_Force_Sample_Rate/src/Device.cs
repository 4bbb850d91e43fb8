/*
 * Describes one audio device entry in the XML list, pairing a display name with the ASIO driver
 * name that Program uses to open the device.
 */
using NAudio.Wave.Asio;
using System;

namespace PriraTo_Force_Sample_Rate
{
    public class Device
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string ASIODriverName { get; set; }
        public bool Selected { get; set; }

        //Cotr
        public Device()
        {
            // XmlSerializer needs this parameterless constructor to rebuild entries.
            Index = -1;
            Name = "";
            ASIODriverName = "";
            Selected = false;
        }
        public Device(int index, string name, string asiodrivername)
        {
            Index = index;
            Name = name;
            ASIODriverName = asiodrivername;
            Selected = false;
        }
    }
}
