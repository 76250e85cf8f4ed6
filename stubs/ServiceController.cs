// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController), which Mono
// does not implement: compiled into AttachDB only when not building on Windows. It lists the services named
// in the setting ADMINTOOL_SERVICES (separated by ';') as Running.
using System;

namespace System.ServiceProcess
{
	internal enum ServiceControllerStatus { Stopped = 1, Running = 4 }

	internal class ServiceController
	{
		public string ServiceName;
		public ServiceControllerStatus Status = ServiceControllerStatus.Running;

		public static ServiceController[] GetServices()
		{
			string[] names = (Environment.GetEnvironmentVariable("ADMINTOOL_SERVICES") ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			return Array.ConvertAll(names, name => new ServiceController { ServiceName = name });
		}

		public void Start()
		{
			Status = ServiceControllerStatus.Running;
		}

		/// <summary>
		/// Returns at once; the real one blocks until reached.
		/// </summary>
		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
		}
	}
}
