/*
 * Seeds the HKLM Uninstall list with two differently named keys carrying this product's
 * DisplayName and one other product. It runs DeleteAllUninstalls and then UpdateVersion. It
 * expects the matching keys to be gone, the other one kept, and a key named after the display name
 * holding the version and folder. Writing to HKLM needs administrator rights.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Setup.Tests
{
	public class UpdateUninstallTests
	{
		private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
		private const string DISPLAY_NAME = "Fennotra Documents";

		[Fact]
		public void DeleteAllUninstallsThenUpdateVersionLeavesOneEntryWithTheVersion()
		{
			// This is computed before seeding. If the Uninstall key already exists, it is the
			// display-name key that UpdateVersion will create, so cleanup removes it.
			var madeKey = TestRegistry.FirstMissingKey(Registry.LocalMachine, UNINSTALL_KEY + "\\" + DISPLAY_NAME);
			var keyNames = new[] { "{OLD-FENNOTRA-1}", "OldFennotra2", "OtherProduct" };
			try
			{
				foreach (var keyName in keyNames)
				{
					using (var appKey = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY + "\\" + keyName))
					{
						appKey.SetValue("DisplayName", keyName == "OtherProduct" ? "Other Product" : DISPLAY_NAME);
					}
				}

				var uninstallUpdater = new UpdateUninstall(DISPLAY_NAME, @"C:\Fennotra");
				uninstallUpdater.DeleteAllUninstalls();
				uninstallUpdater.UpdateVersion("2.3.4");

				using (var uninstallKey = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY))
				{
					var left = uninstallKey.GetSubKeyNames();
					// Registry key names are case-insensitive, so names are compared ignoring
					// case.
					Assert.DoesNotContain(left, n => n.Equals("{OLD-FENNOTRA-1}", StringComparison.OrdinalIgnoreCase) || n.Equals("OldFennotra2", StringComparison.OrdinalIgnoreCase));
					Assert.Contains(left, n => n.Equals("OtherProduct", StringComparison.OrdinalIgnoreCase));
					using (var appKey = uninstallKey.OpenSubKey(DISPLAY_NAME))
					{
						Assert.Equal(DISPLAY_NAME, appKey.GetValue("DisplayName"));
						Assert.Equal("2.3.4", appKey.GetValue("DisplayVersion"));
						Assert.Equal(@"C:\Fennotra", appKey.GetValue("InstallLocation"));
					}
				}
			}
			finally
			{
				// Delete tolerates missing keys, so the ones DeleteAllUninstalls already removed
				// do not throw.
				TestRegistry.Delete(Registry.LocalMachine, madeKey, keyNames.Select(n => UNINSTALL_KEY + "\\" + n));
			}
		}
	}
}
