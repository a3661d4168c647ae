namespace TwitterOutput
{
	/// <summary>
	/// The settings that PreferencesManager keeps in TwitterSettings.xml
	/// </summary>
	public class Preferences
	{
		public string AccessToken { get; set; }

		public string AccessTokenSecret { get; set; }
	}
}
