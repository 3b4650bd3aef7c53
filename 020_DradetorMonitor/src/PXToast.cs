/*
 * Shows Windows toast notifications for the monitor. The public Show caches a PNG of the running
 * executable's shell icon in a temp folder and passes it on. The private Show makes sure a Start
 * Menu shortcut carrying the app user model ID exists, builds toast XML with the image and two
 * text lines, and hands it to a notifier created for that same ID.
 */
using System;
using System.IO;
using System.Security;
using System.Text;

using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Dradetor.Monitor
{
    internal static class PXToast
    {
        private static readonly TmpDir Dir = TmpDir.New( "DradetorMonitor" );

        public static void Show( string title, string message )
        {
            // An empty title falls back to "Fennoza".
            if( title.IsBlank() )
                title = "Fennoza";

            // The icon is rendered once; later calls reuse the file as long as it exists.
            string png = Dir.Combine( "logo.png" );

            if( !png.IsFile() )
            {
                string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

                System.Windows.Media.Imaging.PngBitmapEncoder pngenc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                var img = new ShellItem( exe ).ShellIcon as System.Windows.Media.Imaging.BitmapSource;

                pngenc.Frames.Add( System.Windows.Media.Imaging.BitmapFrame.Create( img ) );

                // OpenWrite does not truncate, but it is only reached when the file is absent.
                using( FileStream fs = File.OpenWrite( png ) )
                {
                    pngenc.Save( fs );
                }
            }

            Show( title, message, png );
        }

        private static void Show( string title, string message, string imagefile )
        {
            CheckAndInstall();

            if( title.IsBlank() )
                title = "Fennoza";

            // A missing image goes back through the public Show, which renders the icon again
            // before retrying.
            if( !imagefile.IsFile() )
            {
                Show( title, message );
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append( "<?xml version=\"1.0\"?>" );
            sb.Append( "<toast><visual><binding template=\"ToastImageAndText02\">" );
            // SecurityElement.Escape turns XML-special characters into entities, so paths, titles
            // and messages cannot break the markup.
            sb.Append( $"<image id=\"1\" src=\"file:///{SecurityElement.Escape( imagefile )}\" alt=\"{SecurityElement.Escape( imagefile )}\"/>" );
            sb.Append( "<text id=\"1\">" + SecurityElement.Escape( title ) + "</text><text id=\"2\">" + SecurityElement.Escape( message ) + "</text></binding></visual></toast>" );

            XmlDocument xml = new XmlDocument();
            xml.LoadXml( sb.ToString() );

            ToastNotification toast = new ToastNotification( xml );

            ToastNotifier notifier = ToastNotificationManager.CreateToastNotifier( "Dradetor.Monitor" );

            // Under test the XML is still built and parsed, so bad markup still throws, but
            // nothing is displayed.
            if( BA.Testing )
                return;

            notifier.Show( toast );
        }

        /// <summary>
        /// Windows shows toasts from a desktop app only when a Start Menu shortcut carries its app
        /// user model ID; InstallShortcut is called whenever CheckShortcut returns false.
        /// </summary>
        public static void CheckAndInstall()
        {
            string aumid = "Dradetor.Monitor";  //must be the same as in ToastNotificationManager.CreateToastNotifier
            string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string shortcutName = "Fennoza Monitor.lnk";
            string shortcutPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.StartMenu ),
                                                "Programs", shortcutName );

            Shortcut sc = new Shortcut();

            if( !sc.CheckShortcut( shortcutPath, exePath, "", "Fennoza Monitor", "", ShortcutWindowState.Minimized, "", aumid,
                                   Guid.Empty ) )
            {
                sc.InstallShortcut( shortcutPath, exePath, "", "Fennoza Monitor", "", ShortcutWindowState.Minimized, "", aumid, Guid.Empty );
            }
        }
    }
}
