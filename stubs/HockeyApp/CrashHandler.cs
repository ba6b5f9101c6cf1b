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

        private Application _app;
        private AppDomain _domain;
        private string _appId;
        private string _packageName;
        private string _companyName;

        private CrashHandler()
        {
        }

        public void Configure(Application app, AppDomain domain, string appId, string packageName, string companyName)
        {
            _app = app;
            _domain = domain;
            _appId = appId;
            _packageName = packageName;
            _companyName = companyName;
        }

        /// <summary>
        /// The crash-report service is gone: there is nothing to send stored reports to.
        /// </summary>
        public void HandleCrashes(bool sendAutomatically)
        {
        }
    }
}
