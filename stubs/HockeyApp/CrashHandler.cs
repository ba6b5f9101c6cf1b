// Stand-in for HockeyApp.CrashHandler, the client of the HockeyApp crash-report service, which no
// longer exists. It keeps what Configure is given; HandleCrashes has no service to send reports to.
using System;
using System.Windows;

namespace HockeyApp
{
    public class CrashHandler
    {
        private static readonly CrashHandler _instance = new CrashHandler();

        public static CrashHandler Instance
        {
            get { return _instance; }
        }

        public Application Application { get; private set; }
        public AppDomain Domain { get; private set; }
        public string AppId { get; private set; }
        public string PackageName { get; private set; }
        public string CompanyName { get; private set; }

        private CrashHandler()
        {
        }

        public void Configure(Application app, AppDomain domain, string appId, string packageName, string companyName)
        {
            Application = app;
            Domain = domain;
            AppId = appId;
            PackageName = packageName;
            CompanyName = companyName;
        }

        /// <summary>
        /// The crash-report service is gone: there is nothing to send stored reports to.
        /// </summary>
        public void HandleCrashes(bool sendAutomatically)
        {
        }
    }
}
