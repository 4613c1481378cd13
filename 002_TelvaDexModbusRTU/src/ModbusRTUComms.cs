/*
 * Builds Modbus read and write request frames, sends them over a serial port and checks the
 * checksums of replies. Each format method packs the device address, function code and
 * high-byte-first register fields into a MemoryStream. For RTU it then appends the
 * CyclicalRedundancyCheck bytes; for ASCII it appends a LongitudinalRedundancyCheck byte and
 * hex-encodes the frame between a colon and CR LF. IsASCII picks that framing for
 * sendReadHoldingRegisterRequest3, writeMultipleRegisters, writeHoldingRegister2 and
 * checkResponceCrcLrc, so set it before sending. connect must run first, because every send and
 * receive goes through the port it stores and opens.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net;

namespace TelvaDex.ModbusRTU
{
    /// <summary>
    /// Class to handle Modbus RTU comms
    /// </summary>
    public class ModbusRTUComms
    {
        /// <summary>
        /// Held from connect onward. The send and receive methods use it without a null check, so
        /// they throw until connect has run.
        /// </summary>
        public SerialPort _serialPort;
        /// <summary>
        /// Count returned by the last SerialPort.Read in the receive methods; it can be smaller
        /// than the returned array.
        /// </summary>
        public int _bytesRead = 0;

        /// <summary>
        /// Framing bytes that getAsciiBytes places around the hex text of an ASCII frame.
        /// </summary>
        private Byte colon = System.Text.Encoding.ASCII.GetBytes(":")[0];
        private Byte carrageReturn = System.Text.Encoding.ASCII.GetBytes("\r")[0];
        private Byte lineFeed = System.Text.Encoding.ASCII.GetBytes("\n")[0];

        /// <summary>
        /// false selects RTU binary framing with a CRC; true selects ASCII hex framing with an LRC.
        /// </summary>
        public bool IsASCII = false;

        /// <summary>
        /// The read function codes that readHoldingRegisterFormat sends for each register type.
        /// </summary>
        public enum ModbusFunctionCode
        {
            ReadHoldingRegistersRequest = 3,
            ReadInputRegistersRequest = 4
        }

        public ModbusRTUComms()
        {
        }

        /// <summary>
        /// Stores the port and opens it. Settings such as baud rate and timeouts are used exactly
        /// as the caller configured them; nothing here changes them.
        /// </summary>
        public void connect(SerialPort serialPort)
        {
            _serialPort = serialPort;

            _serialPort.Open();
        }
        public void disconnect()
        {
            _serialPort.Close();
        }
        

        /// <summary>
        /// Returns the six unchecked bytes of a read request: address, function code, start
        /// register and register count. Function 3 is the default, so a register type that is
        /// neither holding nor input still gets 3. No CRC is added here;
        /// sendReadHoldingRegisterRequest appends it.
        /// </summary>
        public byte[] readHoldingRegisterFormat(byte deviceAddress, short registerAddress, short registerQuantity, ModbusRegisterInfo.ModbusRegisterType registerType)
        {
            byte readCommand = (byte)ModbusFunctionCode.ReadHoldingRegistersRequest;
            //if is holding register then command is 3
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                readCommand = (byte)ModbusFunctionCode.ReadHoldingRegistersRequest;
            //If is input register then command is 4
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.InputRegister)
                readCommand = (byte)ModbusFunctionCode.ReadInputRegistersRequest;

            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);

            writer.Write(deviceAddress);
            writer.Write(readCommand);
            // HostToNetworkOrder swaps the short's bytes on a little-endian host, and BinaryWriter
            // writes little-endian. The field therefore goes out high byte first: register 0x006B
            // is sent as 0x00, 0x6B.
            writer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            writer.Write(IPAddress.HostToNetworkOrder(registerQuantity));
            writer.Flush();
            // MemoryStream.ToArray still works after Close, so the buffer can be read on the next
            // line.
            memoryStream.Close();
            return memoryStream.ToArray();
        }
        /// <summary>
        /// Builds the same six bytes as readHoldingRegisterFormat and returns them followed by the
        /// two CRC bytes, eight bytes in all, always in RTU framing.
        /// </summary>
        public byte[] readHoldingRegisterFormat2(byte deviceAddress, short registerAddress, short registerQuantity, ModbusRegisterInfo.ModbusRegisterType registerType)
        {
            byte readCommand = (byte)ModbusFunctionCode.ReadHoldingRegistersRequest;
            //if is holding register then command is 3
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                readCommand = (byte)ModbusFunctionCode.ReadHoldingRegistersRequest;
            //If is input register then command is 4
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.InputRegister)
                readCommand = (byte)ModbusFunctionCode.ReadInputRegistersRequest;

            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);

            writer.Write(deviceAddress);
            writer.Write(readCommand);
            writer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            writer.Write(IPAddress.HostToNetworkOrder(registerQuantity));
            writer.Flush();
            memoryStream.Close();
            byte[] txArray = memoryStream.ToArray();
            CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
            byte[] crcArray = crc.CalculateCRC(txArray);

            // The request is copied into a second stream so that the CRC, computed over the first
            // six bytes, follows them.
            MemoryStream memoryStream2 = new MemoryStream();
            writer = new BinaryWriter(memoryStream2);
            foreach (byte b in txArray)
            {
                writer.Write(b);
            }
            foreach (byte b in crcArray)
            {
                writer.Write(b);
            }


            return memoryStream2.ToArray();
        }
        /// <summary>
        /// Builds a complete read request in the framing chosen by isAscii. In RTU it is the six
        /// request bytes plus two CRC bytes. In ASCII the LRC byte is appended to the six binary
        /// bytes and all seven are hex-encoded, giving 1 + 14 + 2 = 17 characters.
        /// </summary>
        public byte[] readHoldingRegisterFormat3(byte deviceAddress, short registerAddress, short registerQuantity, ModbusRegisterInfo.ModbusRegisterType registerType, bool isAscii)
        {
            byte readCommand = (byte)ModbusFunctionCode.ReadHoldingRegistersRequest;
            //if is holding register then command is 3
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                readCommand = (byte)ModbusFunctionCode.ReadHoldingRegistersRequest;
            //If is input register then command is 4
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.InputRegister)
                readCommand = (byte)ModbusFunctionCode.ReadInputRegistersRequest;
            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);

            writer.Write(deviceAddress);
            writer.Write(readCommand);
            writer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            writer.Write(IPAddress.HostToNetworkOrder(registerQuantity));
            // Snapshot of the six request bytes, taken before any checksum is written because the
            // checksum covers only these.
            byte[] temp = memoryStream.ToArray();
            if (isAscii)
            {
                LongitudinalRedundancyCheck lrc = new LongitudinalRedundancyCheck();
                byte lrcByte = lrc.calculateLRC(temp);
                writer.Write(lrcByte);
                writer.Flush();
                memoryStream.Close();
                temp = memoryStream.ToArray();
                return getAsciiBytes(temp);
            }
            else
            {
                CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
                byte[] crcArray = crc.CalculateCRC(temp);
                foreach (byte b in crcArray)
                {
                    writer.Write(b);
                }
                writer.Flush();
                memoryStream.Close();

                return memoryStream.ToArray();
            }

            
            
        }


        /// <summary>
        /// Sends a read request in RTU framing whatever IsASCII holds: the six request bytes and
        /// their CRC, eight bytes, written in one call.
        /// </summary>
        public void sendReadHoldingRegisterRequest(byte deviceAddress, short RegisterAddress, short RegisterQty, ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            byte[] serialPortOutData = readHoldingRegisterFormat(deviceAddress, RegisterAddress, RegisterQty, RegisterType);
            CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
            byte[] crcBytes = crc.CalculateCRC(serialPortOutData);
            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);
            foreach (byte b in serialPortOutData)
            {
                writer.Write(b);
            }
            foreach (byte b in crcBytes)
            {
                writer.Write(b);
            }
            byte[] outArray = memoryStream.ToArray();
            memoryStream.Flush();
            memoryStream.Close();
            _serialPort.Write(outArray, 0, outArray.Length);
        }
        /// <summary>
        /// Sends a read request framed according to IsASCII and returns how many bytes were
        /// written, 8 for RTU or 17 for ASCII. Exceptions from the port are not caught here.
        /// </summary>
        public int sendReadHoldingRegisterRequest3(byte deviceAddress, short RegisterAddress, short RegisterQty, ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            byte[] serialPortOutData = readHoldingRegisterFormat3(deviceAddress, RegisterAddress, RegisterQty, RegisterType, IsASCII);
            _serialPort.Write(serialPortOutData, 0, serialPortOutData.Length);
            return serialPortOutData.Length;
        }

        /// <summary>
        /// Reads up to the requested count. SerialPort.Read returns once any bytes are available,
        /// so the array keeps its full length with zeros past _bytesRead.
        /// </summary>
        public byte[] receiveFirstBytes(int numberOfBytesToReceive)
        {

            byte[] serialPortInData = new byte[numberOfBytesToReceive];
            _bytesRead = _serialPort.Read(serialPortInData, 0, numberOfBytesToReceive);
            
            return serialPortInData;
        }
        /// <summary>
        /// Takes only what is already in the port's input buffer, so any part of a reply still
        /// arriving is left for a later read.
        /// </summary>
        public byte[] receiveReadRegisterBytes()
        {
            int numberOfBytesToRead = _serialPort.BytesToRead;
            byte[] serialPortInData = new byte[numberOfBytesToRead];
            _bytesRead = _serialPort.Read(serialPortInData, 0, numberOfBytesToRead);
            return serialPortInData;
        }

        /// <summary>
        /// Returns the six bytes of a single-register write (function 6) with the value high byte
        /// first, without a CRC; writeHoldingRegister adds it.
        /// </summary>
        private byte[] writeHoldingRegisterFormat(byte SlaveAddress, short registerAddress, short Value)
        {
            byte writeCommand = 0x06;

            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);

            writer.Write(SlaveAddress);
            writer.Write(writeCommand);
            writer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            writer.Write(IPAddress.HostToNetworkOrder(Value));
            writer.Flush();
            return memoryStream.ToArray();
        }
        /// <summary>
        /// Builds a single-register write in the framing chosen by isAscii. ValueBytes are copied
        /// after the register address exactly as given, so the caller supplies them in wire order;
        /// function 6 carries one register, which is two bytes.
        /// </summary>
        private byte[] writeHoldingRegisterFormat2(byte SlaveAddress, short registerAddress, byte[] ValueBytes, bool isAscii)
        {
            byte writeCommand = 0x06;
            
            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);

            writer.Write(SlaveAddress);
            writer.Write(writeCommand);
            writer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            foreach (var item in ValueBytes)
            {
                writer.Write(item);
            }

            byte[] temp = memoryStream.ToArray();
            if (isAscii)
            {
                LongitudinalRedundancyCheck lrc = new LongitudinalRedundancyCheck();
                byte bLrc = lrc.calculateLRC(temp);
                writer.Write(bLrc);
                writer.Flush();
                memoryStream.Close();
                temp = memoryStream.ToArray();
                return getAsciiBytes(temp);
            }
            else
            {
                CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();


                byte[] crcValue = crc.CalculateCRC(temp);

                foreach (var item in crcValue)
                {
                    writer.Write(item);
                }
                writer.Flush();
                memoryStream.Close();
                return memoryStream.ToArray();
            }

        }

        /// <summary>
        /// Sends a function 16 write framed according to IsASCII and returns the number of bytes
        /// written, or 0 when the port write throws. Errors while building the frame are outside
        /// the try and propagate.
        /// </summary>
        public int writeMultipleRegisters(byte SlaveAddress, short RegisterAddress, short RegisterQty, byte[] ValueBytes)
        {
            
            byte[] transmitBytes = writeMultipleRegistersFormat(SlaveAddress, RegisterAddress, RegisterQty, ValueBytes, IsASCII);

            int outValue = 0;
            try
            {
                _serialPort.Write(transmitBytes, 0, transmitBytes.Length);
                outValue = transmitBytes.Length;
            }
            catch
            {
                outValue = 0;
            }
            return outValue;
            
        }
        /// <summary>
        /// Frame layout is address, 0x10, start register, register count, byte count, value bytes,
        /// then the checksum. For two registers with four value bytes the RTU frame is 1 + 1 + 2 +
        /// 2 + 1 + 4 + 2 = 13 bytes.
        /// </summary>
        public byte[] writeMultipleRegistersFormat(byte SlaveAddress, short registerAddress,short RegQty, byte[] ValueBytes, bool isAscii)
        {
            byte writeCommand = 0x10;

            // The cast keeps only the low eight bits, so a length of 256 is sent as 0. RegQty is
            // written as given and is not checked against this count.
            byte regByteQty = (byte)ValueBytes.Length;
            
            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);

            writer.Write(SlaveAddress);
            writer.Write(writeCommand);
            writer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            writer.Write(IPAddress.HostToNetworkOrder(RegQty));
            writer.Write(regByteQty);
            foreach (var item in ValueBytes)
            {
                writer.Write(item);
            }

            byte[] temp = memoryStream.ToArray();
            if (isAscii)
            {
                LongitudinalRedundancyCheck lrc = new LongitudinalRedundancyCheck();
                byte bLrc = lrc.calculateLRC(temp);
                writer.Write(bLrc);
                writer.Flush();
                memoryStream.Close();
                temp = memoryStream.ToArray();
                return getAsciiBytes(temp);
            }
            else
            {
                CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
                
                byte[] crcValue = crc.CalculateCRC(temp);
                
                foreach (var item in crcValue)
                {
                    writer.Write(item);
                }
                writer.Flush();
                memoryStream.Close();
                return memoryStream.ToArray();
            }
            
        }
        /// <summary>
        /// Sends a single-register write in RTU framing, then blocks on a read of up to 20 bytes.
        /// It reports success when the reply's second byte is the echoed function code 6; a Modbus
        /// exception reply carries 0x86 there and yields false. If the port has a ReadTimeout, a
        /// missing reply throws TimeoutException from SerialPort.Read.
        /// </summary>
        public bool writeHoldingRegister(byte slaveAddress, short registerAddress, short Value)
        {
            
            byte[] serialPortOutData = writeHoldingRegisterFormat(slaveAddress, registerAddress, Value);
            CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
            byte[] crcBytes = crc.CalculateCRC(serialPortOutData);
            byte[] outputByteArray = serialPortOutData;
            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);
            foreach (byte b in serialPortOutData)
            {
                writer.Write(b);
            }
            foreach (byte b in crcBytes)
            {
                writer.Write(b);
            }
            outputByteArray = memoryStream.ToArray();
            memoryStream.Flush();
            _serialPort.Write(outputByteArray, 0, outputByteArray.Length);
            // Bytes not filled by the read stay zero, so a reply shorter than two bytes reads as
            // failure.
            byte[] serialPortInData = new byte[20];
            _serialPort.Read(serialPortInData, 0, 20);
            if (serialPortInData[1] == 0x06)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Same pattern as writeMultipleRegisters but for function 6: returns the bytes written, or
        /// 0 if the port write throws.
        /// </summary>
        public int writeHoldingRegister2(byte slaveAddress, short registerAddress, byte[] ValueBytes)
        {
            
            byte[] transmitBytes = writeHoldingRegisterFormat2(slaveAddress, registerAddress, ValueBytes, IsASCII);

            int outValue = 0;
            try
            {
                _serialPort.Write(transmitBytes, 0, transmitBytes.Length);
                outValue = transmitBytes.Length;
            }
            catch
            {
                outValue = 0;
            }
            return outValue;
        }
        
        /// <summary>
        /// Returns true when the checksum carried by a reply matches one recomputed from its
        /// contents. It uses the LRC when IsASCII is set and the CRC otherwise.
        /// </summary>
        public bool checkResponceCrcLrc(byte[] returnMessage)
        {
            bool result = false;
            
            if (IsASCII)
            {
                // An ASCII frame ends with two LRC hex characters followed by CR LF, so the LRC
                // sits four and three positions from the end.
                byte[] bArray = new byte[2];
                bArray[0] = returnMessage[returnMessage.Length - 4];
                bArray[1] = returnMessage[returnMessage.Length - 3];
                byte receivedLrc = getBytesFromAscii(bArray)[0];
                // These are the hex characters between the leading colon and the LRC. For a
                // 17-character frame that is indexes 1 to 12: twelve characters that decode to six
                // bytes.
                byte[] sum = new byte[returnMessage.Length - 5];
                for (int i = 0; i < returnMessage.Length - 5; i++)
                {
                    sum[i] = returnMessage[i + 1];
                }
                byte[] buf = getBytesFromAscii(sum);
                LongitudinalRedundancyCheck LRC = new LongitudinalRedundancyCheck();
                byte calcLrc = LRC.calculateLRC(buf);
                if(receivedLrc==calcLrc)
                {
                    result = true;
                }
                
            }
            else
            {
                
                //get the sent crc values
                byte[] receivedCRC = new byte[2];
                // The last two bytes are the received CRC, low byte first. For messages of two
                // bytes or fewer they remain zero.
                if (returnMessage.Length > 2)
                {
                    receivedCRC[0] = returnMessage[returnMessage.Length - 2];
                    receivedCRC[1] = returnMessage[returnMessage.Length - 1];
                }
                //calculate the crc from the returned message
                byte[] sum = new byte[returnMessage.Length - 2];
                // The CRC is recomputed over everything before those two bytes and compared byte
                // by byte, in the order CalculateCRC returns them.
                for (int i = 0; i < returnMessage.Length - 2; i++)
                {
                    sum[i] = returnMessage[i];
                }
                CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
                byte[] calculatedCRC = crc.CalculateCRC(sum);
                if (calculatedCRC[0] == receivedCRC[0] && calculatedCRC[1] == receivedCRC[1])
                {
                    result = true;
                }
            }
            

            
            return result;
        }
        /// <summary>
        /// Wraps a binary frame as ASCII: a colon, two uppercase hex characters per byte, then CR
        /// LF. BitConverter.ToString yields "01-03" for {0x01, 0x03}; removing the dashes gives
        /// ":0103" followed by CR LF.
        /// </summary>
        private byte[] getAsciiBytes(byte[] messageBytes)
        {
            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memoryStream);
            writer.Write(colon);
            
            string hex = BitConverter.ToString(messageBytes).Replace("-", string.Empty);
            byte[] hexBytes = System.Text.Encoding.ASCII.GetBytes(hex);
            foreach (var item in hexBytes)
            {
                writer.Write(item);
            }
            writer.Write(carrageReturn);
            writer.Write(lineFeed);

            byte[] returnBytes = memoryStream.ToArray();
            writer.Flush();
            memoryStream.Close();
            return returnBytes;
        }
        /// <summary>
        /// Turns ASCII hex characters back into bytes, two characters per byte. An odd count throws
        /// ArrayMustBeEven before any parsing.
        /// </summary>
        public byte[] getBytesFromAscii(byte[] messageBytes)
        {
            if (messageBytes.Length % 2 != 0)
            {
                throw new ArrayMustBeEven("Ascii character array must be even!");
            }
            string hex = System.Text.Encoding.ASCII.GetString(messageBytes);
            return StringToByteArray(hex);
        }
        /// <summary>
        /// Parses each pair of characters as base 16, so "0A1F" gives {0x0A, 0x1F}. A non-hex
        /// character makes Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

    }
}
