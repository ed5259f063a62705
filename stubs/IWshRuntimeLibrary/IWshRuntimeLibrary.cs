// Stand-in for Windows Script Host's COM library IWshRuntimeLibrary, which no package registry serves.
// It holds only the members that UserControl3.CreateAppShortcut calls; Save() writes the shortcut's
// fields as text lines to its path instead of a binary .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
	public class WshShell
	{
		public object CreateShortcut(string pathLink)
		{
			return new IWshShortcut(pathLink);
		}
	}

	public class IWshShortcut
	{
		#region Fields

		private string _fullName;

		#endregion Fields

		public IWshShortcut(string fullName)
		{
			this._fullName = fullName;
		}

		public string IconLocation { get; set; }
		public string Description { get; set; }
		public string TargetPath { get; set; }
		public string WorkingDirectory { get; set; }
		public int WindowStyle { get; set; }

		public void Save()
		{
			File.WriteAllLines(this._fullName, new[]
			{
				"IconLocation=" + this.IconLocation,
				"Description=" + this.Description,
				"TargetPath=" + this.TargetPath,
				"WorkingDirectory=" + this.WorkingDirectory,
				"WindowStyle=" + this.WindowStyle
			});
		}
	}
}
