using System;



namespace TelvaDex.ModbusRTU
{
    /// <summary>
    /// Holds the configuration of one polled register together with its last result. The service
    /// reads and writes it only under its registers lock.
    /// </summary>
    public class ModbusRegisterInfo
    {
        public enum CommErrorType
        {
            CommTimeoutExceeded,
            InvalidReturnFunctionCode,
            CheckByteError,
            ValueConversionError,
            CouldNotWriteRegValues,
            GeneralError,
            None
        };

        /// <summary>
        /// General Name of register/variable to be read
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Device Address
        /// </summary>
        public Byte DeviceAddress { get; set; }
        /// <summary>
        /// Starting address (0000) to read registers value
        /// </summary>
        public Int16 RegisterAddress { get; set; }
        /// <summary>
        /// Last numeric value read from the register
        /// </summary>
        public double registerValue;
        /// <summary>
        /// Set only for ASCII registers, and it is null until the first read.
        /// </summary>
        public string AsciiValue;

        /// <summary>
        /// Read error flag of the register
        /// </summary>
        public Boolean ReadError { get; set; }

        /// <summary>
        /// Simple counter that shows when register value was updated.
        /// </summary>
        public Int32 UpdateCount { get; set; }

        /// <summary>
        /// Set when the last register read failed and cleared again on a successful read.
        /// </summary>
        public Boolean CommError { get; set; }
        /// <summary>
        /// Register Type... Input, Holding, Coil
        /// </summary>
        public ModbusRegisterType RegisterType { get; set; }
        /// <summary>
        /// Data Value Type ... Int16, byte, Int32, Ascii Char...
        /// </summary>
        public ModbusDataValueType DataValueType { get; set; }
        /// <summary>
        /// byte offset of the value within the returned data bytes
        /// </summary>
        public Int32 ByteOffset { get; set; }
        /// <summary>
        /// number of consecutive failed reads of the register.
        /// </summary>
        public Int32 readErrorCount = 0;
        /// <summary>
        /// number of read error attempts (Default 3) before the register goes into an error state
        /// </summary>
        public readonly int MaxErrorCount = 3;
        /// <summary>
        /// internal id
        /// </summary>
        public uint InternalID = 0;
        /// <summary>
        /// Number of contiguous registers
        /// </summary>
        public Int16 NumberOfRegisters { get; set; }
        /// <summary>
        /// Delay between messages for this register
        /// </summary>
        public Int32 messageDelay = 0;
        /// <summary>
        /// Type of the last communications error of the register
        /// </summary>
        public CommErrorType ModbusRegisterErrorType { get; set; }
        /// <summary>
        /// Additional information about the last error
        /// </summary>
        public string errorInfo { get; set; }
        /// <summary>
        /// Value to write to the register
        /// </summary>
        public double ValueToWrite { get; set; }
        /// <summary>
        /// Scaling of the value ( y1 = mx1 + b )
        /// </summary>
        public double ScaleOffset { get; set; }
        /// <summary>
        /// Read together with ScaleOffset as the m in y = mx + b.
        /// </summary>
        public double ScaleFactor { get; set; }
        /// <summary>
        /// Register Protocol for now TCP==0
        /// </summary>
        public Byte protocolID = 0;
        /// <summary>
        /// time to wait for a message to complete
        /// </summary>
        public Int32 messageWaitTime = 0;
        /// <summary>
        /// this value is utilized to configure how many chars we need to read from modbus for an ascii value
        /// </summary>
        public Int32 numOfAsciiChars = 1;

        public enum ModbusDataValueType
        {
            Bool,
            Byte,
            Sbyte,
            Int16,
            UInt16,
            Int32,
            /// <summary>
            /// TcpByteValueConverter has no branch for this type, so its reads return double.MinValue.
            /// </summary>
            Int32Swapped,
            UInt32,
            UInt32Swapped,
            Int64,
            UInt64,
            SingleFloat,
            SingleFloatSwapped,
            DoubleFloat,
            ASCII,

        }

        /// <summary>
        /// getFunctionCode maps Coil to function code 1. The write members map to code 3 when used
        /// for reads.
        /// </summary>
        public enum ModbusRegisterType
        {
            InputRegister,
            HoldingRegister,
            Coil,
            WriteSingleRegister_06,
            WriteMultRegisters_16
        }

        
        
        
    } 
}
