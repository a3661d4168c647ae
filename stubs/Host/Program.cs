// Stand-in for the host program: it does the host's part and no more. It runs the stand-in
// Twitter service on 127.0.0.1, points TWITTER_API_URL at it, and loads the plug-in with the file
// named on the command line as the selected document; progress, finish and toaster go to the
// console.
namespace Host
{
	using System;
	using System.IO;
	using System.Windows.Threading;
	using SNAGITLib;
	using TwitterOutput;

	public static class Program
	{
		class Document : ISnagItDocument
		{
			public string FilePath { get; set; }
		}

		class VideoDocument : Document, ISnagItVideoDocument
		{
			public double Length;
			public int Width;
			public int Height;

			public void GetVideoLength(out double length) => length = Length;

			public void GetVideoWidth(out int width) => width = Width;

			public void GetVideoHeight(out int height) => height = Height;
		}

		/// <summary>The host object the plug-in gets in InitializeComponent.</summary>
		class HostApplication : ISnagIt, ISnagIt2, ISnagItAsyncOutput, ISnagitStatusReporterOutput
		{
			readonly DispatcherFrame _asyncOutput = new DispatcherFrame();
			bool _outputRunning;

			public int TopLevelHWnd => 0;

			public ISnagItDocument SelectedDocument { get; set; }

			public bool IsFromEditor => true;

			public void StartAsyncOutput()
			{
				_outputRunning = true;
				Console.WriteLine("Output started");
			}

			public void FinishAsyncOutput(bool success)
			{
				_outputRunning = false;
				_asyncOutput.Continue = false;
				Console.WriteLine("Output finished: " + (success ? "success" : "failure"));
			}

			public void StartOutputProgress(bool showProgress, bool canCancel) => Console.WriteLine("Progress: 0%");

			public void ReportOutputProgress(int progress) => Console.WriteLine("Progress: " + progress + "%");

			public void FinishOutputProgress(bool success, ref string outputUrl) => Console.WriteLine("Progress finished: " + (success ? outputUrl : "failure"));

			public void ShowToaster(ref string title, ref string body, ref string iconPath, bool clickable, ref string url) => Console.WriteLine("Toaster: " + title + ": " + body + " " + url);

			/// <summary>Keeps the UI thread's dispatcher running until an output that was started finishes.</summary>
			public void WaitForAsyncOutput()
			{
				if (_outputRunning)
					Dispatcher.PushFrame(_asyncOutput);
			}
		}

		/// <summary>Host.exe capture-file [menu-id [video-length video-width video-height]]</summary>
		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Host.exe capture-file [menu-id [video-length video-width video-height]]");
				return 2;
			}

			using (var twitter = new TwitterService("host_user"))
			{
				Environment.SetEnvironmentVariable("TWITTER_API_URL", twitter.BaseUrl);
				var host = new HostApplication
				{
					SelectedDocument = args.Length >= 5
						? new VideoDocument { FilePath = args[0], Length = double.Parse(args[2]), Width = int.Parse(args[3]), Height = int.Parse(args[4]) }
						: new Document { FilePath = args[0] },
				};

				var plugin = new CTwitterOutput();
				plugin.SetComponentCategoryPreferences(new SnagItOutputPreferences
				{
					PreferencesDir = Path.Combine(Path.GetTempPath(), "TwitterOutputHost-" + Guid.NewGuid().ToString("N")),
					PackageDir = Path.GetDirectoryName(typeof(CTwitterOutput).Assembly.Location),
				});
				plugin.InitializeComponent(host, null, componentInitializeType.componentInitializeNormal);
				try
				{
					Console.WriteLine(plugin.GetOutputMenuData());
					if (args.Length > 1)
					{
						plugin.SelectOutputMenuItem(args[1]);
						host.WaitForAsyncOutput();
					}
					return 0;
				}
				catch (Exception e)
				{
					Console.WriteLine("The plug-in failed: " + e.GetType().Name + ": " + e.Message);
					return 1;
				}
				finally
				{
					plugin.TerminateComponent(componentTerminateType.componentTerminateNormal);
				}
			}
		}
	}
}
