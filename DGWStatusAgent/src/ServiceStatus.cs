/*
 * Holds a service's type, current state, accepted controls, exit codes, checkpoint and wait hint
 * as one value.
 */
using System;

namespace DGWStatusAgent
{
    public struct ServiceStatus
    {
        public UInt32 dwServiceType;
        public ServiceState dwCurrentState;
        public Int64 dwControlsAccepted;
        public Int64 dwWin32ExitCode;
        public Int64 dwServiceSpecificExitCode;
        public Int64 dwCheckPoint;
        public Int64 dwWaitHint;
    }
}
