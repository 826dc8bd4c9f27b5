/*
 * Builds the file watcher's settings dialog in code. The constructor loads FWSettings, and a
 * running _top offset stacks each label with its text box, number box or check box one row below
 * the last. It then places OK and Cancel under the rows and sizes the form to fit. Folder rows get
 * a browse button whose Tag points at their text box. OK copies every control back into the loaded
 * settings and saves them; Cancel closes without writing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Wellenor.Common.DVRMSFileWatcher;

namespace Wellenor.DVRMSFileWatcher
{
	/// <summary>
	/// Edits the file watcher's settings. OK saves them to DVRMSFileWatcher.xml and returns
	/// DialogResult.OK; Cancel leaves the file as it was.
	/// </summary>
	public class Configure : System.Windows.Forms.Form
	{
		private FWSettings _settings;
		/// <summary>
		/// This is the Y position of the next row. Each Add method places its controls there and
		/// then advances it, so the order of calls in the constructor is the order on screen.
		/// </summary>
		private int _top = 12;
		private System.Windows.Forms.TextBox txtProcessDir;
		private System.Windows.Forms.TextBox txtOutputDir;
		private System.Windows.Forms.TextBox txtWatchFilter;
		private System.Windows.Forms.TextBox txtProcessExe;
		private System.Windows.Forms.TextBox txtProcessArg;
		private System.Windows.Forms.NumericUpDown nudWaitTime;
		private System.Windows.Forms.NumericUpDown nudPollTime;
		private System.Windows.Forms.NumericUpDown nudNumWorkers;
		private System.Windows.Forms.CheckBox chkHandleDelete;
		private System.Windows.Forms.CheckBox chkLogCreate;
		private System.Windows.Forms.CheckBox chkLogUpdate;
		private System.Windows.Forms.CheckBox chkLogDelete;
		private System.Windows.Forms.CheckBox chkLogCheck;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public Configure()
		{
			// The settings are loaded once here, and btnOK_Click writes back into this same
			// instance, so any FWSettings fields without a control are saved with their loaded
			// values.
			_settings = FWSettings.Load();
			this.txtProcessDir = AddText("Process folder", "ProcessDir", _settings.ProcessDir, true);
			this.txtOutputDir = AddText("Output folder", "OutputDir", _settings.OutputDir, true);
			this.txtWatchFilter = AddText("Watch filter", "WatchFilter", _settings.WatchFilter, false);
			this.txtProcessExe = AddText("Process program", "ProcessExe", _settings.ProcessExe, false);
			this.txtProcessArg = AddText("Arguments", "ProcessArg", _settings.ProcessArg, false);
			this.nudWaitTime = AddNumber("Wait (minutes)", "WaitTime", _settings.WaitTime, 0);
			this.nudPollTime = AddNumber("Poll (seconds)", "PollTime", _settings.PollTime, 1);
			this.nudNumWorkers = AddNumber("Workers", "NumWorkers", _settings.NumWorkers, 1);
			this.chkHandleDelete = AddCheck("Delete the output with its recording", "HandleDelete", _settings.HandleDelete);
			this.chkLogCreate = AddCheck("Log new files", "LogCreate", _settings.LogCreate);
			this.chkLogUpdate = AddCheck("Log updates", "LogUpdate", _settings.LogUpdate);
			this.chkLogDelete = AddCheck("Log deletes", "LogDelete", _settings.LogDelete);
			this.chkLogCheck = AddCheck("Log every check", "LogCheck", _settings.LogCheck);

			this.btnOK = new System.Windows.Forms.Button();
			this.btnOK.Name = "OK";
			this.btnOK.Text = "OK";
			// _top now lies below the last row: 12 + 5 text rows of 28 + 3 number rows of 28 + 5
			// check rows of 24 = 356. The buttons therefore sit at y 364, and the client height is
			// 400.
			this.btnOK.Location = new System.Drawing.Point(250, _top + 8);
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnCancel.Name = "Cancel";
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Location = new System.Drawing.Point(335, _top + 8);
			// Cancel needs no handler, because a button with DialogResult set closes a modal form
			// with that result. OK has none set, so it closes only when its handler sets the
			// result after saving.
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);

			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(420, _top + 44);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Configure DVRMSFileWatcher";
		}

		private System.Windows.Forms.Label AddLabel(string text)
		{
			System.Windows.Forms.Label lbl = new System.Windows.Forms.Label();
			lbl.Text = text;
			lbl.Location = new System.Drawing.Point(12, _top + 3);
			lbl.Size = new System.Drawing.Size(110, 20);
			this.Controls.Add(lbl);
			return lbl;
		}

		/// <summary>
		/// A folder field gets a browse button.
		/// </summary>
		private System.Windows.Forms.TextBox AddText(string label, string name, string value, bool folder)
		{
			AddLabel(label);
			System.Windows.Forms.TextBox txt = new System.Windows.Forms.TextBox();
			txt.Name = name;
			txt.Text = value;
			txt.Location = new System.Drawing.Point(125, _top);
			// Folder fields are 250 wide instead of 283, which leaves room for the 28-pixel browse
			// button at x 380; both layouts end at x 408.
			txt.Width = folder ? 250 : 283;
			this.Controls.Add(txt);
			if (folder)
			{
				System.Windows.Forms.Button btn = new System.Windows.Forms.Button();
				btn.Text = "...";
				// The browse handler reads its target text box from Tag, so one handler serves
				// every folder row.
				btn.Tag = txt;
				btn.Location = new System.Drawing.Point(380, _top - 1);
				btn.Size = new System.Drawing.Size(28, 22);
				btn.Click += new System.EventHandler(this.btnBrowse_Click);
				this.Controls.Add(btn);
			}
			_top += 28;
			return txt;
		}

		private System.Windows.Forms.NumericUpDown AddNumber(string label, string name, int value, int minimum)
		{
			AddLabel(label);
			System.Windows.Forms.NumericUpDown nud = new System.Windows.Forms.NumericUpDown();
			nud.Name = name;
			// Minimum and Maximum are set before Value because NumericUpDown starts with a range
			// of 0 to 100 and rejects a Value outside it, so a saved 300 would fail if assigned
			// first. Math.Max lifts a saved value below the minimum, such as a PollTime of 0, up
			// to that minimum.
			nud.Minimum = minimum;
			nud.Maximum = 100000;
			nud.Value = Math.Max(value, minimum);
			nud.Location = new System.Drawing.Point(125, _top);
			nud.Width = 80;
			this.Controls.Add(nud);
			_top += 28;
			return nud;
		}

		private System.Windows.Forms.CheckBox AddCheck(string text, string name, bool value)
		{
			System.Windows.Forms.CheckBox chk = new System.Windows.Forms.CheckBox();
			chk.Name = name;
			chk.Text = text;
			chk.Checked = value;
			chk.Location = new System.Drawing.Point(125, _top);
			chk.Width = 283;
			this.Controls.Add(chk);
			// Check box rows advance 24 instead of the 28 used by field rows.
			_top += 24;
			return chk;
		}

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.TextBox txt = (System.Windows.Forms.TextBox)((System.Windows.Forms.Button)sender).Tag;
			using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
			{
				// The dialog opens at the folder already typed, and cancelling it leaves the text
				// box unchanged.
				dlg.SelectedPath = txt.Text;
				if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
				{
					txt.Text = dlg.SelectedPath;
				}
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			_settings.ProcessDir = txtProcessDir.Text;
			_settings.OutputDir = txtOutputDir.Text;
			_settings.WatchFilter = txtWatchFilter.Text;
			_settings.ProcessExe = txtProcessExe.Text;
			_settings.ProcessArg = txtProcessArg.Text;
			_settings.WaitTime = (int)nudWaitTime.Value;
			_settings.PollTime = (int)nudPollTime.Value;
			_settings.NumWorkers = (int)nudNumWorkers.Value;
			_settings.HandleDelete = chkHandleDelete.Checked;
			_settings.LogCreate = chkLogCreate.Checked;
			_settings.LogUpdate = chkLogUpdate.Checked;
			_settings.LogDelete = chkLogDelete.Checked;
			_settings.LogCheck = chkLogCheck.Checked;
			// Saving happens before DialogResult is set, so the form closes only after the write.
			_settings.Save();
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
		}
	}
}
