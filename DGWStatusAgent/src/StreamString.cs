using System;
using System.IO;
using System.Text;
using System.Runtime.Remoting;
using log4net;
using log4net.Config;

namespace DGWStatusAgent
{
    /// <summary>
    /// Frames each string as a two-byte big-endian length followed by UTF-16 little-endian bytes.
    /// For example, "Hi" is written as 00 04 and then four data bytes.
    /// </summary>
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            byte[] inBuffer = new byte[len];
            // A frame can arrive over several reads; reading stops early only at the stream's end.
            int offset = 0;
            int read;
            while (offset < len && (read = ioStream.Read(inBuffer, offset, len - offset)) > 0)
            {
                offset += read;
            }

            return streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Lengths above 65535 are clipped so the count fits in the two prefix bytes. Only that
            // many bytes are written, and counted in the returned length.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return len + 2;
        }
    }
}
