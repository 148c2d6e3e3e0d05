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
                // With a debugger attached, the count of one (this process) never equals 0, so
                // Main exits without showing the tray.
                allowableproceses = 0;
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
