// Stand-in for the host's COM type library SNAGITLib: only the interfaces, classes and enums
// that the plug-in and the stand-in host call. The real library comes with the host program.
namespace SNAGITLib
{
	public enum componentInitializeType { componentInitializeNormal }

	public enum componentTerminateType { componentTerminateNormal }

	/// <summary>The component record the host hands to InitializeComponent.</summary>
	public interface IComponent { }

	public interface IComponentInitialize
	{
		void InitializeComponent(object obj, IComponent component, componentInitializeType type);
	}

	public interface IComponentTerminate
	{
		void TerminateComponent(componentTerminateType termType);
	}

	public interface IComponentWantsCategoryPreferences
	{
		void SetComponentCategoryPreferences(SnagItOutputPreferences prefs);
	}

	public class SnagItOutputPreferences
	{
		public string PreferencesDir { get; set; }

		public string PackageDir { get; set; }
	}

	public interface IOutput
	{
		void Output();
	}

	/// <summary>The calls the host makes on an output that runs on after Output returns.</summary>
	public interface IOutput2
	{
		void CancelOutput();

		void ToasterClicked();
	}

	public interface IOutputMenu
	{
		string GetOutputMenuData();

		void SelectOutputMenuItem(string id);
	}

	public interface IPackageOptionsUI
	{
		void ShowPackageOptionsUI();
	}

	public interface ISnagIt
	{
		int TopLevelHWnd { get; }

		ISnagItDocument SelectedDocument { get; }
	}

	public interface ISnagIt2
	{
		bool IsFromEditor { get; }
	}

	/// <summary>A capture open in the host, kept in the file at FilePath.</summary>
	public interface ISnagItDocument
	{
		string FilePath { get; }
	}

	public interface ISnagItVideoDocument : ISnagItDocument
	{
		void GetVideoLength(out double length);

		void GetVideoWidth(out int width);

		void GetVideoHeight(out int height);
	}

	public interface ISnagItAsyncOutput
	{
		void StartAsyncOutput();

		void FinishAsyncOutput(bool success);
	}

	public interface ISnagitStatusReporterOutput
	{
		void StartOutputProgress(bool showProgress, bool canCancel);

		void ReportOutputProgress(int progress);

		void FinishOutputProgress(bool success, ref string outputUrl);

		void ShowToaster(ref string title, ref string body, ref string iconPath, bool clickable, ref string url);
	}
}
