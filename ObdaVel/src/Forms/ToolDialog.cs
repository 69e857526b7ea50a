using System.Windows.Forms;
using System.Diagnostics;
using System;
using ObdaVel.Properties;

namespace ObdaVel.Forms
{
	public partial class ToolDialog : Form
	{
		public delegate void ToolCompletionEvent(bool didStart, int exitCode, string commandOutput);
		private ProcessStartInfo _processInfo;
		private Process _process = null;
		private int _ticksLeft;
		private int _expectedExitCode;
		// Output and error each end with a null Data; the exit can be reported before that.
		private int _openStreams = 2;
		private bool _exitPending;
		/// <summary>
		/// Stays at -1 when the tool fails to start.
		/// </summary>
		public int ProcessExitCode { get; protected set; } = -1;
		/// <summary>
		/// If null, uses the ExpectedExitCode. Else, can be defined as needed to perform checks.
		/// First argument is a reference to 'this' and can be used to set additional captions.
		/// </summary>
		public Func<ToolDialog, int, bool> SuccessCheck;

		/// <summary>
		/// Optional string or string template to state if the SuccessCheck
		/// succeeds and the exit code is passed in as a string
		/// First argument is a reference to 'this' and can be used to set additional captions if needed.
		/// </summary>
		public Func<ToolDialog, int, string> SuccessMessage;

		/// <summary>
		/// Optional string or string template to state if the SuccessCheck
		/// fails and the exit code is passed in as a string.
		/// First argument is a reference to 'this' and can be used to set additional captions if needed.
		/// </summary>
		public Func<ToolDialog, int, string> FailureMessage;
		public bool DidStart { get; protected set; }
		/// <summary>
		/// Indicates whether SuccessCheck passed or not.
		/// </summary>
		public bool WasSuccessful;
		/// <summary>
		/// Event that is triggered when the process has exited and all of its output has arrived.
		/// </summary>
		public event ToolCompletionEvent OnToolCompletion;

		public ToolDialog(string statusText, ProcessStartInfo processInfo, int successTimeoutSeconds = 3, int expectedExitCode = 0)
		{
			InitializeComponent();
			_expectedExitCode = expectedExitCode;
			_processInfo = processInfo;
			lblStatus.Text = statusText;

			_process = new Process();
			// Exited and the output events are raised on the form's thread, so the handlers below
			// can update controls directly.
			_process.SynchronizingObject = this;
			// Without this, Exited is never raised and the dialog never finishes.
			_process.EnableRaisingEvents = true;
			_process.OutputDataReceived += toolProcess_OutputDataReceived;
			_process.ErrorDataReceived += toolProcess_ErrorDataReceived;
			_process.Exited += toolProcess_Exited;
			_process.StartInfo = processInfo;
			// Redirecting output requires UseShellExecute to be false.
			_process.StartInfo.UseShellExecute = false;
			_process.StartInfo.CreateNoWindow = true;
			_process.StartInfo.RedirectStandardError = true;
			_process.StartInfo.RedirectStandardOutput = true;

			// Each timer tick is one second. With the default 3, the button shows 3, 2, 1, 0, and
			// the dialog closes about 3 seconds after the tool exits.
			_ticksLeft = successTimeoutSeconds;
		}

		/// <summary>
		/// The tool starts only once the form is shown, so its window handle exists before any
		/// process event is delivered through it.
		/// </summary>
		void ToolDialog_Shown (object sender, EventArgs e)
		{
			StartTool();
		}

		void StartTool()
		{
			bool started;
			try
			{
				started = _process.Start();
			}
			catch(System.ComponentModel.Win32Exception)
			{
				// A missing or non-runnable tool throws rather than returning false.
				started = false;
			}
			if(!started)
			{
				txtToolOutput.Text += Resources.ToolDialogFailedToStart;
				OnToolCompletion?.Invoke(DidStart, ProcessExitCode, "");
				btnDismiss.Enabled = true;
				return;
			}

			DidStart = true;
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();
		}

		void MoveCursorToEnd()
		{
			txtToolOutput.SelectionStart = txtToolOutput.Text.Length;
			txtToolOutput.SelectionLength = 0;
			txtToolOutput.ScrollToCaret();
		}

		void toolProcess_ErrorDataReceived (object sender, DataReceivedEventArgs e)
		{
			if(e.Data != null)
			{
				txtToolOutput.Text += e.Data;
			}
			// A null Data marks the end of that stream, so each stream adds one final empty line.
			txtToolOutput.Text += "\r\n";
			MoveCursorToEnd();
			if(e.Data == null && --_openStreams == 0 && _exitPending)
			{
				toolProcess_Exited(sender, e);
			}
		}

		void toolProcess_OutputDataReceived (object sender, DataReceivedEventArgs e)
		{
			if(e.Data != null)
			{
				txtToolOutput.Text += e.Data;
			}
			txtToolOutput.Text += "\r\n";
			MoveCursorToEnd();
			if(e.Data == null && --_openStreams == 0 && _exitPending)
			{
				toolProcess_Exited(sender, e);
			}
		}
		
		void toolProcess_Exited (object sender, EventArgs e)
		{
			// The run finishes once the exit is seen and both streams have ended, whichever is last,
			// so the completion event and SuccessCheck get all of the output.
			_exitPending = true;
			if(_openStreams > 0)
			{
				return;
			}
			// The exit code must be read before the process is disposed below.
			ProcessExitCode = _process.ExitCode;
			if(SuccessCheck != null)
			{
				WasSuccessful = SuccessCheck.Invoke(this, ProcessExitCode);
			}
			else
			{
				WasSuccessful = (ProcessExitCode == _expectedExitCode);
			}

			OnToolCompletion?.Invoke(DidStart, ProcessExitCode, txtToolOutput.Text);
			
			btnDismiss.Enabled = true;
			btnCopyToClipboard.Enabled = true;
			_process.Dispose();
			_process = null;
			
			if(WasSuccessful)
			{
				if(SuccessMessage != null)
				{
					lblStatus.Text = SuccessMessage.Invoke(this, ProcessExitCode);
				}
				
				timerAutoClose.Enabled = true;
				updateAutoCloseCaption();
			}
			else
			{
				if(FailureMessage != null)
				{
					lblStatus.Text = FailureMessage.Invoke(this, ProcessExitCode);
				}
			}
		}

		void ToolDialog_FormClosed(object sender, FormClosedEventArgs e)
		{

		}

		void btnDismiss_Click(object sender, EventArgs e)
		{
			finishDialog();
		}

		void finishDialog()
		{
			// Setting DialogResult closes a modal dialog. Cancel signals that the tool never
			// started.
			if(!DidStart)
			{
				this.DialogResult = DialogResult.Cancel;
			}
			else
			{
				this.DialogResult = DialogResult.OK;
			}
		}

		void updateAutoCloseCaption()
		{
			btnDismiss.Text = string.Format("{0:D}", _ticksLeft);
		}

		void timerAutoClose_Tick(object sender, EventArgs e)
		{
			_ticksLeft--;
			updateAutoCloseCaption();

			// A timeout of zero or less closes the dialog on the first tick.
			if(_ticksLeft <= 0)
			{
				timerAutoClose.Enabled = false;
				finishDialog();
			}
		}

		void btnCopyToClipboard_Click(object sender, EventArgs e)
		{
			Clipboard.SetText(txtToolOutput.Text);
		}
	}
}
