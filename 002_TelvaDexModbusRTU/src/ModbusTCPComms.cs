/*
 * Builds Modbus TCP request frames and exchanges them with a device over one TcpClient, returning
 * the raw reply buffer. Connect must run before any read or write, because ReadRegisters,
 * WriteHoldingRegister and WriteSingleCoil all take their stream from the client it creates. Each
 * request comes from a Format method that writes big-endian header fields (transaction, protocol,
 * length, unit, function code) followed by two 16-bit fields. getFunctionCode picks the read
 * function code from the register type. Each reply is taken with a single read into a buffer whose
 * size the caller supplies.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.IO;


namespace TelvaDex.ModbusRTU
{
    public class ModbusTCPComms
    {
        private TcpClient _client;
        public void Connect(string address, int Port)
        {
            try
            {
                // Connect replaces any earlier client without closing it, so call Close first when
                // reconnecting. A read that gets no reply within a second throws.
                _client = new TcpClient(address, Port);
                _client.ReceiveTimeout = 1000;
            }
            catch
            {
                // Any connect failure reaches the caller as a plain Exception, and
                // ModbusTCPCommsService.start relies on that throw to schedule a reconnect.
                throw new Exception();
            }

        }

        public void Close()
        {
            // When Connect has never been called, _client is still null and this does nothing.
            _client?.Close();

        }

        public byte[] ReadRegisterFormat(Int16 TransactionID, Int16 ProtocalID, byte UnitID, Int16 StartAddress, Int16 RegisterQty, ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {

            // The header length field counts the bytes after it: unit id 1, function code 1, start
            // address 2 and quantity 2, which gives 6.
            Int16 length = 6;
            byte functionCode = getFunctionCode(RegisterType);

            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            // BinaryWriter always writes little-endian, so each Int16 is swapped to network order
            // first; TransactionID 1 goes out as 00 01.
            writer.Write(IPAddress.HostToNetworkOrder(TransactionID));
            writer.Write(IPAddress.HostToNetworkOrder(ProtocalID));
            writer.Write(IPAddress.HostToNetworkOrder(length));
            writer.Write(UnitID);
            writer.Write(functionCode);
            writer.Write(IPAddress.HostToNetworkOrder(StartAddress));
            writer.Write(IPAddress.HostToNetworkOrder(RegisterQty));
            writer.Flush();
            // The result is 12 bytes: 7 header bytes, then the function code, start address and
            // register quantity.
            return ms.ToArray();

        }

        public byte[] ReadRegisters(Int16 TransactionID, Int16 protocalID, byte UnitID, Int16 StartAddress, Int16 RegisterQty, Int16 ResponseLength, ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            // If the client was closed or never connected this throws, and the polling loop in
            // ModbusTCPCommsService counts that as a failed read.
            NetworkStream ns = _client.GetStream();

            byte[] ba = ReadRegisterFormat(TransactionID, protocalID, UnitID, StartAddress, RegisterQty, RegisterType);
            ns.Write(ba, 0, ba.Length);
            byte[] returnBa = new byte[ResponseLength];
            // Read waits until at least one byte arrives, and throws when the receive timeout
            // passes first.
            int numBytesRead = ns.Read(returnBa, 0, returnBa.Length);
            // The whole buffer is returned whatever numBytesRead is, so a reply shorter than
            // ResponseLength leaves zero bytes at its end.
            MemoryStream ms = new MemoryStream(returnBa);

            return ms.ToArray();

        }
        /// <summary>
        /// Unlike ReadRegisterFormat, the caller supplies Length and FunctionCode here, and the
        /// last field is a single 16-bit value, so the frame is again 12 bytes.
        /// </summary>
        public byte[] WriteHoldingRegistersFormat(Int16 TransactionID, Int16 ProtocalID, Int16 Length, byte UnitID, byte FunctionCode, Int16 StartAddress, Int16 RegisterValues)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(IPAddress.HostToNetworkOrder(TransactionID));
            writer.Write(IPAddress.HostToNetworkOrder(ProtocalID));
            writer.Write(IPAddress.HostToNetworkOrder(Length));
            writer.Write(UnitID);
            writer.Write(FunctionCode);
            writer.Write(IPAddress.HostToNetworkOrder(StartAddress));
            writer.Write(IPAddress.HostToNetworkOrder(RegisterValues));
            writer.Flush();
            return ms.ToArray();
        }
        /// <summary>
        /// Sends one write frame and returns a ResponseLength-sized buffer holding whatever the
        /// single read received.
        /// </summary>
        public byte[] WriteHoldingRegister(Int16 TransactionID, Int16 protocalID, Int16 Length, byte UnitID, byte FunctionCode, Int16 StartAddress, Int16 RegisterValue, Int16 ResponseLength)
        {
            NetworkStream ns = _client.GetStream();

            byte[] ba = WriteHoldingRegistersFormat(TransactionID, protocalID, Length, UnitID, FunctionCode, StartAddress, RegisterValue);
            ns.Write(ba, 0, ba.Length);
            byte[] returnBa = new byte[ResponseLength];
            int numBytesRead = ns.Read(returnBa, 0, returnBa.Length);
            MemoryStream ms = new MemoryStream(returnBa);

            return ms.ToArray();
        }
        /// <summary>
        /// Reuses the holding-register frame layout, with OutputAddress and OutputValue in the
        /// address and value slots.
        /// </summary>
        public byte[] WriteSingleCoil(Int16 TransactionID, Int16 protocalID, Int16 Length, byte UnitID, byte FunctionCode, Int16 OutputAddress, Int16 OutputValue, Int16 ResponseLength)
        {
            NetworkStream ns = _client.GetStream();

            byte[] ba = WriteHoldingRegistersFormat(TransactionID, protocalID, Length, UnitID, FunctionCode, OutputAddress, OutputValue);
            ns.Write(ba, 0, ba.Length);
            byte[] returnBa = new byte[ResponseLength];
            int numBytesRead = ns.Read(returnBa, 0, returnBa.Length);
            MemoryStream ms = new MemoryStream(returnBa);

            return ms.ToArray();
        }

        public byte getFunctionCode(ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            // 3 is the fallback, and only the two checks below replace it.
            byte returnVal = 3;
            if (RegisterType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                returnVal = 3;
            if (RegisterType == ModbusRegisterInfo.ModbusRegisterType.InputRegister)
                returnVal = 4;
            if (RegisterType == ModbusRegisterInfo.ModbusRegisterType.Coil)
                returnVal = 1;

            return returnVal;

        }




    }
}
