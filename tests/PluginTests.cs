/*
 * Runs the plugin against a fake Twitter service for the user test_user. The constructor gives
 * each test its own temporary folder, exposes the service's address as TWITTER_API_URL, points the
 * plugin's preferences at the folder and signs out; Dispose disposes the service and deletes the
 * folder. The tests cover the host's menu output, saving and clearing tokens, and chunked media
 * uploads.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Host;
using SNAGITLib;
using Tweetinvi;
using Tweetinvi.Core.Interfaces;
using Xunit;

// Preferences, credentials and the query hook are static, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwitterOutput.Tests
{
	public class PluginTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets a fresh, uniquely named
		/// folder.
		/// </summary>
		readonly string _folder = Path.Combine(Path.GetTempPath(), "TwitterOutputTests-" + Guid.NewGuid().ToString("N"));
		readonly TwitterService _twitter = new TwitterService("test_user");

		public PluginTests()
		{
			Directory.CreateDirectory(_folder);
			Environment.SetEnvironmentVariable("TWITTER_API_URL", _twitter.BaseUrl);
			// Both directories point at the temp folder, which is where SavedPreferences looks for
			// TwitterSettings.xml.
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
			// The file is read anew on each call, so every assert sees the last save rather than
			// an earlier copy.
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
			// Main's console output is captured here, and the finally block restores the real
			// writer even if Main throws.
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
			// Authorizations counts the authorizations the fake service has handled; the first
			// sign-in needs exactly one.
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
			// Sign-out cleared the saved tokens, so this sign-in costs a second authorization.
			Assert.Equal(2, _twitter.Authorizations);

			// A refused authorization saves nothing.
			AuthenticationManager.SignOut();
			_twitter.RefuseAuthorization = true;
			Assert.False(AuthenticationManager.AuthenticateUser());
			// A refused authorization still counts as an attempt, which takes the total to three.
			Assert.Equal(3, _twitter.Authorizations);
			Assert.Null(SavedPreferences().AccessToken);
			Assert.Null(SavedPreferences().AccessTokenSecret);
		}

		[Fact]
		public void UploadInChunksPublishesTheTweetAndAShortUploadFails()
		{
			Assert.True(AuthenticationManager.AuthenticateUser());
			// 2 × 1048576 + 1000 = 2098152 bytes, which splits into chunks of 1048576, 1048576 and
			// 1000. Seed 1 makes the content repeatable.
			var file = new byte[2 * 1048576 + 1000];
			new Random(1).NextBytes(file);
			var helper = new TweetinviHelper();

			Assert.True(helper.InitUpload("image/png", file.Length, out long mediaId));
			// The loop runs for index 0, 1 and 2, because 3 × 1048576 = 3145728 is not below
			// 2098152; each chunk is appended with its own index.
			for (int index = 0; index * 1048576 < file.Length; index++)
				Assert.True(helper.AppendBytesToUpload("image/png", mediaId, file.Skip(index * 1048576).Take(1048576).ToArray(), index));
			Assert.True(helper.FinalizeUpload(mediaId));
			Assert.True(helper.PublishTweet("Hello from the tests", mediaId, out ITweet tweet));

			var published = Assert.Single(_twitter.Published);
			Assert.Equal("https://twitter.com/test_user/status/" + published.Id, tweet.Url);
			Assert.Equal("Hello from the tests", published.Text);
			// The bytes the service reassembled must equal the whole file, in order.
			Assert.Equal(file, published.Media);

			// Fewer bytes appended than INIT declared: neither finalize nor publish succeeds.
			Assert.True(helper.InitUpload("image/png", file.Length, out long shortId));
			Assert.True(helper.AppendBytesToUpload("image/png", shortId, file.Take(1048576).ToArray(), 0));
			// Only 1048576 of the declared 2098152 bytes were appended.
			Assert.False(helper.FinalizeUpload(shortId));
			Assert.False(helper.PublishTweet("Never published", shortId, out ITweet refused));
			Assert.Null(refused);
			// The refused publish added nothing, so only the first tweet is listed.
			Assert.Single(_twitter.Published);
		}
	}
}
