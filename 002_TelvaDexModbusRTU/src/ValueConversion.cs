/*
 * Converts between register bytes and numbers. The reading overloads skip the first three bytes,
 * which are address, function code and byte count in a Modbus read reply, plus a caller offset.
 * They take the leading bytes a type needs, reverse them from high-byte-first wire order into host
 * order and decode them; the Swapped types also exchange the two 16-bit registers.
 * ConvertValueToBytes goes the other way: it range-checks a double and returns its bytes in the
 * same wire order. Most failures return a value rather than throwing: an empty string,
 * double.MinValue or null.
 */
using System;
using System.Linq;
using static TelvaDex.ModbusRTU.ModbusRegisterInfo;

namespace TelvaDex.ModbusRTU
{
    public class ValueConversion
    {

        /// <summary>
        /// Converts the value from the returned byte array to a string value
        /// </summary>
        public string convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusDataValueType dataValueType, int byteOffset, int numberOfChars)
        {
            string result = "";
            // For a 9-byte reply, offset 4 leaves 2 bytes. Offset 6 leaves 0, so no data bytes are
            // taken and the result is empty.
            if (!((ReturnedBytes.Length - 3 - byteOffset) > 0))
            {
                byteOffset = ReturnedBytes.Length - 3;
            }
            // Everything after the offset is copied, including any trailing CRC bytes the reply
            // still carries; only the leading bytes are decoded below.
            Byte[] ReturnedDataBytes = new byte[ReturnedBytes.Length - 3 - byteOffset];
            for (int i = 0;i < ReturnedBytes.Length - 3 - byteOffset; i++)
            {
                ReturnedDataBytes[i] = ReturnedBytes[i + 3 + byteOffset];
            }

            //Convert the returned data bytes to the desired ascii string
            try
            {    
                // Only ASCII is decoded here. Any other data type returns the empty string, as
                // does a request for more characters than the data holds. Encoding.ASCII turns
                // bytes above 0x7F into '?', and zero bytes stay in the string.
                if (dataValueType == ModbusDataValueType.ASCII)
                {
                    if (ReturnedDataBytes.Length >= numberOfChars)
                    {
                        byte[] ReturnedAsciiDataBytes = new byte[numberOfChars];
                        for (int i = 0; i < numberOfChars; i++)
                        {
                            ReturnedAsciiDataBytes[i] = ReturnedDataBytes[i];
                        }
                        result = System.Text.Encoding.ASCII.GetString(ReturnedAsciiDataBytes);
                    }
                }
                
            }
            catch
            {
                
            }
            return result;
            
        }
        /// <summary>
        /// Converts the value from the returned byte array to a double value
        /// Must remove unwanted 3 bytes from the return array
        /// </summary>
        public double convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusDataValueType dataValueType, int byteOffset)
        {
            // Same clamp as the string overload. An offset at or past the end of the data leaves
            // no bytes, and every type then returns double.MinValue.
            if (!(((ReturnedBytes.Length - 3) - byteOffset) > 0))
            {
                byteOffset = ReturnedBytes.Length - 3;
            }
            Byte[] ReturnedDataBytes = new byte[ReturnedBytes.Length - 3 - byteOffset];
            for (int i = 0; i < ReturnedBytes.Length - 3 - byteOffset; i++)
            {
                ReturnedDataBytes[i] = ReturnedBytes[i + 3 + byteOffset];
            }
            // double.MinValue is the failure value. It remains when the data is too short, when
            // the type matches no branch below (ASCII among them), or when a conversion throws.
            double value = double.MinValue;
            try
            {
                //Convert bytes to value
                if (dataValueType == ModbusDataValueType.Bool)
                {
                    if(!(ReturnedDataBytes.Length < 1))
                    {
                        // Only the first data byte is read, which in a register reply is the high
                        // byte of the first register. Any nonzero byte gives 1.0.
                        bool returnbool = BitConverter.ToBoolean(ReturnedDataBytes, 0);
                        value = Convert.ToDouble(returnbool);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.Byte)
                {
                    if (!(ReturnedDataBytes.Length < 1))
                    {
                        
                        // Uses the first data byte alone, the high byte of the first register,
                        // giving 0 to 255.
                        byte returnVal = ReturnedDataBytes[0];
                        value = Convert.ToDouble(returnVal);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.DoubleFloat)
                {
                    // Needs eight data bytes, which is four registers; anything shorter returns
                    // double.MinValue.
                    if (!(ReturnedDataBytes.Length < 8))
                    {
                        Byte[] doubleDataBytes = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            doubleDataBytes[i] = ReturnedDataBytes[i];
                        }
                        // The eight bytes are reversed on a little-endian host and read as an IEEE
                        // 754 double, so the first wire byte holds the sign and the top of the
                        // exponent.
                        doubleDataBytes = changeBytesToNetworkOrder(doubleDataBytes);
                        value = BitConverter.ToDouble(doubleDataBytes, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.Int16)
                {
                    if (!(ReturnedDataBytes.Length < 2))
                    {
                        Byte[] int16DataBytes = new byte[2];
                        int16DataBytes[0] = ReturnedDataBytes[0];
                        int16DataBytes[1] = ReturnedDataBytes[1];
                        // Example: data 0xFF, 0xFE is reversed to 0xFE, 0xFF, which reads as
                        // 0xFFFE, or -2.
                        int16DataBytes = changeBytesToNetworkOrder(int16DataBytes);
                        value = BitConverter.ToInt16(int16DataBytes, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.Int32)
                {
                    if (!(ReturnedDataBytes.Length < 4))
                    {
                        Byte[] int32DataBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            int32DataBytes[i] = ReturnedDataBytes[i];
                        }
                        int32DataBytes = changeBytesToNetworkOrder(int32DataBytes);
                        value = BitConverter.ToInt32(int32DataBytes, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.Int32Swapped)
                {
                    if (!(ReturnedDataBytes.Length < 4))
                    {
                        Byte[] int32DataBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            int32DataBytes[i] = ReturnedDataBytes[i];
                        }
                        // After reversal, bytes A B C D become D C B A. temp holds B A D C, which
                        // reads as the 32-bit value C D A B, with the second register as the high
                        // word on either host. Data 0x00 0x01 0x00 0x02 gives 0x00020001, which is
                        // 131073.
                        int32DataBytes = changeBytesToNetworkOrder(int32DataBytes);
                        byte[] temp = new byte[4];
                        temp[0] = int32DataBytes[2];
                        temp[1] = int32DataBytes[3];
                        temp[2] = int32DataBytes[0];
                        temp[3] = int32DataBytes[1];
                        value = BitConverter.ToInt32(temp, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.Int64)
                {
                    if (!(ReturnedDataBytes.Length < 8))
                    {
                        Byte[] int64DataBytes = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            int64DataBytes[i] = ReturnedDataBytes[i];
                        }
                        int64DataBytes = changeBytesToNetworkOrder(int64DataBytes);
                        // Int64 and UInt64 values beyond 2^53 lose precision when stored in the
                        // returned double.
                        value = BitConverter.ToInt64(int64DataBytes, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.Sbyte)
                {
                    if (!(ReturnedDataBytes.Length < 1))
                    {
                        // The byte is taken as two's complement, so bytes above 127 are negative.
                        sbyte sByteResult = unchecked((sbyte)ReturnedDataBytes[0]);
                        value = sByteResult;
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.SingleFloat)
                {
                    if (!(ReturnedDataBytes.Length < 4))
                    {
                        Byte[] floatDataBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            floatDataBytes[i] = ReturnedDataBytes[i];
                        }
                        floatDataBytes = changeBytesToNetworkOrder(floatDataBytes);
                        value = BitConverter.ToSingle(floatDataBytes, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.SingleFloatSwapped)
                {
                    if (!(ReturnedDataBytes.Length < 4))
                    {
                        Byte[] floatDataBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            floatDataBytes[i] = ReturnedDataBytes[i];
                        }
                        // Uses the same register exchange as Int32Swapped, so the float's high
                        // word comes from the second register.
                        floatDataBytes = changeBytesToNetworkOrder(floatDataBytes);
                        byte[] temp = new byte[4];
                        temp[0] = floatDataBytes[2];
                        temp[1] = floatDataBytes[3];
                        temp[2] = floatDataBytes[0];
                        temp[3] = floatDataBytes[1];
                        value = BitConverter.ToSingle(temp, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.UInt16)
                {
                    if (!(ReturnedDataBytes.Length < 2))
                    {
                        Byte[] uint16DataBytes = new byte[2];
                        uint16DataBytes[0] = ReturnedDataBytes[0];
                        uint16DataBytes[1] = ReturnedDataBytes[1];
                        uint16DataBytes = changeBytesToNetworkOrder(uint16DataBytes);
                        // Same layout as Int16 but unsigned, so 0xFF, 0xFE gives 65534.
                        value = BitConverter.ToUInt16(uint16DataBytes, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.UInt32)
                {
                    if (!(ReturnedDataBytes.Length < 4))
                    {
                        Byte[] uint32DataBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            uint32DataBytes[i] = ReturnedDataBytes[i];
                        }
                        uint32DataBytes = changeBytesToNetworkOrder(uint32DataBytes);
                        value = BitConverter.ToUInt32(uint32DataBytes, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.UInt32Swapped)
                {
                    if (!(ReturnedDataBytes.Length < 4))
                    {
                        Byte[] uint32DataBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            uint32DataBytes[i] = ReturnedDataBytes[i];
                        }
                        uint32DataBytes = changeBytesToNetworkOrder(uint32DataBytes);
                        byte[] temp = new byte[4];
                        temp[0] = uint32DataBytes[2];
                        temp[1] = uint32DataBytes[3];
                        temp[2] = uint32DataBytes[0];
                        temp[3] = uint32DataBytes[1];
                        // Same exchange as Int32Swapped; data 0x00 0x01 0x00 0x02 gives 131073.
                        value = BitConverter.ToUInt32(temp, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
                if (dataValueType == ModbusDataValueType.UInt64)
                {
                    if (!(ReturnedDataBytes.Length < 8))
                    {
                        Byte[] uint64DataBytes = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            uint64DataBytes[i] = ReturnedDataBytes[i];
                        }
                        uint64DataBytes = changeBytesToNetworkOrder(uint64DataBytes);
                        value = BitConverter.ToUInt64(uint64DataBytes, 0);
                    }
                    else
                    {
                        value = double.MinValue;
                    }
                }
            }
            catch
            {
                // An exception from any branch also yields double.MinValue, so callers cannot tell
                // it apart from a reading of that value.
                value = double.MinValue;
            }
            

            return value;
        }

        /// <summary>
        /// On a little-endian host this reverses the array, turning high-byte-first wire order into
        /// host order and back. A big-endian host already has that order and gets the input back.
        /// </summary>
        private byte[] changeBytesToNetworkOrder(byte[] byteArray)
        {
            
            // On a big-endian host the same array object is returned. On a little-endian host
            // Reverse builds a new array and leaves the input unchanged.
            Byte[] networkOrderedDataBytes = byteArray;
            //Check the system endianness
            if (BitConverter.IsLittleEndian)
                networkOrderedDataBytes = byteArray.Reverse().ToArray();

            return networkOrderedDataBytes;
        }
        /// <summary>
        /// Returns null for ASCII, Bool, unlisted types and out-of-range values. The bounds are
        /// inclusive, so every value the type holds (for example 0 to 255 for Byte) is accepted.
        /// The Convert calls round half to even, so 2.5 becomes 2.
        /// </summary>
        public byte[] ConvertValueToBytes(ModbusDataValueType dataValueType, double value)
        {
            Byte[] valBytes = null;
            bool goodValue = true;
            // NaN fails every range test below, so it returns null for all types.
            switch (dataValueType)
            {
                case ModbusDataValueType.ASCII:
                    goodValue = false; // not usable so skip for now
                    break;
                case ModbusDataValueType.Bool:
                    goodValue = false; // not usable so skip for now
                    break;
                case ModbusDataValueType.Byte:
                    if(value >= 0 && value <= Byte.MaxValue)
                    {
                        valBytes = new byte[1];
                        // A single byte, not padded to a full two-byte register.
                        valBytes[0] = Convert.ToByte(value);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.Int16:
                    if(value >= Int16.MinValue && value <= Int16.MaxValue)
                    {
                        // Example: -2 gives 0xFE, 0xFF from GetBytes, which is reversed to 0xFF,
                        // 0xFE.
                        Int16 val = Convert.ToInt16(value);
                        valBytes = BitConverter.GetBytes(val);
                        valBytes = changeBytesToNetworkOrder(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.Int32:
                    if(value >= Int32.MinValue && value <= Int32.MaxValue)
                    {
                        Int32 val = Convert.ToInt32(value);
                        valBytes = BitConverter.GetBytes(val);
                        valBytes = changeBytesToNetworkOrder(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.Int32Swapped:
                    if (value >= Int32.MinValue && value <= Int32.MaxValue)
                    {
                        Int32 val = Convert.ToInt32(value);
                        valBytes = BitConverter.GetBytes(val);
                        // Produces the register-swapped layout that the Int32Swapped reader
                        // decodes.
                        valBytes = getSwappedRegisterBytes(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.Int64:
                    // The upper test is strict because Int64.MaxValue as a double is 2^63, one
                    // past the largest long, which Convert.ToInt64 would reject with an
                    // OverflowException.
                    if(value < Int64.MaxValue && value >= Int64.MinValue)
                    {
                        Int64 val = Convert.ToInt64(value);
                        valBytes = BitConverter.GetBytes(val);
                        valBytes = changeBytesToNetworkOrder(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.Sbyte:
                    if(value >= SByte.MinValue && value <= SByte.MaxValue)
                    {
                        SByte val = Convert.ToSByte(value);
                        // The sbyte is widened to Int16 and written without
                        // changeBytesToNetworkOrder. On a little-endian host -1 therefore becomes
                        // 0xFF, 0xFF and 5 becomes 0x05, 0x00.
                        valBytes = BitConverter.GetBytes((Int16)val);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.SingleFloat:
                    if(value >= Single.MinValue && value <= Single.MaxValue)
                    {
                        // The cast rounds to the nearest float, losing precision beyond about
                        // seven significant digits. For example, 1.0 becomes 0x3F, 0x80, 0x00,
                        // 0x00 after reversal.
                        Single val = (Single)value;
                        valBytes = BitConverter.GetBytes(val);
                        valBytes = changeBytesToNetworkOrder(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.SingleFloatSwapped:
                    if (value >= Single.MinValue && value <= Single.MaxValue)
                    {
                        Single val = (Single)value;
                        valBytes = BitConverter.GetBytes(val);
                        // For 1.0 this gives 0x00, 0x00, 0x3F, 0x80, with the two registers
                        // exchanged.
                        valBytes = getSwappedRegisterBytes(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.DoubleFloat:
                    // The lower test is strict, so double.MinValue, the failure value of the
                    // reading overload, is rejected and returns null.
                    if(value > Double.MinValue && value <= Double.MaxValue)
                    {
                        valBytes = BitConverter.GetBytes(value);
                        valBytes = changeBytesToNetworkOrder(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.UInt16:
                    if(value >= 0 && value <= UInt16.MaxValue)
                    {
                        UInt16 val = Convert.ToUInt16(value);
                        valBytes = BitConverter.GetBytes(val);
                        valBytes = changeBytesToNetworkOrder(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.UInt32:
                    if(value >= 0 && value <= UInt32.MaxValue)
                    {
                        UInt32 val = Convert.ToUInt32(value);
                        valBytes = BitConverter.GetBytes(val);
                        valBytes = changeBytesToNetworkOrder(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.UInt32Swapped:
                    if (value >= 0 && value <= UInt32.MaxValue)
                    {
                        UInt32 val = Convert.ToUInt32(value);
                        valBytes = BitConverter.GetBytes(val);
                        valBytes = getSwappedRegisterBytes(valBytes);
                    }
                    else goodValue = false;
                    break;
                case ModbusDataValueType.UInt64:
                    // The upper test is strict for the same reason as Int64: UInt64.MaxValue as a
                    // double is 2^64, which is outside the ulong range.
                    if (value >= 0 && value < UInt64.MaxValue)
                    {
                        UInt64 val = Convert.ToUInt64(value);
                        valBytes = BitConverter.GetBytes(val);
                        valBytes = changeBytesToNetworkOrder(valBytes);
                    }
                    else goodValue = false;
                    break;
                // Any type not named above falls through with null.
                default:
                    break;
            }
            return valBytes;
        }

        /// <summary>
        /// Expects four bytes. It puts them in high-byte-first order, then exchanges the two 16-bit
        /// halves, undoing what the Swapped readers do. For example, 131073 (0x00020001) becomes
        /// 0x00, 0x01, 0x00, 0x02.
        /// </summary>
        private byte[] getSwappedRegisterBytes(byte[] valueBytes)
        {
            valueBytes = changeBytesToNetworkOrder(valueBytes);
            byte[] temp = new byte[4];
            temp[0] = valueBytes[2];
            temp[1] = valueBytes[3];
            temp[2] = valueBytes[0];
            temp[3] = valueBytes[1];
            return temp;
            
        }
    }
}
