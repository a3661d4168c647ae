// Stand-in for the maker's helper assembly CommonUtilAssembly: the window wrapper, the file
// helpers over the host's selected document and a plain Windows Forms toaster.
namespace CommonUtilAssembly
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using System.Windows.Forms;
	using SNAGITLib;

	/// <summary>Wraps a native window handle, so it can own Windows Forms dialogs.</summary>
	public class Win32HWndWrapper : IWin32Window
	{
		public Win32HWndWrapper(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; }
	}

	public static class FilePathHelper
	{
		/// <summary>Video documents are videos, GIFs included.</summary>
		public static bool IsVideo(ISnagIt snagit)
		{
			return snagit.SelectedDocument is ISnagItVideoDocument;
		}

		/// <summary>Any other document is a still image.</summary>
		public static bool IsImage(ISnagIt snagit)
		{
			return snagit.SelectedDocument != null && !IsVideo(snagit);
		}

		/// <summary>
		/// Gives a file that can be shared: a still image with an offered extension is copied to
		/// a new temporary file, which the caller deletes; a video gives its own file; anything
		/// else gives null.
		/// </summary>
		public static string GetFilePathOfSharedDocument(ISnagIt snagit, List<string> fileTypes)
		{
			if (IsVideo(snagit))
				return snagit.SelectedDocument.FilePath;

			var path = snagit.SelectedDocument?.FilePath;
			var extension = Path.GetExtension(path ?? "").ToLower();
			if (!fileTypes.Contains(extension) || !File.Exists(path))
				return null;

			var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
			File.Copy(path, copy);
			return copy;
		}
	}

	public static class ToasterWrapper
	{
		/// <summary>Shows a small window with the title and body; a click on it calls onClick and closes it.</summary>
		public static void DisplayToaster(string title, string body, string iconPath, Action onClick)
		{
			var toaster = new Form
			{
				Text = title,
				Size = new Size(320, 120),
				FormBorderStyle = FormBorderStyle.FixedToolWindow,
				StartPosition = FormStartPosition.Manual,
				Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - 330, Screen.PrimaryScreen.WorkingArea.Bottom - 130),
				TopMost = true,
			};
			var label = new Label { Text = body, Dock = DockStyle.Fill, Cursor = Cursors.Hand };
			label.Click += (s, e) =>
			{
				onClick();
				toaster.Close();
			};
			toaster.Controls.Add(label);
			toaster.Show();
		}
	}
}
