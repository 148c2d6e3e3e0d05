/*
 * Primary and secondary gateway active/inactive codes 1 to 4; Invalid sits apart at 0xFF.
 */
namespace DGWStatusAgent
{
    public enum GWOperationStatusType
    {
        Invalid = 0x000000FF,
        PrimaryGWActive = 0x00000001,
        PrimaryGWInactive = 0x00000002,
        SecondaryGWActive = 0x00000003,
        SecondaryGWInactive = 0x00000004
    }
}
