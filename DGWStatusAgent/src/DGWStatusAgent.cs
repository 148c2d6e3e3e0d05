/*
 * A Windows service shell: OnStart creates an AgentService named after the service and starts it,
 * OnStop disposes it, and the logging-level custom command is passed on to it while other command
 * numbers are ignored. ServiceRunning reads a volatile flag, so a thread other than the one that
 * started or stopped the service sees the latest value.
 */
using System.ServiceProcess;

namespace DGWStatusAgent
{
    /// <summary>
    /// The Windows service: hands the Service Control Manager's start, stop and custom commands to
    /// AgentService.
    /// </summary>
    public class DGWStatusAgent : ServiceBase
    {
        private AgentService _agentService;
        private volatile bool _serviceRunning;

        public DGWStatusAgent()
        {
            ServiceName = AgentConstants.AGENTSERVICENAME;
        }

        public bool ServiceRunning
        {
            get { return _serviceRunning; }
        }

        public void StartService(string[] args)
        {
            _agentService = new AgentService(ServiceName);
            _agentService.Start();
            // Set only after Start returns, so a Start that throws leaves ServiceRunning false.
            _serviceRunning = true;
        }

        protected override void OnStart(string[] args)
        {
            StartService(args);
        }

        protected override void OnStop()
        {
            // Dispose runs AgentService.HandleShutdown.
            _agentService.Dispose();
            _serviceRunning = false;
        }

        protected override void OnCustomCommand(int command)
        {
            if (command == AgentConstants.LOGGING_LEVEL_UPDATE)
            {
                _agentService.UpdateLogLevel(this);
            }
        }
    }
}
