/*
 * Stores per-user settings for equalization, time-data recording, random-noise tests and
 * swept-sine tests as XML files, all in one folder under the roaming application-data directory.
 * Every method first rebuilds that folder path from the executing assembly's company attribute and
 * name. It then stores the path in the shared userAppDataPath field, clears the shared
 * ErrorMessage, and returns early if the folder is absent, because nothing here creates it.
 * Getters deserialize a whole file and return null with a message when it is missing or
 * unreadable. Object setters overwrite a file, most parameter setters load, patch a few fields and
 * write back, and the time-data parameter setter writes a fresh object.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using System.Windows.Forms;
using SignalProcessing.Library;

namespace PriraTo
{
	public partial class Engine : IDisposable
	{
		/// <summary>
		/// Sets the output equalization settings
		/// </summary>
		/// <param name="outputEqualizationSettings"></param>
		public void SetOutputEqualizationSettings(EqualizationSettings outputEqualizationSettings)
		{
			// GetExecutingAssembly returns the assembly holding this code, so the folder depends
			// on the Engine's own assembly, not on whichever assembly calls into it.
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			// GetCustomAttribute returns null when the assembly has no AssemblyCompanyAttribute,
			// and reading Company would then throw, so this attribute is a precondition of every
			// method in this file.
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			// Underscores in the assembly name become spaces, so the folder name differs from the
			// assembly name whenever the name contains underscores.
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			// GetParent drops the version segment, so the example becomes ...\Roaming\C\Noise Lab
			// and every assembly version reads and writes the same folder.
			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			// userAppDataPath is a field that every call in this file overwrites, so after any
			// call it holds the folder used last.
			userAppDataPath = temp.FullName;

			// This is cleared first so that a message from an earlier call is never taken as the
			// result of this one, since callers learn about the handled failures only through
			// ErrorMessage.
			ErrorMessage = "";

			// The folder is only checked, never created; if it is absent, nothing is written and
			// the method returns with ErrorMessage naming the path.
			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return;
			}

			XmlSerializer SerializerObj = new XmlSerializer(typeof(EqualizationSettings));

			// Passing append false truncates any existing file, so its whole previous content is
			// replaced; I/O and serialization exceptions are not caught and reach the caller.
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Equalization Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj.Serialize(objStreamWriter, outputEqualizationSettings);
			}
		}

		/// <summary>
		/// Gets the output equalization settings;
		/// </summary>
		/// <returns>An equalization settings object</returns>
		public EqualizationSettings GetOutputEqualizationSettings()
		{
			// The folder derivation must stay identical to the one in
			// SetOutputEqualizationSettings, or reads and writes would target different folders.
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			// This default object is only a placeholder: each branch below either replaces it with
			// the deserialized value or returns null, so this getter never hands out defaults.
			EqualizationSettings outputEqualizationSettings = new EqualizationSettings();

			// There are three outcomes: a readable file gives the object, an unreadable file gives
			// null with an "Error:" message, and a missing file gives null with a message that has
			// no "Error:" prefix.
			if (File.Exists(userAppDataPath + "\\Equalization Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(EqualizationSettings));

					// The as cast returns null instead of throwing, and such a null is returned as
					// is while ErrorMessage stays empty.
					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Equalization Settings.xml"))
						outputEqualizationSettings = SerializerObj.Deserialize(objStreamReader) as EqualizationSettings;

					return outputEqualizationSettings;
				}
				catch
				{
					// The bare catch turns every exception from opening, reading or parsing the
					// file into this one message, so a locked file and malformed XML look the same
					// to callers.
					ErrorMessage = "Error: Equalization Settings.xml in " + userAppDataPath + " is corrupted.";
					return null;
				}
			else
			{
				// The missing "Error:" prefix lets a caller tell a missing file apart from a
				// corrupted one by the message text alone.
				ErrorMessage = "Equalization Settings.xml doesn't exist in " + userAppDataPath + ".";
				return null;
			}
		}

		#region Recording Settings

		#region TimeDataRecordingSettings

		/// <summary>
		/// Sets the timedata recording settings
		/// </summary>
		public TimeDataRecordingSettings SetTimeDataRecordingSettings(string destinationfilename, RecordingFileFormatTypes recordingfileformat,
			bool autoincrementfilename, double duration, TriggerTypes triggertype = TriggerTypes.FreeRun, int triggerchannel = 1, double triggerlevel = 50, double pretriggertime = 0)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			// If the folder is missing, null is returned before any settings object is built or
			// any file is touched.
			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			// A fresh object is built instead of loading the stored file, so any member not
			// assigned below is saved with its constructor default and replaces what the file
			// held.
			TimeDataRecordingSettings timeDataRecordingSettings = new TimeDataRecordingSettings();
			timeDataRecordingSettings.Filename = destinationfilename;
			timeDataRecordingSettings.RecordingFileFormatType = recordingfileformat;
			timeDataRecordingSettings.AutoIncrementFilename = autoincrementfilename;
			timeDataRecordingSettings.TriggerType = triggertype;
			timeDataRecordingSettings.TriggerChannel = triggerchannel;
			timeDataRecordingSettings.TriggerLevel = triggerlevel;
			// The duration argument is stored as RecordingTime.
			timeDataRecordingSettings.RecordingTime = duration;

			XmlSerializer SerializerObj = new XmlSerializer(typeof(TimeDataRecordingSettings));
			// This writes Time Data Recording Settings.xml, a file separate from the recording
			// settings nested in the random-noise file, which SetRecording4RandomNoiseTestSettings
			// updates.
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Time Data Recording Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj.Serialize(objStreamWriter, timeDataRecordingSettings);
			}

			// The returned instance is the one just serialized, so it matches what was written.
			return timeDataRecordingSettings;
		}

		/// <summary>
		/// Sets the timedata recording settings
		/// </summary>
		/// <param name="timeDataRecordingSettings"></param>
		public void SetTimeDataRecordingSettings(TimeDataRecordingSettings timeDataRecordingSettings)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return;
			}

			// Unlike the parameter overload, this writes the caller's object exactly as passed,
			// with every member the caller set.
			XmlSerializer SerializerObj = new XmlSerializer(typeof(TimeDataRecordingSettings));

			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Time Data Recording Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj.Serialize(objStreamWriter, timeDataRecordingSettings);
			}
		}

		/// <summary>
		/// Gets the timedata recording settings;
		/// </summary>
		/// <returns>A timedata recording settings object</returns>
		public TimeDataRecordingSettings GetTimeDataRecordingSettings()
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			TimeDataRecordingSettings timeDataRecordingSettings = new TimeDataRecordingSettings();

			// This follows the same three outcomes as GetOutputEqualizationSettings, but for Time
			// Data Recording Settings.xml.
			if (File.Exists(userAppDataPath + "\\Time Data Recording Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(TimeDataRecordingSettings));

					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Time Data Recording Settings.xml"))
						timeDataRecordingSettings = SerializerObj.Deserialize(objStreamReader) as TimeDataRecordingSettings;

					return timeDataRecordingSettings;
				}
				catch
				{
					ErrorMessage = "Error: Time Data Recording Settings.xml in " + userAppDataPath + " is corrupted.";
					return null;
				}
			else
			{
				ErrorMessage = "Time Data Recording Settings.xml doesn't exist in " + userAppDataPath + ".";
				return null;
			}
		}

		#endregion

		#endregion

		#region Random Noise Test Settings

		/// <summary>
		/// This is a read-modify-write: it loads the stored random-noise settings or falls back to
		/// a default object, overwrites the seven fields given by the arguments, and saves. Members
		/// such as the analysis and recording settings, which the narrower setters below change,
		/// keep their stored values.
		/// </summary>
		public RandomNoiseTestSettings SetRandomNoiseTestSettings(MeasurementModeTypes measurementmode, string destinationfilename, ResultFileFormatTypes resultfileformattype, bool applyEQ, double duration, bool recording, bool measureandremoveextralatency = true)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			// When the file is missing or unreadable, the saved file gets constructor defaults for
			// every field not passed in.
			RandomNoiseTestSettings randomNoiseTestSettings = new RandomNoiseTestSettings();

			// Unlike in the getter, a missing or corrupt file does not stop this method:
			// ErrorMessage is set and a new file is still written, so a non-empty ErrorMessage
			// here does not mean nothing was saved.
			if (File.Exists(userAppDataPath + "\\Random Noise Test Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(RandomNoiseTestSettings));

					// If Deserialize throws, the assignment never happens and
					// randomNoiseTestSettings keeps the default object.
					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Random Noise Test Settings.xml"))
						randomNoiseTestSettings = SerializerObj.Deserialize(objStreamReader) as RandomNoiseTestSettings;
				}
				catch
				{
					// The message says a new file has been created; that happens further down in
					// this same call.
					ErrorMessage = "Error: Random Noise Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
				}
			else
				ErrorMessage = "Random Noise Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";

			// Each argument replaces the stored value; for example, a stored Duration of 10 and a
			// duration argument of 5 leave 5 in the file.
			randomNoiseTestSettings.MeasurementModeType = measurementmode;
			randomNoiseTestSettings.Duration = duration;
			randomNoiseTestSettings.Filename = destinationfilename;
			// measureandremoveextralatency defaults to true, so a caller that omits it overwrites
			// a stored false with true.
			randomNoiseTestSettings.MeasureAndRemoveExtraLatency = measureandremoveextralatency;
			randomNoiseTestSettings.ResultFileFormatType = resultfileformattype;
			randomNoiseTestSettings.ApplyEqualization = applyEQ;
			randomNoiseTestSettings.Recording = recording;

			// A second serializer is needed because the first one is declared inside the try block
			// and is out of scope here.
			XmlSerializer SerializerObj1 = new XmlSerializer(typeof(RandomNoiseTestSettings));
			// The reader was disposed at the end of its using block, so the same file can now be
			// opened for writing and truncated.
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj1.Serialize(objStreamWriter, randomNoiseTestSettings);
			}

			// The returned object combines the preserved stored values with the new arguments.
			return randomNoiseTestSettings;
		}

		/// <summary>
		/// This writes the whole object as given, so every stored field is replaced, including the
		/// analysis and recording members that the narrower setters preserve.
		/// </summary>
		public void SetRandomNoiseTestSettings(RandomNoiseTestSettings randomNoiseTestSettings)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return;
			}

			XmlSerializer SerializerObj = new XmlSerializer(typeof(RandomNoiseTestSettings));

			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj.Serialize(objStreamWriter, randomNoiseTestSettings);
			}
		}

		/// <summary>
		/// It loads the stored random-noise settings like SetRandomNoiseTestSettings, replaces only
		/// AnalysisFFTSettings, and saves, so every other field stays as stored.
		/// </summary>
		public RandomNoiseTestSettings SetFFT4RandomNoiseTestSettings(FFTSettings fftsettings)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			RandomNoiseTestSettings randomNoiseTestSettings = new RandomNoiseTestSettings();

			if (File.Exists(userAppDataPath + "\\Random Noise Test Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(RandomNoiseTestSettings));

					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Random Noise Test Settings.xml"))
						randomNoiseTestSettings = SerializerObj.Deserialize(objStreamReader) as RandomNoiseTestSettings;
				}
				catch
				{
					ErrorMessage = "Error: Random Noise Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
				}
			else
				ErrorMessage = "Random Noise Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";

			// The result of Clone on the argument is stored, not the argument itself; a null
			// fftsettings throws here, after the file is read but before anything is written.
			randomNoiseTestSettings.AnalysisFFTSettings = fftsettings.Clone();

			XmlSerializer SerializerObj1 = new XmlSerializer(typeof(RandomNoiseTestSettings));
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj1.Serialize(objStreamWriter, randomNoiseTestSettings);
			}

			return randomNoiseTestSettings;
		}

		/// <summary>
		/// This uses the same load, change one member and save steps, for AnalysisCPBSettings.
		/// </summary>
		public RandomNoiseTestSettings SetCPBStand4RandomNoiseTestSettings(CPBSettings cpbsettings)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			RandomNoiseTestSettings randomNoiseTestSettings = new RandomNoiseTestSettings();

			if (File.Exists(userAppDataPath + "\\Random Noise Test Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(RandomNoiseTestSettings));

					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Random Noise Test Settings.xml"))
						randomNoiseTestSettings = SerializerObj.Deserialize(objStreamReader) as RandomNoiseTestSettings;
				}
				catch
				{
					ErrorMessage = "Error: Random Noise Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
				}
			else
				ErrorMessage = "Random Noise Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";

			// A null cpbsettings throws at this line, before the write, so the stored file is left
			// untouched.
			randomNoiseTestSettings.AnalysisCPBSettings = cpbsettings.Clone();

			XmlSerializer SerializerObj1 = new XmlSerializer(typeof(RandomNoiseTestSettings));
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj1.Serialize(objStreamWriter, randomNoiseTestSettings);
			}

			return randomNoiseTestSettings;
		}

		/// <summary>
		/// This uses the same load, change one member and save steps, for
		/// AnalysisCPBSynthesisSettings.
		/// </summary>
		public RandomNoiseTestSettings SetCPBSynth4RandomNoiseTestSettings(CPBSynthesisSettings cpbsynthesissettings)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			RandomNoiseTestSettings randomNoiseTestSettings = new RandomNoiseTestSettings();

			if (File.Exists(userAppDataPath + "\\Random Noise Test Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(RandomNoiseTestSettings));

					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Random Noise Test Settings.xml"))
						randomNoiseTestSettings = SerializerObj.Deserialize(objStreamReader) as RandomNoiseTestSettings;
				}
				catch
				{
					ErrorMessage = "Error: Random Noise Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
				}
			else
				ErrorMessage = "Random Noise Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";

			// Only this member changes; the FFT and CPB analysis settings read from the file are
			// written back as they were.
			randomNoiseTestSettings.AnalysisCPBSynthesisSettings = cpbsynthesissettings.Clone();

			XmlSerializer SerializerObj1 = new XmlSerializer(typeof(RandomNoiseTestSettings));
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj1.Serialize(objStreamWriter, randomNoiseTestSettings);
			}

			return randomNoiseTestSettings;
		}

		/// <summary>
		/// This updates the recording settings nested in the random-noise file, not Time Data
		/// Recording Settings.xml, so the two files can hold different recording values.
		/// </summary>
		public RandomNoiseTestSettings SetRecording4RandomNoiseTestSettings(string destinationfilename, RecordingFileFormatTypes recordingfileformat,
			bool autoincrementfilename, double duration, TriggerTypes triggertype = TriggerTypes.FreeRun, int triggerchannel = 1, double triggerlevel = 50, double pretriggertime = 0)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			RandomNoiseTestSettings randomNoiseTestSettings = new RandomNoiseTestSettings();

			if (File.Exists(userAppDataPath + "\\Random Noise Test Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(RandomNoiseTestSettings));

					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Random Noise Test Settings.xml"))
						randomNoiseTestSettings = SerializerObj.Deserialize(objStreamReader) as RandomNoiseTestSettings;
				}
				catch
				{
					ErrorMessage = "Error: Random Noise Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
				}
			else
				ErrorMessage = "Random Noise Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";

			// TimeDataRecordingSettings is dereferenced here, so it must be non-null on both a
			// default-constructed and a deserialized object; otherwise a NullReferenceException is
			// thrown before saving.
			randomNoiseTestSettings.TimeDataRecordingSettings.Filename = destinationfilename;
			randomNoiseTestSettings.TimeDataRecordingSettings.RecordingFileFormatType = recordingfileformat;
			randomNoiseTestSettings.TimeDataRecordingSettings.AutoIncrementFilename = autoincrementfilename;
			randomNoiseTestSettings.TimeDataRecordingSettings.TriggerType = triggertype;
			randomNoiseTestSettings.TimeDataRecordingSettings.TriggerChannel = triggerchannel;
			randomNoiseTestSettings.TimeDataRecordingSettings.TriggerLevel = triggerlevel;
			// duration sets RecordingTime of the nested object, not the Duration of the test
			// itself.
			randomNoiseTestSettings.TimeDataRecordingSettings.RecordingTime = duration;

			XmlSerializer SerializerObj1 = new XmlSerializer(typeof(RandomNoiseTestSettings));
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj1.Serialize(objStreamWriter, randomNoiseTestSettings);
			}

			return randomNoiseTestSettings;
		}

		/// <summary>
		/// This reader is strict: unlike the setters, it returns null rather than falling back to
		/// defaults when the file is missing or unreadable, and it never writes.
		/// </summary>
		public RandomNoiseTestSettings GetRandomNoiseTestSettings()
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			RandomNoiseTestSettings randomNoiseTestSettings = new RandomNoiseTestSettings();

			if (File.Exists(userAppDataPath + "\\Random Noise Test Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(RandomNoiseTestSettings));

					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Random Noise Test Settings.xml"))
						randomNoiseTestSettings = SerializerObj.Deserialize(objStreamReader) as RandomNoiseTestSettings;

					return randomNoiseTestSettings;
				}
				catch
				{
					// The message uses the present tense, unlike the setters' messages, because no
					// replacement file is written here.
					ErrorMessage = "Error: Random Noise Test Settings.xml in " + userAppDataPath + " is corrupted.";
					return null;
				}
			else
			{
				ErrorMessage = "Random Noise Test Settings.xml doesn't exist in " + userAppDataPath + ".";
				return null;
			}
		}

		#endregion

		#region Swept Sine Test Settings

		/// <summary>
		/// This is the swept-sine counterpart of SetRandomNoiseTestSettings: same arguments, same
		/// load, overwrite seven fields and save order, but for Swept Sine Test Settings.xml.
		/// </summary>
		public SweptSineTestSettings SetSweptSineTestSettings(MeasurementModeTypes measurementmode, string destinationfilename, ResultFileFormatTypes resultfileformattype, bool applyEQ, double duration, bool recording, bool measureandremoveextralatency = true)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			SweptSineTestSettings sweptSineTestSettings = new SweptSineTestSettings();

			if (File.Exists(userAppDataPath + "\\Swept Sine Test Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(SweptSineTestSettings));

					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Swept Sine Test Settings.xml"))
						sweptSineTestSettings = SerializerObj.Deserialize(objStreamReader) as SweptSineTestSettings;
				}
				catch
				{
					// Recovery works as for random noise: the default object is kept and later
					// saved over the unreadable file.
					ErrorMessage = "Error: Swept Sine Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
				}
			else
				ErrorMessage = "Swept Sine Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";

			sweptSineTestSettings.MeasurementModeType = measurementmode;
			sweptSineTestSettings.Duration = duration;
			sweptSineTestSettings.Filename = destinationfilename;
			// Leaving out the last argument stores true, as in the random-noise overload.
			sweptSineTestSettings.MeasureAndRemoveExtraLatency = measureandremoveextralatency;
			sweptSineTestSettings.ResultFileFormatType = resultfileformattype;
			sweptSineTestSettings.ApplyEqualization = applyEQ;
			sweptSineTestSettings.Recording = recording;

			XmlSerializer SerializerObj1 = new XmlSerializer(typeof(SweptSineTestSettings));
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj1.Serialize(objStreamWriter, sweptSineTestSettings);
			}

			return sweptSineTestSettings;
		}

		/// <summary>
		/// This replaces the whole swept-sine file with the given object, discarding any stored
		/// analysis settings.
		/// </summary>
		public void SetSweptSineTestSettings(SweptSineTestSettings sweptSineTestSettings)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return;
			}

			XmlSerializer SerializerObj = new XmlSerializer(typeof(SweptSineTestSettings));

			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj.Serialize(objStreamWriter, sweptSineTestSettings);
			}
		}

		/// <summary>
		/// It changes only AnalysisFFTSettings of the stored swept-sine settings and keeps every
		/// other stored field.
		/// </summary>
		public SweptSineTestSettings SetFFT4SweptSineTestSettings(FFTSettings fftsettings)
		{
			Assembly thisAssem = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)thisAssem.GetCustomAttribute(typeof(AssemblyCompanyAttribute));

			string FullPathToAssembly = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FullPathToAssembly += "\\" + attribute.Company;
			FullPathToAssembly += "\\" + thisAssem.GetName().Name.Replace('_', ' ');
			FullPathToAssembly += "\\" + thisAssem.GetName().Version.ToString();

			DirectoryInfo temp = Directory.GetParent(FullPathToAssembly);
			userAppDataPath = temp.FullName;

			ErrorMessage = "";

			if (!Directory.Exists(userAppDataPath))
			{
				ErrorMessage = "Error: " + userAppDataPath + " doesn't exist.";
				return null;
			}

			SweptSineTestSettings sweptSineTestSettings = new SweptSineTestSettings();

			if (File.Exists(userAppDataPath + "\\Swept Sine Test Settings.xml"))
				try
				{
					XmlSerializer SerializerObj = new XmlSerializer(typeof(SweptSineTestSettings));

					using (StreamReader objStreamReader = new StreamReader(userAppDataPath + "\\Swept Sine Test Settings.xml"))
						sweptSineTestSettings = SerializerObj.Deserialize(objStreamReader) as SweptSineTestSettings;
				}
				catch
				{
					ErrorMessage = "Error: Swept Sine Test Settings.xml in " + userAppDataPath + " was corrupted. A new one has been created.";
				}
			else
				ErrorMessage = "Swept Sine Test Settings.xml didn't exist in " + userAppDataPath + ". A new one has been created.";

			// As with random noise, the clone is stored, and a null argument throws before the
			// file is rewritten.
			sweptSineTestSettings.AnalysisFFTSettings = fftsettings.Clone();

			XmlSerializer SerializerObj1 = new XmlSerializer(typeof(SweptSineTestSettings));
			using (StreamWriter objStreamWriter = new StreamWriter(userAppDataPath + "\\Swept Sine Test Settings.xml", false))
			{
				// Write to the file using StreamWriter class
				SerializerObj1.Serialize(objStreamWriter, sweptSineTestSettings);
			}

			// The returned object is the one just written, with the stored fields plus the new FFT
			// settings.
			return sweptSineTestSettings;
		}

		#endregion
	}
}
