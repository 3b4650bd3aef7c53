/*
 * Checks before startup that the INI configuration exists and points at usable installation and
 * data directories, and creates the file from a template on first launch. CheckInstalled loops
 * until every check passes or the user gives up. A failed check sets problem and clears pass, and
 * the next turn of the loop shows a Yes/No box, may open the INI in Notepad, and then repeats all
 * checks from the file test. On a server system it also activates the license, sets up the
 * database connection and makes sure the database directory exists. The template values come from
 * one of three directory tables, chosen by build mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IOF = System.IO.File;
using IOD = System.IO.Directory;
using IOP = System.IO.Path;
using Res = Resources.Strings;

namespace Dradetor
  {
  public class FennozaUI:Fennoza
    {
    /// <summary>
    /// Template written on first launch. Placeholders {0} to {4} and {6} are filled by position
    /// from the chosen directory table, so each table must keep this order: installation folder,
    /// data folder, optional program folder, database folder, pipe-separated lookup list, and entry
    /// 6 for the database name.
    /// </summary>
    const string INIDATA 
      =  """
        [Flux]
        ;Flux installation directory
        Location={0}
        ;Flux data directory
        DataDir={1}

        [MetaCAM]
        ;MetaCAM installation directory 
        Location={2}
        Configured=1
        ;<Optional> Default nesting algorithm
        NestingAlgorithm=5

        [Database]
        ;Fennoza data directory 
        ;Important! Fennoza manages all the data of this directory. 
        DataDir={3}
        ;Database name.
        DBName={6}

        ;<Optional> SQL server path (For SQL express, use: DBServer=.\SQLEXPRESS)
        ;DBServer=(LocalDB)\MSSQLLocalDB

        [Options]
        ;Pipe(|) seperated list of directories which will be looked up for CSV parts.
        CADLookupDirs={4}
        ;Number of agents processing the automation tasks (should depend on number of system cores)
        ;Agents=2
        """;

    /// <summary>
    /// Blocks until the editor is closed, so the checks that follow in CheckInstalled run on the
    /// saved file.
    /// </summary>
    static void EditIni(string path)
      {
      var pname = Process.Start("notepad.exe",path);
      pname.Activate();
      pname.WaitForExit();
      }

    public static bool CheckInstalled()
      {
      string problem   = "";

      // Developer machines get DevDirs. Otherwise a demo licence selects DemoDirs (a null IsDemo
      // counts as false), and anything else gets DataDirs.
      string[] inidirs = BA.DeveloperMC ? DevDirs : BA.IsDemo.GetValueOrDefault() ? DemoDirs : DataDirs;
      // noset is true while the INI file does not exist; any failed check clears pass, so the next
      // turn of the loop reports it.
      bool pass=true, noset= true;

      string txtini = BA.IniPath;
      string inidir = IOP.GetDirectoryName(txtini);
      // Starts as No, so the first turn with a missing file only sets the first-launch text; that
      // branch then switches it to Yes and continues, and the second turn writes the template
      // without asking.
      var respond = MsgBox.EResult.No;

      var errors = new List<ESetupError>();

      bool server = BA.IsServerSystem();

      for(;;)
        {
        if (noset = ! txtini.IsFile())
          {
          if (respond == MsgBox.EResult.Yes)
            {
            string txt = INIDATA.Fmt(inidirs);

            IOF.WriteAllText(txtini, txt);
            pass = true;
            }
          else
            {
            problem = "This is the first time Fennoza is being launched.";
            pass = false;
            }
          }

        if (! pass)
          {
          // A missing file skips the prompt: the next turn writes the template and checks it.
          if (noset) {respond = MsgBox.EResult.Yes; continue;}

          problem += "\nPlease check and fix the initialization settings.";

          // Collected setup errors replace the general text, and in that case the INI is not
          // opened in the editor after Yes.
          if (errors.Count > 0)
            {
            problem = String.Join("\n",errors.Select(e => XLator.XL(e)));
            problem += "\nPlease fix the issue and press 'Yes'.";
            }

          problem += "\nDo you want to continue?";
          problem += "\n\n(Press 'Escape' key to exit.)";
          respond = MsgBox.Display(MsgBox.EStyle.YesNo, "Fennoza Setup", problem);

          if (respond == MsgBox.EResult.No) return  false;
          
          // After Yes, state is cleared and the checks restart from the file test.
          if (errors.Count == 0) EditIni(txtini);
          errors.Clear();
          problem = "";
          pass = true;
          }

        // Check Flux

        string floc = BA.Ini.SetSection("Flux").GetS("Location");
        // A missing executable skips every later check and brings up the prompt on the next turn.
        string flux = IOP.Combine(floc,"Flux.exe");
        if (! flux.IsFile()) {problem = "Flux is missing.";pass=false;}
      if (pass)
        {

    // Check the Data directory

        string data = BA.Ini.GetS("DataDir");
        if (! data.IsDir())
          {
          // A blank DataDir defaults to a Data folder beside the installation folder; for example
          // Location C:\App\Bin gives C:\App\Data. It is written to the INI only if that folder
          // exists.
          if (data.IsBlank()) data = IOP.Combine(IOP.GetDirectoryName(floc),"Data");
          if (data.IsDir()) BA.Ini.Set("DataDir",data);
          else
            {
            problem = "Invalid Flux 'DataDir' path";
            pass=false;
            }
          }

  // Check MetaCAM

        if (pass)
          {

  // Check MetaCAM file if configured

          var metacamloc= BA.Ini.SetSection("MetaCAM").GetS("Location");
          // For the optional program, a missing executable is only reported; it never clears pass.
          if (! metacamloc.IsBlank())
            {
            data = IOP.Combine(metacamloc,"MetaCAM.exe");
            if (! data.IsFile()) BA.Out(EOut.Problem,XLator.XL(Res.metacam_missing));
            }

            if (pass)
              {
              // Only a server system whose server is not running does the license, database and
              // directory checks.
              if (server && ! Net.Server.Running)
                {
                if (! Net.Server.CheckAndActivateLicense(false))
                  {
                  errors.Add(ESetupError.Initial_Payment_Required);
                  return false;
                  }

         // Connect to database or setup a user db if not configured

                if (BA.Ini.SetSection("Database").GetN("Configured", 0) == 0 || ! Net.Server.CheckDatabaseConnection())
                  {
                  // The database dialog runs when the section is not marked Configured or the
                  // connection test fails; cancelling it restarts the loop with the message below.
                  if (! DBConnectionDlg.Run())
                    {
                    pass = false;
                    problem = "Database settings are incomplete.";
                    continue;
                    }
                  }

                data = BA.Ini.SetSection("Database").GetS("DataDir");
                if (data.IsBlank())
                  {
                  problem = "Please provide a database location.";
                  pass = false;
                  continue;
                  }

                // Try to create the database directory
                if (! data.IsDir())
                  {
                  // Creation failures are ignored, and pass then depends only on whether the
                  // directory now exists.
                  try {IOD.CreateDirectory(data);} catch {}
                  pass = data.IsDir();
                  }

                if (! pass) continue;
                }

              // Cancelling the connection dialog ends setup with false.
              if (!PX.RunDialog(new ConnectionDlg()))
                return false;

              // A successful install is the only way out of the loop with true; otherwise errors
              // has been filled and is shown on the next turn.
              if (CheckAndInstall(errors)) break;

              // Settings reported as wrong are marked unconfigured and the engine is reset before
              // the retry; any failure of the reset is ignored.
              if (errors.Contains(ESetupError.Metacam_Settings_Wrong))
                {
                BA.Ini.SetSection("MetaCAM").Set("Configured", 0);
                try {ResetEngine();} catch {}
                }
              pass = false;
              }
            }
          }
        }

      return true;
      }

    // CAD - application directory under common application data
    static string CAD => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// Fixed developer paths, in the order the template placeholders expect.
    /// </summary>
    static string[] DevDirs => 
      ["u:\\bin"
      ,"x:\\data"
      ,"m:\\work\\metacam\\bin"
      ,"C:\\DradetorData\\DB"
      ,"W:\\DradetorData|W:\\DradetorData\\More\\3D|W:\\DradetorData\\More\\Flats"
      ,"p:\\Data"
      ,"DradetorDev"
      ];

    /// <summary>
    /// Demo layout: program folders under common application data, and sample parts relative to the
    /// executable.
    /// </summary>
    static string[] DemoDirs => 
      [Local("")
      ,IOP.Combine(CAD,"DrabeFen\\Flux")
      ,IOP.Combine(CAD,"DrabeFen\\Metacam")
      ,"C:\\DradetorData\\Demo"
      ,Local("..\\Samples\\Parts")
      ,IOP.Combine(CAD,"DrabeFen\\Fennoza")
      ,"DradetorDemo"
      ];

    /// <summary>
    /// Release layout, in the same order as DemoDirs but with other subfolders and another database
    /// name.
    /// </summary>
    static string[] DataDirs => 
      [Local("")
      ,IOP.Combine(CAD,"Lanmetec\\Flux")
      ,IOP.Combine(CAD,"Lanmetec\\Metacam")
      ,"C:\\DradetorData\\Data"
      ,Local("..\\Samples\\Parts")
      ,IOP.Combine(CAD,"Lanmetec\\Fennoza")
      ,"DradetorData"
      ];

    static string Local(string path)
      {
    // returns the path in the folder containing the executable

      return BA.GetLocalFile(path);
      }
    }
  }
