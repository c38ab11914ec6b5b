using System.Windows.Forms;

namespace em2gsf
{
	// The main window.
	internal partial class Form1 : Form
	{
		public Form1()
		{
			InitializeComponent();
		}
	}
}
