/*
 * Windows service that opens a log file named by its start time on start. It seeds default
 * LicenseFile and Port values, merges them with the INI file and writes the result back. It then
 * launches the license server executable with those values and copies its output into the log. A
 * missing file, a port that is not positive, or any exception stops the service instead. On stop,
 * it kills the child process and closes the log.
 */
using System.ServiceProcess;

namespace ServiceRunner
{
	public partial class ServiceRun : ServiceBase
	{
		#region Member Variables
		/// <summary>
		/// Base directory of the service, used to locate the logs, INI, executable and license file
		/// instead of the current directory.
		/// </summary>
		private string _appPath;
		private System.Diagnostics.Process _proc;
		#endregion
		#region Service Startup / Shutdown
		private Logger _logger;
		public ServiceRun()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				_appPath = System.AppDomain.CurrentDomain.BaseDirectory;

				System.IO.Directory.CreateDirectory(System.IO.Path.Combine(_appPath, "Logs" ));
				_logger = new Logger(System.IO.Path.Combine(_appPath, "Logs", "SCLS-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log"));
				_logger.Log("Initializing Service");

				// The defaults are set before LoadINI, so values from the file replace them. The
				// following save writes all keys back, which fills a missing or partial INI with
				// the defaults and their comments.
				INIManager.Instance.AddCommentedValue("LicenseFile", System.IO.Path.Combine(_appPath, "license.sumodyn"), "Full path to server's license file");
				INIManager.Instance.AddCommentedValue("Port", "9001", "Port of the license server");


				// Load Configuration


				INIManager.Instance.LoadINI(System.IO.Path.Combine(_appPath, Settings.INI));
				INIManager.Instance.SaveINI(System.IO.Path.Combine(_appPath, Settings.INI));

				// Prepare program startup
				System.Diagnostics.ProcessStartInfo pInfo = new System.Diagnostics.ProcessStartInfo();
				pInfo.FileName = System.IO.Path.Combine(_appPath, Settings.Exe);

				// GetInteger gives 0 for a missing or unparseable value, so text such as "abc"
				// also fails this check.
				int port = INIManager.Instance.GetInteger("Port");
				if (port <= 0)
				{
					_logger.Log("{0} is not a valid port!", INIManager.Instance["Port"]);
					Stop();
					return;
				}

				string licenseFile = INIManager.Instance["LicenseFile"];

				_logger.Log("Checking Integrity: {0}", pInfo.FileName);
				if (System.IO.File.Exists(pInfo.FileName) == true)
				{
					_logger.Log("OK");
				}
				else
				{
					_logger.Log("Missing!");
					Stop(); // Executable is missing
					return;
				}

				_logger.Log("Checking Integrity: {0}", licenseFile);
				if (System.IO.File.Exists(licenseFile) == true)
				{
					_logger.Log("OK");
				}
				else
				{
					_logger.Log("Missing!");
					Stop(); // License file is missing
					return;
				}

				// Assemble Arguments
				pInfo.Arguments = string.Format("\"{0}\" -p {1} -run", licenseFile, port);
				// Redirecting output needs UseShellExecute off. With the default port, the
				// arguments read "<license path>" -p 9001 -run.
				pInfo.UseShellExecute = false;
				pInfo.RedirectStandardError = true;
				pInfo.RedirectStandardOutput = true;
				pInfo.WorkingDirectory = _appPath;

				_logger.Log("Starting License Server");

				// Start License Server
				_proc = new System.Diagnostics.Process();
				_proc.StartInfo = pInfo;
				// Without this, the Exited handler is not raised.
				_proc.EnableRaisingEvents = true;
				_proc.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(_proc_OutputDataReceived);
				_proc.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(_proc_ErrorDataReceived);
				_proc.Exited += new System.EventHandler(_proc_Exited);
				_proc.Start();
				// The output handlers run on other threads, which is why Logger serializes writes.
				_proc.BeginOutputReadLine();
				_proc.BeginErrorReadLine();
			}
			catch(System.Exception e)
			{
				if (_logger != null)
					_logger.Log("Exception: {0} {1}", e.Message, e.StackTrace);
				base.Stop();
			}
		}

		private void _proc_Exited(object sender, System.EventArgs e)
		{
			_logger.Log("License Server exited.");
		}

		private void _proc_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
		{
			_logger.Log("ERROR: {0}", e.Data);
		}

		private void _proc_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
		{
			_logger.Log("{0}", e.Data);
		}

		protected override void OnStop()
		{
			try
			{
				// Gracefully terminate
				_logger.Log("Stopping SCLS");
				if (_proc != null)
				{
					// Kill ends the child at once. Clearing _proc makes a second stop log that the
					// server was already gone.
					_proc.Kill();
					_proc = null;
				}
				else
				{
					_logger.Log("License Server was already gone");
				}
			}
			catch (System.Exception e)
			{
				_logger.Log("Exception: {0} {1}", e.Message, e.StackTrace);
			}

			try
			{
				_logger.Log("SCLS exited");
				// Output events that arrive later find no writer and are dropped by Log.
				_logger.Dispose();
			}
			catch { }
		}
		#endregion

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
