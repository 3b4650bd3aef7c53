/*
 * Starts the WPF application and, once base startup has finished, passes the command-line
 * arguments to Program.Run.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using UI;

namespace PUpdate {
    public partial class
    App : System.Windows.Application {
        protected override void
        OnStartup(StartupEventArgs e){
            base.OnStartup(e);
            Program.Run(e.Args);
            }
        }
    }
