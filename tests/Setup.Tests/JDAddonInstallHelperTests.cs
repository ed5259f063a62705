/*
 * Runs AddRegistryEntries against the real Applications.cfg and HKCR for three cases of add-in
 * executable and config entry being present. It expects the command key only when both exist. The
 * test first records what it might overwrite and restores all of it in finally.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Setup.Tests
{
	public class JDAddonInstallHelperTests
	{
		private const string MENU_KEY = @"*\shell\Fennotra Documents";

		[Theory]
		[InlineData(true, true)]
		[InlineData(false, true)]
		[InlineData(true, false)]
		public void AddRegistryEntriesAddsTheContextMenuOnlyWhenTheAddInIsInstalled(bool addInInstalled, bool appInstalled)
		{
			var appcfgFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennotra Software");
			var appcfgPath = Path.Combine(appcfgFolder, "Applications.cfg");
			// These three values capture the prior state, so cleanup removes only what the test
			// made and restores an existing config byte for byte.
			var madeFolder = !Directory.Exists(appcfgFolder);
			var appCfg = File.Exists(appcfgPath) ? File.ReadAllBytes(appcfgPath) : null;
			var madeKey = TestRegistry.FirstMissingKey(Registry.ClassesRoot, MENU_KEY);
			var installationFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			var ctxMenuPath = Path.Combine(installationFolder, "AddIns", "Window", "FennotraDocument.Window.ContextMenu.exe");
			Directory.CreateDirectory(Path.GetDirectoryName(ctxMenuPath));
			if (addInInstalled)
			{
				File.WriteAllText(ctxMenuPath, "");
			}
			try
			{
				Directory.CreateDirectory(appcfgFolder);
				// Deleting the file clears any existing entry that could point at another folder.
				File.Delete(appcfgPath);
				if (appInstalled)
				{
					// The second line checks that keys other than FennotraDocument are ignored.
					File.WriteAllLines(appcfgPath, new[] { "FennotraDocument=" + installationFolder, "JDNativeApplication=x" });
				}

				new JDAddonInstallHelper().AddRegistryEntries();

				using (var commandKey = Registry.ClassesRoot.OpenSubKey(MENU_KEY + @"\command"))
				{
					// With (false, true), the executable is missing, so the method returns before
					// creating any key.
					Assert.Equal(addInInstalled && appInstalled, commandKey != null);
					Assert.Equal(addInInstalled && appInstalled ? $"\"{ctxMenuPath}\" \"%1\"" : null, commandKey?.GetValue(""));
				}
			}
			finally
			{
				TestRegistry.Delete(Registry.ClassesRoot, madeKey, new[] { MENU_KEY });
				Directory.Delete(installationFolder, true);
				if (madeFolder)
				{
					Directory.Delete(appcfgFolder, true);
				}
				else if (appCfg == null)
				{
					File.Delete(appcfgPath);
				}
				else
				{
					File.WriteAllBytes(appcfgPath, appCfg);
				}
			}
		}
	}
}
