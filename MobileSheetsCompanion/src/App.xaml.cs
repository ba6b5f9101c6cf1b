/*
 * Configures crash reporting as soon as the application object is constructed. At startup it scans
 * the command-line arguments for a "/u=<guid>" switch. When one is found, it launches the system
 * msiexec to remove that product, then shuts the application down.
 */
using HockeyApp;
using System;
using System.Windows;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            CrashHandler.Instance.Configure( this, AppDomain.CurrentDomain, "YOUR_HOCKEYAPP_APP_ID", "MobileSheetsCompanion", "Cynonix" );
        }

        private void Application_Startup( object sender, StartupEventArgs e )
        {
            for ( int i = 0; i != e.Args.Length; ++i )
            {
                // look for the uninstall arg
                if ( e.Args[i].Split(new char[]{ '=' })[0].ToLower() == "/u" )
                {
                    string guid = e.Args[i].Split( new char[]{ '=' } )[1];
                    Guid productCode;
                    if ( Guid.TryParse( guid, out productCode ) )
                    {
                        string sSysDir = Environment.GetFolderPath( Environment.SpecialFolder.System );
                        // Format "B" writes the GUID in braces with hyphens, and "/x" tells
                        // msiexec to uninstall the product with that code.
                        var startInfo = new System.Diagnostics.ProcessStartInfo( sSysDir + "\\msiexec.exe", "/x " + productCode.ToString( "B" ) );
                        System.Diagnostics.Process.Start( startInfo );
                    }
                    // Shutdown is called whether or not the GUID parsed, so any "/u" argument ends
                    // the application.
                    Current.Shutdown();
                }
            }
        }
    }
}
