/*
 * Manages this product's entry in the HKLM Uninstall list. DeleteAllUninstalls removes every
 * subkey whose DisplayName equals the given name, whatever the subkey is called. UpdateVersion
 * then creates or overwrites a subkey named after the display name. Calling them in that order
 * leaves one entry.
 */
using Microsoft.Win32;

namespace Setup
{
	public class UpdateUninstall
	{
		#region Fields

		private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
		private string _displayName;
		private string _installationFolder;

		#endregion Fields

		public UpdateUninstall(string displayName, string installationFolder)
		{
			this._displayName = displayName;
			this._installationFolder = installationFolder;
		}

		public void DeleteAllUninstalls()
		{
			using (var uninstallKey = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY, true))
			{
				if (uninstallKey == null)
				{
					return;
				}

				foreach (var keyName in uninstallKey.GetSubKeyNames())
				{
					using (var appKey = uninstallKey.OpenSubKey(keyName))
					{
						// A subkey with no string DisplayName yields null, so for any non-null
						// display name it is kept.
						if (this._displayName != appKey?.GetValue("DisplayName") as string)
						{
							continue;
						}
					}
					// Deletion runs after appKey's using block has closed its handle.
					uninstallKey.DeleteSubKeyTree(keyName);
				}
			}
		}

		public void UpdateVersion(string version)
		{
			using (var appKey = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY + "\\" + this._displayName))
			{
				appKey.SetValue("DisplayName", this._displayName);
				appKey.SetValue("DisplayVersion", version);
				appKey.SetValue("InstallLocation", this._installationFolder);
			}
		}
	}
}
