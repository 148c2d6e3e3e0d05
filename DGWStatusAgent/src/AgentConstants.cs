/*
 * Constants shared across the agent: the registry location and value name of its logging level,
 * the service, display and named pipe names, default install, log and config folders, Windows
 * error codes, log level bytes and the message types sent over its pipe. The class holds only
 * constants and a nested enum, so it keeps no state and needs no call order.
 */
using System;

namespace DGWStatusAgent
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// This class contains general constants used on the GW Status Agent.
    /// </summary>
    public class AgentConstants
    {
        public const string LOCALMACHINEROOT = "HKEY_LOCAL_MACHINE";
        public const string KEYPATH = @"Software\Pritatro\GARLEVIK Network Interface Service Status Agent";

        public const string VALUENAME = "LoggingLevel";

        public const uint MAX_KEEP_ALIVES_MISSED = 3;

        public const string NETMASK = "255.0.0.0";

        /// <summary>
        /// These values match Windows system error codes.
        /// </summary>
        public const long NO_ERROR = 0;
        public const long ERROR_ACCESS_DENIED = 5;
        public const long ERROR_INVALID_PARAMETER = 87;
        public const long ERROR_OBJECT_ALREADY_EXISTS = 5010;
        public const long ERROR_NOT_FOUND = 1168;
        /// <summary>
        /// Masking a value with this keeps only its low 16 bits, so 0x80070005 becomes 5, which
        /// equals ERROR_ACCESS_DENIED.
        /// </summary>
        public const int SYSTEM_ERROR_CODE_MASK = 0xFFFF;
        public const Byte LOGLEVEL1 = 0x01;
        public const Byte LOGLEVEL2 = 0x02;
        public const Byte LOGLEVEL3 = 0x03;
        public const int LOGGING_LEVEL_UPDATE = 0x00000080;

        public const string GWSRVCNAME = "mtrbgwsvc";
        public const string AGENTSERVICENAME = "midarix";
        public const string AGENTDISPLAYNAME = "MNIS Status Agent"; 
        public const string DEFAULT_INSTALL_DIRECTORY = @"\Motorola\GARLEVIK Network Interface Service Status Agent\";
        public const string DEFAULT_LOG_OUTPUT_DIRECTORY = @"\Motorola\GARLEVIK Network Interface Service Status Agent\Logs\";
        public const string DEFAULT_CONFIG_DIRECTORY = @"\Motorola\GARLEVIK Network Interface Service Status Agent\Config\";
        public const string DEFAULT_SERVICE_DIRECTORY = @"\Motorola\GARLEVIK Network Interface Service Status Agent\";
        public const string NAMEDPIPE = "midarixpipe";
        public const int MAX_DATA_GW = 2;

        public const int STATUS_AGENT_SVC_CONTROLLER_CMD_TIMEOUT = 500;

        public enum PIPE_MESSAGE_TYPE
        {
            /// <summary>
            /// INVALID is 0, so a default or zeroed message type reads as invalid, and the other
            /// members count up from there as 1, 2 and 3.
            /// </summary>
            INVALID = 0,
            PING,
            GW_STATUS,
            ACTIVE_GW
        } ;
        
        public AgentConstants()
        {
        }
    }
}
