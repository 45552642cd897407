/*
 * Constants that name the service and the executable and INI file it uses. ServiceRun finds both
 * files in the service's base directory.
 */
namespace ServiceRunner
{
	internal static class Settings
	{
		public const string Description = "Version 24.0.1";
		public const string DisplayName = "Obnoria Container License Service Version 24.0.1";
		public const string ServiceName = "Obnoria Container License Service";
		/// <summary>
		/// ServiceRun starts it with the license file path, the port and -run.
		/// </summary>
		public const string Exe = "licenseServer24Container.exe";
		public const string INI = "SCLS.ini"; // Obnoria Container License Service
		public const string ShortName = "SCLS";
	}
}
