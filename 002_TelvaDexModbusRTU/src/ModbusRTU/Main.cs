/*
 * Declares a contract for a Modbus RTU service that is started, given registers to read, checked
 * for errors and stopped, plus a struct carrying one register's result, error state and update
 * count.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;


namespace ModbusRTU
{
    public interface IOiModbusCommService
    {
        void start();
        bool checkForCommError();
        void stop();
        void addModbusReadRegister(string name, byte deviceAddress, Int16 registerAddress, TelvaDex.ModbusRTU.ModbusRegisterInfo.ModbusRegisterType registerType, TelvaDex.ModbusRTU.ModbusRegisterInfo.ModbusDataValueType dataValueType, int MessageDelay, Int32 NumberOfRegisters, int ByteOffset, int numOfAsciiChars, int messageWaitTime);
        /// <summary>
        /// Results can be fetched by position or, below, by the name given when the register was
        /// added.
        /// </summary>
        TelvaDex.ModbusRTU.ModbusTransferValues getRegisterValuesUsingIndex(int indexNum);
        TelvaDex.ModbusRTU.ModbusTransferValues getRegisterValue(string registerName);
    }
}

namespace TelvaDex.ModbusRTU
{
    /// <summary>
    /// As a struct, each returned result is a copy that later reads do not alter.
    /// </summary>
    public struct ModbusTransferValues
    {
        public double registerValue;
        public bool CommError;
        public int UpdateCount;
        public ModbusRegisterInfo.CommErrorType CommErrorTypeEnum;
        public string AsciiValue;
        public string errorInfo;
        public uint internalID;
        public ModbusRegisterInfo.ModbusRegisterType RegisterType;
    }
}
