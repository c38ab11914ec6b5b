namespace em2gsf
{
	internal partial class Form1
	{
		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.ClientSize = new System.Drawing.Size(520, 150);
			this.Name = "Form1";
			this.Text = "EM to GSF";
			this.ResumeLayout(false);
		}
	}
}
