/*
 * Controls an external PMonitor process found by name: starts it when absent, kills it, and passes
 * credentials to it in the background.
 */
namespace Dradetor
{
	using System.Diagnostics;
  using Dradetor.Net;

	public class PMonitor
	{
    
    public static bool IsRunning
    {
      get => Process.GetProcessesByName("PMonitor").IsNotBlank();
    }
    
    public static void Start()
		{
      // Prevents starting a second copy.
      if (IsRunning)
        return;

      try
      {
        if (DB.UserName.IsNotBlank())
          Process.Start(BA.GetLocalFile("PMonitor.exe"));
      }
      catch
      {
        ;
      }
    }

		public static void Stop()
		{
      // Kills every process with that name, including ones Start did not launch.
      Process.GetProcessesByName("PMonitor").ForEach(x => x.Kill());
    }
    
    
    public static void StartService<TSvcImp>() where TSvcImp : IMonitor, new()
    {
      Monitor.Start<TSvcImp>();
    }
    
    public static void Login(string user, string password)
    {
      if (IsRunning)
      {
        PX.BgrdUIExec(() =>
        {
          try
          {
            using var monitor = Monitor.Get();
            // A null from Monitor.Get sends nothing; the object is disposed after the block.
            monitor?.Login(user, password);
          }
          catch
          {
            ;
          }
        });
      }
    }
	}
}
