/*
 * Link states and the delegates that report them; LinkStatusType tells a TCP link from a UDP one.
 */
namespace DGWStatusAgent
{
    public delegate void LinkEventHandler(object sender, LinkStatus status);

    public enum LinkStatus
    {
        Disconnected = 1,
        Connected = 2,
        LinkLost = 3
    }

    public enum LinkStatusType
    {
        TCP = 1,
        UDP = 2
    }

    public delegate void LinkStatusUpdate(LinkStatus status);
}
