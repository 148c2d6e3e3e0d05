/*
 * Reads and writes 16- and 32-bit integers big-endian, most significant byte first, at an offset
 * in a byte array. Unsigned variants reuse the signed ones by reinterpreting bits, and an offset
 * too near the end throws IndexOutOfRangeException.
 */
using System;

namespace DGWStatusAgent
{
    public static class Utils
    {
        public static ushort GetU16Bit(byte[] message, int offset)
        {
            return (ushort)Get16Bit(message, offset);
        }

        public static short Get16Bit(byte[] message, int offset)
        {
            // Example: bytes 0x12,0x34 give 0x1234; bytes 0xFF,0xFE give 0xFFFE, which the short
            // cast turns into -2.
            return (short)((message[offset] << 8) |
                     (message[offset + 1]));
        }

        public static uint GetU32Bit(byte[] message, int offset)
        {
            return (uint)Get32Bit(message, offset);
        }

        public static int Get32Bit(byte[] message, int offset)
        {
            // Shifting byte 0 left 24 places reaches the sign bit, so a first byte of 0x80 or more
            // yields a negative int.
            return (message[offset] << 24) |
                   (message[offset + 1] << 16) |
                   (message[offset + 2] << 8) |
                   (message[offset + 3]);
        }

        public static void SetU16Bit(byte[] message, int offset, ushort value)
        {
            Set16Bit(message, offset, (short)value);
        }

        public static void Set16Bit(byte[] message, int offset, Int16 value)
        {
            // The shift sign-extends, but the byte cast keeps only the low eight bits, which are
            // the value's high byte.
            message[offset] = (byte)(value >> 8);
            message[offset + 1] = (byte)value;
        }

        public static void SetU32Bit(byte[] message, int offset, uint value)
        {
            Set32Bit(message, offset, (int)value);
        }

        public static void Set32Bit(byte[] message, int offset, int value)
        {
            message[offset] = (byte)(value >> 24);
            message[offset + 1] = (byte)(value >> 16);
            message[offset + 2] = (byte)(value >> 8);
            message[offset + 3] = (byte)value;
        }
    }
}
