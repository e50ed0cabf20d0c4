namespace NorthwindLinqTest
{
	partial class NorthwindLinq
	{
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.btnTest = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// btnTest
			//
			this.btnTest.Location = new System.Drawing.Point(12, 12);
			this.btnTest.Name = "btnTest";
			this.btnTest.Size = new System.Drawing.Size(75, 23);
			this.btnTest.TabIndex = 0;
			this.btnTest.Text = "Test";
			this.btnTest.UseVisualStyleBackColor = true;
			this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
			//
			// NorthwindLinq
			//
			this.ClientSize = new System.Drawing.Size(284, 61);
			this.Controls.Add(this.btnTest);
			this.Name = "NorthwindLinq";
			this.Text = "NorthwindLinq";
			this.ResumeLayout(false);
		}
	}
}
