/*
 * Runs a three-page setup wizard. The constructor reads a key=value config in common application
 * data for a previous install folder and a native-application entry; if that folder holds
 * Update.exe, that program is launched and the window closes. Otherwise each Next click advances
 * _ucCounter: the first shows the folder page, the second installs through userControl3, downloads
 * the native-application installer when none is recorded, appends the hosting URL to a version
 * script, shows the result page and refreshes uninstall entries from the version in
 * _repository.list. The logger exists only from the second click on, and the download step logs
 * through it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Setup.Properties;
using System.Net;

namespace Setup
{
	public partial class MainWindow : Window
	{
		#region Fields

		/// <summary>
		/// Set when the config holds the native-application key, or once its downloaded installer
		/// has been started; while false at install time, that installer is fetched.
		/// </summary>
		public bool JNativeAppInstalled = false;
		/// <summary>
		/// Wizard page index: 0 on the welcome page, 1 on the folder page. The install branch
		/// increments it twice, ending at 3, so any later click matches no branch.
		/// </summary>
		private int _ucCounter;
		private const string APPLICATION = "FennotraDocument";
		private const string DISPLAY_NAME = "Fennotra Documents"; 
		private const string DEFAULT_HOST_URL = "https://apps.vendor.example";
		private const string API_VARIABLE = "FennotraWebApi";
		private const string FENNOTRA_NATIVE_APPLICATION = "JDNativeApplication"; 

		#endregion Fields

		#region Properties

		public string AppDir { get; set; }
		private LoggerUtility _loggerUtility { get; set; }

		#endregion Properties

		public MainWindow()
		{
			InitializeComponent();
			// Processes pending dispatcher work of Background priority or higher, so the window
			// can render before the config scan runs.
			App.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
			this._ucCounter = 0;
			var appDataAppCfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fennotra Software\Applications.cfg");
			if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) && File.Exists(appDataAppCfg))
            {
				foreach (var line in File.ReadAllLines(appDataAppCfg))
				{
					// Splits at the first '=' only, so a value that contains '=' stays whole; a
					// line without '=' yields one part and is skipped.
					var keyValue = line.Split(new char[] { '=' }, 2);
					if (keyValue.Count() > 1 && keyValue[0].Trim() == APPLICATION)
					{
						AppDir = keyValue[1].Trim();
					}
					else if (keyValue.Count() > 1 && keyValue[0].Trim() == FENNOTRA_NATIVE_APPLICATION)
					{
						JNativeAppInstalled = true;
					}
				}
			}

			if (!string.IsNullOrEmpty(AppDir))
			{
				var updateExe = AppDir + "\\Update.exe";
				if (File.Exists(updateExe))
				{
					StartProcess(updateExe, "", AppDir);
					// Close is queued on the dispatcher, so it runs after the constructor has
					// returned.
					App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { this.Close(); }));
				}
			}
		}

		/// <summary>
		/// Starts the process and returns at once, without waiting for it or reading its output.
		/// </summary>
		private void StartProcess(string cmd, string args, string workingDir)
		{
			Process p = new Process()
			{
				StartInfo = new ProcessStartInfo()
				{
					CreateNoWindow = true,
					UseShellExecute = false,
					WindowStyle = ProcessWindowStyle.Hidden,
					FileName = cmd,
					WorkingDirectory = workingDir,
					Arguments = args,
				}
			};

			p.Start();
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			Label header = this.MainGrid.FindName("lblHeader") as Label;
			Button btn = sender as Button;
			if (this._ucCounter == 0)
			{
				this.userControl1.Visibility = System.Windows.Visibility.Hidden;
				this.userControl2.Visibility = System.Windows.Visibility.Visible;
				header.Content = "Installation  Folder";
				this._ucCounter++;
			}
			else if (this._ucCounter == 1)
			{
				this.AppDir = this.userControl2.GetInstallationFolder();
				// Created here, before the native-app download step, which writes to this logger.
				this._loggerUtility = new LoggerUtility(this.AppDir, "setup");
				this.userControl2.Visibility = System.Windows.Visibility.Hidden;
				this.userControl3.Visibility = System.Windows.Visibility.Visible;
				header.Content = "Installing FennotraDocument";
				btn.IsEnabled = false;
				var installed = this.userControl3.PerformInstall(this.AppDir);
				if (!JNativeAppInstalled)
				{
					InstallFennotraNativeApp();
				}
				this._ucCounter++;
				System.Threading.Thread.Sleep(3000);
				UpdateVersionFileWithHostingServerUrl();

				System.Threading.Thread.Sleep(3000);
				this.userControl3.Visibility = System.Windows.Visibility.Hidden;
				this.userControl1.Visibility = System.Windows.Visibility.Visible;
				header.Content = installed ? "Completing the " + APPLICATION + " Wizard" : "Installation failed";
				this.userControl1.lblText.Content = (installed ? "" : "The installation failed, see the log in " + Path.Combine(this.AppDir, "Logs") + ". ") + "Click Finish to exit the " + APPLICATION + " Wizard.";
				(this.MainGrid.FindName("btnClose") as Button).Content = "Finish";
				btn.Visibility = Visibility.Hidden;
                try
                {
					string verKey = "Version:";
					var repoList = File.ReadAllLines(this.AppDir + "\\_repository.list");
					// Takes the first line that starts with "Version:" and cuts off the key; e.g.
					// "Version: 2.1" gives " 2.1". With no such line, FirstOrDefault returns null,
					// the call throws, and the empty catch skips the uninstall updates.
					var versionStr = repoList.FirstOrDefault(line => line.StartsWith(verKey)).Trim().Substring(verKey.Length);

					UpdateUninstall uninstallUpdater = new UpdateUninstall(DISPLAY_NAME, AppDir);
					uninstallUpdater.DeleteAllUninstalls();
					uninstallUpdater.UpdateVersion(versionStr);
				}
				catch (Exception)
				{

				}
				this._ucCounter++;
			}
		}

		private void UpdateVersionFileWithHostingServerUrl()
		{
			// The machine-level variable wins; the user-level one is read only when the machine
			// value is empty or whitespace.
			string hostingUrl = Environment.GetEnvironmentVariable(API_VARIABLE, EnvironmentVariableTarget.Machine);
			if (string.IsNullOrWhiteSpace(hostingUrl))
			{
				hostingUrl = Environment.GetEnvironmentVariable(API_VARIABLE, EnvironmentVariableTarget.User);
			}

			hostingUrl = string.IsNullOrWhiteSpace(hostingUrl) ? DEFAULT_HOST_URL : new Uri(hostingUrl).GetLeftPart(UriPartial.Authority);

			var verFilePath = AppDir + "\\_FennotraDocumentVersion.js";
			if (File.Exists(verFilePath))
			{
				// Appends a JavaScript variable assignment to the existing script; when the file
				// is absent nothing is written.
				using (var sw = File.AppendText(verFilePath))
				{
					sw.WriteLine($"var hostingServerUrl = \"{hostingUrl}\";");
				}
			}
		}

		private void InstallFennotraNativeApp()
        {
			var fennotraRepo = Environment.GetEnvironmentVariable("FennotraRepo");
			try
			{
				// Read from the process environment with no target, unlike the machine/user
				// lookups above; when empty, the WEB_API setting supplies the base URL.
				var fennotraWebApiInDomain = Environment.GetEnvironmentVariable(API_VARIABLE);
				var jdGetAppInstaller = string.IsNullOrEmpty(fennotraWebApiInDomain) ?
					Settings.Default.WEB_API + "/GetAppInstaller": fennotraWebApiInDomain + "/GetAppInstaller";

				// Doubled braces in the interpolated string produce literal braces, giving a JSON
				// object; the mode value is inserted as-is.
				var post_data = $"{{\"RequestingAppCode\":\"JD\",\"ApplicationName\":\"JNA\",\"Mode\":\"{fennotraRepo}\",\"Token\":\"{"YOUR_API_TOKEN"}\"}}";
				_loggerUtility.Log($"InstallFennotraNativeApp() -> FennotraRepo = {fennotraRepo}");
				_loggerUtility.Log($"InstallFennotraNativeApp() -> FennotraWebApi = {jdGetAppInstaller}");

				using (WebClient wc = new WebClient())
				{
					wc.Headers[HttpRequestHeader.ContentType] = "application/json";
					string installerUrl = wc.UploadString(jdGetAppInstaller, post_data);
					// The response body is handled as a JSON string, so surrounding quotes and
					// spaces are trimmed to leave a bare URL.
					installerUrl = installerUrl.Trim('"', ' ');

					var tmpDir = Path.Combine(Path.GetTempPath(), "~JNA~Tmp");
					// Any earlier temp folder is removed recursively, so the download goes into an
					// empty folder.
					if (Directory.Exists(tmpDir))
                    {
						Directory.Delete(tmpDir, true);
					}

					Directory.CreateDirectory(tmpDir);
					var tmpSetupFile = Path.Combine(tmpDir, "JNASetup.exe");
					_loggerUtility.Log($"InstallFennotraNativeApp() -> TmpSetupFile = {tmpSetupFile}");
					wc.DownloadFile(installerUrl, tmpSetupFile);
					// Started with "/auto" and not awaited, so the flag is set once the installer
					// launches, not when it finishes.
					StartProcess(tmpSetupFile, "/auto", AppDir);
					this.JNativeAppInstalled = true;
				}
			}
			catch (Exception ex)
			{
				// Any failure in the download step is logged and swallowed, leaving
				// JNativeAppInstalled false and the wizard continuing.
				this._loggerUtility.Log(ex.Message);
				this._loggerUtility.Log(ex.StackTrace);
			}
		}
	}
}
