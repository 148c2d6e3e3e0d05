namespace DGWStatusAgent
{
    public enum GWType
    {
        /// <summary>
        /// Zero means no gateway role was set.
        /// </summary>
        Invalid = 0x00000000,
        /// DGW Primary
        PrimaryGW = 0x00000001,
        /// DGW Secondary
        SecondaryGW = 0x00000002
    }
}
