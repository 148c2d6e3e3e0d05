// Stand-in for the Windows Management Instrumentation service watcher (System.Management), used off
// Windows where Mono's System.Management throws NotImplementedException. A watcher polls the state
// of the service its query names in the service control manager stand-in (ServiceProcess.cs) and
// reports each change as an __InstanceModificationEvent of a Win32_Service.
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        /// <summary>
        /// eventClassName is dropped here. The real WqlEventQuery keeps it in EventClassName, while
        /// this watcher always reports modification events.
        /// </summary>
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            WithinInterval = withinInterval;
            Condition = condition;
        }

        public TimeSpan WithinInterval { get; private set; }
        public string Condition { get; private set; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException here, where the real indexer
            // throws ManagementException.
            get { return _properties[propertyName]; }
            set { _properties[propertyName] = value; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery _query;
        private Timer _timer;
        private string _lastState;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            // Only a TargetInstance.Name like '...' condition is understood, and the name is
            // compared exactly. WMI evaluates the whole WQL condition.
            string serviceName = Regex.Match(_query.Condition, @"TargetInstance\.Name\s+like\s+'([^']*)'").Groups[1].Value;
            _lastState = StateOf(serviceName);
            _timer = new Timer(_ => Poll(serviceName), null, _query.WithinInterval, _query.WithinInterval);
        }

        private void Poll(string serviceName)
        {
            string state = StateOf(serviceName);
            if (state == _lastState)
                return;
            _lastState = state;
            var service = new ManagementBaseObject();
            service["Name"] = serviceName;
            service["State"] = state;
            var modification = new ManagementBaseObject();
            modification["TargetInstance"] = service;
            EventArrived?.Invoke(this, new EventArrivedEventArgs(modification));
        }

        private static string StateOf(string serviceName)
        {
            switch (ServiceDatabase.ReadStatus(serviceName))
            {
                case ServiceControllerStatus.Running: return "Running";
                case ServiceControllerStatus.StartPending: return "Start Pending";
                case ServiceControllerStatus.StopPending: return "Stop Pending";
                case ServiceControllerStatus.ContinuePending: return "Continue Pending";
                case ServiceControllerStatus.PausePending: return "Pause Pending";
                case ServiceControllerStatus.Paused: return "Paused";
                default: return "Stopped";
            }
        }
    }
}
