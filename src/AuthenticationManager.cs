using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using ObsaDex.Forms;
using Tweetinvi;
using Tweetinvi.Core;
using Tweetinvi.Core.Authentication;

namespace TwitterOutput
{
	/// <summary>
	/// Static class to handle interactions with Tweetinvi API
	/// </summary>
	static class AuthenticationManager
	{
		// Consumer key and secret that were provided from dev.twitter.com
		private const string ConsumerKey = "YOUR_CONSUMER_KEY";
		private const string ConsumerSecret = "YOUR_CONSUMER_SECRET";

		// Redirect URL must match what is set in Twitter application settings at dev.twitter.com
		// We navigate to this url to finish the authentication
		private const string RedirectUrl = "http://login-return.example/";

		/// <summary>
		/// Get the current user credentials
		/// </summary>
		public static ITwitterCredentials UserCredentials { get; private set; }

		/// <summary>
		/// Call this function to start the user authentication workflow
		/// </summary>
		/// <returns>True if the user is authenticated. False if the process was not completed.</returns>
		public static bool AuthenticateUser()
		{
			// Try authenticating with saved credentials
			if (AuthenticateFromSavedCredentials())
				return true;

			// Rate-limit tracking is switched off while signing in, since the limit lookup itself
			// needs user credentials; every exit after this point reaches the line that turns it
			// back to TrackOnly.
			RateLimit.RateLimitTrackerMode = RateLimitTrackerMode.None;

			var applicationCredentials = new ConsumerCredentials(ConsumerKey, ConsumerSecret);
			var authenticationContext = AuthFlow.InitAuthentication(applicationCredentials, RedirectUrl);

			// The purpose of WebBrowserThatFiresNavigatingForRedirects is not to be a Web Browser. It's just to have correct behavior w.r.t
			// authenticating with Twitter via OAuth
			WebBrowserThatFiresNavigatingForRedirects browserDialog = new WebBrowserThatFiresNavigatingForRedirects();
			browserDialog.Text = Properties.Resources.LoginWindowTitle;

			// Sizes are scaled from a 96 DPI baseline, so at 144 DPI the 580 by 740 window becomes
			// 870 by 1110.
			using (Graphics g = browserDialog.CreateGraphics())
			{
				// ideal size for a small browser window, but scale based on dpi.
				int dialogWidth  = (int) ( (g.DpiX / 96.0) * 580.0 );
				int dialogHeight = (int) ( (g.DpiY / 96.0) * 740.0 );

				browserDialog.Width  = dialogWidth;
				browserDialog.Height = dialogHeight;
			}
			// Navigation starts on Load, because the window handle the browser needs only exists
			// once the dialog is being shown.
			browserDialog.Load += ( s, a ) => { browserDialog.Navigate( new Uri( authenticationContext.AuthorizationURL ) ); };

			// Holds the last URL seen, so after the dialog closes it can be told apart from a
			// cancelled sign-in, where it will not start with RedirectUrl.
			string redirectUrl = string.Empty;

			browserDialog.Navigating += ( s, e ) =>
			{
				redirectUrl = e.Url.ToString();

				if( !redirectUrl.StartsWith( RedirectUrl ) )
					return;

				// The redirect target is never loaded; cancelling here keeps the URL with its
				// tokens and closes the dialog with OK.
				e.Cancel = true;
				browserDialog.HideBrowser();
				browserDialog.DialogResult = DialogResult.OK;
			};

			// Snagit window handle.
			browserDialog.ShowDialog( CTwitterOutput.SnagitWindow );
			browserDialog.Dispose();

			bool success = false;

			// Try to get the credentials from the redirect URL
			if (redirectUrl.StartsWith(RedirectUrl))
			{
				// The full redirect URL carries the verifier that is traded for the access token
				// and secret.
				UserCredentials = AuthFlow.CreateCredentialsFromCallbackURL(redirectUrl, null);
				// Make sure the credentials are set up correctly
				if(UserCredentials != null && UserCredentials.AreSetupForUserAuthentication())
				{
					// Later Tweetinvi calls and the rate-limit check in CTwitterOutput read these
					// global credentials, so they are set before being saved.
					Auth.SetCredentials(UserCredentials);

					// Save the user to config
					PreferencesManager.Prefs.AccessToken = UserCredentials.AccessToken;
					PreferencesManager.Prefs.AccessTokenSecret = UserCredentials.AccessTokenSecret;
					PreferencesManager.Save();

					success = true;
				}
			}

			RateLimit.RateLimitTrackerMode = RateLimitTrackerMode.TrackOnly;
			return success;
		}

		/// <summary>
		/// Attempts authentication using previously saved credentials
		/// </summary>
		private static bool AuthenticateFromSavedCredentials()
		{
			// Both token and secret must be present; otherwise UserCredentials keeps whatever it
			// held before, which may be null after SignOut.
			if(!String.IsNullOrEmpty(PreferencesManager.Prefs.AccessToken) &&
				!String.IsNullOrEmpty(PreferencesManager.Prefs.AccessTokenSecret))
			{
				UserCredentials = new TwitterCredentials(ConsumerKey,
														 ConsumerSecret,
														 PreferencesManager.Prefs.AccessToken,
														 PreferencesManager.Prefs.AccessTokenSecret);
				Auth.SetCredentials(UserCredentials);
			}

			if (UserCredentials != null && UserCredentials.AreSetupForUserAuthentication())
				return true;
			else
				return false;
		}

		/// <summary>
		/// Sign out has the effect of clearing the saved credentials
		/// </summary>
		public static void SignOut()
		{
			// Clearing the saved preferences makes the next AuthenticateUser fall through to the
			// browser sign-in.
			UserCredentials = null;
			PreferencesManager.ClearPreferences();
		}
	}
}
