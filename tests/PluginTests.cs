using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Host;
using SNAGITLib;
using Tweetinvi;
using Xunit;

// Preferences, credentials and the query hook are static, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwitterOutput.Tests
{
	public class PluginTests : IDisposable
	{
		readonly string _folder = Path.Combine(Path.GetTempPath(), "TwitterOutputTests-" + Guid.NewGuid().ToString("N"));
		readonly TwitterService _twitter = new TwitterService("test_user");

		public PluginTests()
		{
			Directory.CreateDirectory(_folder);
			Environment.SetEnvironmentVariable("TWITTER_API_URL", _twitter.BaseUrl);
			new CTwitterOutput().SetComponentCategoryPreferences(new SnagItOutputPreferences { PreferencesDir = _folder, PackageDir = _folder });
			// Starts each test signed out, whatever an earlier test left.
			AuthenticationManager.SignOut();
		}

		public void Dispose()
		{
			_twitter.Dispose();
			Directory.Delete(_folder, true);
		}

		Preferences SavedPreferences()
		{
			using (var reader = new StreamReader(Path.Combine(_folder, "TwitterSettings.xml")))
				return (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(reader);
		}

		[Fact]
		public void HostLoadsThePluginAndShowsItsMenu()
		{
			var capture = Path.Combine(_folder, "capture.png");
			File.WriteAllBytes(capture, new byte[] { 1, 2, 3 });
			var console = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			int exitCode;
			try
			{
				exitCode = Program.Main(new[] { capture });
			}
			finally
			{
				Console.SetOut(console);
			}

			Assert.Equal(0, exitCode);
			Assert.Contains("<menuitem label=\"Send to Twitter...\" id=\"0\" icon=\"TwitterOutput.ico\" />", output.ToString());
			Assert.Contains("<menuitem label=\"Account\" id=\"1\" />", output.ToString());
			// TerminateComponent took the rate-limit hook back off the queries.
			Assert.Null(typeof(TweetinviEvents).GetField("QueryBeforeExecute", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
		}

		[Fact]
		public void SignInSavesTokensReusesThemAndSignOutClearsThem()
		{
			Assert.True(AuthenticationManager.AuthenticateUser());
			var credentials = AuthenticationManager.UserCredentials;
			Assert.Equal(1, _twitter.Authorizations);
			Assert.Equal(credentials.AccessToken, SavedPreferences().AccessToken);
			Assert.Equal(credentials.AccessTokenSecret, SavedPreferences().AccessTokenSecret);
			Assert.NotNull(User.GetAuthenticatedUser(credentials));

			// Saved tokens are reused without a new authorization.
			Assert.True(AuthenticationManager.AuthenticateUser());
			Assert.Equal(1, _twitter.Authorizations);

			// After sign-out the browser is needed again.
			AuthenticationManager.SignOut();
			Assert.Null(SavedPreferences().AccessToken);
			Assert.True(AuthenticationManager.AuthenticateUser());
			Assert.Equal(2, _twitter.Authorizations);

			// A refused authorization saves nothing.
			AuthenticationManager.SignOut();
			_twitter.RefuseAuthorization = true;
			Assert.False(AuthenticationManager.AuthenticateUser());
			Assert.Equal(3, _twitter.Authorizations);
			Assert.Null(SavedPreferences().AccessToken);
			Assert.Null(SavedPreferences().AccessTokenSecret);
		}
	}
}
