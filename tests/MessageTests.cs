using Xunit;

namespace DGWStatusAgent.Tests
{
    public class MessageTests
    {
        [Fact]
        public void SetOptionsRequestRoundTripsThroughTheFactory()
        {
            var sent = new SetOptionsRequestMessage { RequestId = 0x01020304, CurrentCIVersion = 2, KeepAliveInterval = 7 };
            Assert.True(sent.ConstructForSend());
            byte[] wire = sent.WireBuffer;
            Assert.Equal(new byte[] { 0, 9, 0x8A, 1, 2, 3, 4, 0, 2, 0, 7 }, wire);

            var read = (SetOptionsRequestMessage)MnisMessageFactory.GetMnisMessage(wire, (ushort)wire.Length);
            Assert.Equal(OpCode.MNIS_CI_DATA_SET_OPTION_REQ, read.OpCode);
            Assert.Equal(sent.RequestId, read.RequestId);
            Assert.Equal(sent.CurrentCIVersion, read.CurrentCIVersion);
            Assert.Equal(sent.KeepAliveInterval, read.KeepAliveInterval);

            // A frame shorter than the message's size, or one with an unknown opcode, gives null.
            Assert.Null(MnisMessageFactory.GetMnisMessage(wire, (ushort)(wire.Length - 1)));
            wire[2] = 0x42;
            Assert.Null(MnisMessageFactory.GetMnisMessage(wire, (ushort)wire.Length));
        }
    }
}
