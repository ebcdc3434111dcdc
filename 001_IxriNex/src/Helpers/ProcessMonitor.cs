using System.Diagnostics;

namespace IxriNex.Helpers;

/// <summary>
/// Tells whether a process with one of the given names (without ".exe") runs on this machine.
/// </summary>
public class ProcessMonitor
{
	private readonly string[] processNames;

	public ProcessMonitor(string[] processNames)
	{
		this.processNames = processNames;
	}

	public bool IsAnyAppRunning()
	{
		foreach (string name in processNames)
		{
			Process[] processes = Process.GetProcessesByName(name);
			foreach (Process process in processes)
				process.Dispose();

			if (processes.Length > 0)
				return true;
		}

		return false;
	}
}
