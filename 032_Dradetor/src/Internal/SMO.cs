/*
 * Lists the SQL Server instances a user could connect to, and prepares a SQL login on a chosen
 * server. The two network enumerations run a blocking discovery call on a task-factory task and
 * keep only rows that name an instance. The LocalDB listing parses the output of the sqllocaldb
 * tool. All three return an empty list when cancellation is already requested. The account routine
 * works directly through SMO objects on the named server.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Dradetor.Internal;

internal class SMO
{
   /// <summary>
   /// Rows with a blank InstanceName, such as default instances, are skipped; ServerName HOST with
   /// InstanceName SQLEXPRESS becomes HOST\SQLEXPRESS. The token is checked only before the call
   /// and passed to StartNew, so a discovery already running is not interrupted.
   /// </summary>
   public static async Task<List<string>> EnumerateSQLInstances(CancellationToken CT)
   {
      var lst = new List<string>();

      if (CT.IsCancellationRequested)
      {
         return lst;
      }

      var dt = await Task.Factory.StartNew(SqlDataSourceEnumerator.Instance.GetDataSources, CT);

      if (dt != null && dt.Rows.Count > 0)
      {
         foreach (DataRow row in dt.Rows)
         {
            var instance = $"{row["InstanceName"]}";

            if (instance.NotBlank())
            {
               lst.Add($"{row["ServerName"]}\\{instance}");
            }
         }
      }

      return lst;
   }

   /// <summary>
   /// Enumerate the available SQL Server instances via SMO
   /// </summary>
   /// <param name="CT"></param>
   /// <returns></returns>
   public static async Task<List<string>> EnumerateSQLInstancesSMO(CancellationToken CT)
   {
      var lst = new List<string>();

      // Unlike the method above, any exception is swallowed and returns whatever was gathered. The
      // Name column is added unchanged for each row whose Instance column is non-blank.
      try
      {
         if (CT.IsCancellationRequested)
         {
            return lst;
         }

         var dt = await Task.Factory.StartNew(() => SmoApplication.EnumAvailableSqlServers(false), CT);

         if (dt != null && dt.Rows.Count > 0)
         {
            foreach (System.Data.DataRow row in dt.Rows)
            {
               if ($"{row["Instance"]}".NotBlank())
               {
                  lst.Add($"{row["Name"]}");
               }
            }
            return lst;
         }
      }
      catch
      {
      }

      return lst;
   }

   /// <summary>
   /// Creates the named database first if the server has none by that name. If the server accepts
   /// only Windows logins, LoginMode is written as mixed and the service restarted; if the restart
   /// reports failure, the value is written back to integrated. An existing login only has its
   /// password reset and keeps its roles. A new login defaults to master, is enabled and is added
   /// to dbcreator and sysadmin. The result is the login name and password.
   /// </summary>
   public static (string,string) CreateFennozaAccount(string serverName, string databaseName)
   {
      var L = "praxisdbowner";
      var P = "<db-owner-password>";

      var server = new Server(serverName);

      var master = server.Databases[databaseName];
      if (master is null)
      {
         master = new Database(server, databaseName);
         master.Create();
      }

      if (master is not null)
      {
         if (server.LoginMode == ServerLoginMode.Integrated)
         {
            master.ExecuteNonQuery(@"EXEC xp_instance_regwrite 
               N'HKEY_LOCAL_MACHINE',
               N'Software\Microsoft\MSSQLServer\MSSQLServer',
               N'LoginMode',
               REG_DWORD,
               2;");                    // 2 is for Mixed, 1 for Integrated
            server.Refresh();

            if (!Dradetor.Net.Server.RestartSQLService(serverName))
            {
               master.ExecuteNonQuery(@"EXEC xp_instance_regwrite 
               N'HKEY_LOCAL_MACHINE',
               N'Software\Microsoft\MSSQLServer\MSSQLServer',
               N'LoginMode',
               REG_DWORD,
               1;");               // 2 is for Mixed, 1 for Integrated
               server.Refresh();
            }
         }
         
         var login = server.Logins[L];

         if (login is not null)
         {
            login.ChangePassword(P);
            return (L,P);
         }

         login = new Login(server, L)
         {
            DefaultDatabase = "master",
            LoginType = LoginType.SqlLogin
         };
         login.Create(P);
         login.Enable();

         login.AddToRole("dbcreator");
         login.AddToRole("sysadmin");

         return (L,P);
      }

      return ("","");
   }

   public static async Task<List<string>> GetLocalDBInstances(CancellationToken CT)
   {  
      var lst = new List<string>();

      if (CT.IsCancellationRequested)
      {
         return lst;
      }

      var proc = new ProcessStartInfo
      {
         UseShellExecute = false,
         RedirectStandardOutput = true,
         FileName = "cmd.exe",
         Arguments = "/C sqllocaldb.exe info",
         CreateNoWindow = true,
         WindowStyle = ProcessWindowStyle.Hidden
      };

      var p = Process.Start(proc);

      // Output is read to the end before WaitForExit, since waiting first could stall once the
      // tool fills the redirected pipe. A non-zero exit code or blank output gives an empty list.
      var txt = await p.StandardOutput.ReadToEndAsync() ?? "";
      p.WaitForExit();

      if (p.ExitCode != 0 || txt.IsBlank())
      {
         return lst;
      }

      var arr = txt.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

      foreach (var line in arr)
      {
         var instance = line.Trim();

         if (instance.NotBlank())
         {
            lst.Add($"(LocalDB)\\{instance}");
          }
      }

      return lst;
   }
}
