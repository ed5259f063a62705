/*
 * Logs two lines through LoggerUtility in a temporary install folder. It checks that the day's
 * Logs\yyyyMMdd.setup.log holds exactly those lines, each after a "yyyy-MM-dd HH:mm:ss " stamp.
 */
using System;
using System.IO;
using Xunit;

namespace Setup.Tests
{
	public class LoggerUtilityTests
	{
		[Fact]
		public void LogAppendsEachLineAfterItsTimeStamp()
		{
			var installationFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(Path.Combine(installationFolder, "Logs"));
			try
			{
				var loggerUtility = new LoggerUtility(installationFolder, "setup");
				loggerUtility.Log("first");
				loggerUtility.Log("second");

				var lines = File.ReadAllLines(Path.Combine(installationFolder, "Logs", $"{DateTime.Now:yyyyMMdd}.setup.log"));
				Assert.Equal(2, lines.Length);
				Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} first$", lines[0]);
				Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} second$", lines[1]);
			}
			finally
			{
				Directory.Delete(installationFolder, true);
			}
		}
	}
}
