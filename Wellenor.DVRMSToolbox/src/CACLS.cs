/*
 * Runs as an installer after setup finishes: it writes registry values that point at a fixed
 * folder under Program Files, grants the Users group change rights on that folder's Settings
 * subfolder, then writes settings.grd into the install target and, if requested, grants the same
 * rights on the target. It reads the target directory and the permission flag from the installer
 * context parameters TD and CP. Two Application event log sources are registered through child
 * installers added in InitializeComponent. Each failing step is rethrown as InstallException,
 * which fails the install.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using Wellenor.Common;

namespace Wellenor.DVRMSToolbox
{
	[RunInstaller(true)]
	public class CACLS : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Both event log installers are added to Installers, so the base Installer runs them
		/// together with this one.
		/// </summary>
		private System.Diagnostics.EventLogInstaller eventLogInstaller1;
		private System.Diagnostics.EventLogInstaller eventLogInstaller2;
        private System.ComponentModel.Container components = null;

        public CACLS()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
		
		/// <summary>
		/// The steps run in a fixed order: registry values, Settings permissions, TD check,
		/// settings file, optional target permissions; TD is only checked after the first two steps
		/// have already run.
		/// </summary>
		protected override void OnAfterInstall(IDictionary savedState)
		{
			base.OnAfterInstall (savedState);
            // TD is expected to end with a separator character, because exactly one trailing
            // character is removed further down.
            string sInstallDir = Context.Parameters["TD"];
            string sChangePermissions = Context.Parameters["CP"];

			RegistryKey rKey = null;

			string sDGDir = Path.Combine(System.Environment.GetEnvironmentVariable("ProgramFiles"), "Dragon Global\\ShowAnalyzer");
			try
			{
                // Opened writable; if the key does not exist OpenSubKey returns null, SetValue
                // then throws, and the catch turns that into an InstallException.
                rKey = Registry.LocalMachine.OpenSubKey("Software\\Dragon Global\\ShowAnalyzer", true);
				rKey.SetValue("DLL", sDGDir);
				rKey.SetValue("Settings", Path.Combine(sDGDir, "Settings"));
				rKey.SetValue("Path", sDGDir);
			}
			catch(Exception exc)
			{
				throw new InstallException("Could not populate DG Reg.", exc);
			}
			finally
			{
				if (rKey != null)
					rKey.Close();
			}

			// Same Settings path that was just written to the registry.
			ChangePermissions(Path.Combine(sDGDir , "Settings"));

			// validate directory
            if (sInstallDir == null || sInstallDir == string.Empty)
				throw new InstallException("Target Directory not specified.");

			// strip off trailing \ character
			sInstallDir = sInstallDir.Substring(0, sInstallDir.Length - 1);

			// populate settings.grd
			try
			{
				// Example: TD "C:\App\" becomes "C:\App", giving Temp "C:\App\Temp", Templates
				// "C:\App\Templates" and the file "C:\App\settings.grd".
				Settings s = new Settings();
				s.TempDirectory = Path.Combine(sInstallDir, "Temp");
				s.TemplatesDirectory = Path.Combine (sInstallDir, "Templates");
				Settings.SerializeXml(Path.Combine(sInstallDir , "settings.grd"), s, false);
			}
			catch(Exception exc)
			{
				throw new InstallException("Could not populate settings.", exc);
			}

			// set permissions
			if (sChangePermissions == "1")
				ChangePermissions(sInstallDir);
		}

		/// <summary>
		/// Runs cacls against one folder and blocks until it exits; any failure to start the tool
		/// is rethrown as InstallException.
		/// </summary>
		private void ChangePermissions(string FolderName)
		{
			// decoded version of cmd.exe command:
			// cacls "%TARGETDIR%%TOOLSDIR%" /E /G USERS:C /T

			Process p = new Process();
			try
			{
				ProcessStartInfo si = new ProcessStartInfo("CACLS.EXE");
				// The path is quoted so folders with spaces work; /E edits the existing ACL rather
				// than replacing it, /G USERS:C grants change access, /T recurses into subfolders.
				si.Arguments = string.Format(@"""{0}"" /E /G USERS:C /T", FolderName);
				si.WindowStyle = ProcessWindowStyle.Hidden;
				si.CreateNoWindow = true;
				p.StartInfo = si;
				p.Start();
				// Waiting makes later install steps run after the ACL change; the exit code is not
				// inspected, so a cacls error does not stop the install.
				p.WaitForExit();
			}
			catch(Exception exc)
			{
				throw new InstallException("Error Setting Permissions.", exc);
			}
			finally
			{
				if (p != null)
					p.Close ();
			}
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.eventLogInstaller1 = new System.Diagnostics.EventLogInstaller();
            this.eventLogInstaller2 = new System.Diagnostics.EventLogInstaller();
            // 
            // eventLogInstaller1
            // 
            this.eventLogInstaller1.Log = "Application";
            this.eventLogInstaller1.Source = "CommercialSkipAddIn";
            // 
            // eventLogInstaller2
            // 
            this.eventLogInstaller2.Log = "Application";
            this.eventLogInstaller2.Source = "DVRMSToolbox";
            // 
            // CACLS
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.eventLogInstaller1,
            this.eventLogInstaller2});
		}
		#endregion
	}
}
