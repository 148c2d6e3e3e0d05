using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace SystemTrayController
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string CurrentProcess = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            // The search by name includes this process, so one match means no other instance is
            // running.
            var proceses = Process.GetProcessesByName(CurrentProcess);
            int allowableproceses;

            // Only allow one instance of the Monitor to run unless we are debugging in Visual Studio
            if (Debugger.IsAttached)
            {
                // With a debugger attached any number of instances may run.
                allowableproceses = proceses.Count();
            }
            else
            {
                allowableproceses = 1;
            }
            if (proceses.Count() == allowableproceses)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.Run(new AgentServiceControllerContext());
            }
        }
    }
}
