using System;
using System.Collections;
using System.Diagnostics;
using System.Configuration.Install;
using System.Security.Principal;
using System.ServiceProcess;
using System.Reflection;

namespace ServiceRunner
{
	static class Program
	{
		/// <summary>
		/// Die Haupteinstiegspunkt für die Anwendung
		/// </summary>
		static void Main(string[] args)
		{
			// If the service runs automatically, there are no arguments
			if (args.Length == 0)
			{
				// With no arguments the process was started by the service control manager.
				ServiceBase.Run(new ServiceBase[]{ new ServiceRun() });
				return;
			}

			// A non-admin run relaunches itself elevated, whatever the arguments. An admin run
			// with two or more arguments does nothing.
			if (IsAdmin() == false)
			{
				// Find out our file name, for we are about to restart our process
				ProcessStartInfo pInfo = new ProcessStartInfo();
				pInfo.UseShellExecute = true;
				pInfo.WorkingDirectory = Environment.CurrentDirectory;
				pInfo.FileName = Assembly.GetEntryAssembly().CodeBase;
				// re-assemble arguments
				foreach(string str in args)
				{
					// Each argument is re-quoted so paths with spaces survive. Embedded quotes are
					// not escaped.
					pInfo.Arguments += string.Format("\"{0}\" ", str);
				}

				// "runas" with UseShellExecute asks for elevation. The elevated copy does the
				// work, and this one returns without waiting. Declining the prompt makes
				// Process.Start throw.
				pInfo.Verb = "runas";

				// Fire new process
				try
				{
					Process.Start(pInfo);
				}
				catch
				{
					throw;
				}
			}
			else if (args.Length == 1)
			{
				// Configuration is installation or uninstallation
				switch (args[0])
				{
					case "-install":
					case "--install":
						InstallService();
						// The service must be installed before it can be started.
						StartService();
						break;
					case "-uninstall":
					case "--uninstall":
						// The service is stopped first so it is not removed while still running.
						StopService();
						UninstallService();
						break;
					default:
						// Any other single argument ends in an exception.
						throw new NotImplementedException();
				}
			}
		}

		/// <summary>
		/// Check if the program is run as administrator
		/// </summary>
		/// <returns></returns>
		private static bool IsAdmin()
		{
			using(WindowsIdentity identity = WindowsIdentity.GetCurrent())
			{
				WindowsPrincipal principal = new WindowsPrincipal(identity);
				return principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
		}

		/// <summary>
		/// Checks if the service is installed.
		/// </summary>
		/// <returns></returns>
		private static bool IsInstalled()
		{
			// ProjectInstaller is created only to get the service name from Settings.
			using(ProjectInstaller pi = new ProjectInstaller())
			using (ServiceController sc = new ServiceController(pi.serviceInstaller1.ServiceName))
			{
				try
				{
					// Status throws when no service has this name, and any exception is read as
					// not installed.
					ServiceControllerStatus stat = sc.Status;
				}
				catch
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Check if the service is already running.
		/// </summary>
		/// <returns></returns>
		private static bool IsRunning()
		{
			using(ProjectInstaller pi = new ProjectInstaller())
			using (ServiceController sc = new ServiceController(pi.serviceInstaller1.ServiceName))
			{
				if (IsInstalled() == false)
				{
					return false;
				}

				return sc.Status == ServiceControllerStatus.Running;
			}
		}

		private static AssemblyInstaller GetInstaller()
		{
			AssemblyInstaller inst = new AssemblyInstaller(typeof(ServiceRun).Assembly, null);
			inst.UseNewContext = true;
			return inst;
		}

		/// <summary>
		/// Installs this instance.
		/// </summary>
		/// <remarks>
		/// Source: https://stackoverflow.com/questions/1195478/how-to-make-a-net-windows-service-start-right-after-the-installation
		/// </remarks>
		private static void InstallService()
		{
			if (IsInstalled() == true)
			{
				// Already installed
				return;
			}

			try
			{
				using (AssemblyInstaller inst = GetInstaller())
				{
					var state = new Hashtable();
					try
					{
						// Commit runs only after Install succeeds. On failure, Rollback undoes
						// partial work with the same state. Its own errors are ignored so the
						// original exception propagates.
						inst.Install(state);
						inst.Commit(state);
					}
					catch
					{
						try
						{
							inst.Rollback(state);
						}
						catch { }
						throw;
					}
				}
			}
			catch
			{
				throw;
			}
		}
		/// <summary>
		/// Uninstalls this instance.
		/// </summary>
		/// <remarks>
		/// Source: https://stackoverflow.com/questions/1195478/how-to-make-a-net-windows-service-start-right-after-the-installation
		/// </remarks>
		private static void UninstallService()
		{
			if (IsInstalled() == false)
			{
				// Not installed
				return;
			}
			try
			{
				using (AssemblyInstaller inst = GetInstaller())
				{
					var state = new Hashtable();
					try
					{
						inst.Uninstall(state);
					}
					catch
					{
						throw;
					}
				}
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Starts the service.
		/// </summary>
		private static void StartService()
		{
			if (IsInstalled() == false)
			{
				return;
			}

			using (var pi = new ProjectInstaller())
			using (var controller = new ServiceController(pi.serviceInstaller1.ServiceName))
			{
				try
				{
					if (controller.Status != ServiceControllerStatus.Running)
					{
						controller.Start();
						// WaitForStatus throws a timeout exception if the service is not running
						// within 10 seconds.
						controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
					}
				}
				catch
				{
					throw;
				}
			}
		}
		/// <summary>
		/// Stops the service.
		/// </summary>
		private static void StopService()
		{
			if (IsInstalled() == false)
			{
				return;
			}

			using(ProjectInstaller pi = new ProjectInstaller())
			using (var controller = new ServiceController(pi.serviceInstaller1.ServiceName))
			{
				try
				{
					if (controller.Status != ServiceControllerStatus.Stopped)
					{
						controller.Stop();
						// Same 10-second limit as StartService, this time for reaching Stopped.
						controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
					}
				}
				catch
				{
					throw;
				}
			}
		}
	}
}
