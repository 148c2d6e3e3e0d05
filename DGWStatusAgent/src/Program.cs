/*
 * Runs the agent either as a console process or under the Windows service controller, chosen by
 * Environment.UserInteractive. The console path polls ServiceRunning every five seconds until it
 * turns false. The service path returns when ServiceBase.Run returns, and an exception from either
 * path is logged as fatal.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using log4net;
using System.Threading;

namespace DGWStatusAgent
{
    static class Program
    {

        /// <summary>
        /// Static field initializers run in textual order, so this LogCfg is constructed before the
        /// logger below is requested.
        /// </summary>
        private static LogCfg logcfg = new LogCfg();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static void Main(string[] args)
        {

            try
            {
                if (Environment.UserInteractive)
                {
                    // for testing. Use log4net to perform logging 
                    // and print to screen.
                    LogCfg.setConsoleOut();
                    log.InfoFormat("Main: Starting Console Application {0}", args.Count());
                    DGWStatusAgent agent = new DGWStatusAgent();
                    agent.StartService(args);
                    // Without this loop Main would return right after StartService.
                    while (agent.ServiceRunning)
                    {
                        Thread.Sleep(5000);
                    }
                }
                else
                {
                    log.Info("Main: Starting Service");
                    // run as a service
                    ServiceBase[] ServicesToRun = new ServiceBase[] { new DGWStatusAgent() };
                    ServiceBase.Run(ServicesToRun);
                    
                }
            }
            catch (Exception ex)
            {
                log.Fatal("Main: Exception occurred {0}", ex);
            }
            log.Info("Main: Reached END!!!");
        }
    }
}
