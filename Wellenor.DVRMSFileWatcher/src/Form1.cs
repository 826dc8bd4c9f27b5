/*
 * Runs a tray-only Windows Forms application that keeps a single FileProcess running in the
 * background. Main takes a named mutex and returns at once if another instance already holds it;
 * otherwise it runs Form1, which hides itself when minimized and is reached through the tray
 * icon's menu. On load the form opens the Configure dialog when the saved settings lack a valid
 * output or process directory, then starts the FileProcess. Accepting the dialog later calls
 * Refresh on it, and closing the form stops it. The menu can also open the log in Notepad or
 * delete it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using Wellenor.Common.DVRMSFileWatcher;

namespace Wellenor.DVRMSFileWatcher
{
    public class Form1 : System.Windows.Forms.Form
    {
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.MenuItem miExit;
		private System.Windows.Forms.MenuItem miShowLog;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MenuItem miConfigure;
        private System.Windows.Forms.MenuItem miClearLog;
		/// <summary>
		/// Created once in the constructor and shared by every menu handler and the load and close
		/// handlers.
		/// </summary>
		FileProcess fp = null;

        public Form1()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
			fp = new FileProcess();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
                // Mono's NotifyIcon(IContainer) does not join the container: without this its
                // finalizer removes the tray icon after the display is gone, and the exit fails.
                notifyIcon1.Dispose();
            }
            base.Dispose( disposing );
        }

		#region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.miShowLog = new System.Windows.Forms.MenuItem();
			this.miConfigure = new System.Windows.Forms.MenuItem();
			this.miExit = new System.Windows.Forms.MenuItem();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.miClearLog = new System.Windows.Forms.MenuItem();
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.miShowLog,
																						 this.miClearLog,
																						 this.miConfigure,
																						 this.miExit});
			// 
			// miShowLog
			// 
			this.miShowLog.Index = 0;
			this.miShowLog.Text = "Show Log";
			this.miShowLog.Click += new System.EventHandler(this.miShowLog_Click);
			// 
			// miConfigure
			// 
			this.miConfigure.Index = 2;
			this.miConfigure.Text = "Configure";
			this.miConfigure.Click += new System.EventHandler(this.miConfigure_Click);
			// 
			// miExit
			// 
			this.miExit.DefaultItem = true;
			this.miExit.Index = 3;
			this.miExit.Text = "Exit";
			this.miExit.Click += new System.EventHandler(this.miExit_Click);
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenu = this.contextMenu1;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "DVRMSFileWatcher";
			this.notifyIcon1.Visible = true;
			// 
			// miClearLog
			// 
			this.miClearLog.Index = 1;
			this.miClearLog.Text = "Clear Log";
			this.miClearLog.Click += new System.EventHandler(this.miClearLog_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(384, 134);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.Text = "Configure";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.Load += new System.EventHandler(this.Form1_Load);

		}
		#endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main() 
        {
			string AppName = "DVRMSFileWatcher";
			bool firstInstance;
			// When the named mutex already exists, firstInstance comes back false and this process
			// exits without showing anything; the finally block closes the handle on both paths.
			Mutex mtx = new Mutex(true, AppName, out firstInstance);
			try
			{
				if (!firstInstance)
				{
					return;
				}
				Application.Run(new Form1());
			}
			finally
			{
				mtx.Close();
			}
        }

		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (fp != null)
			{
				fp.Stop();
			}
		}

		protected override void OnResize(EventArgs e)
		{
			// The form starts minimized with ShowInTaskbar off, so hiding it here leaves only the
			// tray icon visible.
			if(WindowState == FormWindowState.Minimized)
			{
				this.Hide();
			}
			base.OnResize (e);
		}

		private void miShowLog_Click(object sender, System.EventArgs e)
		{
			Wellenor.Common.BaseAction.ShellEx("NOTEPAD.EXE", fp.LogFile);
		}

		private void miExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

        private void miConfigure_Click(object sender, System.EventArgs e)
        {
            this.Configure();
        }

		private void Form1_Load(object sender, System.EventArgs e)
		{
            try
            {
                FWSettings settings = FWSettings.Load();
                // ShowDialog is modal, so fp.Start only runs after the dialog closes, and it runs
                // whether or not the user accepted the dialog.
                if (settings.OutputDir == null || !System.IO.Directory.Exists(settings.OutputDir)
                    || !System.IO.Directory.Exists(settings.ProcessDir))
                {
                    this.Configure();
                }
                fp.Start();
            }
            catch (Exception ex)
            {
                // Any exception from loading, the dialog or Start is shown to the user, and the
                // form closes, which also ends Application.Run.
                MessageBox.Show(ex.Message);
                this.Close();
            }
		}

        private void Configure()
        {
            Configure dlg = new Configure();
            // Only OK triggers Refresh; cancelling leaves the running FileProcess unchanged.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                fp.Refresh();
            }
        }

        private void miClearLog_Click(object sender, System.EventArgs e)
        {
            if (System.IO.File.Exists(fp.LogFile))
            {
                System.IO.File.Delete(fp.LogFile);
            }
        }

    }
}
