/*
 * Installer page whose folder box starts at Program Files\Fennotra Software\FennotraDocument;
 * GetInstallationFolder returns whatever text the user leaves there.
 */
using System;
using System.IO;
using System.Windows.Controls;

namespace Setup
{
	public partial class UserControl2 : UserControl
	{
		public UserControl2()
		{
			InitializeComponent();
			this.txtFolder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Fennotra Software\FennotraDocument");
		}

		public string GetInstallationFolder()
		{
			return this.txtFolder.Text;
		}
	}
}
