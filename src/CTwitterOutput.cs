using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using SNAGITLib;
using CommonUtilAssembly;
using Tweetinvi.Core;
using Tweetinvi.Core.Extensions;
using Tweetinvi.Core.Events.EventArguments;
using TwitterOutput.Dialogs;
using Tweetinvi;

namespace TwitterOutput
{
	/// <summary>
	/// The COM identity the host uses to find this output; changing the GUID breaks existing
	/// registration.
	/// </summary>
	[Guid("2485098E-1ACB-4f7c-9D6D-F207A433AC60"), ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class CTwitterOutput : MarshalByRefObject, IComponentInitialize, IComponentTerminate, IOutput2, IOutput, IOutputMenu, IPackageOptionsUI, IComponentWantsCategoryPreferences
	{
		private static ISnagIt _snagit;
		// Specifying parent window prevents multiple dialogs from appearing on the screen. This way, ShowDialog()
		// blocks the ability to interact with Snagit until the dialog closes.
		// This is a wrapper to convert IntPtr to Win32 window handle in WinForms
		public static Win32HWndWrapper SnagitWindow;
		public static string PackageDirectory;

		// WPF asynchronous events need to be marshaled from arbitrary background (user) thread
		// to the original UI thread
		public static Dispatcher UIThreadDispatcher { get; private set; }

		// Member to handle concurrent uploads
		private Uploader _uploader;

		#region IComponentInitialize/IComponentTerminate

		[ComVisible(true)]
		public void InitializeComponent(Object obj, IComponent component, componentInitializeType type)
		{
			_snagit = obj as ISnagIt;
			SnagitWindow = new Win32HWndWrapper(new IntPtr(_snagit.TopLevelHWnd));
			UIThreadDispatcher = Dispatcher.CurrentDispatcher;

			// This prevents the ui thread from hanging since the rate limit status response is
			// required before the request completes
			RateLimit.RateLimitTrackerMode = RateLimitTrackerMode.TrackOnly;

			TweetinviEvents.QueryBeforeExecute += OnTweetinviEventsOnQueryBeforeExecute;
		}

		[ComVisible(true)]
		public void TerminateComponent(componentTerminateType termType)
		{
			TweetinviEvents.QueryBeforeExecute -= OnTweetinviEventsOnQueryBeforeExecute;
		}

		static void OnTweetinviEventsOnQueryBeforeExecute(object sender, QueryBeforeExecuteEventArgs args)
		{
			// Cannot check this before authentication, because the request for rate limit status requires authentication
			// That is the only reason to validate it first.
			if(Auth.Credentials == null)
				return;

			// Request for current rate limit status
			var tokenStatus = RateLimit.GetQueryRateLimit(args.QueryURL);
			// A null status means no limit is known for this URL, and the request goes ahead.
			if (tokenStatus != null)
			{
				if (tokenStatus.Remaining > 0)
				{
					// Continue request
					return;
				}
				else
				{
					// Cancel request, inform user
					args.Cancel = true;
					// Cancelling stops Tweetinvi from sending the query; the message shows the
					// reset time the limit reports.
					MessageBox.Show(String.Format(Properties.Resources.ErrorTooManyRequests, tokenStatus.ResetDateTimeInSeconds), Properties.Resources.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
		}

		#endregion

		#region IOutput2
		[ComVisible(true)]
		public string GetOutputMenuData()
		{
			string output_menu_label = Properties.Resources.MenuSendToTwitter;
			string account = Properties.Resources.MenuAccount;
			// Menu ids "0" and "1" must match the cases in SelectOutputMenuItem.
			string xml = "<menu> <menuitem label=\"" + output_menu_label + "\" id=\"0\" icon=\"TwitterOutput.ico\" /><menuseparator /> <menuitem label=\"" + account + "\" id=\"1\" /></menu>";
			return xml;
		}

		[ComVisible(true)]
		public void SelectOutputMenuItem(string id)
		{
			switch (id)
			{
				case "0":
					Output();
					break;
				case "1":
					ShowAccountWindow();
					break;
				default:
					break;
			}
		}
		#endregion IOutput2

		#region IPackageOptionsUI
		[ComVisible(true)]
		public void ShowPackageOptionsUI()
		{
			ShowAccountWindow();
		}

		private static void ShowAccountWindow()
		{
			// The account window is shown only to a signed-in user; dismissing the sign-in leaves
			// nothing open.
			if (!AuthenticationManager.AuthenticateUser())
				return;

			AccountWindow account_window = new AccountWindow();
			var wih = new WindowInteropHelper(account_window);
			wih.Owner = SnagitWindow.Handle;
			account_window.ShowDialog();
			// Reauthenticate if sign out
			if (account_window.SignOut)
				AuthenticationManager.AuthenticateUser();
		}
		#endregion IPackageOptionsUI

		#region IOuput
		[ComVisible(true)]
		public void Output()
		{
			// Check for media type from passed image...
			bool isVideo = FilePathHelper.IsVideo(_snagit);
			bool isImage = FilePathHelper.IsImage(_snagit);
			// Only .png and .jpg are offered as file choices; a null or empty path means the
			// document cannot be sent.
			var filePath = FilePathHelper.GetFilePathOfSharedDocument(_snagit, new List<string> { ".png", ".jpg" });

			if (filePath.IsNullOrEmpty())
			{
				System.Windows.MessageBox.Show(Properties.Resources.ErrorIncompatibleFileType, Properties.Resources.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			// GIFs are considered a video according the Snag It
			bool isGif = isVideo && Path.GetExtension(filePath).ToLower() == ".gif";
			// A GIF is flagged as video by the host, so it is moved to the image size rule and
			// skips the video checks.
			isVideo = isVideo && !isGif;

			// Check file types and size
			FileInfo fileInfo = new FileInfo(filePath);
			if (isVideo)
			{
				if(!GetVideoInfo(out double duration, out int width, out int height))
				{
					System.Windows.MessageBox.Show(Properties.Resources.ErrorIncompatibleFileType, Properties.Resources.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}
				// Caps the frame area at 1310720 pixels, which is 1280 by 1024.
				if (width * height > 1310720)
				{
					System.Windows.MessageBox.Show(Properties.Resources.ErrorVideoTooManyPixels, Properties.Resources.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}
				// Durations of 30 seconds or more are refused; the limit is exclusive.
				if (duration >= 30.0)
				{
					System.Windows.MessageBox.Show(Properties.Resources.ErrorVideoTooLong, Properties.Resources.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}
				// 15728640 bytes is 15 MiB.
				if (fileInfo.Length > 15728640)
				{
					System.Windows.MessageBox.Show(Properties.Resources.ErrorVideoTooLarge, Properties.Resources.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}
			}
			
			// 5242880 bytes is 5 MiB, applied to still images and GIFs alike.
			if ((isGif || isImage) && fileInfo.Length > 5242880)
			{
				System.Windows.MessageBox.Show(Properties.Resources.ErrorImageTooLarge, Properties.Resources.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				// If the file is passed by Snagit deal with that here
				if (isImage)
					File.Delete(filePath);
				return;
			}

			// Size checks come first, so a file that is too big is refused without a sign-in
			// prompt.
			if (!AuthenticationManager.AuthenticateUser())
				return;

			TweetWindow tweetWindow = new TweetWindow();
			var wih = new WindowInteropHelper(tweetWindow);
			wih.Owner = SnagitWindow.Handle;
			var result = tweetWindow.ShowDialog();
			if (result.HasValue && result.Value)
			{
				// Each accepted tweet gets a new Uploader, so CancelOutput only reaches the most
				// recent upload.
				_uploader = new Uploader();
				_uploader.SetAsyncOutput(_snagit as ISnagItAsyncOutput);
				_uploader.SetStatusReporter(_snagit as ISnagitStatusReporterOutput, _snagit is ISnagIt2 && (_snagit as ISnagIt2).IsFromEditor);
				// The upload runs on; Output returns before it finishes, and progress goes through
				// the host's async and status interfaces.
				_uploader.BeginUpload(filePath, isImage, tweetWindow.TweetText);
			}
			else
			{
				if(isImage)
					File.Delete(filePath);
			}
		}
		#endregion IOutput


		#region IComponentWantsCategoryPreferences

		[ComVisible(true)]
		public void SetComponentCategoryPreferences(SnagItOutputPreferences prefs)
		{
			// Must arrive before any Prefs access, or settings will be read from and written to a
			// null path.
			PreferencesManager.SettingsDir = prefs.PreferencesDir;
			PackageDirectory = prefs.PackageDir;
		}

		#endregion

		// Helper functions
		static bool GetVideoInfo(out double videoLength, out int width, out int height)
		{
			videoLength = 0.0;
			width = 0;
			height = 0;

			ISnagItVideoDocument videoDoc = _snagit.SelectedDocument as ISnagItVideoDocument;
			if (videoDoc != null)
			{
				// Out values stay 0 unless the document is a video document, and then false is
				// returned.
				videoDoc.GetVideoLength(out videoLength);
				videoDoc.GetVideoWidth(out width);
				videoDoc.GetVideoHeight(out height);
				return true;
			}
			else
			{
				return false;
			}
		}

		[ComVisible(true)]
		public void CancelOutput()
		{
			// Fails with a null reference if the host calls this before any upload has started.
			_uploader.Cancel();
		}

		[ComVisible(true)]
		public void ToasterClicked()
		{
			Uploader.ToasterClicked();
		}

	}
}
