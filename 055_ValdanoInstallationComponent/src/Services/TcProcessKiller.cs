/*
 * Terminates running processes found by name, either all of them or only the one with a given id.
 */
using System.Diagnostics;
using System.Linq;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Services
{
	internal class TcProcessKiller : TiProcessKiller
	{
		private readonly TiLogger logger;

		public TcProcessKiller(TiLogger logger)
		{
			this.logger = logger;
		}

		public void KillProcess(string name)
		{
			KillProcess(name, -1);
		}

		public void KillProcess(string name, int processId)
		{
			var processes = Process.GetProcessesByName(name);
			// An id of -1 matches every process with that name.
			foreach (var process in processes.Where(p => processId == -1 || p.Id == processId))
			{
				logger.Info("Kill process: {0} ({1})", name, process.Id);
				process.Kill();
			}
		}
	}
}
