using System.Collections.Generic;
using Microsoft.Win32;

namespace Setup.Tests
{
	internal static class TestRegistry
	{
		// The outermost key of the path that does not exist yet: the one a test makes, and removes.
		public static string FirstMissingKey(RegistryKey root, string path)
		{
			var parts = path.Split('\\');
			// i starts at 1, so the top-level part is probed first. Null means the whole path
			// exists.
			for (int i = 1; i <= parts.Length; i++)
			{
				var keyPath = string.Join("\\", parts, 0, i);
				using (var key = root.OpenSubKey(keyPath))
				{
					if (key == null)
					{
						return keyPath;
					}
				}
			}
			return null;
		}

		public static void Delete(RegistryKey root, string madeKey, IEnumerable<string> otherKeys)
		{
			foreach (var keyPath in otherKeys)
			{
				// false: keys that are already gone are ignored instead of throwing.
				root.DeleteSubKeyTree(keyPath, false);
			}
			// Deleted last, since it may be an ancestor of the other keys.
			if (madeKey != null)
			{
				root.DeleteSubKeyTree(madeKey, false);
			}
		}
	}
}
