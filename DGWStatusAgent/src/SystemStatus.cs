/*
 * Whole-system up or down state and the delegate that announces changes.
 */
namespace DGWStatusAgent
{
    public delegate void SystemStatusUpdate(object sender, SystemStatus status);
    public enum SystemStatus
    {
        SystemUp = 1,
        SystemDown = 2,
    }
}
