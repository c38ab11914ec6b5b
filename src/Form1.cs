/*
 * Browse fills the EM path from an .all file dialog and proposes a .gsf path beside it. Convert
 * passes both paths to Module1.ConvertEmFile, reports its failure codes, then reopens the new GSF
 * file to count its records by type. Both paths go to native code as ANSI strings in unmanaged
 * memory, and the finally block frees them even on the early returns.
 */
using NativeInterop;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace em2gsf
{
	// The main window: picks an EM file and converts it into a GSF file.
	internal partial class Form1 : Form
	{
		public Form1()
		{
			InitializeComponent();
		}

		private void browseButton_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = "EM files (*.all)|*.all";
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					emTextBox.Text = dialog.FileName;
					gsfTextBox.Text = Path.ChangeExtension(dialog.FileName, ".gsf");
				}
			}
		}

		private unsafe void convertButton_Click(object sender, EventArgs e)
		{
			if (emTextBox.Text.Length == 0)
			{
				statusLabel.Text = "Choose an EM file to convert.";
				return;
			}
			if (gsfTextBox.Text.Length == 0)
			{
				gsfTextBox.Text = Path.ChangeExtension(emTextBox.Text, ".gsf");
			}
			IntPtr emFile = Marshal.StringToHGlobalAnsi(emTextBox.Text);
			IntPtr gsfFile = Marshal.StringToHGlobalAnsi(gsfTextBox.Text);
			try
			{
				int result = Module1.ConvertEmFile((sbyte*)emFile, (sbyte*)gsfFile);
				// -1 means the EM file did not open, and any other negative means the GSF file was
				// not created; otherwise the result is the datagram count.
				if (result == -1)
				{
					statusLabel.Text = "Could not open the EM file " + emTextBox.Text + ".";
					return;
				}
				if (result < 0)
				{
					statusLabel.Text = "Could not create the GSF file " + gsfTextBox.Text + ".";
					return;
				}
				// Counts the records of the new file by kind.
				int pings = 0, profiles = 0, comments = 0;
				// The file is read in mode 2 until the status int at offset 0 turns negative; a
				// type of 2 at offset 3248 is a ping, 3 a sound velocity profile and 6 a comment.
				GsfCppContext* gsf = (GsfCppContext*)Module1.AllocateZeroed(sizeof(GsfCppContext));
				Module1.OpenGsfFile(gsf, (sbyte*)gsfFile, 2);
				for (Module1.ReadGsfRecord(gsf); *(int*)gsf >= 0; Module1.ReadGsfRecord(gsf))
				{
					int record = *(int*)((byte*)gsf + 3248);
					pings += (record == 2) ? 1 : 0;
					profiles += (record == 3) ? 1 : 0;
					comments += (record == 6) ? 1 : 0;
				}
				Module1.CloseGsfFile(gsf);
				Module1.FreeMemory(gsf);
				statusLabel.Text = string.Format("{0} datagrams read: {1} ping, {2} sound velocity profile and {3} comment records in {4}.", result, pings, profiles, comments, gsfTextBox.Text);
			}
			finally
			{
				Marshal.FreeHGlobal(emFile);
				Marshal.FreeHGlobal(gsfFile);
			}
		}
	}
}
