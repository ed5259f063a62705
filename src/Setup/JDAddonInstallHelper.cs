/*
 * Adds a "Fennotra Documents" entry to the Explorer context menu for every file type. It reads
 * Applications.cfg under common application data, takes the FennotraDocument folder from it and
 * checks that the add-in's context-menu executable exists there. It then writes the HKCR\*\shell
 * key with that executable as icon and command. If any step finds nothing, it returns silently and
 * writes no key.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Setup
{
	public class JDAddonInstallHelper
	{
		#region Fields

		private const string APPLICATION = "FennotraDocument";
		private const string MENU_TEXT = "Fennotra Documents";

		#endregion Fields

		public void AddRegistryEntries()
		{
			var appcfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennotra Software", "Applications.cfg");
			if (!File.Exists(appcfgPath))
			{
				return;
			}

			// Each line is split only at its first '=', so a folder containing '=' stays whole. If
			// the key appears twice, LastOrDefault keeps the later value.
			var installationFolder = File.ReadAllLines(appcfgPath)
				.Select(line => line.Split(new char[] { '=' }, 2))
				.Where(keyValue => keyValue.Length > 1 && keyValue[0].Trim() == APPLICATION)
				.Select(keyValue => keyValue[1].Trim())
				.LastOrDefault();
			if (string.IsNullOrEmpty(installationFolder))
			{
				return;
			}

			var ctxMenuPath = Path.Combine(installationFolder, "AddIns", "Window", "FennotraDocument.Window.ContextMenu.exe");
			if (!File.Exists(ctxMenuPath))
			{
				return;
			}

			using (var menuKey = Registry.ClassesRoot.CreateSubKey(@"*\shell\" + MENU_TEXT))
			{
				menuKey.SetValue("", MENU_TEXT);
				menuKey.SetValue("Icon", ctxMenuPath);
				using (var commandKey = menuKey.CreateSubKey("command"))
				{
					// The quoted "%1" passes the clicked file's path as one argument, even when it
					// contains spaces.
					commandKey.SetValue("", $"\"{ctxMenuPath}\" \"%1\"");
				}
			}
		}
	}
}
