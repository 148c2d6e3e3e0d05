/*
 * Connected or disconnected state of a pipe, with its change-notification delegate.
 */
namespace DGWStatusAgent
{
    public delegate void PipeMessageHandler(object sender, PipeStatus status);
    public enum PipeStatus
    {
        Disconnected = 1,
        Connected = 2
    }

}
