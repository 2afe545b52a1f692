using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace QBAutoNumber.Installer.CustomActions
{
	/// <summary>
	/// Installer hooks that, on commit, grant read access to the install folder and run the two
	/// installed executables, and on rollback or uninstall run the server executable with the
	/// uninstall switch. Each step catches its own exceptions, so a failure shows a message or
	/// trace line rather than stopping the install.
	/// </summary>
	[RunInstaller(true)]
	public class StartQBMsg : System.Configuration.Install.Installer
	{
		private IContainer components;

		/// <summary>
		/// Folder holding the installed executables. It stays empty until GetCustomActionData runs,
		/// which is why every override that launches a process calls that method first.
		/// </summary>
		private string _targetDir = "";

		public StartQBMsg()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Takes the folder from the "dir" parameter passed by the installer; when that is missing
		/// or empty, it falls back to the folder this assembly was loaded from. Exceptions are only
		/// traced and leave the previous value in place.
		/// </summary>
		private void GetCustomActionData()
		{
			try
			{
				if (!String.IsNullOrEmpty(Context.Parameters["dir"]))
				{
					_targetDir = Context.Parameters["dir"];
				}
				else
				{
					_targetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("GetCustomActionData() - " + e.Message);
			}
		}

		private void ShowName(string prefix)
		{
			string name = String.Format ("USER: {0}\\{1} on {2}", Environment.UserDomainName, Environment.UserName, Environment.MachineName);
			MessageBox.Show(prefix + " " + name, "QBAutoNumber");
		}

		/// <summary>
		/// Adds an inheritable Allow rule giving Authenticated Users read-and-execute on the target
		/// folder and everything created under it. The step is skipped when the folder is empty or
		/// does not exist, and failures are only traced.
		/// </summary>
		private void SetDirectorySecurity()
		{
			try
			{
				var dirPath = _targetDir;

				const InheritanceFlags inherits = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
				const PropagationFlags propagates = PropagationFlags.None;
				const AccessControlType acType = AccessControlType.Allow;

				var sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
				const FileSystemRights rights = FileSystemRights.ReadAndExecute;
				var rule = new FileSystemAccessRule(sid, rights, inherits, propagates, acType);

				if (!String.IsNullOrEmpty(dirPath) && Directory.Exists(dirPath))
				{
					var dirSecurity = Directory.GetAccessControl (dirPath);
					// The rule is merged into the ACL just read from disk and then written back,
					// so existing entries on the folder are kept.
					dirSecurity.AddAccessRule (rule);
					Directory.SetAccessControl (dirPath, dirSecurity);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("SetDirectorySecurity() - " + e.Message);
			}
		}

		public override void Install (IDictionary stateSaver)
		{
			base.Install (stateSaver);
		}
		
		/// <summary>
		/// Runs after base.Commit so the files are already in place. It resolves the folder, sets
		/// permissions and asks the user to open QuickBooks, then runs setup with -install and the
		/// server with -d. The message box blocks until it is dismissed, so neither process starts
		/// before the user confirms.
		/// </summary>
		public override void Commit(IDictionary savedState)
		{
			base.Commit(savedState);
			GetCustomActionData ();
			SetDirectorySecurity ();

			MessageBox.Show("Please start QuickBooks and login to your company file", "QBAutoNumber", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, 
				MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

			DoSetupAction ("-install");
			DoServerAction ("-d");
		}

		/// <summary>
		/// The folder is resolved again because _targetDir is not carried between installer calls;
		/// uninstall follows the same path.
		/// </summary>
		public override void Rollback(IDictionary savedState)
		{
			base.Rollback(savedState);
			GetCustomActionData ();
			DoServerAction ("-uninstall");
		}
		
		public override void Uninstall (IDictionary savedState)
		{
			base.Uninstall (savedState);
			GetCustomActionData ();
			DoServerAction ("-uninstall");
		}

		/// <summary>
		/// Starts QBAutoNumberSetup.exe from the target folder with the given arguments and waits
		/// for it to exit. A nonzero exit code is shown as eight hex digits, so exit code 5 appears
		/// as 0x00000005.
		/// </summary>
		private void DoSetupAction(string args)
		{
			try
			{
				var exe = _targetDir + "\\QBAutoNumberSetup.exe";

				var p = new Process ();
				p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
				p.StartInfo.FileName = exe;
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.Arguments = args;
				p.Start ();
				// Output is drained before WaitForExit so the child cannot stall on a full
				// redirected pipe.
				p.StandardOutput.ReadToEnd ();
				p.WaitForExit ();
				var result = p.ExitCode;
				p.Dispose ();
				if (result != 0)
				{
					MessageBox.Show("Setup returned: 0x" + result.ToString("X8"), "QBAutoNumber", MessageBoxButtons.OK, MessageBoxIcon.Error, 
						MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
				}

			}
			catch (Exception ex)
			{
				MessageBox.Show("Setup exception: " + ex.Message, "QBAutoNumber", MessageBoxButtons.OK, MessageBoxIcon.Warning, 
					MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
			}
		}

		/// <summary>
		/// Same launch-and-wait steps as DoSetupAction, but for QBAutoNumber.exe and with its own
		/// messages.
		/// </summary>
		private void DoServerAction(string args)
		{
			try
			{
				var exe = _targetDir + "\\QBAutoNumber.exe";

				var p = new Process ();
				p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
				p.StartInfo.FileName = exe;
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.Arguments = args;
				p.Start ();
				p.StandardOutput.ReadToEnd ();
				p.WaitForExit ();
				var result = p.ExitCode;
				p.Dispose ();
				if (result != 0)
				{
					MessageBox.Show("QBAutoNumber registration returned: 0x" + result.ToString("X8") + "\nQB Auto Number may have already been installed.", "QBAutoNumber", 
						MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
				}

			}
			catch (Exception ex)
			{
				MessageBox.Show("QBAutoNumber exception: " + ex.Message, "QBAutoNumber", MessageBoxButtons.OK, MessageBoxIcon.Warning, 
					MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
			}
		}

		/// <summary>
		/// Releases the container created by InitializeComponent only on an explicit dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			components = new Container();
		}
	}
}
