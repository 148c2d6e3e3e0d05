// Stand-in for the Windows Service Control Manager (System.ServiceProcess), used off Windows where
// Mono's ServiceController throws NotImplementedException and ServiceBase.Run needs a host. The
// service database is a folder: SCM_STANDIN_DIR, else "scm-standin" under the temp folder.
// <name>.service holds the command line that starts the service, <name>.state its status and
// <name>.control its pending requests, one a line ("stop" or a custom command number).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    internal static class ServiceDatabase
    {
        public static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("SCM_STANDIN_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Path.GetTempPath(), "scm-standin");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string PathOf(string name, string kind)
        {
            return Path.Combine(Folder, name + "." + kind);
        }

        public static bool Exists(string name)
        {
            return File.Exists(PathOf(name, "service")) || File.Exists(PathOf(name, "state"));
        }

        public static ServiceControllerStatus ReadStatus(string name)
        {
            string path = PathOf(name, "state");
            // A reader can meet the file between its truncation and its write; it reads again.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                if (!File.Exists(path))
                    return ServiceControllerStatus.Stopped;
                ServiceControllerStatus status;
                if (Enum.TryParse(File.ReadAllText(path).Trim(), out status))
                    return status;
                Thread.Sleep(10);
            }
            return ServiceControllerStatus.Stopped;
        }

        public static void WriteStatus(string name, ServiceControllerStatus status)
        {
            File.WriteAllText(PathOf(name, "state"), status.ToString());
        }

        public static void Request(string name, string request)
        {
            File.AppendAllText(PathOf(name, "control"), request + "\n");
        }

        public static string[] TakeRequests(string name)
        {
            string path = PathOf(name, "control");
            if (!File.Exists(path))
                return new string[0];
            string taken = path + "." + Process.GetCurrentProcess().Id;
            File.Move(path, taken);
            string[] requests = File.ReadAllLines(taken);
            File.Delete(taken);
            return requests;
        }
    }

    public class ServiceBase
    {
        public ServiceBase()
        {
            CanStop = true;
        }

        public string ServiceName { get; set; }

        public bool CanStop { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnCustomCommand(int command)
        {
        }

        /// <summary>
        /// Starts each service, then serves their control requests until all have stopped.
        /// </summary>
        public static void Run(ServiceBase[] services)
        {
            var running = new List<ServiceBase>();
            foreach (ServiceBase service in services)
            {
                ServiceDatabase.TakeRequests(service.ServiceName);
                ServiceDatabase.WriteStatus(service.ServiceName, ServiceControllerStatus.StartPending);
                // OnStart always gets an empty array here. On Windows it gets the parameters given
                // when the service was started.
                service.OnStart(new string[0]);
                ServiceDatabase.WriteStatus(service.ServiceName, ServiceControllerStatus.Running);
                running.Add(service);
            }
            while (running.Count > 0)
            {
                Thread.Sleep(100);
                foreach (ServiceBase service in running.ToArray())
                {
                    foreach (string request in ServiceDatabase.TakeRequests(service.ServiceName))
                    {
                        int command;
                        // A stop request for a service whose CanStop is false is dropped silently
                        // here. On Windows, ServiceController.Stop throws
                        // InvalidOperationException for such a service.
                        if (request == "stop" && service.CanStop)
                        {
                            ServiceDatabase.WriteStatus(service.ServiceName, ServiceControllerStatus.StopPending);
                            service.OnStop();
                            ServiceDatabase.WriteStatus(service.ServiceName, ServiceControllerStatus.Stopped);
                            running.Remove(service);
                            break;
                        }
                        if (int.TryParse(request, out command))
                        {
                            service.OnCustomCommand(command);
                        }
                    }
                }
            }
        }
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                CheckExists();
                return ServiceDatabase.ReadStatus(ServiceName);
            }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(ServiceDatabase.Folder)
                .Where(f => f.EndsWith(".service") || f.EndsWith(".state"))
                .Select(Path.GetFileNameWithoutExtension).Distinct()
                .Select(name => new ServiceController(name)).ToArray();
        }

        /// <summary>
        /// Runs the recorded command line through /bin/sh in the background.
        /// </summary>
        public void Start()
        {
            CheckExists();
            string commandFile = ServiceDatabase.PathOf(ServiceName, "service");
            if (!File.Exists(commandFile))
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": no command line is recorded.");
            ServiceDatabase.WriteStatus(ServiceName, ServiceControllerStatus.StartPending);
            var start = new ProcessStartInfo("/bin/sh", "\"" + commandFile + "\"") { UseShellExecute = false };
            // The current status is not checked, so a running service gets a second process. On
            // Windows, starting a running service throws InvalidOperationException.
            Process.Start(start);
        }

        public void Stop()
        {
            CheckExists();
            ServiceDatabase.Request(ServiceName, "stop");
        }

        public void ExecuteCommand(int command)
        {
            CheckExists();
            // Any number is queued and later passed to OnCustomCommand. On Windows only codes 128
            // to 255 are custom commands.
            ServiceDatabase.Request(ServiceName, command.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (watch.Elapsed > timeout)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Status is read from the database on every call, so there is nothing to refresh.
        /// </summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// Does nothing here, whereas the real Close releases the controller's handle to the
        /// service.
        /// </summary>
        public void Close()
        {
        }

        private void CheckExists()
        {
            if (!ServiceDatabase.Exists(ServiceName))
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
        }
    }
}
