/*
 * Describes one selectable device by list index, display name and ASIO driver name, with a
 * Selected flag. The parameterless constructor uses index -1 and empty names.
 */
using System;

namespace PriraTo
{
    /// <summary>
    /// Device Class to Handle general Device Properties
    /// </summary>
    public class Device
    {
        public int Index {get;set;}
        public string Name { get; set; }
        public string ASIODriverName {get;set;}
        public bool Selected { get; set; }

        /// <summary>
        /// Default Device Constructor
        /// </summary>
        public Device()
        {
            Index = -1;
            Name = "";
            ASIODriverName = "";
            Selected = false;
        }

        /// <summary>
        /// Takes index, name and driver name from the caller but still starts Selected as false, so
        /// selection is set afterwards.
        /// </summary>
        public Device(int index, string name, string asiodrivername)
        {
            Index = index;
            Name = name;
            ASIODriverName = asiodrivername;
            Selected = false;
        }

        
    }

}
