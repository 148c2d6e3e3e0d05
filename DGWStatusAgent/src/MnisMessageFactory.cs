/*
 * Turns a received byte buffer into a typed MNIS message. The opcode byte picks which message
 * class to create, and that object then parses the full buffer itself. There are two entry points
 * for two framings: control-interface messages carry the opcode at offset 2, and gateway discovery
 * messages carry it at offset 0.
 */
using log4net;
using System.Reflection;

namespace DGWStatusAgent
{
    public static class MnisMessageFactory
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns null in three cases: length is under 3, the opcode at byte 2 has no case, or
        /// ParseFromWire rejects the buffer. Callers therefore need only a null check. Only length
        /// is checked, not data.Length, so the buffer must hold at least that many bytes.
        /// </summary>
        public static MnisMessage GetMnisMessage(byte[] data, ushort length)
        {
            MnisMessage retval = null;
            if (length >= 3)
            {
                OpCode opCode = (OpCode)data[2];
                log.DebugFormat("MnisMessage.GetMnisMessage: Opcode[{0}]", opCode);
                switch (opCode)
                {
                    case OpCode.MNIS_CI_KEEP_ALIVE_REQ:
                        retval = new KeepAliveRequestMessage();
                        break;
                    case OpCode.MNIS_CI_KEEP_ALIVE_RES:
                        retval = new KeepAliveResponseMessage();
                        break;
                    case OpCode.MNIS_CI_DATA_SET_OPTION_REQ:
                        retval = new SetOptionsRequestMessage();
                        break;
                    case OpCode.MNIS_CI_DATA_SET_OPTION_RES:
                        retval = new SetOptionsResponseMessage();
                        break;
                    case OpCode.MNIS_CI_DATA_GW_STATUS_REQ:
                        retval = new MnisCIDataGwStatusReq();
                        break;
                    case OpCode.MNIS_CI_DATA_GW_STATUS_RES:
                        retval = new MnisCIDataGwStatusRes();
                        break;
                    case OpCode.MNIS_CI_DATA_GW_INFO_QUERY_REQ:
                        retval = new GWInfoQueryRequestMessage();
                        break;
                    case OpCode.MNIS_CI_DATA_GW_INFO_QUERY_RES:
                        retval = new GWInfoQueryResponseMessage();
                        break;
                    // Unknown opcodes are logged at error level and leave retval null, which the
                    // final check turns into a null return.
                    default:
                        log.ErrorFormat("MnisMessage.GetMnisMessage:  Unhandled message[{0}]", opCode);
                        break;
                }
            }
            // The whole buffer, header included, is passed to ParseFromWire together with length.
            // A false return discards the half-built object.
            if (retval != null && retval.ParseFromWire(data, length))
                return retval;
            else return null;
        }

        /// <summary>
        /// Same contract as GetMnisMessage. Discovery messages carry the opcode in their first
        /// byte, so a single byte is enough to pick the type.
        /// </summary>
        public static MnisMessage GetMnisDiscMessage(byte[] data, ushort length)
        {
            MnisMessage retval = null;
            if (length >= 1)
            {
                OpCode opCode = (OpCode)data[0];
                switch (opCode)
                {
                    case OpCode.DATA_GW_DISCOVERY_REQ:
                        retval = new MnisDataGwDiscoveryReq();
                        break;
                    case OpCode.DATA_GW_DISCOVERY_RES:
                        retval = new MnisDataGwDiscoveryRes();
                        break;
                    default:
                        log.ErrorFormat("MnisMessage.GetMnisDiscMessage: Unhandled message[{0}]", opCode);
                        break;
                }
            }
            if (retval != null && retval.ParseFromWire(data, length))
                return retval;
            else return null;
        }
    }
}
