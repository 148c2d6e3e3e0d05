/*
 * Checks two parts of the wire format on their own, with no gateway, agent or service. First, a
 * set-options request is built for sending and then parsed back by MnisMessageFactory. Second,
 * StreamString framing is read from a pipe that delivers one frame in two writes.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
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
            // The fields follow in send order, most significant byte first: RequestId 0x01020304
            // becomes 1,2,3,4, CurrentCIVersion 2 becomes 0,2 and KeepAliveInterval 7 becomes 0,7;
            // the leading 0,9 equals the count of the nine bytes after it.
            Assert.Equal(new byte[] { 0, 9, 0x8A, 1, 2, 3, 4, 0, 2, 0, 7 }, wire);

            var read = (SetOptionsRequestMessage)MnisMessageFactory.GetMnisMessage(wire, (ushort)wire.Length);
            Assert.Equal(OpCode.MNIS_CI_DATA_SET_OPTION_REQ, read.OpCode);
            Assert.Equal(sent.RequestId, read.RequestId);
            Assert.Equal(sent.CurrentCIVersion, read.CurrentCIVersion);
            Assert.Equal(sent.KeepAliveInterval, read.KeepAliveInterval);

            // A frame shorter than the message's size, or one with an unknown opcode, gives null.
            Assert.Null(MnisMessageFactory.GetMnisMessage(wire, (ushort)(wire.Length - 1)));
            // The third byte is the opcode, so overwriting it makes the same eleven bytes unknown
            // to the factory.
            wire[2] = 0x42;
            Assert.Null(MnisMessageFactory.GetMnisMessage(wire, (ushort)wire.Length));
        }

        [Fact]
        public void StreamStringReadsAFrameThatArrivesInParts()
        {
            var frames = new MemoryStream();
            new StreamString(frames).WriteString("127.0.0.1");
            new StreamString(frames).WriteString("next");
            byte[] bytes = frames.ToArray();
            using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
            {
                var reader = new StreamString(client);
                Task<string> first = Task.Run(() => reader.ReadString());
                // Six bytes are fewer than the first frame holds, so ReadString on the other task
                // must wait out the 300 ms pause and finish from the second write; the second
                // ReadString then takes "next" from that same write.
                server.Write(bytes, 0, 6);
                server.Flush();
                Thread.Sleep(300);
                server.Write(bytes, 6, bytes.Length - 6);
                Assert.Equal("127.0.0.1", first.Result);
                Assert.Equal("next", reader.ReadString());
            }
        }
    }
}
