/*
 * Extracts one typed value from a raw Modbus reply buffer. Both overloads skip a fixed header (3
 * bytes for RTU, 9 for TCP) plus a caller offset, copy the remaining bytes into dataBytes, then
 * decode the leading bytes. The string overload reads them as ASCII, and the double overload reads
 * them as a number in big-endian order through changeBytesToNetworkOrder. Too few bytes gives an
 * empty string or double.MinValue rather than an exception, and a type with no branch also gives
 * double.MinValue.
 */
using System;
using System.Linq;
using System.Text;

namespace TelvaDex.ModbusRTU
{
    public class TcpByteValueConverter
    {

        public enum ModbusProtocolType { ModbusRtuMessage = 0, ModbusTcpMessage = 1 }

        public string convertValueFromReturnedBytes(Byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, int byteOffset, int numberOfChars, ModbusProtocolType ProtocolType)
        {

            string returnValue = "";
            // In Modbus, an RTU reply starts with address, function code and byte count (3 bytes);
            // a TCP reply has a 7-byte header before the function code and byte count (9 bytes).
            int bytePointer = 3;
            if (ProtocolType == ModbusProtocolType.ModbusRtuMessage)
                bytePointer = 3;
            if (ProtocolType == ModbusProtocolType.ModbusTcpMessage)
                bytePointer = 9;            

            // If the offset would leave no data, or the reply is shorter than the header, no data
            // bytes are taken.
            if (ReturnedBytes.Length - bytePointer - byteOffset <= 0)
            {
                // With a 13-byte TCP reply and offset 6, 13 - 9 - 6 = -2, so the offset becomes 4
                // and dataBytes is empty; a 5-byte reply makes the offset -4 and again gives zero
                // length.
                byteOffset = ReturnedBytes.Length - bytePointer;
            }

            // With a 13-byte TCP reply and offset 2, dataBytes holds 2 bytes copied from index 11
            // on.
            Byte[] dataBytes = new Byte[ReturnedBytes.Length - bytePointer - byteOffset];
            for (int i = 0; i < ReturnedBytes.Length - bytePointer - byteOffset; i++)
            {
                dataBytes[i] = ReturnedBytes[i + bytePointer + byteOffset];
            }

            try
            {
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                {

                    // When fewer than numberOfChars bytes are available, returnValue keeps its
                    // empty string.
                    if (!(dataBytes.Length < numberOfChars))
                    {
                        Byte[] dataByteArray = new Byte[numberOfChars];
                        for (int j = 0; j < numberOfChars; j++)
                        {
                            dataByteArray[j] = dataBytes[j];
                        }

                        // Encoding.ASCII turns any byte above 0x7F into '?'; a numberOfChars of 0
                        // gives an empty string, and a negative one throws inside the try and is
                        // swallowed.
                        returnValue = System.Text.Encoding.ASCII.GetString(dataByteArray);
                    }
                }
            }
            catch { }

            return returnValue;


        }

        public double convertValueFromReturnedBytes(Byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, int byteOffset, ModbusProtocolType ProtocolType)
        {
            int bytePointer = 3;
            if (ProtocolType == ModbusProtocolType.ModbusRtuMessage)
                bytePointer = 3;
            if (ProtocolType == ModbusProtocolType.ModbusTcpMessage)
                bytePointer = 9;

            if (ReturnedBytes.Length - bytePointer - byteOffset <= 0)
            {
                byteOffset = ReturnedBytes.Length - bytePointer;
            }

            Byte[] dataBytes = new Byte[ReturnedBytes.Length - bytePointer - byteOffset];
            for (int i = 0; i < ReturnedBytes.Length - bytePointer - byteOffset; i++)
            {
                dataBytes[i] = ReturnedBytes[i + bytePointer + byteOffset];
            }
            // This stays the result for any data type without a branch below, such as ASCII or
            // UInt32Swapped.
            double returnvalue = double.MinValue;

            try
            {
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Bool)
                {
                    if (!(dataBytes.Length < 1))
                    {
                        // Only the first data byte is tested: any nonzero value gives 1.0 and zero
                        // gives 0.0.
                        bool boolValue = BitConverter.ToBoolean(dataBytes, 0);
                        returnvalue = Convert.ToDouble(boolValue);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Byte)
                {
                    if (!(dataBytes.Length < 1))
                    {
                        // Takes only the first data byte, which in a register reply is the
                        // register's high byte.
                        byte byteValue = dataBytes[0];
                        returnvalue = Convert.ToDouble(byteValue);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.DoubleFloat)
                {
                    if (!(dataBytes.Length < 8))
                    {
                        Byte[] dataByteArray = new Byte[8];
                        for (int j = 0; j < 8; j++)
                        {
                            dataByteArray[j] = dataBytes[j];
                        }
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);
                        // The eight bytes are read as a big-endian IEEE double.
                        returnvalue = BitConverter.ToDouble(dataByteArray, 0);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int16)
                {
                    if (!(dataBytes.Length < 2))
                    {
                        Byte[] dataByteArray = new Byte[2];
                        dataByteArray[0] = dataBytes[0];
                        dataByteArray[1] = dataBytes[1];
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);
                        // Wire bytes FF FE are reversed on a little-endian host to FE FF, which
                        // reads as -2.
                        returnvalue = BitConverter.ToInt16(dataByteArray, 0);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int32)
                {
                    if (!(dataBytes.Length < 4))
                    {
                        Byte[] dataByteArray = new Byte[4];
                        for (int j = 0; j < 4; j++)
                        {
                            dataByteArray[j] = dataBytes[j];
                        }
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);
                        // Wire bytes 00 01 00 00 give 65536.
                        returnvalue = BitConverter.ToInt32(dataByteArray, 0);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int64)
                {
                    if (!(dataBytes.Length < 8))
                    {
                        Byte[] dataByteArray = new Byte[8];
                        for (int j = 0; j < 8; j++)
                        {
                            dataByteArray[j] = dataBytes[j];
                        }
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);
                        // Values whose size exceeds 2^53 lose precision when widened to double.
                        returnvalue = BitConverter.ToInt64(dataByteArray, 0);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Sbyte)
                {
                    if (!(dataBytes.Length < 1))
                    {
                        sbyte sbyteValue;
                        sbyteValue = unchecked((sbyte)dataBytes[0]);
                        // The unchecked cast keeps the bit pattern, so byte 0xFF gives -1.
                        returnvalue = sbyteValue;
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloat)
                {
                    if (!(dataBytes.Length < 4))
                    {
                        Byte[] dataByteArray = new Byte[4];
                        for (int j = 0; j < 4; j++)
                        {
                            dataByteArray[j] = dataBytes[j];
                        }
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);
                        // Wire bytes 3F 80 00 00 give 1.0.
                        returnvalue = BitConverter.ToSingle(dataByteArray, 0);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloatSwapped)
                {
                    if (!(dataBytes.Length < 4))
                    {
                        Byte[] dataByteArray = new Byte[4];
                        for (int j = 0; j < 4; j++)
                        {
                            dataByteArray[j] = dataBytes[j];
                        }
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);

                        Byte[] swappedByteArray = new Byte[4];

                        // Whatever the host byte order, the value is read as if its wire bytes
                        // were d2 d3 d0 d1, so the second register is the high word; wire 00 00 3F
                        // 80 gives 1.0.
                        swappedByteArray[0] = dataByteArray[2];
                        swappedByteArray[1] = dataByteArray[3];
                        swappedByteArray[2] = dataByteArray[0];
                        swappedByteArray[3] = dataByteArray[1];

                        returnvalue = BitConverter.ToSingle(swappedByteArray, 0);

                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt16)
                {
                    if (!(dataBytes.Length < 2))
                    {
                        Byte[] dataByteArray = new Byte[2];
                        dataByteArray[0] = dataBytes[0];
                        dataByteArray[1] = dataBytes[1];
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);
                        // The same wire bytes FF FE that give -2 as Int16 give 65534 here.
                        returnvalue = BitConverter.ToUInt16(dataByteArray, 0);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt32)
                {
                    if (!(dataBytes.Length < 4))
                    {
                        Byte[] dataByteArray = new Byte[4];
                        for (int j = 0; j < 4; j++)
                        {
                            dataByteArray[j] = dataBytes[j];
                        }
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);
                        // Wire bytes FF FF FF FF give 4294967295.
                        returnvalue = BitConverter.ToUInt32(dataByteArray, 0);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt64)
                {
                    if (!(dataBytes.Length < 8))
                    {
                        Byte[] dataByteArray = new Byte[8];
                        for (int j = 0; j < 8; j++)
                        {
                            dataByteArray[j] = dataBytes[j];
                        }
                        dataByteArray = changeBytesToNetworkOrder(dataByteArray);
                        // As with Int64, values above 2^53 are rounded when stored as double.
                        returnvalue = BitConverter.ToUInt64(dataByteArray, 0);
                    }
                    else
                    {
                        returnvalue = double.MinValue;
                    }
                }
            }

            catch
            {
                // Any exception during decoding also yields double.MinValue, so callers cannot
                // tell a failure from a short reply.
                returnvalue = double.MinValue;
            }

            return returnvalue;
        }

        /// <summary>
        /// Big-endian hosts already hold the wire order, so they get the input back unchanged.
        /// </summary>
        private Byte[] changeBytesToNetworkOrder(Byte[] byteArray)
        {
            Byte[] returnVal = byteArray;
            if (BitConverter.IsLittleEndian)
                returnVal = byteArray.Reverse().ToArray();
            return returnVal;


        }

    }
}
