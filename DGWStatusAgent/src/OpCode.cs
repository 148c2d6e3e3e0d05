namespace DGWStatusAgent
{
    /// <summary>
    /// Opcode values match the 16-bit field on the wire; each request's response is request plus
    /// one.
    /// </summary>
    public enum OpCode
    {
    /// This value is never seen on the wire, but instead is the result in situations
    /// where the M-NIS message could not be named from the opcode in the message.
        Invalid = 0x0000,

        MNIS_CI_KEEP_ALIVE_REQ = 0x0082,
        MNIS_CI_KEEP_ALIVE_RES = 0x0083,
        MNIS_CI_DATA_SET_OPTION_REQ = 0x008A,
        MNIS_CI_DATA_SET_OPTION_RES = 0x008B,
        MNIS_CI_DATA_GW_STATUS_REQ = 0x008C,
        MNIS_CI_DATA_GW_STATUS_RES = 0x008D,
        MNIS_CI_DATA_GW_INFO_QUERY_REQ = 0x008E,
        MNIS_CI_DATA_GW_INFO_QUERY_RES = 0x008F,
        /// <summary>
        /// Discovery codes sit apart from the CI range, at 0xF0 and 0xF1.
        /// </summary>
        DATA_GW_DISCOVERY_REQ = 0x00F0,
        DATA_GW_DISCOVERY_RES = 0x00F1
    }
}
