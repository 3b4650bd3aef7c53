/*
 * Command-line entry that reads an LST file and a selector file, analyzes the LST contents with
 * that selector, converts the collected infos to JSON and tags them with a fresh "_uid". If an
 * analytics URI was given, it prints the full envelope and posts it, otherwise it prints only the
 * JSON. Options are parsed by Mono.Options into a struct, and the two positional arguments give
 * the file paths. Parse errors print the message and the help text, and later exceptions print
 * with their stack trace, so the process returns normally either way.
 */
using Lst;
using Mono.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace Valdano.DradaRio.Cut.Iris
{
    class Program
    {
        struct TsOptions
        {
            public string mLSTFile;
            public string mSelectorFile;
            public string mAnalyticsServerUri;
            public string mApplicationName;
            public string mApplicationVersion;
            public string mApplicationInstance;
            public string mFabServerHash;
        }

        /// <summary>
        /// Static so ShowHelp can reach it; it stays null until ParseCommandLine assigns it, and
        /// ShowHelp prints nothing in that case.
        /// </summary>
        static OptionSet PROGRAM_OPTION_SET;

        static void Main(string[] args)
        {
            TsOptions options;

            // Parse command line and get supplied options
            try
            {
                options = ParseCommandLine(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: {0}\n", ex.Message);
                ShowHelp();
                return;
            }

            try
            {
                // Read must run before File is passed to the analyzer; the text is decoded with
                // the platform's default encoding.
                Lst.Persistency.TcReader _LSTReader = new Lst.Persistency.TcReader(File.OpenRead(options.mLSTFile), System.Text.Encoding.Default);
                _LSTReader.Read();

                TcLstSelectorReader _SelectorReader = new TcLstSelectorReader();
                _SelectorReader.ReadFromFile(options.mSelectorFile);

                TcLstAnalyzer _LSTAnalyzer = new TcLstAnalyzer(_SelectorReader.Selector);
                _LSTAnalyzer.Analyze(_LSTReader.File);

                // Format json result
                JObject _JsonResult = Valdano.DradaRio.Cut.Iris.TcPlainValueWriter.ToJsonObject(_LSTAnalyzer.Infos);

                // Add unique identifier for this new dataset
                _JsonResult["_uid"] = Guid.NewGuid().ToString();

                // Send json if needed
                AnalyticsServer.TcAnalyticsServerConnection _AnalyticsServerConnection = CreateAnalyticsServerConnection(options);
                if (_AnalyticsServerConnection != null)
                {
                    // CompleteMessage adds fab_server to _JsonResult here, and Send sets the same
                    // key again to the same value.
                    Console.WriteLine(_AnalyticsServerConnection.CompleteMessage(_JsonResult, null));
                    _AnalyticsServerConnection.Send(_JsonResult, null);
                }
                else
                {
                    Console.WriteLine(_JsonResult);
                }
            }
            catch (Exception ex)
            {
            	// Failures are only printed, and Main still returns normally.
            	Console.WriteLine(ex.ToString());
            }
        }

        static TsOptions ParseCommandLine(string[] args)
        {
            // Parse arguments
            TsOptions _Options = new TsOptions();

            // The lambdas capture the local _Options variable, so their assignments reach the
            // struct returned below even though it is a value type. A trailing "=" makes the
            // option require a value. The help flag prints help, but parsing continues, so a
            // missing file argument then shows help a second time.
            PROGRAM_OPTION_SET = new OptionSet() {
                { "analyticsUri=",      "{URI} to the Analytics server.", 
                    v => _Options.mAnalyticsServerUri = v },
                { "applicationName=",   "{NAME} of the application sending the message to Analytics.",
                    v => _Options.mApplicationName = v },
                { "applicationVersion=", "{VERSION} of the application sending the message to Analytics.",
                    v => _Options.mApplicationVersion = v },
                { "applicationInstance=", "{INSTANCE_ID} of the application sending the message to Analytics.",
                    v => _Options.mApplicationInstance = v },
                { "fabServerHash=",      "{HASH} value of the corresponding Fab server (if any).",
                    v => _Options.mFabServerHash = v },
                { "h|?|help",    "Showing this screen.",
                    v => { if (v != null) { ShowHelp(); } }
                }
            };

            // Parse returns the arguments no option claimed; any beyond the first two are ignored.
            List<string> _Arguments = PROGRAM_OPTION_SET.Parse(args);


            // For example, "a.lst" alone gives a count of 1 and throws, and Main then prints the
            // error and the help text.
            if (_Arguments.Count < 2)
            {
                throw new ArgumentException("Missing program arguments: <LST file> <selector file>");
            }

            _Options.mLSTFile = _Arguments[0];
            _Options.mSelectorFile = _Arguments[1];

            return _Options;
        }

        static void ShowHelp()
        {
            if (PROGRAM_OPTION_SET != null)
            {
                Console.Error.WriteLine("Usage: [<OPTIONS>] <LST file> <selector file>");
                Console.Error.WriteLine("OPTIONS:");
                PROGRAM_OPTION_SET.WriteOptionDescriptions(Console.Error);
            }
        }

        static AnalyticsServer.TcAnalyticsServerConnection CreateAnalyticsServerConnection(TsOptions options)
        {
            AnalyticsServer.TcAnalyticsServerConnection _AnalyticsServerConnection = null;
            // Without a URI this returns null, and Main prints the JSON without sending it.
            if (!string.IsNullOrEmpty(options.mAnalyticsServerUri))
            {
                _AnalyticsServerConnection = new AnalyticsServer.TcAnalyticsServerConnection(options.mAnalyticsServerUri);
                // The name gates all three overrides. Giving only a name sets version and instance
                // to null, so the envelope carries null for both.
                if (!String.IsNullOrEmpty(options.mApplicationName))
                {
                    _AnalyticsServerConnection.ApplicationName = options.mApplicationName;
                    _AnalyticsServerConnection.ApplicationVersion = options.mApplicationVersion;
                    _AnalyticsServerConnection.ApplicationInstance = options.mApplicationInstance;
                }
                // Assigned even when null or empty; CompleteMessage adds fab_server only for a
                // non-empty hash.
                _AnalyticsServerConnection.FABServiceHostHash = options.mFabServerHash;
            }

            return _AnalyticsServerConnection;
        }
    }
}
