/*
 * Drives Form1 as a user would: it sets only the EM path, clicks Convert and returns the status
 * text, so the GSF path takes its default beside the EM file.
 */
using System.IO;
using em2gsf;
using Xunit;

public class Form1Tests
{
	static string Click(string emFile)
	{
		using (var form = new Form1())
		{
			form.Show();
			form.emTextBox.Text = emFile;
			form.convertButton.PerformClick();
			return form.statusLabel.Text;
		}
	}

	[Fact]
	public void ConvertWritesTheGsfFileAndCountsItsRecords()
	{
		string em = EmFile.Survey(false).Save();
		string status = Click(em);
		Assert.Contains("2 ping, 1 sound velocity profile and 1 comment records", status);
		Assert.True(File.Exists(Path.ChangeExtension(em, ".gsf")));
	}

	[Fact]
	public void ConvertWithNoEmFileAsksForOne()
	{
		Assert.Equal("Choose an EM file to convert.", Click(""));
	}
}
