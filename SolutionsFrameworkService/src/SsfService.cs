/*
 * Windows service host that starts and stops an embedded SsfWebserver from its start and stop
 * callbacks. The web server is created together with the service object, so plugin assemblies are
 * loaded during construction, before OnStart runs.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace SolutionsFrameworkService
{
    public class SsfService : ServiceBase
    {
        private IContainer components;
        private EventLog eventLog;
        private readonly SsfWebserver _webServer = new SsfWebserver();

        public SsfService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            _webServer.Start();
        }
        

        protected override void OnStop()
        {
            _webServer.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName is the name under which the service control manager knows this service.
        /// </summary>
        private void InitializeComponent()
        {
            eventLog = new EventLog();
            eventLog.BeginInit();
            eventLog.Log = "Application";
            eventLog.Source = "SsfService";
            ServiceName = "SsfService";
            eventLog.EndInit();
        }
    }
}
