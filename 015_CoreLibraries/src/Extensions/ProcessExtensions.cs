/*
 * Forcibly ends a process together with its child processes by running the Windows taskkill tool,
 * targeting either a process id or an image name. Each overload blocks until taskkill exits.
 */
using System;
using System.Diagnostics;

namespace CoreLibraries.Extensions
{
	public static class ProcessExtensions
	{
		public static bool TryKillProcessTree(this Process process)
		{
			if (process == null)
				return false;

			return TryKillProcessTree(process.Id);
		}

		public static bool TryKillProcessTree(int pid)
		{
			try
			{
				var p = new Process() {
					StartInfo = new ProcessStartInfo()
					{
						FileName = "taskkill",
						Arguments = $"/PID {pid} /F /T",
						CreateNoWindow = true,
						UseShellExecute = false
					}
				};

				p.Start();
				p.WaitForExit();

				// True only means taskkill started and exited; its exit code is not read, so a pid
				// that matches no process still returns true.
				return true;
			}
			catch { }

			return false;
		}

		public static bool TryKillProcessTree(string processName)
		{
			try
			{
				// Quotes are removed from the name so it stays a single quoted /IM argument; a
				// null name produces an empty quoted name.
				var p = new Process()
				{
					StartInfo = new ProcessStartInfo()
					{
						FileName = "taskkill",
						Arguments = "/IM \"" + processName?.Replace("\"", string.Empty) + "\" /F /T",
						CreateNoWindow = true,
						UseShellExecute = false
					}
				};

				p.Start();
				p.WaitForExit();

				return true;
			}
			catch { }

			return false;
		}
	}
}
