/*
 * Code-behind that only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace Setup
{
	public partial class UserControl1 : UserControl
	{
		public UserControl1()
		{
			InitializeComponent();
		}
	}
}
