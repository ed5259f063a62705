/*
 * Appends timestamped lines to a per-day log file in the Logs subfolder of an installation folder;
 * the file name, fixed at construction, joins that day's date and a caller-supplied name.
 */
using System;
using System.IO;

namespace Setup
{
	public class LoggerUtility
	{
		#region Fields

		private string _logFile;

		#endregion Fields

		public LoggerUtility(string installationFolder, string fileName)
		{
			_logFile = Path.Combine(
				installationFolder,
				"Logs",
				$"{DateTime.Now.Date.ToString("yyyyMMdd")}.{fileName}.log");
		}

		public void Log(string txt)
		{
			if (!string.IsNullOrWhiteSpace(_logFile))
			{
				string dateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

				File.AppendAllText(_logFile, $"{dateTime} {txt}{Environment.NewLine}");
			}
		}
	}
}
