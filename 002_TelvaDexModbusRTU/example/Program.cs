/*
 * Both services poll on their own after start. The main thread waits two seconds and then prints
 * each service's latest values once, so a device that has not answered by then shows as a comm
 * error. The serial service takes its port name through a field set before start, while the TCP
 * service takes host and port as start arguments.
 */
using System;
using System.Threading;
using static TelvaDex.ModbusRTU.ModbusRegisterInfo;

namespace TelvaDex.ModbusRTU.Example
{
    /// <summary>
    /// Polls a device with ModbusRTUCommsService2 over a serial port and with ModbusTCPCommsService
    /// over Modbus TCP, prints a few register values, and stops both.
    ///   Example.exe SERIAL_PORT TCP_PORT [TCP_ADDRESS]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ModbusRTUCommsService2 rtu = new ModbusRTUCommsService2();
            rtu._serialPortName = args[0];
            rtu.addModbusRTUReadRegister("Hardware No.", 1, 0, ModbusRegisterType.HoldingRegister, ModbusDataValueType.ASCII, 20, 1, 0, 2, 0);
            rtu.addModbusRTUReadRegister("Register 10", 1, 10, ModbusRegisterType.HoldingRegister, ModbusDataValueType.Int16, 20, 1, 0, 0, 0);
            rtu.start();

            ModbusTCPCommsService tcp = new ModbusTCPCommsService();
            tcp.addModbusReadRegister("Serial No.", 1, 2, ModbusRegisterType.HoldingRegister, ModbusDataValueType.ASCII, 0, 2, 0, 4, 0);
            tcp.addModbusReadRegister("Register 11", 1, 11, ModbusRegisterType.HoldingRegister, ModbusDataValueType.UInt16, 0, 1, 0, 0, 0);
            // The host defaults to the loopback address when no third argument is given, and
            // int.Parse throws if the TCP port is not a number.
            tcp.start(args.Length > 2 ? args[2] : "127.0.0.1", int.Parse(args[1]));

            Thread.Sleep(2000);
            Console.WriteLine("RTU {0}: comm error {1}, Hardware No. {2}, Register 10 = {3}", args[0], rtu.checkForCommError(),
                              rtu.getRegisterValuesUsingIndex(0).AsciiValue, rtu.getRegisterValue("Register 10").registerValue);
            Console.WriteLine("TCP port {0}: comm error {1}, Serial No. {2}, Register 11 = {3}", args[1], tcp.checkForCommError(),
                              tcp.getRegisterValuesUsingIndex(0).AsciiValue, tcp.getRegisterValue("Register 11").registerValue);
            rtu.stop();
            tcp.stop();
        }
    }
}
