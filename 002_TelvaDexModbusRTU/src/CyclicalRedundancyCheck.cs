/*
 * Computes the Modbus RTU CRC-16 of a byte array. The register starts at 0xFFFF and each byte is
 * XORed into its low byte. Eight right shifts follow, and each is XORed with 0xA001 when the bit
 * shifted out was 1. ModbusRTUComms appends the two returned bytes to outgoing RTU frames and
 * recomputes them to check replies.
 */
using System;

namespace TelvaDex.ModbusRTU
{
    /// <summary>
    /// Summary description for CyclicalRedundancyCheck.
    /// </summary>

    public class CyclicalRedundancyCheck
    {
        public byte[] CalculateCRC(byte[] ByteArray)
        {
            int Index = 0;
            ushort cs = 0xffff;
            bool lb;
            byte[] bytes = new byte[2];
            byte b = 0;
            int  i = 0;
            ushort polynomial = 0;

            while (Index < ByteArray.Length)
            {
                b = ByteArray[Index];
                bytes = BitConverter.GetBytes(cs);
                bytes[0] = (byte)(bytes[0] ^ b);
                cs = (ushort)(bytes[0] + bytes[1] * 256);
                i = 0;
                while (i < 8)
                {
                    bytes = BitConverter.GetBytes(cs);
                    lb = GetBit(bytes[0], 0);
                    cs = (ushort)(cs >> 1);
                    //If carry flag is 1 then XOR with 0xA001
                    if (lb == true)
                    {
                        polynomial = 0xA001;
                        cs = (ushort)(cs ^ polynomial);
                    }
                    i += 1;
                }
                Index += 1;
            }
            // BitConverter uses host byte order, so on a little-endian host the low CRC byte comes
            // first, which is the order RTU frames carry it in. An empty array yields 0xFFFF.
            return BitConverter.GetBytes(cs);
        }
        public bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }
    }
}
