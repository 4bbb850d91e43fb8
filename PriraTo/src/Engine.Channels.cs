/*
 * Reads and writes the engine's input and output channel settings, which are kept as
 * XML-serialized lists in a per-user application data folder. Every public method rebuilds that
 * folder path from the executing assembly's attributes, stores it in userAppDataPath and clears
 * ErrorMessage before doing anything else. Failures are reported by setting ErrorMessage and
 * returning null, or just returning for void methods, so callers must check ErrorMessage. The
 * single-channel setters load the whole list, change one entry by its 1-based index and rewrite
 * the whole file, while the array setters replace the file outright. The EQ methods also load
 * Engine Settings.xml to find the data folder, writing defaults when it is missing, and parse a
 * frequency response file in XML, CSV or MAT form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        /// <summary>
        /// Rewrites one entry of the list in Input Channels.xml and returns that updated entry, or
        /// null with ErrorMessage set. The index is 1-based, so index 1 changes the first stored
        /// channel. The file must already exist, because this method never creates it. The list
        /// never grows here, so channels can only be added through SetInputChannels. latency
        /// defaults to 0, so a caller that leaves it out overwrites any stored latency with 0.
        /// </summary>
        public InputChannel SetInputChannel(int inputchannelindex, string name, bool isactive, string referencechannelname, double sensitivity, string sensitivityunit, double dbref, int latency = 0)
        {
            // The executing assembly supplies the company name, product name and version that form
            // the settings folder path, so the location follows whichever assembly this engine is
            // built into.
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            // The assembly must carry an AssemblyCompanyAttribute. GetCustomAttribute returns null
            // when it is absent, and reading Company below would then throw outside any try block.
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            // Underscores in the assembly name become spaces in the folder name, so an assembly
            // named A_B maps to a folder named "A B".
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();
            
            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            // Each method in this class reassigns userAppDataPath, so after any call it holds the
            // folder used by the most recent call.
            userAppDataPath = AppDataFolder.FullName;
            // ErrorMessage is cleared first so that an empty value after the call means success.
            // Every failure path below sets it before returning.
            ErrorMessage = "";
            // The folder is only checked and never created, so it has to be set up before any
            // channel call can succeed.
            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

           

            List<InputChannel> inputChannels = new List<InputChannel>();
            // When the file is missing, the else branch reports it and nothing is written.
            if (File.Exists(userAppDataPath + "\\" + "Input Channels.xml")==true)
            {
                try
                {
                    // XmlSerializer maps the file's root element to List<InputChannel>. The same
                    // type is used when writing back, so the file stays readable by every reader
                    // in this class.
                    var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(List<InputChannel>));
                    using (var rd = new StreamReader(userAppDataPath + "\\" + "Input Channels.xml"))
                    { inputChannels = xmlExt.Deserialize(rd) as List<InputChannel>; }
                    
                    // Assigning Name also serves as the bounds check. An index of 0, a negative
                    // index or one above the list count throws, and this inner catch reports the
                    // missing index before any other field is touched or the file is rewritten.
                    try { inputChannels[inputchannelindex - 1].Name = name; }
                    catch
                    {
                        ErrorMessage = "Error: Input channel with index " + inputchannelindex.ToString() + " doesn't exist.";
                        return null;
                    }
                    // The remaining fields are overwritten unconditionally. To keep a stored
                    // value, the caller must pass it back in, for example after reading it with
                    // GetInputChannel.
                    inputChannels[inputchannelindex - 1].IsActive = isactive;
                    inputChannels[inputchannelindex - 1].ReferenceChannelName = referencechannelname;
                    inputChannels[inputchannelindex - 1].Sensitivity = sensitivity;
                    inputChannels[inputchannelindex - 1].SensitivityUnit = sensitivityunit;
                    inputChannels[inputchannelindex - 1].dBRef = dbref;
                    inputChannels[inputchannelindex - 1].Latency = latency;
                    var xmlinInst = new System.Xml.Serialization.XmlSerializer(typeof(List<InputChannel>));
                    // Passing false truncates the file, so the whole list, including the unchanged
                    // channels, is written back in its original order.
                    using (var wr = new StreamWriter(userAppDataPath + "\\" + "Input Channels.xml",false))
                    { xmlinInst.Serialize(wr, inputChannels); }
                    // The returned object is the in-memory entry that was just serialized, so it
                    // matches what the file now holds.
                    return inputChannels[inputchannelindex - 1];
                }
                catch
                {
                    // Any exception from reading, parsing or writing lands here, including an I/O
                    // failure during the rewrite, and all of them are reported as a corrupted
                    // file.
                    ErrorMessage = "Error: Input Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            } else {
                // Unlike the other messages, this one has no "Error: " prefix, so a non-empty
                // ErrorMessage, not the prefix, is the sign of failure.
                ErrorMessage = "Input Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }
        /// <summary>
        /// Reads the whole input list and returns the entry at the 1-based index, or null with
        /// ErrorMessage set. Nothing is cached, so each call rereads Input Channels.xml and sees
        /// changes made by the setters or by hand.
        /// </summary>
        public InputChannel GetInputChannel(int inputchannelindex)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";
            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            List<InputChannel> inputChannels = new List<InputChannel>();
            if (File.Exists(userAppDataPath + "\\" + "Input Channels.xml") == true)
            {
                try
                {
                    var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(List<InputChannel>));
                    using (var rd = new StreamReader(userAppDataPath + "\\" + "Input Channels.xml"))
                    { inputChannels = xmlExt.Deserialize(rd) as List<InputChannel>; }
                    
                    // There is no separate bounds check here. An index outside 1 to count throws
                    // inside this try and is reported with the corrupted-file message below.
                    return inputChannels[inputchannelindex - 1];
                }
                catch
                {
                    ErrorMessage = "Error: Input Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Input Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }            
        }
        /// <summary>
        /// Replaces the whole input channel file with the given array and creates the file if it is
        /// absent. The method returns nothing, so callers learn of a failure only through
        /// ErrorMessage.
        /// </summary>
        public void SetInputChannels(InputChannel[] inputchannels)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";

            // When the folder is missing, only ErrorMessage is set and nothing is written.
            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: "+userAppDataPath + " doesn't exist.";                
            }
            else
            {
                try {
                    var xmlinInst = new System.Xml.Serialization.XmlSerializer(typeof(List<InputChannel>));
                    // A null array makes ToList throw, and the catch below reports that as an
                    // argument format error. I/O failures while writing are reported with the same
                    // text.
                    var inputChannelList = inputchannels.ToList();
                    // The file is truncated and rewritten, so the array's order becomes the stored
                    // order. That order defines the 1-based indices used by SetInputChannel and
                    // GetInputChannel.
                    using (var wr = new StreamWriter(userAppDataPath + "\\" + "Input Channels.xml", false))
                    { xmlinInst.Serialize(wr, inputChannelList); }
                }
                catch {
                    ErrorMessage = "Error: The input channels array argument is not in the expected format.";                   
                }
            }
        }
        /// <summary>
        /// Returns either every stored input channel or only those whose IsActive is true, as a new
        /// array. On failure it returns null with ErrorMessage set.
        /// </summary>
        public InputChannel[] GetInputChannels(bool activeOnly)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";

            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            List<InputChannel> inputChannels = new List<InputChannel>();
            if (File.Exists(userAppDataPath + "\\" + "Input Channels.xml") == true)
            {
                try
                {
                    var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(List<InputChannel>));
                    using (var rd = new StreamReader(userAppDataPath + "\\" + "Input Channels.xml"))
                    { inputChannels = xmlExt.Deserialize(rd) as List<InputChannel>; }
                    // The filter keeps file order but renumbers the entries. If channels 1 and 3
                    // are active, the result holds them at positions 0 and 1, so positions in this
                    // array do not match the 1-based indices taken by GetInputChannel.
                    if (activeOnly) { return inputChannels.Where(x => x.IsActive == true).ToArray(); } else { return inputChannels.ToArray(); }
                }
                catch
                {
                    ErrorMessage = "Error: Input Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Input Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }
        /// <summary>
        /// Works like SetInputChannel, but on Output Channels.xml. It sets the generator signal
        /// type instead of a latency. Fields it does not assign, such as the entry's EQ file name,
        /// keep the values read from the file.
        /// </summary>
        public OutputChannel SetOutputChannel(int outputchannelindex, string name, bool isactive, string referencechannelname, double sensitivity, string sensitivityunit, double dbref,GeneratorSignalType signaltype)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";

            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }
            

            List<OutputChannel> outputChannels = new List<OutputChannel>();
            // The output file is never created here. SetOutputChannels is the only method that can
            // create it.
            if (File.Exists(userAppDataPath + "\\" + "Output Channels.xml") == true)
            {
                try
                {
                    var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                    using (var rd = new StreamReader(userAppDataPath + "\\" + "Output Channels.xml"))
                    { outputChannels = xmlExt.Deserialize(rd) as List<OutputChannel>; }
                    
                    // As in the input setter, an out-of-range index stops the method before any
                    // field changes or the file is rewritten.
                    try { outputChannels[outputchannelindex - 1].Name = name; }
                    catch
                    {
                        ErrorMessage = "Error: Output channel with index " + outputchannelindex.ToString() + " doesn't exist.";
                        return null;
                    }
                    outputChannels[outputchannelindex - 1].IsActive = isactive;
                    outputChannels[outputchannelindex - 1].ReferenceChannelName = referencechannelname;
                    outputChannels[outputchannelindex - 1].Sensitivity = sensitivity;
                    outputChannels[outputchannelindex - 1].SensitivityUnit = sensitivityunit;
                    outputChannels[outputchannelindex - 1].dBRef = dbref;
                    outputChannels[outputchannelindex - 1].SignalType = signaltype;
                    var xmlinInst = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                    // The whole output list is written back, so the entries of every other output
                    // channel are saved unchanged.
                    using (var wr = new StreamWriter(userAppDataPath + "\\" + "Output Channels.xml",false))
                    { xmlinInst.Serialize(wr, outputChannels); }
                    return outputChannels[outputchannelindex - 1];
                }
                catch
                {
                    // Read, parse and write failures all end here with the corrupted-file message.
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            } else {
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }
        /// <summary>
        /// Rereads Output Channels.xml on each call and returns the entry at the 1-based index, or
        /// null with ErrorMessage set.
        /// </summary>
        public OutputChannel GetOutputChannel(int outputchannelindex)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";

            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            List<OutputChannel> outputChannels = new List<OutputChannel>();
            if (File.Exists(userAppDataPath + "\\" + "Output Channels.xml") == true)
            {
                try
                {
                    var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                    using (var rd = new StreamReader(userAppDataPath + "\\" + "Output Channels.xml"))
                    { outputChannels = xmlExt.Deserialize(rd) as List<OutputChannel>; }
                    // An out-of-range index throws here and is reported as a corrupted file, not
                    // as a missing channel.
                    return outputChannels[outputchannelindex - 1];
                }
                catch
                {
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }
        /// <summary>
        /// Overwrites Output Channels.xml with the given array, so entry order sets the 1-based
        /// indices. Each entry's EQFile is stored exactly as given, so replacing the list also
        /// replaces any EQ assignments made through SetOutputChannelEQFRF.
        /// </summary>
        public void SetOutputChannels(OutputChannel[] outputchannels)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";

            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";                
            }
            else
            {
                try
                {
                    var xmlinInst = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                    // A null array throws here and ends in the format message below, the same text
                    // used for write failures.
                    var outputChannelList = outputchannels.ToList();
                    using (var wr = new StreamWriter(userAppDataPath + "\\" + "Output Channels.xml", false))
                    { xmlinInst.Serialize(wr, outputChannelList); }
                }
                catch
                {
                    ErrorMessage = "Error: The output channels array argument is not in the expected format.";                    
                }
            }
        }
        /// <summary>
        /// Returns every stored output channel, or only the active ones, as a new array read fresh
        /// from the file.
        /// </summary>
        public OutputChannel[] GetOutputChannels(bool activeOnly)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";

            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            List<OutputChannel> outputChannels = new List<OutputChannel>();
            if (File.Exists(userAppDataPath + "\\" + "Output Channels.xml") == true)
            {
                try
                {
                    var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                    using (var rd = new StreamReader(userAppDataPath + "\\" + "Output Channels.xml"))
                    { outputChannels = xmlExt.Deserialize(rd) as List<OutputChannel>; }
                    // As with the input list, filtering renumbers the entries. With outputs 2 and
                    // 4 active, they come back at positions 0 and 1.
                    if (activeOnly) { return outputChannels.Where(x => x.IsActive == true).ToArray(); } else { return outputChannels.ToArray(); }
                }
                catch
                {
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }
            }
            else
            {
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }
        /// <summary>
        /// Assigns an EQ frequency response file to one output channel. It loads the engine
        /// settings to find the data folder and checks that the named file exists there and can be
        /// parsed as XML, CSV or MAT. Only then does it store the bare filename in that channel's
        /// EQFile and rewrite Output Channels.xml. The parsed data serves only as this check, and
        /// GetOutputChannelEQFRF parses the file again when asked.
        /// </summary>
        public void SetOutputChannelEQFRF(int outputchannelindex,string filename)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";

            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";                
            }
            else
            {
                // Defaults are set before loading, so they are what gets written when the settings
                // file is missing or cannot be read.
                applicationSettings = new ApplicationSettings();
                // The default data folder is the user's Personal folder plus the raw assembly
                // name, without the underscore-to-space change used for the settings folder.
                applicationSettings.DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                applicationSettings.PressEnter = false;
                applicationSettings.SettlingTime = 0;
                applicationSettings.IntegrateDifferentiate = 0;
                if (File.Exists(userAppDataPath + "\\" + "Engine Settings.xml") == true)
                {
                    try
                    {
                        var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(ApplicationSettings));
                        using (var rd = new StreamReader(userAppDataPath + "\\" + "Engine Settings.xml"))
                        { applicationSettings = xmlExt.Deserialize(rd) as ApplicationSettings; }
                        
                    }
                    catch {
                        // A settings file that fails to deserialize is overwritten with the
                        // defaults, and the method ends without touching the channel. A second
                        // call will then run against the default data folder.
                        ErrorMessage = "Engine Settings.xml is corrupted. The application will create a new file with default settings. Please check them before running the application again.";
                        var xmlinInst = new System.Xml.Serialization.XmlSerializer(typeof(ApplicationSettings));
                        using (var wr = new StreamWriter(userAppDataPath + "\\" + "Engine Settings.xml", false))
                        { xmlinInst.Serialize(wr, applicationSettings); }                        
                        return;
                    }

                }
                else
                {
                    // A missing settings file is created with the defaults, and the method goes on
                    // using them in the same call.
                    var xmlinInst = new System.Xml.Serialization.XmlSerializer(typeof(ApplicationSettings));
                    using (var wr = new StreamWriter(userAppDataPath + "\\" + "Engine Settings.xml", false))
                    { xmlinInst.Serialize(wr, applicationSettings); }
                }

                // The filename is joined to DataFolder, so it is a name relative to the data
                // folder, and that relative name is what EQFile stores.
                if (File.Exists(applicationSettings.DataFolder+"\\"+ filename) == true)
                {
                    var EQFRF = new FRFData();
                    // Existence is checked before the extension, so a missing file with a wrong
                    // extension is reported as missing.
                    if (!(filename.EndsWith(".xml") || filename.EndsWith(".XML") || filename.EndsWith(".csv") || filename.EndsWith(".CSV") || filename.EndsWith(".mat") || filename.EndsWith(".MAT")))
                    {
                        ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " must be an XML, CSV or MAT file.";
                        return;
                    }
                    // The extension test only matches all-lower or all-upper case. A name such as
                    // ".Xml" is rejected above.
                    if (filename.EndsWith(".xml") || filename.EndsWith(".XML"))
                    {
                        try
                        {
                            var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(FRFData));
                            // The XML file must deserialize as a single FRFData. Any failure
                            // rejects the file before the channel list is opened.
                            using (var rd = new StreamReader(applicationSettings.DataFolder + "\\" + filename))
                            { EQFRF = xmlExt.Deserialize(rd) as FRFData; }
                                                        
                        }
                        catch
                        {
                            ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " doesn't contain a valid EQ FRF.";                            
                            return;
                        }
                    }
                    if (filename.EndsWith(".csv") || filename.EndsWith(".CSV"))
                    {
                       
                            // The file is read twice, and this first pass only counts lines to
                            // size the arrays. It sits outside the try, so an I/O failure here
                            // reaches the caller as an exception instead of through ErrorMessage.
                            TextReader reader = new StreamReader(applicationSettings.DataFolder + "\\" + filename);
                            int length = 0;
                            while (reader.ReadLine() != null)
                            {
                                length++;
                            }
                            reader.Close(); reader = null;
                            reader = new StreamReader(applicationSettings.DataFolder + "\\" + filename);
                        try
                            {
                                // The expected CSV layout is five header lines followed by one row
                                // per frequency. The second comma-separated field of the first
                                // line goes to the FRFData constructor together with the row count
                                // length - 5, so a 105-line file gives arrays of 100. A first line
                                // with no comma throws and rejects the file.
                                EQFRF = new FRFData(reader.ReadLine().Split(',')[1], length - 5);
                                // The four header lines after the first are skipped unread.
                                for (int i = 1; i <= 4; i++) { reader.ReadLine(); }
                                int j = 0;
                                string line;
                                // Rows fill the arrays in file order through j. Because the first
                                // pass counted every line, j stops at exactly length - 5.
                                while ((line = reader.ReadLine()) != null)
                                {
                                    string[] data = line.Split(',');
                                    // TryParse leaves 0 in a cell it cannot read instead of
                                    // failing. A row with fewer than three columns throws and
                                    // rejects the whole file. Parsing uses the invariant culture's
                                    // number format.
                                    double.TryParse(data[0], NumberStyles.Float, CultureInfo.InvariantCulture, out EQFRF.Frequencies[j]);
                                    double.TryParse(data[1], NumberStyles.Float, CultureInfo.InvariantCulture, out EQFRF.Real[j]);
                                    double.TryParse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture, out EQFRF.Imaginary[j]);
                                    j++;
                                }
                                reader.Close(); reader = null;
                            }
                            catch
                            {
                                // The reader is closed on failure too, so a rejected file is not
                                // left open.
                                reader.Close(); reader = null;
                                ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " doesn't contain a valid EQ FRF.";
                                return;
                            }
                        
                    }
                    // The MAT file must hold three arrays named frequency, real and imag. If
                    // reading any one of them fails, the file is rejected.
                    if (filename.EndsWith(".mat") || filename.EndsWith(".MAT"))
                    {
                        try
                        {
                            EQFRF = new FRFData();
                            EQFRF.Frequencies = Import.MatlabBinaryArray("frequency", applicationSettings.DataFolder + "\\" + filename).ToArray();
                            EQFRF.Real = Import.MatlabBinaryArray("real", applicationSettings.DataFolder + "\\" + filename).ToArray();
                            EQFRF.Imaginary = Import.MatlabBinaryArray("imag", applicationSettings.DataFolder + "\\" + filename).ToArray();
                        }
                        catch
                        {
                            ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " doesn't contain a valid EQ FRF.";
                            return;
                        }
                    }                    
                }
                else
                {
                    ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " doesn't exist.";                    
                    return;
                }

                // Output channels are loaded only after the EQ file has passed validation, so a
                // bad file leaves Output Channels.xml untouched.
                List<OutputChannel> outputChannels = new List<OutputChannel>();
                if (File.Exists(userAppDataPath + "\\" + "Output Channels.xml") == true)
                {
                    try
                    {
                        var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                        using (var rd = new StreamReader(userAppDataPath + "\\" + "Output Channels.xml"))
                        { outputChannels = xmlExt.Deserialize(rd) as List<OutputChannel>; }
                        // Assigning EQFile also serves as the bounds check for the 1-based index.
                        // A missing index returns before the file is rewritten.
                        try { outputChannels[outputchannelindex - 1].EQFile = filename; }
                        catch
                        {
                            ErrorMessage = "Error: Output channel with index " + outputchannelindex.ToString() + " doesn't exist.";                            
                            return;
                        }
                        var xmlOutInst = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                        // The whole list is rewritten, so only this channel's EQFile changes in
                        // the stored file.
                        using (var wr = new StreamWriter(userAppDataPath + "\\" + "Output Channels.xml", false))
                        { xmlOutInst.Serialize(wr, outputChannels); }
                    }
                    catch
                    {
                        // This is also reached for I/O failures during the rewrite. The method
                        // ends right after, with ErrorMessage set.
                        ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";                        
                    }
                }
                else
                {
                    ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";                    
                }
            }
        }
        /// <summary>
        /// Reads the EQ filename stored for a 1-based output channel, then parses that file from
        /// the data folder into FRFData, choosing the parser by extension. On any failure it
        /// returns null with ErrorMessage set. Settings are loaded first, with the same defaults
        /// and recovery as SetOutputChannelEQFRF, so both methods resolve the filename against the
        /// same folder.
        /// </summary>
        public FRFData GetOutputChannelEQFRF(int outputchannelindex)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly();

            var attributeType = typeof(System.Reflection.AssemblyCompanyAttribute);
            var assemblyCompanyAttribute = (System.Reflection.AssemblyCompanyAttribute)System.Reflection.CustomAttributeExtensions.GetCustomAttribute(ver, attributeType);

            var applicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


            applicationDataFolderPath += "\\" + assemblyCompanyAttribute.Company;
            applicationDataFolderPath += "\\" + ver.GetName().Name.Replace('_', ' ');
            applicationDataFolderPath += "\\" + ver.GetName().Version.ToString();

            var AppDataFolder = Directory.GetParent(applicationDataFolderPath);
            userAppDataPath = AppDataFolder.FullName;
            ErrorMessage = "";

            if (Directory.Exists(userAppDataPath) == false)
            {
                ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
                return null;
            }

            List<OutputChannel> outputChannels = new List<OutputChannel>();
            applicationSettings = new ApplicationSettings();
            applicationSettings.DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal)+"\\"+ System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            applicationSettings.PressEnter=false;
            applicationSettings.SettlingTime = 0;
            applicationSettings.IntegrateDifferentiate = 0;
            // A missing settings file is written out with defaults, and the lookup continues with
            // the default data folder.
            if (File.Exists(userAppDataPath + "\\" + "Engine Settings.xml") == true)
            {
                try
                {
                    var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(ApplicationSettings));
                    using (var rd = new StreamReader(userAppDataPath + "\\" + "Engine Settings.xml"))
                    { applicationSettings = xmlExt.Deserialize(rd) as ApplicationSettings; }

                }
                catch
                {
                    // Corrupted settings are replaced with the defaults and null is returned, so
                    // the caller has to ask again.
                    ErrorMessage = "Engine Settings.xml is corrupted. The application will create a new file with default settings. Please check them before running the application again.";
                    var xmlinInst = new System.Xml.Serialization.XmlSerializer(typeof(ApplicationSettings));
                    using (var wr = new StreamWriter(userAppDataPath + "\\" + "Engine Settings.xml", false))
                    { xmlinInst.Serialize(wr, applicationSettings); }
                    return null;
                }

            }
            else
            {
                var xmlinInst = new System.Xml.Serialization.XmlSerializer(typeof(ApplicationSettings));
                using (var wr = new StreamWriter(userAppDataPath + "\\" + "Engine Settings.xml", false))
                { xmlinInst.Serialize(wr, applicationSettings); }
            }

            // The channel list is read only after the settings, so a settings failure returns
            // before Output Channels.xml is opened.
            if (File.Exists(userAppDataPath + "\\" + "Output Channels.xml") == true)
            {
                try
                {
                    var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                    using (var rd = new StreamReader(userAppDataPath + "\\" + "Output Channels.xml"))
                    { outputChannels = xmlExt.Deserialize(rd) as List<OutputChannel>; }
                }
                catch
                {
                    ErrorMessage = "Error: Output Channels.xml in " + userAppDataPath + " is corrupted.";
                    return null;
                }

                var filename = "";
                // An out-of-range index is caught here and reported as a missing channel, not as a
                // corrupted file.
                try { filename = outputChannels[outputchannelindex - 1].EQFile; }
                catch
                {
                    ErrorMessage = "Error: Output channel with index " + outputchannelindex.ToString() + " doesn't exist.";
                    return null;
                }

                // An empty EQFile means no EQ has been assigned to this channel, which is reported
                // as its own error.
                if (filename != "")
                {
                    if (File.Exists(applicationSettings.DataFolder + "\\" + filename) == true)
                    {
                        // Extension matching is case-specific, as in the setter. A name stored by
                        // SetOutputChannelEQFRF matches one of these branches, while names written
                        // through SetOutputChannels may reach the final else.
                        if (filename.EndsWith(".xml") || filename.EndsWith(".XML"))
                        {
                            FRFData EQFRF;
                            try
                            {
                                var xmlExt = new System.Xml.Serialization.XmlSerializer(typeof(FRFData));
                                using (var rd = new StreamReader(applicationSettings.DataFolder + "\\" + filename))
                                { EQFRF = xmlExt.Deserialize(rd) as FRFData; }

                            }
                            catch
                            {
                                ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " doesn't contain a valid EQ FRF.";
                                return null;
                            }

                            return EQFRF;
                        }
                        else
                        {
                            if (filename.EndsWith(".csv") || filename.EndsWith(".CSV"))
                            {
                                var EQFRF = new FRFData();
                                // This is the same two-pass CSV read as in SetOutputChannelEQFRF.
                                // The line count sets the array length before the data pass.
                                TextReader reader = new StreamReader(applicationSettings.DataFolder + "\\" + filename);
                                int length = 0;
                                while (reader.ReadLine() != null)
                                {
                                    length++;
                                }
                                reader.Close(); reader = null;
                                reader = new StreamReader(applicationSettings.DataFolder + "\\" + filename);
                                try
                                {
                                    // Five header lines are expected, so length - 5 data rows are
                                    // allocated, and a first line without a comma rejects the
                                    // file.
                                    EQFRF = new FRFData(reader.ReadLine().Split(',')[1], length - 5);
                                    for (int i = 1; i <= 4; i++) { reader.ReadLine(); }
                                    int j = 0;
                                    string line;
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        string[] data = line.Split(',');
                                        double.TryParse(data[0], NumberStyles.Float, CultureInfo.InvariantCulture, out EQFRF.Frequencies[j]);
                                        double.TryParse(data[1], NumberStyles.Float, CultureInfo.InvariantCulture, out EQFRF.Real[j]);
                                        double.TryParse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture, out EQFRF.Imaginary[j]);
                                        j++;
                                    }
                                    reader.Close(); reader = null;
                                }
                                catch
                                {
                                    reader.Close(); reader = null;
                                    ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " doesn't contain a valid EQ FRF.";
                                    return null;
                                }

                                // The returned object holds Frequencies, Real and Imaginary
                                // aligned by row index, in file order.
                                return EQFRF;
                            }
                            else
                            {
                                if (filename.EndsWith(".mat") || filename.EndsWith(".MAT"))
                                {
                                    var EQFRF = new FRFData();
                                    try
                                    {
                                        EQFRF = new FRFData();
                                        // These are the same three named arrays that the setter
                                        // checks for, read from the same file path.
                                        EQFRF.Frequencies = Import.MatlabBinaryArray("frequency", applicationSettings.DataFolder + "\\" + filename).ToArray();
                                        EQFRF.Real = Import.MatlabBinaryArray("real", applicationSettings.DataFolder + "\\" + filename).ToArray();
                                        EQFRF.Imaginary = Import.MatlabBinaryArray("imag", applicationSettings.DataFolder + "\\" + filename).ToArray();                                        
                                    }
                                    catch
                                    {
                                        ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " doesn't contain a valid EQ FRF.";
                                        return null;
                                    }
                                    return EQFRF;
                                }
                                else
                                {
                                    // This is reached for an EQFile whose extension matches none
                                    // of the accepted forms, for example one written directly
                                    // through SetOutputChannels.
                                    ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " must be an XML, CSV or MAT file.";
                                    return null;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The stored name can outlive the file. If the file has been removed from
                        // the data folder since it was assigned, this error is returned.
                        ErrorMessage = "Error: " + filename + " in " + applicationSettings.DataFolder + " doesn't exist.";
                        return null;
                    }
                }
                else
                {
                    ErrorMessage = "Error: No EQ FRF defined for output channel " + outputchannelindex.ToString()+".";
                    return null;
                }


            }
            else
            {
                // As in the other readers, this message carries no "Error: " prefix.
                ErrorMessage = "Output Channels.xml doesn't exist in " + userAppDataPath + ".";
                return null;
            }
        }
    }
}
