// Stand-in for licenseServer24Container.exe, the real licence server, which can't be had here.
// Written from its one caller, ServiceRun.OnStart: takes "<licence file>" -p <port> -run,
// names what it was given, refuses every licence request, and runs until it is killed.
using System;
using System.Threading;

namespace LicenseServer
{
	static class Program
	{
		static void Main(string[] args)
		{
			// args[2] is the port because the caller passes the licence file, then -p, then the
			// port.
			Console.WriteLine("License server stand-in: license file {0}, port {1}", args[0], args[2]);
			Console.Error.WriteLine("License server stand-in refuses every license request");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
