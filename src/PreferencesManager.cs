using System.IO;
using System.Xml.Serialization;

namespace TwitterOutput
{
	/// <summary>
	/// Static class for working with settings preferences in XML format
	/// </summary>
	static class PreferencesManager
	{
		const string XmlFileName = "TwitterSettings.xml";

		static string _settingsFilePath;
		public static string SettingsDir
		{
			private get { return Path.GetDirectoryName(_settingsFilePath); }
			// The directory comes from the host through SetComponentCategoryPreferences and must
			// be set before Prefs is first read, or the path stays null and Load gives defaults.
			set { _settingsFilePath = Path.Combine(value, XmlFileName); }
		}

		static Preferences _prefs;
		public static Preferences Prefs
		{
			get
			{
				// Loaded lazily on first access; after that the in-memory copy is authoritative
				// and the file is only written, never read again.
				if (_prefs == null)
					Load();
				return _prefs;
			}
			private set { _prefs = value; }
		}

		/// <summary>
		/// Attempts to load the data stored to file
		/// </summary>
		static void Load()
		{
			// Load settings from file
			try
			{
				if (File.Exists(_settingsFilePath))
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(Preferences));
					// The "as" cast leaves Prefs null if the file holds something other than
					// Preferences, so the next access tries Load again.
					using (StreamReader fileReader = new StreamReader(_settingsFilePath))
						Prefs = xmlSerializer.Deserialize(fileReader) as Preferences;
				}
				else
				{
					Prefs = new Preferences();
				}
			}
			catch
			{
				Prefs = new Preferences();
			}
		}

		public static void Save()
		{
			try
			{
				// Save data to file
				if (!Directory.Exists(SettingsDir))
					Directory.CreateDirectory(SettingsDir);

				XmlSerializer xmlSerializer = new XmlSerializer(typeof(Preferences));
				using (StreamWriter writer = new StreamWriter(_settingsFilePath, false))
					xmlSerializer.Serialize(writer, Prefs);
			}
			catch {}
		}

		public static void ClearPreferences()
		{
			// Replaces the object instead of blanking fields, so every setting, not just the
			// tokens, goes back to its default.
			Prefs = new Preferences();
			Save();
		}
	}
}
