/*
 * Tests for the Modbus library. LibraryDeviceTests talks to the fixture's device processes through
 * the two serial services, the TCP service and the raw RTU class. Since the services poll on
 * background threads, each check waits with Until, and each test stops its service in finally.
 * LibraryTests needs no device and checks frame building, CRC and LRC, value conversion and the UI
 * helper with fixed byte arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelvaDex.ModbusRTU;
using Xunit;
using static AltaDex.Tests.DeviceFixture;
using static TelvaDex.ModbusRTU.ModbusRegisterInfo;

namespace AltaDex.Tests
{
    [Collection("device")]
    public class LibraryDeviceTests
    {
        private readonly DeviceFixture _device;

        public LibraryDeviceTests(DeviceFixture device)
        {
            _device = device;
        }

        /// <summary>
        /// This waits until the manual return list is non-empty, then Single demands exactly one
        /// entry. Each test therefore adds one manual item and waits for its result before adding
        /// the next.
        /// </summary>
        private static ModbusTransferValues NextManualReturn(ModbusRTUCommsService service)
        {
            List<ModbusTransferValues> returned = null;
            Assert.True(Until(() => (returned = service.getManualReturnList()).Count > 0));
            return returned.Single();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void L1_ServicePollsAndRunsAManualWriteThenARead(bool isAscii)
        {
            ModbusRTUCommsService service = new ModbusRTUCommsService();
            service.addModbusRTUReadRegister("Hardware No.", 1, 0, ModbusRegisterType.HoldingRegister, ModbusDataValueType.ASCII, 20, 1, 0, 2, 0);
            service.start(isAscii ? _device.AsciiPort : _device.RtuPort, 9600, Parity.None, StopBits.One, 8, isAscii);
            try
            {
                // The first polled value shows that the service has opened the port and is getting
                // replies before any manual item is queued.
                Assert.True(Until(() => service.getRegisterValuesUsingIndex(0).AsciiValue == "H2"));

                // This writes -123456 as an Int32 over two registers from 200 with function 16; as
                // 0xFFFE1DC0 it fills both registers. The item's internal ID, 7, comes back on the
                // result.
                service.addManualRegister("Count", 1, 200, ModbusRegisterType.WriteMultRegisters_16, ModbusDataValueType.Int32, 20, 2, 0, 0, 0, 7, -123456);
                ModbusTransferValues written = NextManualReturn(service);
                Assert.Equal(7u, written.internalID);
                Assert.False(written.CommError);
                // the function-16 reply echoes the count at bytes 4-5
                Assert.NotEqual(CommErrorType.CouldNotWriteRegValues, written.CommErrorTypeEnum);
                Assert.Null(written.errorInfo);

                // The same two registers are read back with ID 8, and getting -123456 shows that
                // the write and the read use the same word order.
                service.addManualRegister("Count", 1, 200, ModbusRegisterType.HoldingRegister, ModbusDataValueType.Int32, 20, 2, 0, 0, 0, 8, 0);
                ModbusTransferValues read = NextManualReturn(service);
                Assert.Equal(8u, read.internalID);
                Assert.Equal(-123456, read.registerValue);
            }
            finally
            {
                service.stop();
            }
        }

        [Fact]
        public void L1_ServiceWithOnlyManualItemsGoesOnAfterAnExceptionReply()
        {
            ModbusRTUCommsService service = new ModbusRTUCommsService();
            // No polled registers are added, so the service runs on manual items alone.
            service.start(_device.RtuPort, 9600, Parity.None, StopBits.One, 8, false);
            try
            {
                // Function 6 writes -5 as an Sbyte into register 210.
                service.addManualRegister("Signed", 1, 210, ModbusRegisterType.WriteSingleRegister_06, ModbusDataValueType.Sbyte, 20, 1, 0, 0, 0, 1, -5);
                Assert.False(NextManualReturn(service).CommError);
                // a count of 0 is answered with exception 3, which is also the reply's third byte
                service.addManualRegister("None", 1, 210, ModbusRegisterType.HoldingRegister, ModbusDataValueType.Sbyte, 20, 0, 0, 0, 0, 2, 0);
                // The exception reply comes back as an invalid function code, and the next manual
                // item is still sent and answered.
                Assert.Equal(CommErrorType.InvalidReturnFunctionCode, NextManualReturn(service).CommErrorTypeEnum);
                service.addManualRegister("Signed", 1, 210, ModbusRegisterType.HoldingRegister, ModbusDataValueType.Sbyte, 20, 1, 0, 0, 0, 3, 0);
                // Reading the register back as Sbyte returns -5, the value written at the start.
                Assert.Equal(-5, NextManualReturn(service).registerValue);
            }
            finally
            {
                service.stop();
            }
        }

        [Fact]
        public void L1_AMissingPortIsACommError()
        {
            ModbusRTUCommsService service = new ModbusRTUCommsService();
            service.addModbusRTUReadRegister("Hardware No.", 1, 0, ModbusRegisterType.HoldingRegister, ModbusDataValueType.ASCII, 20, 1, 0, 2, 0);
            // The folder exists but holds no such pty, so opening fails. The error is checked
            // right after start with no Until, so it is set before start returns.
            service.start(Path.Combine(Folder, "missing"), 9600, Parity.None, StopBits.One, 8, false);
            Assert.True(service.checkForCommError());
            service.stop();
        }

        [Fact]
        public void L2_Service2PollsByIndexAndByName()
        {
            ModbusRTUCommsService2 service = new ModbusRTUCommsService2();
            service._serialPortName = _device.RtuPort;
            service.addModbusRTUReadRegister("Firmware No.", 1, 1, ModbusRegisterType.HoldingRegister, ModbusDataValueType.UInt16, 20, 1, 0, 0, 0);
            service.addModbusRTUReadRegister("Serial No.", 1, 2, ModbusRegisterType.InputRegister, ModbusDataValueType.ASCII, 20, 2, 0, 4, 0);
            service.start();
            try
            {
                // 'F' << 8 | '5' is 0x46 << 8 | 0x35 = 0x4635, or 17973: the two characters as one
                // big-endian UInt16. The input register item holds four characters in two
                // registers.
                Assert.True(Until(() => service.getRegisterValue("Firmware No.").registerValue == ('F' << 8 | '5')
                                        && service.getRegisterValuesUsingIndex(1).AsciiValue == "A123"));
                Assert.False(service.checkForCommError());
            }
            finally
            {
                service.stop();
            }
        }

        [Fact]
        public void L2_Service2StartsEmptyRestartsAndGoesOnAfterAnExceptionReply()
        {
            ModbusRTUComms comms = new ModbusRTUComms();
            // This writes -5 << 8, which is -1280 or 0xFB00, so the register's first byte is 0xFB,
            // the byte an Sbyte read takes as -5. The raw class is disconnected before the service
            // opens the same pty.
            comms.connect(new SerialPort(_device.RtuPort) { ReadTimeout = 2000 });
            Assert.True(comms.writeHoldingRegister(1, 410, -5 << 8));
            comms.disconnect();

            ModbusRTUCommsService2 service = new ModbusRTUCommsService2();
            service._serialPortName = _device.RtuPort;
            service.start();
            // The service runs with no registers first, so the two items added while it runs must
            // be picked up by its polling loop.
            System.Threading.Thread.Sleep(100);
            // a count of 0 is answered with exception 3
            service.addModbusRTUReadRegister("None", 1, 410, ModbusRegisterType.HoldingRegister, ModbusDataValueType.Sbyte, 20, 0, 0, 0, 0);
            service.addModbusRTUReadRegister("Signed", 1, 410, ModbusRegisterType.HoldingRegister, ModbusDataValueType.Sbyte, 20, 1, 0, 0, 0);
            try
            {
                // Ten updates of the second item show that polling carries on past the exception
                // reply to the first item.
                Assert.True(Until(() => service.getRegisterValuesUsingIndex(1).UpdateCount >= 10));
                Assert.Equal(-5, service.getRegisterValue("Signed").registerValue);
                Assert.Equal(CommErrorType.InvalidReturnFunctionCode, service.getRegisterValuesUsingIndex(0).CommErrorTypeEnum);

                service.stop();
                int updates = service.getRegisterValuesUsingIndex(1).UpdateCount;
                service.start();
                Assert.True(Until(() => service.getRegisterValuesUsingIndex(1).UpdateCount > updates));
            }
            finally
            {
                service.stop();
            }
        }

        [Fact]
        public void L3_TcpServiceKeepsPollingUntilStopped()
        {
            ModbusTCPCommsService service = new ModbusTCPCommsService();
            service.addModbusReadRegister("Hardware No.", 1, 0, ModbusRegisterType.HoldingRegister, ModbusDataValueType.ASCII, 0, 1, 0, 2, 0);
            service.addModbusReadRegister("Value", 1, 300, ModbusRegisterType.HoldingRegister, ModbusDataValueType.Int16, 0, 1, 0, 0, 0);
            service.addModbusReadRegister("Coil", 1, 300, ModbusRegisterType.Coil, ModbusDataValueType.Bool, 0, 1, 0, 0, 0);
            service.start("127.0.0.1", _device.TcpPort);
            Assert.True(Until(() => service.getRegisterValuesUsingIndex(0).AsciiValue == "H2"));

            // Function 6 writes 1234 to holding register 300. Function 5 with 0xFF00, which Modbus
            // uses for on, sets coil 300, which the Bool item then reads as 1.
            writeOverTcp(6, 300, 1234);
            writeOverTcp(5, 300, unchecked((short)0xFF00));
            Assert.True(Until(() => service.getRegisterValue("Value").registerValue == 1234 && service.getRegisterValue("Coil").registerValue == 1));

            service.stop();
            writeOverTcp(6, 300, 4321);
            // After stop, the new value 4321 must not appear within a second, so Until is expected
            // to time out.
            Assert.False(Until(() => service.getRegisterValue("Value").registerValue == 4321, 1));
        }

        [Fact]
        public void L3_TcpServiceReconnectsWhenTheDeviceAppears()
        {
            int port = FreePort();
            ModbusTCPCommsService service = new ModbusTCPCommsService();
            service.addModbusReadRegister("Hardware No.", 1, 0, ModbusRegisterType.HoldingRegister, ModbusDataValueType.ASCII, 0, 1, 0, 2, 0);
            // Nothing listens on the port yet, so the first connection fails and the error is set
            // right after start.
            service.start("127.0.0.1", port);
            Assert.True(service.checkForCommError());

            // A device started on that port later must be picked up without restarting the
            // service.
            System.Diagnostics.Process device = _device.Start("tcp", port.ToString());
            try
            {
                Assert.True(Until(() => !service.checkForCommError() && service.getRegisterValuesUsingIndex(0).AsciiValue == "H2"));
                service.stop();
            }
            finally
            {
                // The process is stopped here so the port closes, and the fixture's Dispose skips
                // processes that have exited.
                _device.Stop(device);
            }
        }

        [Fact]
        public void L3_TcpServiceStopsWhenTheDeviceWasNeverReached()
        {
            ModbusTCPCommsService service = new ModbusTCPCommsService();
            service.start("127.0.0.1", FreePort());
            Assert.True(service.checkForCommError());
            service.stop();
        }

        [Fact]
        public void L3_TcpServiceMarksADeviceThatStopsAnsweringAsAnError()
        {
            // The listener accepts connections into its backlog but is never read, so every
            // request times out and the item must be marked as a comm error.
            TcpListener quiet = new TcpListener(IPAddress.Loopback, 0);
            quiet.Start();
            ModbusTCPCommsService service = new ModbusTCPCommsService();
            service.addModbusReadRegister("Value", 1, 300, ModbusRegisterType.HoldingRegister, ModbusDataValueType.Int16, 0, 1, 0, 0, 0);
            service.start("127.0.0.1", ((IPEndPoint)quiet.LocalEndpoint).Port);
            try
            {
                // Until runs on another task so that a call that blocks cannot hold the test past
                // the ten-second Wait.
                Task<bool> errorShown = Task.Run(() => Until(() => service.getRegisterValuesUsingIndex(0).CommError));
                Assert.True(errorShown.Wait(10000) && errorShown.Result);
            }
            finally
            {
                service.stop();
                quiet.Stop();
            }
        }

        /// <summary>
        /// This opens a fresh connection for each write, so the service's own connection is left
        /// alone.
        /// </summary>
        private void writeOverTcp(byte function, short register, short value)
        {
            ModbusTCPComms comms = new ModbusTCPComms();
            comms.Connect("127.0.0.1", _device.TcpPort);
            byte[] reply = comms.WriteHoldingRegister(0, 0, 6, 1, function, register, value, 12);
            comms.Close();
            // A Modbus TCP reply starts with a seven-byte header, so byte 7 is the function code;
            // an exception reply would carry the code with its top bit set.
            Assert.Equal(function, reply[7]);
        }

        [Fact]
        public void L4_WriteHoldingRegisterRoundTrip()
        {
            ModbusRTUComms comms = new ModbusRTUComms();
            comms.connect(new SerialPort(_device.RtuPort) { ReadTimeout = 2000 });
            try
            {
                Assert.True(comms.writeHoldingRegister(1, 400, 77));
                // This drops any leftover bytes so that the next receive starts with the read
                // reply.
                comms._serialPort.DiscardInBuffer();
                comms.sendReadHoldingRegisterRequest(1, 400, 1, ModbusRegisterType.HoldingRegister);
                // Seven bytes are awaited: address, function, byte count, two data bytes and two
                // CRC bytes.
                Assert.True(Until(() => comms._serialPort.BytesToRead >= 7));
                byte[] reply = comms.receiveReadRegisterBytes();
                Assert.True(comms.checkResponceCrcLrc(reply));
                Assert.Equal(new byte[] { 1, 3, 2, 0, 77 }, reply.Take(5));
            }
            finally
            {
                comms.disconnect();
            }
        }
    }

    public class LibraryTests
    {
        [Fact]
        public void L4_BuildsReadAndWriteFramesWithTheirCheckBytes()
        {
            ModbusRTUComms comms = new ModbusRTUComms();
            // The frame is address 1, function 3, start 0x0064 (100), count 2, then the CRC low
            // byte first. With InputRegister, the same request carries function 4.
            Assert.Equal(new byte[] { 1, 3, 0, 0x64, 0, 2, 0x85, 0xD4 }, comms.readHoldingRegisterFormat3(1, 100, 2, ModbusRegisterType.HoldingRegister, false));
            Assert.Equal(new byte[] { 1, 4, 0, 0x64, 0, 2, 0x30, 0x14 }, comms.readHoldingRegisterFormat2(1, 100, 2, ModbusRegisterType.InputRegister));
            // The ASCII frame is ':' plus the same six bytes in hex, then the LRC and CR LF. The
            // bytes sum to 0x6A, and 0x100 - 0x6A = 0x96.
            Assert.Equal(":01030064000296\r\n", System.Text.Encoding.ASCII.GetString(comms.readHoldingRegisterFormat3(1, 100, 2, ModbusRegisterType.HoldingRegister, true)));
            // Function 16 adds a byte count, 4, ahead of the two registers' data, then the CRC.
            Assert.Equal(new byte[] { 1, 0x10, 0, 0x64, 0, 2, 4, 0, 1, 0, 2, 0x24, 0x75 }, comms.writeMultipleRegistersFormat(1, 100, 2, new byte[] { 0, 1, 0, 2 }, false));
        }

        [Fact]
        public void L4_ChecksTheCrcOrLrcOfAReply()
        {
            ModbusRTUComms comms = new ModbusRTUComms();
            Assert.True(comms.checkResponceCrcLrc(new byte[] { 1, 3, 4, 0, 1, 0, 2, 0x2A, 0x32 }));
            Assert.False(comms.checkResponceCrcLrc(new byte[] { 1, 3, 4, 0, 1, 0, 3, 0x2A, 0x32 }));
            comms.IsASCII = true;
            // Here the LRC covers 01 03 04 00 01 00 02, which sum to 11, so it is 0x100 - 11 =
            // 0xF5.
            Assert.True(comms.checkResponceCrcLrc(System.Text.Encoding.ASCII.GetBytes(":01030400010002F5\r\n")));
            Assert.False(comms.checkResponceCrcLrc(System.Text.Encoding.ASCII.GetBytes(":01030400010003F5\r\n")));
            // Hex text needs two characters per byte, so an odd count throws.
            Assert.Throws<ArrayMustBeEven>(() => comms.getBytesFromAscii(new byte[] { 0x30 }));
        }

        [Fact]
        public void L5_ConvertValueToBytesTakesEveryValueTheTypeHolds()
        {
            ValueConversion conversion = new ValueConversion();
            Assert.Equal(new byte[] { 0 }, conversion.ConvertValueToBytes(ModbusDataValueType.Byte, 0));
            Assert.Equal(new byte[] { 0, 0 }, conversion.ConvertValueToBytes(ModbusDataValueType.UInt16, 0));
            // Values go out big-endian: 65535 is FF FF and -32768 is 80 00.
            Assert.Equal(new byte[] { 0xFF, 0xFF }, conversion.ConvertValueToBytes(ModbusDataValueType.UInt16, 65535));
            Assert.Equal(new byte[] { 0x80, 0 }, conversion.ConvertValueToBytes(ModbusDataValueType.Int16, -32768));
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, conversion.ConvertValueToBytes(ModbusDataValueType.UInt32, 0));
            // The Swapped types put the low word first, so 1 as a UInt32 becomes 00 01 00 00.
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, conversion.ConvertValueToBytes(ModbusDataValueType.UInt32Swapped, 1));
            Assert.Equal(new byte[] { 0x3F, 0xC0, 0, 0 }, conversion.ConvertValueToBytes(ModbusDataValueType.SingleFloat, 1.5));
            // A value outside the type's range, and any ASCII value, gives null instead of bytes.
            Assert.Null(conversion.ConvertValueToBytes(ModbusDataValueType.UInt16, 65536));
            Assert.Null(conversion.ConvertValueToBytes(ModbusDataValueType.UInt32, -1));
            Assert.Null(conversion.ConvertValueToBytes(ModbusDataValueType.ASCII, 1));
        }

        [Fact]
        public void L5_ConvertsReplyBytesToNumbersAndText()
        {
            ValueConversion conversion = new ValueConversion();
            byte[] reply = { 1, 3, 4, 0, 1, 0, 2, 0x2A, 0x32 };
            // After the three header bytes the data is 00 01 00 02. As Int32 it is 0x00010002 =
            // 65538, and with the words swapped 0x00020001 = 131073. An offset of 2 reads the
            // Int16 from data bytes 2 and 3, which gives 2.
            Assert.Equal(65538, conversion.convertValueFromReturnedBytes(reply, ModbusDataValueType.Int32, 0));
            Assert.Equal(131073, conversion.convertValueFromReturnedBytes(reply, ModbusDataValueType.Int32Swapped, 0));
            Assert.Equal(2, conversion.convertValueFromReturnedBytes(reply, ModbusDataValueType.Int16, 2));
            // Swapping the words of 00 00 BF C0 gives 0xBFC00000, the single -1.5.
            Assert.Equal(-1.5, conversion.convertValueFromReturnedBytes(new byte[] { 1, 3, 4, 0, 0, 0xBF, 0xC0 }, ModbusDataValueType.SingleFloatSwapped, 0));
            // Only one data byte follows the header, too short for a UInt16, so the result is
            // double.MinValue.
            Assert.Equal(double.MinValue, conversion.convertValueFromReturnedBytes(new byte[] { 1, 3, 2, 0 }, ModbusDataValueType.UInt16, 0));
            Assert.Equal(-5, conversion.convertValueFromReturnedBytes(new byte[] { 1, 3, 2, 0xFB, 0 }, ModbusDataValueType.Sbyte, 0));
            // A length that runs past the data gives an empty string rather than an exception.
            Assert.Equal("A1", conversion.convertValueFromReturnedBytes(new byte[] { 1, 3, 2, 0x41, 0x31 }, ModbusDataValueType.ASCII, 0, 2));
            Assert.Equal("", conversion.convertValueFromReturnedBytes(new byte[] { 1, 3, 2, 0x41, 0x31 }, ModbusDataValueType.ASCII, 0, 3));
        }

        [Fact]
        public void L6_TcpConverterReadsAfterTheRtuOrTcpHeader()
        {
            TcpByteValueConverter converter = new TcpByteValueConverter();
            // Six header bytes, unit 1, function 3 and byte count 4 come first, so the data starts
            // at byte 9. FF FE is -2 as Int16, and 41 42 is "AB".
            byte[] tcpReply = { 0, 0, 0, 0, 0, 7, 1, 3, 4, 0xFF, 0xFE, 0x41, 0x42 };
            Assert.Equal(-2, converter.convertValueFromReturnedBytes(tcpReply, ModbusDataValueType.Int16, 0, TcpByteValueConverter.ModbusProtocolType.ModbusTcpMessage));
            Assert.Equal("AB", converter.convertValueFromReturnedBytes(tcpReply, ModbusDataValueType.ASCII, 2, 2, TcpByteValueConverter.ModbusProtocolType.ModbusTcpMessage));
            Assert.Equal(0x1234, converter.convertValueFromReturnedBytes(new byte[] { 1, 3, 2, 0x12, 0x34 }, ModbusDataValueType.UInt16, 0, TcpByteValueConverter.ModbusProtocolType.ModbusRtuMessage));
        }

        [Fact]
        public void L7_CrcAndLrc()
        {
            // The CRC comes low byte first, and empty input returns the start value 0xFFFF
            // unchanged.
            Assert.Equal(new byte[] { 0xC5, 0xCD }, new CyclicalRedundancyCheck().CalculateCRC(new byte[] { 1, 3, 0, 0, 0, 10 }));
            Assert.Equal(new byte[] { 0xFF, 0xFF }, new CyclicalRedundancyCheck().CalculateCRC(new byte[0]));
            // The LRC is the two's complement of the byte sum. 1 + 2 = 3 gives 0x100 - 3 = 0xFD,
            // and 0x80 + 0x80 wraps to 0, giving 0.
            Assert.Equal(0xFD, new LongitudinalRedundancyCheck().calculateLRC(new byte[] { 1, 2 }));
            Assert.Equal(0, new LongitudinalRedundancyCheck().calculateLRC(new byte[] { 0x80, 0x80 }));
        }

        [Fact]
        public void L8_FillsTheSerialSettingBoxesAndConvertsHexText()
        {
            byteDiagnosticsHelper helper = new byteDiagnosticsHelper();
            ComboBox port = new ComboBox(), parity = new ComboBox(), stopBits = new ComboBox(), baudRate = new ComboBox();
            using (Form form = new Form())
            {
                form.Controls.AddRange(new Control[] { port, parity, stopBits, baudRate });
                helper.attachCommonUiItems(port, parity, stopBits, baudRate);
                // The port list ends with a +REFRESH+ entry after the port names. The stop-bits
                // list offers only One and Two, and the baud rate starts at 9600.
                Assert.Equal("+REFRESH+", port.Items[port.Items.Count - 1]);
                Assert.Equal(Enum.GetValues(typeof(Parity)).Length, parity.Items.Count);
                Assert.Equal(new object[] { StopBits.One, StopBits.Two }, stopBits.Items.Cast<object>());
                Assert.Equal(9600, baudRate.SelectedItem);
            }
            // Hex text uses two digits per byte separated by dashes, in both directions.
            Assert.Equal(new byte[] { 0x0A, 0xFF }, helper.StringToByteArray("0A-FF"));
            Assert.Equal("0A-FF", helper.ByteArrayToString(new byte[] { 0x0A, 0xFF }));
        }
    }
}
