/*
 * Runs the built FlexNetWrapper.exe from a fresh temporary folder under mono-service, then reads
 * its log file and scans /proc command lines to see what it did. Each test that starts the service
 * stops it in a finally block by sending SIGTERM. One test runs the program through mono with an
 * unknown argument. Another inspects the installer type by reflection.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ServiceRunner.Tests
{
	// Runs FlexNetWrapper.exe as the program is run: under mono-service, or as `mono FlexNetWrapper.exe <argument>`.
	public class ServiceTests
	{
		static readonly string _binPath = AppDomain.CurrentDomain.BaseDirectory;

		// A fresh folder holding the service, and, where asked, the licence server, a licence file and an SCLS.ini
		static string Folder(string ini, bool exe = true, bool license = true)
		{
			// A unique folder per run means Runs and Stop, which match on the folder path, see
			// only this test's processes.
			string dir = Path.Combine(Path.GetTempPath(), "FlexNetWrapper-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.Copy(Path.Combine(_binPath, "FlexNetWrapper.exe"), Path.Combine(dir, "FlexNetWrapper.exe"));
			if (exe)
				File.Copy(Path.Combine(_binPath, Settings.Exe), Path.Combine(dir, Settings.Exe));
			if (license)
				File.WriteAllText(Path.Combine(dir, "license.sumodyn"), "");
			if (ini != null)
				File.WriteAllText(Path.Combine(dir, Settings.INI), ini);
			return dir;
		}

		static Process Run(string file, string arguments, string dir)
		{
			ProcessStartInfo pInfo = new ProcessStartInfo(file, arguments);
			pInfo.WorkingDirectory = dir;
			pInfo.UseShellExecute = false;
			pInfo.RedirectStandardError = true;
			return Process.Start(pInfo);
		}

		// Waits, bounded in time, until the log in Logs/ holds every text, and returns it
		static string WaitLog(string dir, params string[] texts)
		{
			string log = "";
			// 300 rounds of 100 ms give about 30 seconds. The loop ends as soon as every text is
			// present.
			for (int i = 0; i < 300 && !texts.All(log.Contains); i++)
			{
				Thread.Sleep(100);
				string file = Directory.Exists(Path.Combine(dir, "Logs")) ? Directory.GetFiles(Path.Combine(dir, "Logs")).FirstOrDefault() : null;
				if (file != null)
				{
					// FileShare.ReadWrite lets the log be read while the service still has it open
					// for writing.
					using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
						log = reader.ReadToEnd();
				}
			}
			// Checked after the loop, so a timeout fails naming the text that never appeared.
			Assert.All(texts, text => Assert.Contains(text, log));
			return log;
		}

		// Whether a process runs from this folder: mono-service, or the licence server beside it
		static bool Runs(string dir)
		{
			return Directory.GetDirectories("/proc").Any(proc =>
			{
				// A process can exit between the listing and the read, so any read failure counts
				// as no match.
				try { return File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(dir); }
				catch (Exception) { return false; }
			});
		}

		// SIGTERM to the pid in mono-service's lock file, once more each second until nothing runs from the folder:
		// mono-service misses a SIGTERM that comes before it waits for signals
		static void Stop(string dir)
		{
			// At most 100 rounds of 100 ms. Because of i % 10, the signal goes out on rounds 0,
			// 10, 20 and so on, about once a second.
			for (int i = 0; i < 100 && Runs(dir); i++)
			{
				if (i % 10 == 0)
					Run("/bin/sh", "-c 'kill -TERM $(cat service.lock)'", dir).WaitForExit();
				Thread.Sleep(100);
			}
		}

		static string StartService(string dir)
		{
			// The test expects mono-service to exit with 0 while the service keeps running. Stop
			// later finds the service through this lock file.
			Process service = Run("mono-service", "-l:" + Path.Combine(dir, "service.lock") + " FlexNetWrapper.exe", dir);
			service.WaitForExit();
			Assert.Equal(0, service.ExitCode);
			return dir;
		}

		[Fact]
		public void ServiceStartsLicenseServerRelaysItAndKillsItOnStop()
		{
			// Only Port is given, with its own comment. The service is expected to keep that
			// comment and add LicenseFile with a full path when it rewrites SCLS.ini.
			string dir = StartService(Folder("Port = 9123 # test port\n"));
			string license = Path.Combine(dir, "license.sumodyn");
			try
			{
				// The licence server's error output is expected in the log with an ERROR: prefix.
				WaitLog(dir, "license file " + license + ", port 9123", "ERROR: License server stand-in refuses");
				string ini = File.ReadAllText(Path.Combine(dir, Settings.INI));
				Assert.Matches(@"LicenseFile *= " + license + @" *# Full path to server's license file", ini);
				Assert.Matches(@"Port *= 9123 *# test port", ini);
				Assert.True(Runs(Path.Combine(dir, Settings.Exe)));
			}
			finally
			{
				Stop(dir);
			}
			// Singleline lets .* span lines, so this checks the order: refusal, then stopping,
			// then exit.
			Assert.Matches(new Regex("refuses.*Stopping SCLS.*SCLS exited", RegexOptions.Singleline), WaitLog(dir, "SCLS exited"));
			Assert.False(Runs(dir));
		}

		// The killed licence server's output and exit events can still come after OnStop has disposed the log
		[Fact]
		public void LogDropsLinesThatComeAfterDispose()
		{
			string file = Path.GetTempFileName();
			Logger logger = new Logger(file);
			logger.Log("SCLS exited");
			logger.Dispose();
			logger.Log("License Server exited.");
			Assert.EndsWith("SCLS exited" + Environment.NewLine, File.ReadAllText(file));
		}

		[Fact]
		public void ServiceRefusesBadPortMissingLicenseFileAndMissingLicenseServer()
		{
			// Each folder has one fault, and missing[i] names the file absent from dirs[i]. The
			// null entry marks the bad-port case.
			string[] dirs = { Folder("Port = abc\n"), Folder(null, license: false), Folder(null, exe: false) };
			string[] missing = { null, "license.sumodyn", Settings.Exe };
			for (int i = 0; i < dirs.Length; i++)
			{
				StartService(dirs[i]);
				try
				{
					// Waits for the service to give up by itself. Stop still runs in case its
					// process lingers.
					string[] lines = WaitLog(dirs[i], "SCLS exited").Split('\n');
					if (missing[i] == null)
						Assert.Contains(lines, line => line.EndsWith("abc is not a valid port!"));
					else
					{
						int at = Array.FindIndex(lines, line => line.EndsWith("Checking Integrity: " + Path.Combine(dirs[i], missing[i])));
						// "Missing!" is expected on the line right after the integrity check of
						// that file.
						Assert.EndsWith("Missing!", lines[at + 1]);
					}
					Assert.DoesNotContain(lines, line => line.EndsWith("Starting License Server"));
				}
				finally
				{
					Stop(dirs[i]);
				}
			}
		}

		[Fact]
		public void InstallRunsProjectInstallerForAnAutomaticLocalSystemService()
		{
			Type installerType = Assert.Single(typeof(ServiceRun).Assembly.GetExportedTypes(), type =>
				typeof(Installer).IsAssignableFrom(type) && ((RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute))).RunInstaller);
			using (Installer installer = (Installer)Activator.CreateInstance(installerType))
			{
				ServiceInstaller service = Assert.Single(installer.Installers.OfType<ServiceInstaller>());
				Assert.Equal(Settings.ServiceName, service.ServiceName);
				Assert.Equal(Settings.DisplayName, service.DisplayName);
				Assert.Equal(Settings.Description, service.Description);
				Assert.Equal(ServiceStartMode.Automatic, service.StartType);
				Assert.Equal(ServiceAccount.LocalSystem, Assert.Single(installer.Installers.OfType<ServiceProcessInstaller>()).Account);
			}
		}

		[Fact]
		public void UnknownArgumentIsNotImplemented()
		{
			// Running the program through mono with an unrecognised argument is expected to end
			// with a non-zero exit code and a NotImplementedException on standard error.
			Process program = Run("mono", "FlexNetWrapper.exe --bogus", Folder(null));
			string error = program.StandardError.ReadToEnd();
			program.WaitForExit();
			Assert.NotEqual(0, program.ExitCode);
			Assert.Contains("NotImplementedException", error);
		}
	}
}
