using System;
using System.IO;
using System.Reflection;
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
	}
}
