// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), for builds off
// Windows, with the members that 005 InstHelper and 015 Tools.Common call. A service is declared by a
// file "<service name>.service" in the folder named by the environment variable DORRIVAN_SERVICES_DIR
// (default: "dorrivan-services" in the temp folder); its first line is the command that runs it.
// Start runs that command and keeps its process id in "<service name>.pid"; the service is Running
// while that process lives, Stopped otherwise.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7,
	}

	public class ServiceController : IDisposable
	{
		public const string FolderVariable = "DORRIVAN_SERVICES_DIR";

		private ServiceControllerStatus _status;

		public ServiceController(string name)
		{
			ServiceName = name;
			if (!File.Exists(DeclarationPath))
				throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
			Refresh();
		}

		public string ServiceName { get; }

		public ServiceControllerStatus Status { get { return _status; } }

		private static string Folder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable(FolderVariable);
				return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "dorrivan-services") : folder;
			}
		}

		private string DeclarationPath { get { return Path.Combine(Folder, ServiceName + ".service"); } }

		private string PidPath { get { return Path.Combine(Folder, ServiceName + ".pid"); } }

		public static ServiceController[] GetServices()
		{
			if (!Directory.Exists(Folder))
				return new ServiceController[0];
			return Directory.GetFiles(Folder, "*.service")
				.Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f))).ToArray();
		}

		public void Refresh()
		{
			_status = RunningProcess() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
		}

		public void Start()
		{
			if (RunningProcess() != null)
				throw new InvalidOperationException("Service " + ServiceName + " is already running.");
			string command = File.ReadLines(DeclarationPath).FirstOrDefault(l => l.Trim().Length > 0);
			if (command == null)
				throw new InvalidOperationException("Service " + ServiceName + " has no command.");
			var startInfo = new ProcessStartInfo("/bin/sh", "-c \"exec " + command.Trim().Replace("\"", "\\\"") + "\"") { UseShellExecute = false };
			using (Process process = Process.Start(startInfo))
			{
				File.WriteAllText(PidPath, process.Id.ToString());
			}
		}

		public void Stop()
		{
			Process process = RunningProcess();
			if (process == null)
				throw new InvalidOperationException("Service " + ServiceName + " is not running.");
			process.Kill();
			process.WaitForExit(10000);
			File.Delete(PidPath);
		}

		private Process RunningProcess()
		{
			int pid;
			if (!File.Exists(PidPath) || !int.TryParse(File.ReadAllText(PidPath).Trim(), out pid))
				return null;
			try
			{
				Process process = Process.GetProcessById(pid);
				return process.HasExited ? null : process;
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		public void Dispose() { }
	}
}
