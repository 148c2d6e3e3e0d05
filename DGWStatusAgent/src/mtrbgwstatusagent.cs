/*
 * Defines message classes that build and parse byte buffers in two framings. Control-channel
 * messages carry a two-byte length at offset 0, a one-byte opcode at offset 2, then the payload.
 * Discovery messages carry the opcode at offset 0, then the payload. Each concrete constructor
 * sets its opcode and payload size, and the required buffer size is derived from these. A
 * subclass's ParseFromWire first calls the base size and opcode check, then reads fields at fixed
 * offsets; ConstructForSend first allocates a buffer with the header filled in, then writes the
 * same fields at the same offsets.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ServiceProcess;
namespace DGWStatusAgent
{
  /// <summary>
  /// Root of both message families, holding the opcode, the minimum length a received buffer must
  /// have and the buffer built for sending. Its own ParseFromWire and ConstructForSend return
  /// false, so only overriding subclasses accept or produce bytes.
  /// </summary>
  public class MnisMessage
  {
      /// <summary>
      /// Assigned by each concrete subclass constructor; AllocateSendBuffer refuses to build a
      /// buffer while it equals OpCode.Invalid.
      /// </summary>
      protected OpCode _thisClassOpcode;
      /// <summary>
      /// Total byte count, header included, that ParseFromWire demands and AllocateSendBuffer
      /// allocates; computed by AddRequiredMessageSize from the payload size.
      /// </summary>
      protected int _requiredMessageSize;
      /// <summary>
      /// Stored alongside the required size by AddRequiredMessageSize; every concrete constructor
      /// here passes false through the one-argument overload.
      /// </summary>
      protected bool _requiredMinSizeAllowLarger;
      /// <summary>
      /// Null until a ConstructForSend succeeds; each successful call replaces it with a new array.
      /// </summary>
      protected byte[] _wireBuffer;

      /// <summary>
      /// Width of the opcode field, added to the payload size in both framings' required-size sums
      /// and in the control-channel length field.
      /// </summary>
      protected int opcodeSize = 1;

    public MnisMessage()
    {
        
    }


    public OpCode OpCode
    {
      get { return _thisClassOpcode; }
    }

    /// <summary>
    /// Holds the buffer from the most recent successful ConstructForSend, or null before one.
    /// </summary>
    public byte[] WireBuffer
    {
        get { return _wireBuffer; }
    }

    /// <summary>
    /// A false result from any override means the buffer was too short or carried a different
    /// opcode; properties then keep whatever values they held before.
    /// </summary>
    public virtual bool ParseFromWire(byte[] buffer, int size)
    {
       return false;
    }

    public virtual bool ConstructForSend()
    {
       return false;
    }

    public override string ToString()
    {
       return String.Format("opCode={0}", OpCode);
    }
  }

// start of message class for MNIS_CI
public class MnisCtrlChnlMessage : MnisMessage
{
    /// <summary>
    /// Payload size in bytes, set by each constructor; ParseFromWire overwrites it with the length
    /// field read from the buffer, and AllocateSendBuffer writes it plus the opcode size as that
    /// field.
    /// </summary>
    protected ushort _messageSize;
    public MnisCtrlChnlMessage()
    {


    }

    /// <summary>
    /// Appends the stored size to the base opcode text; subclasses append their own fields in turn,
    /// so output reads from opcode outward.
    /// </summary>
    public override string ToString()
    {
        return String.Format("{0}, _messageSize={1}", base.ToString(), _messageSize);
    }

    /// <summary>
    /// The overload every concrete constructor here uses, passing false for the allow-larger flag.
    /// </summary>
    protected void AddRequiredMessageSize(int size)
    {
        AddRequiredMessageSize(size, false);
    }

    /// <summary>
    /// Control-channel framing adds the opcode byte and the two-byte length prefix, so a payload of
    /// 8 gives 8 + 1 + 2 = 11 bytes.
    /// </summary>
    protected void AddRequiredMessageSize(int size, bool allowLarger)
    {
        _requiredMessageSize = size + opcodeSize + 2;
        _requiredMinSizeAllowLarger = allowLarger;

    }
    /// <summary>
    /// Rejects buffers shorter than the required size, then reads the length field and accepts only
    /// when byte 2 matches this class's opcode. The length value is stored, but acceptance depends
    /// only on size and opcode, and bytes beyond the required size are ignored.
    /// </summary>
    public override bool ParseFromWire(byte[] buffer, int size)
    {
        if (size < _requiredMessageSize)
        {
            return false;
        }
        _messageSize = Utils.GetU16Bit(buffer, 0);

        OpCode opCode = (OpCode)buffer[2];
        if (opCode != _thisClassOpcode)
            return false;
        else
            return true;
        }

        /// <summary>
        /// Concrete subclasses replace this with AllocateSendBuffer followed by their field writes.
        /// </summary>
        public override bool ConstructForSend()
        {
            return false;
        }

    /// <summary>
    /// Allocates exactly the required number of zeroed bytes and writes the header, leaving the
    /// payload for the subclass to fill.
    /// </summary>
    protected bool AllocateSendBuffer()
    {
        if (_thisClassOpcode == OpCode.Invalid)
            {
                // error, this class is an instance of a class that should not have been allocated
                return false;
            }
            // for this type of messages, there opcode is part of the message buffer since these message are unique
            // to the control channel

            _wireBuffer = new byte[_requiredMessageSize];
            // The length counts opcode plus payload but not its own two bytes:
            // SetOptionsRequestMessage writes 8 + 1 = 9 into an 11-byte buffer, and a keep-alive
            // writes 0 + 1 = 1 into a 3-byte buffer.
            Utils.SetU16Bit(_wireBuffer, 0, (ushort)(_messageSize + opcodeSize));
            _wireBuffer[2] = (byte)_thisClassOpcode;
            return true;
    }

}

    // start of message class defines for MNIS_CI
    class SetOptionsRequestMessage : MnisCtrlChnlMessage
    {
        #region Properties
        public UInt32 RequestId { get; set; }
        public UInt16 CurrentCIVersion { get; set; }
        public UInt16 KeepAliveInterval { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Payload is RequestId at offsets 3..6, CurrentCIVersion at 7..8 and KeepAliveInterval at
        /// 9..10: 8 bytes in an 11-byte frame.
        /// </summary>
        public SetOptionsRequestMessage()
        {
            _messageSize = 8;
            _thisClassOpcode = OpCode.MNIS_CI_DATA_SET_OPTION_REQ;
            AddRequiredMessageSize(_messageSize);
        }
        #endregion
        public override string ToString()
        {
            return String.Format("{0}, RequestId={1}, CurrentCIVersion={2}, KeepAliveInterval={3}", base.ToString(), RequestId, CurrentCIVersion, KeepAliveInterval);
        }

        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            // The base check guarantees at least 11 bytes and the right opcode, so the reads
            // below, ending at offset 10, stay in bounds.
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            RequestId = Utils.GetU32Bit(buffer, 3);
            CurrentCIVersion = Utils.GetU16Bit(buffer, 7);
            KeepAliveInterval = Utils.GetU16Bit(buffer, 9);
            return true;

        }
        /// <summary>
        /// Header first, then fields: AllocateSendBuffer replaces _wireBuffer, so any writes made
        /// before it would be lost.
        /// </summary>
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            Utils.SetU32Bit(_wireBuffer, 3, RequestId);
            Utils.SetU16Bit(_wireBuffer, 7, CurrentCIVersion);
            Utils.SetU16Bit(_wireBuffer, 9, KeepAliveInterval);
            return true;

        }
        #endregion
    };

    class SetOptionsResponseMessage : MnisCtrlChnlMessage
    {
        #region Properties
        public UInt32 RequestId { get; set; }
        public CI_ResponseCode ResponseCode { get; set; }
        public UInt16 CurrentCIVersion { get; set; }
        public UInt16 OldestCIVersion { get; set; }
        #endregion
        public override string ToString()
        {
            return String.Format("{0}, RequestId={1}, ResponseCode={2}, CurrentCIVersion={3}, OldestCIVersion={4}", base.ToString(), RequestId, ResponseCode, CurrentCIVersion, OldestCIVersion);
        }
        #region Constructors
        /// <summary>
        /// Payload is RequestId at 3..6, a one-byte ResponseCode at 7, CurrentCIVersion at 8..9 and
        /// OldestCIVersion at 10..11: 9 bytes in a 12-byte frame.
        /// </summary>
        public SetOptionsResponseMessage()
        {
            _messageSize = 9;
            _thisClassOpcode = OpCode.MNIS_CI_DATA_SET_OPTION_RES;
            AddRequiredMessageSize(_messageSize);
        }
        #endregion

        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            RequestId = Utils.GetU32Bit(buffer, 3);
            // The byte is cast straight to CI_ResponseCode, so an unlisted value yields an
            // undefined enum value rather than a parse failure.
            ResponseCode = (CI_ResponseCode)buffer[7];
            CurrentCIVersion = Utils.GetU16Bit(buffer, 8);
            OldestCIVersion = Utils.GetU16Bit(buffer, 10);
            return true;

        }
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            Utils.SetU32Bit(_wireBuffer, 3, RequestId);
            _wireBuffer[7] = (byte)ResponseCode;
            Utils.SetU16Bit(_wireBuffer, 8, CurrentCIVersion);
            Utils.SetU16Bit(_wireBuffer, 10, OldestCIVersion);
            return true;

        }
        #endregion
    };

    class GWInfoQueryRequestMessage : MnisCtrlChnlMessage
    {
        #region Properties
        public UInt32 RequestId { get; set; }
        public override string ToString()
        {
            return String.Format("{0}, RequestId={1}", base.ToString(), RequestId);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The only payload is RequestId at offsets 3..6, so the frame is 4 + 1 + 2 = 7 bytes.
        /// </summary>
        public GWInfoQueryRequestMessage()
        {
            _messageSize = 4;
            _thisClassOpcode = OpCode.MNIS_CI_DATA_GW_INFO_QUERY_REQ;
            AddRequiredMessageSize(_messageSize);
            
        }
        #endregion



        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            RequestId = Utils.GetU32Bit(buffer, 3);
            return true;

        }
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            Utils.SetU32Bit(_wireBuffer, 3, RequestId);
            return true;

        }
        #endregion
    };

    class GWInfoQueryResponseMessage : MnisCtrlChnlMessage
    {
        #region Properties
        public UInt32 RequestId { get; set; }
        public byte GWType { get; set; }
        public UInt16 GWSiteID { get; set; }
        public byte CAINetworkID { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Payload is RequestId at 3..6, GWType at 7, GWSiteID at 8..9 and CAINetworkID at 10: 8
        /// bytes in an 11-byte frame.
        /// </summary>
        public GWInfoQueryResponseMessage()
        {
            _messageSize = 8;
            _thisClassOpcode = OpCode.MNIS_CI_DATA_GW_INFO_QUERY_RES;
            AddRequiredMessageSize(_messageSize);

        }
        #endregion
        public override string ToString()
        {
            return String.Format("{0}, RequestId={1}, GWType={2}, GWSiteID={3}, CAINetworkID={4}", base.ToString(), RequestId, GWType, GWSiteID, CAINetworkID);
        }

        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            RequestId = Utils.GetU32Bit(buffer, 3);
            GWType = buffer[7];
            GWSiteID = Utils.GetU16Bit(buffer, 8);
            CAINetworkID = buffer[10];
            return true;

        }
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            Utils.SetU32Bit(_wireBuffer, 3, RequestId);
            _wireBuffer[7] = GWType;
            Utils.SetU16Bit(_wireBuffer, 8, GWSiteID);
            _wireBuffer[10] = CAINetworkID;
            return true;

        }
        #endregion
    };

    class KeepAliveRequestMessage : MnisCtrlChnlMessage
    {
        #region Constructors
        /// <summary>
        /// With an empty payload, the frame is the length field (holding 1) plus the opcode, 3
        /// bytes in all.
        /// </summary>
        public KeepAliveRequestMessage()
        {
            _messageSize = 0;
            _thisClassOpcode = OpCode.MNIS_CI_KEEP_ALIVE_REQ;
            AddRequiredMessageSize(_messageSize);
        }
        #endregion
        public override string ToString()
        {
            return string.Format("{0}", base.ToString());
        }

        #region functions
        /// <summary>
        /// Nothing to read beyond the header, so success means only that the size was at least 3
        /// and byte 2 matched.
        /// </summary>
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            return true;

        }
        /// <summary>
        /// The result is the header-only 3-byte buffer from AllocateSendBuffer.
        /// </summary>
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            return true;

        }
        #endregion
    };

    class KeepAliveResponseMessage : MnisCtrlChnlMessage
    {
        #region Constructors
        /// <summary>
        /// Same empty 3-byte framing as KeepAliveRequestMessage, differing only in the opcode.
        /// </summary>
        public KeepAliveResponseMessage()
        {
            _messageSize = 0;
            _thisClassOpcode = OpCode.MNIS_CI_KEEP_ALIVE_RES;
            AddRequiredMessageSize(_messageSize);
        }
        #endregion
        public override string ToString()
        {
            return string.Format("{0}", base.ToString());
        }

        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            return true;

        }
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            return true;

        }
        #endregion
    };

    class MnisCIDataGwStatusReq : MnisCtrlChnlMessage
    {
        #region Properties
        public UInt32 RequestId { get; set; }
        public override string ToString()
        {
            return String.Format("{0}, RequestId={1}", base.ToString(), RequestId);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The only payload is RequestId at offsets 3..6, giving a 7-byte frame.
        /// </summary>
        public MnisCIDataGwStatusReq()
        {
            _messageSize = 4;
            _thisClassOpcode = OpCode.MNIS_CI_DATA_GW_STATUS_REQ;
            AddRequiredMessageSize(_messageSize);
            
        }
        #endregion


        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            RequestId = Utils.GetU32Bit(buffer, 3);
            return true;

        }
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            Utils.SetU32Bit(_wireBuffer, 3, RequestId);
            return true;

        }
        #endregion
    };
    class MnisCIDataGwStatusRes : MnisCtrlChnlMessage
    {
        #region Properties
        public UInt32 RequestId { get; set; }
        /// <summary>
        /// A public field, not a property, starting at 0; it is copied to and from offsets 7..10
        /// like the other values.
        /// </summary>
        public UInt32 Reserved = 0;
        public byte NumSystemEntries { get; set; }
        public UInt16 SystemId { get; set; }
        public byte SystemType { get; set; }
        public byte GWOperationStatus  { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Payload is RequestId at 3..6, Reserved at 7..10, NumSystemEntries at 11, SystemId at
        /// 12..13, SystemType at 14 and GWOperationStatus at 15: 13 bytes in a 16-byte frame. One
        /// set of system fields is carried whatever NumSystemEntries holds.
        /// </summary>
        public MnisCIDataGwStatusRes()
        {
            _messageSize = 13;
            _thisClassOpcode = OpCode.MNIS_CI_DATA_GW_STATUS_RES;
            AddRequiredMessageSize(_messageSize);
        }
        #endregion

        public override string ToString()
        {
            return String.Format("{0}, RequestId={1}, Reserved={2}, NumSystemEntries={3}, SystemId={4}, SystemType={5}, GWOperationStatus={6}", base.ToString(), RequestId, Reserved, NumSystemEntries, SystemId, SystemType, GWOperationStatus);
        }

        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            // The base check guarantees 16 bytes, so offset 15 is the last byte read and stays in
            // bounds.
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            RequestId = Utils.GetU32Bit(buffer, 3);
            Reserved = Utils.GetU32Bit(buffer, 7);
            NumSystemEntries = buffer[11];
            SystemId = Utils.GetU16Bit(buffer, 12);
            SystemType = buffer[14];
            GWOperationStatus = buffer[15];
            return true;
        }
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            Utils.SetU32Bit(_wireBuffer, 3, RequestId);
            Utils.SetU32Bit(_wireBuffer, 7, Reserved);
            _wireBuffer[11] = NumSystemEntries;
            Utils.SetU16Bit(_wireBuffer, 12, SystemId);
            _wireBuffer[14] = SystemType;
            _wireBuffer[15] = GWOperationStatus;
            return true;
        }
        #endregion
    };
    // end of message class defines for MNIS_CI

    // start of message class defines for DGW-Discovery	
    public class MnisDataGwDiscovery : MnisMessage
    {
        #region Constructors
        public MnisDataGwDiscovery()
        {

        }
        #endregion
        protected void AddRequiredMessageSize(int size)
        {
            AddRequiredMessageSize(size, false);
        }
        /// <summary>
        /// Discovery framing has no length prefix, so the required size is the payload plus the
        /// opcode byte only: 4 gives 5, 6 gives 7.
        /// </summary>
        protected void AddRequiredMessageSize(int size, bool allowLarger)
        {
            _requiredMessageSize = size + opcodeSize;
            _requiredMinSizeAllowLarger = allowLarger;

        }
        /// <summary>
        /// Same size-then-opcode test as the control channel, but the opcode sits at offset 0 and
        /// there is no length field to read.
        /// </summary>
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            if (size < _requiredMessageSize)
            {
                return false;
            }
            OpCode opCode = (OpCode)buffer[0];
            if (opCode != _thisClassOpcode)
                return false;
            else
                return true;
        }
        public override bool ConstructForSend()
        {
            return false;
        }

        /// <summary>
        /// Builds a zeroed buffer with the opcode at byte 0, so subclass payload offsets start at
        /// 1.
        /// </summary>
        protected bool AllocateSendBuffer()
        {
            if (_thisClassOpcode == OpCode.Invalid)
            {
                // error, this class is an instance of a class that should not have been allocated
                return false;
            }
            _wireBuffer = new byte[_requiredMessageSize];
            _wireBuffer[0] = (byte)_thisClassOpcode;
            return true;
        }


    }



    class MnisDataGwDiscoveryReq : MnisDataGwDiscovery
    {
        #region Properties
        public UInt32 RequestId { get; set; }
        #endregion

        #region Constructors
        public MnisDataGwDiscoveryReq()
        {

            _thisClassOpcode = OpCode.DATA_GW_DISCOVERY_REQ;
            // The only payload is RequestId at offsets 1..4, giving a 5-byte frame.
            AddRequiredMessageSize(4);
        }
        #endregion
        public override string ToString()
        {
            return string.Format("{0}, RequestId={1}", base.ToString(), RequestId);
        }

        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            // The base discovery check guarantees 5 bytes, so the RequestId read at 1..4 stays in
            // bounds.
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            RequestId = Utils.GetU32Bit(buffer, 1);


            return true;

        }
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            Utils.SetU32Bit(_wireBuffer, 1, RequestId);
            return true;

        }
        #endregion
    };


    class MnisDataGwDiscoveryRes : MnisDataGwDiscovery
    {
        #region Properties
        public UInt32 RequestId { get; set; }
        public UInt16 DataGwCITcpPort { get; set; }
       
        #endregion
        public override string ToString()
        {
            return string.Format("{0}, RequestId={1}, DataGwCITcpPort={2}", base.ToString(), RequestId, DataGwCITcpPort);
        }
        #region Constructors
        public MnisDataGwDiscoveryRes()
        {
            _thisClassOpcode = OpCode.DATA_GW_DISCOVERY_RES;
            // Payload is RequestId at 1..4 and DataGwCITcpPort at 5..6: a 7-byte frame.
            AddRequiredMessageSize(6);

        }
        #endregion


        #region functions
        public override bool ParseFromWire(byte[] buffer, int size)
        {
            // The base check guarantees 7 bytes, covering the port read at offsets 5..6.
            if (!base.ParseFromWire(buffer, size))
            {
                return false;
            }
            RequestId = Utils.GetU32Bit(buffer, 1);
            DataGwCITcpPort = Utils.GetU16Bit(buffer, 5);
           
            return true;

        }
        public override bool ConstructForSend()
        {

            if (!AllocateSendBuffer())
            {
                return false;
            }
            Utils.SetU32Bit(_wireBuffer, 1, RequestId);
            Utils.SetU16Bit(_wireBuffer, 5, DataGwCITcpPort);
            
            return true;

        }
        #endregion
    };
// end of message class for DGW-Discovery	

  
}
