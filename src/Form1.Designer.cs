namespace em2gsf
{
	internal partial class Form1
	{
		private void InitializeComponent()
		{
			this.emLabel = new System.Windows.Forms.Label();
			this.emTextBox = new System.Windows.Forms.TextBox();
			this.browseButton = new System.Windows.Forms.Button();
			this.gsfLabel = new System.Windows.Forms.Label();
			this.gsfTextBox = new System.Windows.Forms.TextBox();
			this.convertButton = new System.Windows.Forms.Button();
			this.statusLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//
			// emLabel
			//
			this.emLabel.Location = new System.Drawing.Point(12, 15);
			this.emLabel.Name = "emLabel";
			this.emLabel.Size = new System.Drawing.Size(70, 20);
			this.emLabel.Text = "EM file:";
			//
			// emTextBox
			//
			this.emTextBox.Location = new System.Drawing.Point(88, 12);
			this.emTextBox.Name = "emTextBox";
			this.emTextBox.Size = new System.Drawing.Size(330, 20);
			//
			// browseButton
			//
			this.browseButton.Location = new System.Drawing.Point(424, 10);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new System.Drawing.Size(84, 24);
			this.browseButton.Text = "Browse...";
			this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
			//
			// gsfLabel
			//
			this.gsfLabel.Location = new System.Drawing.Point(12, 47);
			this.gsfLabel.Name = "gsfLabel";
			this.gsfLabel.Size = new System.Drawing.Size(70, 20);
			this.gsfLabel.Text = "GSF file:";
			//
			// gsfTextBox
			//
			this.gsfTextBox.Location = new System.Drawing.Point(88, 44);
			this.gsfTextBox.Name = "gsfTextBox";
			this.gsfTextBox.Size = new System.Drawing.Size(330, 20);
			//
			// convertButton
			//
			this.convertButton.Location = new System.Drawing.Point(424, 42);
			this.convertButton.Name = "convertButton";
			this.convertButton.Size = new System.Drawing.Size(84, 24);
			this.convertButton.Text = "Convert";
			this.convertButton.Click += new System.EventHandler(this.convertButton_Click);
			//
			// statusLabel
			//
			this.statusLabel.Location = new System.Drawing.Point(12, 80);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(496, 60);
			this.statusLabel.Text = "Choose an EM file.";
			//
			// Form1
			//
			this.ClientSize = new System.Drawing.Size(520, 150);
			this.Controls.Add(this.emLabel);
			this.Controls.Add(this.emTextBox);
			this.Controls.Add(this.browseButton);
			this.Controls.Add(this.gsfLabel);
			this.Controls.Add(this.gsfTextBox);
			this.Controls.Add(this.convertButton);
			this.Controls.Add(this.statusLabel);
			this.Name = "Form1";
			this.Text = "EM to GSF";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.Label emLabel;
		internal System.Windows.Forms.TextBox emTextBox;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.Label gsfLabel;
		internal System.Windows.Forms.TextBox gsfTextBox;
		internal System.Windows.Forms.Button convertButton;
		internal System.Windows.Forms.Label statusLabel;
	}
}
