/*
 * Service installer whose constructor replaces the designer's placeholder names with the Settings
 * constants, so installs and Program's status lookups use the same service name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ServiceRunner
{
	[RunInstaller(true)]
	public partial class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			InitializeComponent();
			serviceInstaller1.Description = Settings.Description;
			serviceInstaller1.DisplayName = Settings.DisplayName;
			serviceInstaller1.ServiceName = Settings.ServiceName; 
		}
	}
}
