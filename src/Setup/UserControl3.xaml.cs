/*
 * Performs the installation while driving a progress bar. PerformInstall writes an embedded
 * extractor and package archive to a temp folder, extracts the outer archive and then each inner
 * .7z, and moves each versioned package's folders and files into the installation folder. It then
 * creates shortcuts, sets a machine environment variable, records the folder in a shared key=value
 * config, adds Everyone permissions and calls the add-in registry helper. Each step bumps the bar
 * and pumps the dispatcher so the window repaints during this synchronous run. An exception skips
 * the remaining steps, is logged and yields false; the temp folder is deleted in both cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Linq;

namespace Setup
{
	public partial class UserControl3 : UserControl
	{
		#region Fields

		private const string DISPLAY_NAME = "Fennotra Documents";
		/// <summary>
		/// Assigned inside PerformInstall once the Logs folder exists; log writes nothing while
		/// this is null or blank, so earlier messages are dropped.
		/// </summary>
		private string _logFile;

		#endregion Fields

		#region Extern Imports

		/// <summary>
		/// Broadcast below with WM_SETTINGCHANGE and "Environment" so that running windows reload
		/// environment variables after the registry write.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam);

		private const int HWND_BROADCAST = 0xffff;
		private const uint WM_SETTINGCHANGE = 0x001A;

		#endregion Extern Imports

		public UserControl3()
		{
			InitializeComponent();
			DoEvents();
		}

		public bool PerformInstall(string installationFolder)
		{
			DoEvents();
			uc3PrBar.Value = 0;
			// Maximum is fixed at 16, but the number of MovePrBar calls is 9 plus 2 per inner
			// archive plus 1 per versioned folder; e.g. 2 archives and 2 folders give 9+4+2=15.
			// The control clamps Value at Maximum, so larger counts show as 16.
			uc3PrBar.Maximum = 16;

			var tmpFolder = Path.Combine(Path.GetTempPath(), "~JD~Tmp");
			var installed = false;

			try
			{
				// A leftover folder from an earlier run is cleared first; if deletion fails, the
				// error is ignored and extraction proceeds over it.
				if (Directory.Exists(tmpFolder))
				{
					try
					{
						DeleteDirectory(tmpFolder);
					}
					catch (Exception)
					{
						// Cannot delete tmp folder
					}
				}

				Directory.CreateDirectory(installationFolder);
				Directory.CreateDirectory(Path.Combine(installationFolder, "Logs"));
				MovePrBar(); // 1. PrBar
				_logFile = $"{installationFolder}\\Logs\\{DateTime.Now.Date.ToString("yyyyMMdd")}.install.log";
				// Each day's install log starts fresh; File.Delete does nothing when the file is
				// absent.
				File.Delete(_logFile);

				log("Extracting 7zDec.exe");
				string _7zPath = Path.Combine(installationFolder, "7zDec.exe");
				File.Delete(_7zPath);
				File.WriteAllBytes(_7zPath, Properties.Resources._7zDec);
				log("Extracting 7zDec.exe - done.");
				MovePrBar(); // 2. PrBar

				Directory.CreateDirectory(tmpFolder);
				log("Extracting Packages from resources");
				var packages = Path.Combine(tmpFolder, "Packages.7zip");
				File.WriteAllBytes(packages, Properties.Resources.Packages);
				log("Extracting Packages from resources - done.");
				MovePrBar(); // 3. PrBar

				log("Extracting Packages from 'Packages.7zip'");
				// "e" extracts without stored paths, so the inner .7z files land directly in
				// tmpFolder, where the next loop finds them.
				this.RunCmd(_7zPath, $"e \"{packages}\"", tmpFolder);
				log("Extracting Packages from  'Packages.7zip' - done.");
				MovePrBar(); // 4. PrBar

				foreach (var appSrc in Directory.GetFiles(tmpFolder, "*.7z"))
				{
					log($"Extracting files from '{appSrc}'");
					// "x" keeps stored paths, recreating each archive's folder tree under
					// tmpFolder, which the package loop below reads.
					this.RunCmd(_7zPath, $"x \"{appSrc}\"", tmpFolder);
					System.Threading.Thread.Sleep(1024);
					MovePrBar(); // 1. 5. PrBar
					log($"Extracting files from '{appSrc}' - done.");
					MovePrBar(); // 2. 5. PrBar
				}

				var packagesFolder = Path.Combine(tmpFolder, "Packages");

				// Versioned folders are applied in the order GetDirectories returns; a later one
				// replaces same-named folders and files of an earlier one.
				foreach (var versionedFolder in Directory.GetDirectories(packagesFolder))
				{
					log($"Moving files of '{versionedFolder}' to Installation folder");

					foreach (var directorySource in Directory.GetDirectories(versionedFolder))
					{
						var directoryTarget = Path.Combine(installationFolder, Path.GetFileName(directorySource));

						// An existing target is deleted first, so a folder is replaced whole
						// instead of merged with old content.
						if (Directory.Exists(directoryTarget))
						{
							DeleteDirectory(directoryTarget);
						}

						MoveDirectory(directorySource, directoryTarget);
					}

					foreach (var fileSource in Directory.GetFiles(versionedFolder))
					{
						var fileTarget = Path.Combine(installationFolder, Path.GetFileName(fileSource));

						if (File.Exists(fileTarget))
						{
							File.Delete(fileTarget);
						}
						File.Move(fileSource, fileTarget);
					}

					log($"Moving files of '{versionedFolder}' to Installation folder - done.");
					MovePrBar(); // ..
				}

				// If _repository.list is not at the temp root, File.Move throws and the install is
				// reported as failed.
				var repolistSource = Path.Combine(tmpFolder, "_repository.list");
				var repolistTarget = Path.Combine(installationFolder, "_repository.list");
				if (File.Exists(repolistTarget))
				{
					File.Delete(repolistTarget);
				}
				File.Move(repolistSource, repolistTarget);

				log("Creating shortcuts");
				var appPath = Path.Combine(installationFolder, "FennotraDocument.FennotraApp");

				var startMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Fennotra Software");
				Directory.CreateDirectory(startMenuFolder);
				// The same shortcut goes into the common Start menu folder, the public desktop and
				// the installation folder itself.
				CreateAppShortcut(DISPLAY_NAME, startMenuFolder, appPath, installationFolder);
				CreateAppShortcut(DISPLAY_NAME, Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), appPath, installationFolder);
				CreateAppShortcut(DISPLAY_NAME, installationFolder, appPath, installationFolder);

				var addinPath = "AddIns";
				var addin = "Window";
				var ctxMenuExe = "FennotraDocument.Window.ContextMenu.exe";
				var ctxMenuPath = Path.Combine(installationFolder, addinPath, addin, ctxMenuExe);
				if (File.Exists(ctxMenuPath))
				{
					string publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

					if (!string.IsNullOrEmpty(publicDesktop))
					{
						// Takes the text before "Public" as the users root; e.g.
						// "C:\Users\Public\Desktop" gives "C:\Users\". If "Public" is absent,
						// IndexOf returns -1 and Substring throws, failing the install.
						string rootUserPath = publicDesktop.Substring(0, publicDesktop.IndexOf("Public"));

						string sendToPathInUserProfile = @"AppData\Roaming\Microsoft\Windows\SendTo";

						// Only profiles that already have a SendTo folder get the context-menu
						// shortcut; a failure for one profile is logged and the loop continues.
						var usrDirList = Directory.EnumerateDirectories(rootUserPath)
							.Select(userDir => Path.Combine(userDir, sendToPathInUserProfile))
							.Where(sendToDir => Directory.Exists(sendToDir))
							.ToList();

						foreach (var sendToDir in usrDirList)
						{
							try
							{
								CreateAppShortcut(DISPLAY_NAME, sendToDir, ctxMenuPath, ctxMenuPath);
								log($"Created shortcuts SendTo - Path : {sendToDir}");
							}
							catch (Exception ex)
							{
								log(ex.Message);
								log(ex.StackTrace);
							}
						}
					}
				}
				MovePrBar();    // 1
				// Opened writable; without administrator rights this throws and the install fails,
				// while a missing key returns null and skips the step.
				using (var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true))
				{
					if (rk != null)
					{
						// Quoted so that a path with spaces stays a single token wherever the
						// variable is expanded.
						var appPathEnclosedInQuotes = $"\"{appPath}\"";
						rk.SetValue("FennotraDocumentPath", appPathEnclosedInQuotes);
						SendNotifyMessage((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, (UIntPtr)0, "Environment");
					}
				}
				MovePrBar();    // 2
				log("Creating shortcuts - done.");
				var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				var appcfgFolder = Path.Combine(appData, "Fennotra Software");
				var appcfgPath = Path.Combine(appData, "Fennotra Software\\Applications.cfg");

				var appCfg = new Dictionary<string, string>();
				if (File.Exists(appcfgPath))
				{
					foreach (var line in File.ReadAllLines(appcfgPath))
					{
						// Lines without '=' are dropped, so they do not survive the rewrite below.
						var keyValue = line.Split(new char[] { '=' }, 2);
						if (keyValue.Count() > 1)
						{
							appCfg[keyValue[0].Trim()] = keyValue[1].Trim();
						}
					}
				}
				// Entries of other applications are kept; only this key is added or replaced.
				appCfg["FennotraDocument"] = installationFolder;
                // Sorted by the whole "key=value" text, so the rewritten file is ordered by key;
                // e.g. "A=1" comes before "B=2".
                var appCfgLines = appCfg.Select(p => p.Key + "=" + p.Value).OrderBy(p=>p).ToList();
                Directory.CreateDirectory(appcfgFolder);
				File.WriteAllLines(appcfgPath, appCfgLines);

				// Everyone gets read/execute on the whole installation tree and full control on
				// the Logs folder and its contents.
				this.GrantDirAccess(installationFolder, System.Security.AccessControl.FileSystemRights.ReadAndExecute);
				this.GrantDirAccess(Path.GetDirectoryName(_logFile), System.Security.AccessControl.FileSystemRights.FullControl);
				this.GrantFileAccess(Path.Combine(installationFolder, "FennotraDocument.FennotraApp"), System.Security.AccessControl.FileSystemRights.ReadAndExecute);
				MovePrBar();    // 3
				JDAddonInstallHelper jdAddonInstallHelper = new JDAddonInstallHelper();
				jdAddonInstallHelper.AddRegistryEntries();
				MovePrBar();    // 4
				installed = true;
			}
			catch (Exception ex)
			{
				// Any exception above skips the remaining steps; only its message and one level of
				// inner message are logged, and installed stays false.
				if (ex.Message != null)
				{
					log(ex.Message);
				}
				if ((ex.InnerException != null) && (ex.InnerException.Message != null))
				{
					log(ex.InnerException.Message);
				}
			}

			// Temp cleanup runs whether or not the install succeeded.
			if (Directory.Exists(tmpFolder))
			{
				try
				{
					DeleteDirectory(tmpFolder);
				}
				catch (Exception)
				{
					// Cannot delete tmp folder
				}
			}

			MovePrBar(); // 5. Pr

			// Each completed step added one to the bar, so the logged value shows how far a failed
			// run got, up to the cap of 16.
			log($"Steps: {uc3PrBar.Value}");
			return installed;
		}

		/// <summary>
		/// Increments the bar and then pumps the dispatcher so the new value is painted before the
		/// next blocking step.
		/// </summary>
		private double MovePrBar()
		{
			uc3PrBar.Value++;

			DoEvents();

			return uc3PrBar.Value;
		}

		/// <summary>
		/// Invoking an empty action at Background priority returns only after queued work of higher
		/// priority, such as layout, rendering and input, has run.
		/// </summary>
		private void DoEvents()
		{
			App.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
		}

		private void log(string txt)
		{
			if (!string.IsNullOrWhiteSpace(_logFile))
			{
				File.AppendAllText(_logFile, (txt + Environment.NewLine));
			}
		}

		/// <summary>
		/// Runs a process synchronously; standard output is gathered and logged as one block after
		/// exit, while each standard error line is logged as it arrives.
		/// </summary>
		private void RunCmd(string cmd, string args, string workingDir)
		{
			StringBuilder sbOutput = new StringBuilder();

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
					RedirectStandardError = true,
					RedirectStandardOutput = true
				}
			};

			p.OutputDataReceived += (s, output) =>
				{
					sbOutput.AppendLine(output.Data);
				};

			p.ErrorDataReceived += (s, output) =>
				{
					log(output.Data);
				};

			p.Start();
			// Both streams are read asynchronously before waiting, so a full output pipe cannot
			// stall the child while WaitForExit blocks.
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			p.WaitForExit();
			p.Close();
			log(sbOutput.ToString());
		}

		public static void CreateAppShortcut(string shortcutName, string shortcutPath, string targetFileLocation, string installDir)
		{
			// A shortcut with the same name is deleted and then recreated with the given values.
			string shortcutLocation = Path.Combine(shortcutPath, shortcutName + ".lnk");

			if (File.Exists(shortcutLocation))
			{
				File.Delete(shortcutLocation);
			}

			//Create a new instance of IWshRuntimeLibrary.WshShell
			IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
			IWshRuntimeLibrary.IWshShortcut shortcut = shell.CreateShortcut(shortcutLocation) as IWshRuntimeLibrary.IWshShortcut;
			//For more info http://msdn.microsoft.com/en-us/library/xk6kst2k(v=vs.84).aspx
			shortcut.IconLocation = targetFileLocation;
			shortcut.Description = DISPLAY_NAME;
			//The property "TargetPath" is the path of the url, application, file folder or anything you intend to create shortcut.
			shortcut.TargetPath = targetFileLocation;
			//Working Directory
			shortcut.WorkingDirectory = installDir;
			//windows style.
			//1 represents Normal.
			//3 represents maximized.
			//7 represents minimized.
			shortcut.WindowStyle = 3;

			//Save the changes done to the IWshRuntimeLibrary.WshShortcut object.
			shortcut.Save();
		}

		private void GrantDirAccess(string fullPath, System.Security.AccessControl.FileSystemRights fsr)
		{
			DirectoryInfo dInfo = new DirectoryInfo(fullPath);
			this.GrantDirInfoAccess(dInfo, fsr);
		}

		/// <summary>
		/// Adds an Allow rule for the world SID and then recurses into every subfolder and file;
		/// NoPropagateInherit lets the rule pass only to direct children, and the recursion covers
		/// deeper levels.
		/// </summary>
		private void GrantDirInfoAccess(DirectoryInfo dInfo, System.Security.AccessControl.FileSystemRights fsr)
		{
			var dSecurity = dInfo.GetAccessControl();
			dSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), fsr, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
			dInfo.SetAccessControl(dSecurity);

			dInfo.GetDirectories().ToList().ForEach
				(d => this.GrantDirInfoAccess(d, fsr));
			dInfo.GetFiles().ToList().ForEach
				(f => this.GrantFileInfoAccess(f, fsr));
		}

		private void GrantFileAccess(string fullPath, System.Security.AccessControl.FileSystemRights fsr)
		{
			FileInfo fInfo = new FileInfo(fullPath);
			this.GrantFileInfoAccess(fInfo, fsr);
		}

		private void GrantFileInfoAccess(FileInfo fInfo, System.Security.AccessControl.FileSystemRights fsr)
		{
			var fSecurity = fInfo.GetAccessControl();
			// Files take a rule without inheritance flags, since they have no children.
			fSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), fsr, System.Security.AccessControl.AccessControlType.Allow));
			fInfo.SetAccessControl(fSecurity);
		}

		/// <summary>
		/// After the recursive delete, polls up to 128 times at 256 ms intervals (about 33 seconds)
		/// until the folder no longer exists, then returns whether or not it is gone.
		/// </summary>
		private void DeleteDirectory(string dir)
		{
			if (Directory.Exists(dir))
			{
				Directory.Delete(dir, true);
			}

			for (int i = 0; i < (1 << 7); i++)
			{
				System.Threading.Thread.Sleep(256);
				if (!Directory.Exists(dir))
				{
					break;
				}
			}
		}

		/// <summary>
		/// Each target path is built by replacing src with dest in the source path; e.g.
		/// "T\P\bin\a.dll" with src "T\P\bin" becomes dest + "\a.dll". Existing files are
		/// overwritten.
		/// </summary>
		private void CopyDirectory(string src, string dest)
		{
			Directory.CreateDirectory(dest);

			foreach (var dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
			{
				Directory.CreateDirectory(dir.Replace(src, dest));
			}

			foreach (var file in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
			{
				File.Copy(file, file.Replace(src, dest), true);
			}
		}

		/// <summary>
		/// Copies and then deletes, so the source is removed only after every file has been copied;
		/// a copy failure leaves the source in place.
		/// </summary>
		private void MoveDirectory(string src, string dest)
		{
			CopyDirectory(src, dest);
			DeleteDirectory(src);
		}
	}
}
