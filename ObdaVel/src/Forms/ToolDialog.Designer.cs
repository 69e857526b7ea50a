using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace ObdaVel.Forms
{

	partial class ToolDialog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		public TextBox txtToolOutput;
		public Label lblStatus;
		private Button btnDismiss;
		private Timer timerAutoClose;
		private Button btnCopyToClipboard;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}
		
		#region Windows Form Designer generated code
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent ()
		{
			this.components = new System.ComponentModel.Container();
			this.txtToolOutput = new System.Windows.Forms.TextBox();
			this.lblStatus = new System.Windows.Forms.Label();
			this.btnDismiss = new System.Windows.Forms.Button();
			this.timerAutoClose = new System.Windows.Forms.Timer(this.components);
			this.btnCopyToClipboard = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// txtToolOutput
			// 
			this.txtToolOutput.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Bottom) 
						| AnchorStyles.Left) 
						| AnchorStyles.Right);
			this.txtToolOutput.ImeMode = ImeMode.NoControl;
			this.txtToolOutput.Location = new System.Drawing.Point(12, 36);
			this.txtToolOutput.Multiline = true;
			this.txtToolOutput.Name = "txtToolOutput";
			this.txtToolOutput.ReadOnly = true;
			this.txtToolOutput.ScrollBars = ScrollBars.Vertical;
			this.txtToolOutput.Size = new System.Drawing.Size(776, 103);
			this.txtToolOutput.TabIndex = 0;
			// 
			// lblStatus
			// 
			this.lblStatus.AutoSize = true;
			this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
			this.lblStatus.Location = new System.Drawing.Point(12, 9);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(60, 24);
			this.lblStatus.TabIndex = 1;
			this.lblStatus.Text = "label1";
			// 
			// btnDismiss
			// 
			this.btnDismiss.DialogResult = DialogResult.OK;
			this.btnDismiss.Enabled = false;
			this.btnDismiss.Location = new System.Drawing.Point(713, 145);
			this.btnDismiss.Name = "btnDismiss";
			this.btnDismiss.Size = new System.Drawing.Size(75, 23);
			this.btnDismiss.TabIndex = 2;
			this.btnDismiss.Text = "OK";
			this.btnDismiss.UseVisualStyleBackColor = true;
			this.btnDismiss.Click += new System.EventHandler(this.btnDismiss_Click);
			// 
			// timerAutoClose
			// 
			this.timerAutoClose.Interval = 1000;
			this.timerAutoClose.Tick += new System.EventHandler(this.timerAutoClose_Tick);
			// 
			// btnCopyToClipboard
			// 
			this.btnCopyToClipboard.Enabled = false;
			this.btnCopyToClipboard.Location = new System.Drawing.Point(12, 145);
			this.btnCopyToClipboard.Name = "btnCopyToClipboard";
			this.btnCopyToClipboard.Size = new System.Drawing.Size(125, 23);
			this.btnCopyToClipboard.TabIndex = 3;
			this.btnCopyToClipboard.Text = "Copy to Clipboard";
			this.btnCopyToClipboard.UseVisualStyleBackColor = true;
			this.btnCopyToClipboard.Click += new System.EventHandler(this.btnCopyToClipboard_Click);
			// 
			// ToolDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 174);
			this.ControlBox = false;
			this.Controls.Add(this.btnCopyToClipboard);
			this.Controls.Add(this.btnDismiss);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.txtToolOutput);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(400, 190);
			this.Name = "ToolDialog";
			this.ShowIcon = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Running Tool...";
			this.TopMost = true;
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ToolDialog_FormClosed);
			this.Shown += new System.EventHandler(this.ToolDialog_Shown);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		
		#endregion
	}
}
