/*
 * Computes a one-byte check value by summing all bytes modulo 256 and returning the two's
 * complement, so input {0x10, 0x20} gives 0xD0 and an empty array gives 0.
 */
using System;

namespace TelvaDex.ModbusRTU
{
    public class LongitudinalRedundancyCheck
    {

        public byte calculateLRC(Byte[] ByteArray)
        {
            byte num = 0;
            for (int i = 0; i < ByteArray.Length; i++)
            {
                int accum = num + ByteArray[i];
                if (accum > 255)
                    accum = accum - 256;
                num = (byte)accum;


            }

            num = (byte)(255 - num);
            num++;
            return num;

        }
    }
}
