/*
 * Command-line entry point that takes an input job file and an output path, opens the job's Header
 * section and hands both to ZALSAZOSafan to write the bend program; any other argument count
 * prints usage instead.
 */
using System;
using System.Threading;
using Local;

/// <summary>
/// Application entry point for ZALSAZO-Safan Translator
/// </summary>
/// 

namespace Flux.BendCode {
    class Coder {
        [STAThread]
        static void Main(string[] args) {
            // Invariant culture makes every later number parse and print with a period as decimal
            // separator, whatever the machine's locale.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            if(args.Length == 2) {
                ZALSAZOConverter converter = null;
                var ini = new IniFile(args[0],"Header");

                converter = new ZALSAZOSafan(ini,args[1]);

                converter.Convert();
            } else 
            {
                Console.WriteLine("ZALSAZO-Safan 1.0 : Converts ZALSAZO files to Safan bend code.");
                Console.WriteLine("Usage: zalsazo-safan input.zalsazo output.dat");
            }                
        }
    }
}
