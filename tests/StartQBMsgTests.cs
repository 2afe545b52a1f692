using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QBAutoNumber.Installer.CustomActions.Host;
using Xunit;

namespace QBAutoNumber.Installer.CustomActions.Tests
{
	/// <summary>
	/// Runs StartQBMsg through the host example in a temporary folder that holds the stand-ins of
	/// QBAutoNumberSetup.exe and QBAutoNumber.exe, closing each message box and keeping its text.
	/// </summary>
	public class StartQBMsgTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public StartQBMsgTests()
		{
			Directory.CreateDirectory(_dir);
			string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QBAutoNumber.exe");
			File.Copy(standIn, Path.Combine(_dir, "QBAutoNumber.exe"));
			File.Copy(standIn, Path.Combine(_dir, "QBAutoNumberSetup.exe"));
		}

		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

		private static List<string> Host(params string[] args)
		{
			var boxes = new List<string>();
			// This is a Windows Forms timer, so it ticks on the UI thread inside the message box's
			// own message loop. A box that is never closed would block Main.
			var timer = new Timer { Interval = 100 };
			timer.Tick += (sender, e) =>
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				{
					// The text is read by reflection from the open form's private msgbox_text
					// field. The form is then closed, which returns control to StartQBMsg.
					boxes.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
					form.Close();
				}
			};
			timer.Start();
			Assert.Equal(0, Program.Main(args));
			timer.Dispose();
			return boxes;
		}

		private string[] Log()
		{
			return File.ReadAllLines(Path.Combine(_dir, "stand-ins.log"));
		}

		[Fact]
		public void InstallAsksForQuickBooksThenRunsSetupAndRegistration()
		{
			Assert.Equal(new[] { "Please start QuickBooks and login to your company file" }, Host("install", _dir));
			// The setup program runs with -install first, and then the program itself runs with
			// -d.
			Assert.Equal(new[] { "QBAutoNumberSetup.exe -install", "QBAutoNumber.exe -d" }, Log());
		}

		[Fact]
		public void RollbackUnregisters()
		{
			Assert.Empty(Host("rollback", _dir));
			Assert.Equal(new[] { "QBAutoNumber.exe -uninstall" }, Log());
		}

		[Fact]
		public void UninstallUnregistersSoThatInstallRegistersAgain()
		{
			Host("install", _dir);
			Host("uninstall", _dir);
			Assert.Single(Host("install", _dir));
			// The install wrote two log lines, so the uninstall's line is the third, at index 2.
			Assert.Equal("QBAutoNumber.exe -uninstall", Log()[2]);
		}

		[Fact]
		public void SecondInstallReportsTheRegistrationsExitCode()
		{
			Host("install", _dir);
			List<string> boxes = Host("install", _dir);
			// Box 0 is the request to start QuickBooks. Box 1 reports the repeated registration's
			// exit code 1 as eight hex digits.
			Assert.StartsWith("QBAutoNumber registration returned: 0x00000001", boxes[1]);
		}

		[Fact]
		public void FolderWithoutTheProgramsReportsBothExceptions()
		{
			List<string> boxes = Host("install", Path.Combine(_dir, "missing"));
			// Neither program can start from the missing folder. Each failure is shown in its own
			// box, and Host still asserts that Main returns 0.
			Assert.StartsWith("Setup exception: ", boxes[1]);
			Assert.StartsWith("QBAutoNumber exception: ", boxes[2]);
		}

		[Fact]
		public void WithoutDirTheAssemblysOwnFolderIsUsed()
		{
			string assemblyDir = Path.GetDirectoryName(typeof(StartQBMsg).Assembly.Location);
			File.Copy(Path.Combine(_dir, "QBAutoNumber.exe"), Path.Combine(assemblyDir, "QBAutoNumber.exe"), true);
			string log = Path.Combine(assemblyDir, "stand-ins.log");
			// File.Delete does not throw for a missing file. Clearing the log leaves only this
			// run's line to compare.
			File.Delete(log);
			Host("rollback");
			Assert.Equal(new[] { "QBAutoNumber.exe -uninstall" }, File.ReadAllLines(log));
		}
	}
}
