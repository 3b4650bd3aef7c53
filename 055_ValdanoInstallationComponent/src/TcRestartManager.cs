/*
 * Wraps the Windows Restart Manager API to find and stop processes that hold files the
 * installation needs, and to restart them afterwards. StartManagerSession opens a session and
 * stores its handle in a field that RegisterFiles, GetProcessList, ShutDown and Restart all use,
 * so it must be called first; EndManagerSession takes the handle it returned. ShutDown and Restart
 * store the caller's progress action, which the native status callback reaches through
 * ReportPercentage. Failure to start a session throws, while failures in the other calls are only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Services;
using TiLogger = Valdano.Installation.Log.TiLogger;

namespace Valdano.Installation.Component
{
   public class TcRestartManager : TiRestartManager
   {
      private readonly TiLogger logger;
      /// <summary>
      /// Zero until StartManagerSession stores the native handle.
      /// </summary>
      private uint sessionHandle;
      const string RestartManager32DllName = "rstrtmgr.dll";
      const int ErrorSuccess = 0;
      /// <summary>
      /// Win32 ERROR_MORE_DATA, returned by RmGetList when the supplied array is too small.
      /// </summary>
      const int ErrorMoreData = 234;
      /// <summary>
      /// Maximum name lengths in characters; the struct fields add one for the terminating null to
      /// match the native fixed-size buffers.
      /// </summary>
      const int CCH_RM_MAX_APP_NAME = 255;
      const int CCH_RM_MAX_SVC_NAME = 63;

      /// <summary>
      /// Identifies a process by id plus start time, so a later process that reuses the id is not
      /// mistaken for it.
      /// </summary>
      struct RM_UNIQUE_PROCESS
      {
         public int dwProcessId;
         public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
      }

      enum RM_REBOOT_REASON
      {
         RmRebootReasonNone = 0,
         RmRebootReasonPermissionDenied = 1,
         RmRebootReasonSessionMismatch = 2,
         RmRebootReasonCriticalProcess = 4,
         RmRebootReasonCriticalService = 8,
         RmRebootReasonDetectedSelf = 16
      }

      /// <summary>
      /// Sequential Unicode layout matches the native process info record that RmGetList writes
      /// into the array.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      struct RM_PROCESS_INFO
      {
         public RM_UNIQUE_PROCESS Process;

         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
         public string strAppName;
         
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
         public string strServiceShortName;

         public RM_APP_TYPE ApplicationType;
         public uint AppStatus;

         public uint TSSessionId;

         [MarshalAs(UnmanagedType.Bool)]
         public bool bRestartable;
      }

      enum RM_APP_TYPE
      {
         RmUnknownApp = 0,
         RmMainWindow = 1,
         RmOtherWindow = 2,
         RmService = 3,
         RmExplorer = 4,
         RmConsole = 5,
         RmCritical = 1000
      }

      [Flags]
      enum RM_SHUTDOWN_TYPE : uint
      {
         RmForceShutdown = 0x1,
         RmShutdownOnlyRegistered = 0x10
      }

      /// <summary>
      /// Native progress callback receiving the percentage completed.
      /// </summary>
      delegate void RM_WRITE_STATUS_CALLBACK(uint nPercentComplete);

      [DllImport(RestartManager32DllName, CharSet = CharSet.Auto)]
      static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

      [DllImport(RestartManager32DllName)]
      static extern int RmEndSession(uint pSessionHandle);

      [DllImport(RestartManager32DllName, CharSet = CharSet.Auto)]
      static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
         uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

      [DllImport(RestartManager32DllName)]
      static extern int RmShutdown(uint pSessionHandle, RM_SHUTDOWN_TYPE lActionFlags, RM_WRITE_STATUS_CALLBACK fnStatus);

      [DllImport(RestartManager32DllName)]
      static extern int RmRestart(uint pSessionHandle, int dwRestartFlags, RM_WRITE_STATUS_CALLBACK fnStatus);

      [DllImport(RestartManager32DllName)]
      static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
                  [In][Out] RM_PROCESS_INFO[] rgAffectedApps, ref RM_REBOOT_REASON lpdwRebootReasons);

      [DllImport("kernel32.dll")]
      static extern bool GetProcessTimes(IntPtr hProcess, out System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime,
             out System.Runtime.InteropServices.ComTypes.FILETIME lpExitTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpKernelTime,
             out System.Runtime.InteropServices.ComTypes.FILETIME lpUserTime);

      /// <summary>
      /// Set by ShutDown or Restart before the native call so ReportPercentage forwards to that
      /// caller's action.
      /// </summary>
      private Action<uint> progressCallback;

      public TcRestartManager(TiLogger logger)
      {
         sessionHandle = 0;
         this.logger = logger;
      }

      public uint StartManagerSession()
      {
         // A fresh GUID serves as the session key and is logged to tie log lines to the session.
         string sessionKey = Guid.NewGuid().ToString();

         if (RmStartSession(out sessionHandle, 0, sessionKey) == ErrorSuccess)
         {
            logger.Debug("Restart Manager session created with ID {0}", sessionKey);
         }
         else
         {
            throw new Exception("Could not initialize Restart Manager session!");
         }

         return sessionHandle;
      }

      public void RegisterFiles(IEnumerable<string> files)
      {
         // Registers files only, with no applications or services; a failed registration is
         // logged, not thrown.
         if (RmRegisterResources(sessionHandle, (uint)files.ToList().Count, files.ToArray(), 0, null, 0, null) == 0)
         {
            logger.Debug("Successfully registered files in RestartManager");
         }
         else
         {
            logger.Warn("Files could not be registered in RestartManager");
         }
      }

      public void ShutDown(Action<uint> progressCallback)
      {
         this.progressCallback = progressCallback;
         // RmForceShutdown lets Restart Manager force applications to close.
         var result = RmShutdown(sessionHandle, RM_SHUTDOWN_TYPE.RmForceShutdown, ReportPercentage);
         if (result == 0)
         {
            logger.Debug("RestartManager sucessfully stopped all processes.");
         }
         else
         {
            logger.Warn("RestartManager could not stop all processes. Result {0}", result);
         }
      }

      public IEnumerable<Process> GetProcessList()
      {
         uint pnProcInfoNeeded;
         uint pnProcInfo = 0;
         RM_REBOOT_REASON rebootStatus = RM_REBOOT_REASON.RmRebootReasonNone;

         // The first call passes no array and a zero count to learn how many entries are needed;
         // only ErrorMoreData leads on, so when nothing holds the files, or a call fails, the
         // method returns null rather than an empty list.
         switch (RmGetList(sessionHandle, out pnProcInfoNeeded, ref pnProcInfo, null, ref rebootStatus))
         {
            case ErrorMoreData:
               RM_PROCESS_INFO[] processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
               pnProcInfo = pnProcInfoNeeded;

               // If more processes appeared between the calls the count no longer fits and this
               // falls to the default branch.
               switch (RmGetList(sessionHandle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref rebootStatus))
               {
                  case ErrorSuccess:
                     var processes = new List<Process>();
                     // pnProcInfo now holds how many entries the second call filled.
                     for (int i = 0; i < pnProcInfo; i++)
                     {
                        // A process that has exited since the list was taken makes GetProcessById
                        // throw ArgumentException and is skipped.
                        try
                        {
                           processes.Add(Process.GetProcessById(processInfo[i].Process.dwProcessId));
                        }

                        catch (ArgumentException)
                        {
                        }
                     }

                     return processes;

                  default:
                     logger.Debug("Could not list processes locking resource.");
                     break;
               }

               break;
         }

         return null;
      }

      private RM_UNIQUE_PROCESS[] GetProcesses(string name)
      {
         var processes = new List<RM_UNIQUE_PROCESS>();
         // Pairs each process of the given name with its creation time from GetProcessTimes, the
         // form RM_UNIQUE_PROCESS needs for registering applications.
         foreach (Process p in Process.GetProcessesByName(name))
         {
            RM_UNIQUE_PROCESS process = new RM_UNIQUE_PROCESS() { dwProcessId = p.Id};
            System.Runtime.InteropServices.ComTypes.FILETIME creationTime, exitTime, kernelTime, userTime;
            GetProcessTimes(p.Handle, out creationTime, out exitTime, out kernelTime, out userTime);
            process.ProcessStartTime = creationTime;
            processes.Add(process);
         }

         return processes.ToArray();
      }

      private void ReportPercentage(uint percent)
      {
         progressCallback(percent);
      }

      public void EndManagerSession(uint sessionHandle)
      {
         if (RmEndSession(sessionHandle) == ErrorSuccess)
         {
            logger.Debug("Restart Manager Session ended.");
            sessionHandle = 0;
         }
         else
         {
            logger.Warn("Restart Manager Session not correctly terminated!");
         }
      }
     
      public void Restart(Action<uint> progressCallback)
      {
         this.progressCallback = progressCallback;
         // RmRestart restarts the applications this session shut down, reporting progress through
         // ReportPercentage.
         var result = RmRestart(sessionHandle, 0, ReportPercentage);
         if (result == 0)
         {
            logger.Debug("RestartManager sucessfully restartet all processes.");
         }
         else
         {
            logger.Warn("RestartManager could not restart all processes. Result {0}", result);
         }

      }
   }
}
