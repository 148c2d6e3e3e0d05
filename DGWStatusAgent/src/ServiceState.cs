/*
 * Service lifecycle states 1 to 7, the same values Windows service control uses.
 */
namespace DGWStatusAgent
{
    public enum ServiceState
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4,
        SERVICE_CONTINUE_PENDING = 5,
        SERVICE_PAUSE_PENDING = 6,
        SERVICE_PAUSED = 7,
    }
}
