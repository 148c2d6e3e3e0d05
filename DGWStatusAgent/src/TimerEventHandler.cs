/*
 * Identifies which of three timers fired, passed with the elapsed event to TimerEventHandler
 * subscribers.
 */
namespace DGWStatusAgent
{
    public enum TimerID
    {
        KeepAliveTimer = 1,
        ReconnectionTimer = 2,
        BroadcastTimer = 3
    }
    public delegate void TimerEventHandler(object sender, object timerObj, System.Timers.ElapsedEventArgs e, TimerID timer);
}
