/*
 * Holds one channel's settings and its latest reading as plain data. The properties only wrap
 * private fields, and nothing validates or links the values. The register type defaults to holding
 * register and the data type to Int16.
 */
using System;
using static TelvaDex.ModbusRTU.ModbusRegisterInfo;

namespace TelvaDex.ModbusRTU
{
    public class ModbusRtuChannelConfig
    {
        private string channelName;
        private double channelValue;
        private string asciiValue;
        private int registerCount;
        private int byteOffset;
        private int asciiCharCount;
        public string ChannelName { get => channelName; set => channelName = value; }
        public double Value { get => channelValue; set => channelValue = value; }
        public string AsciiValue { get => asciiValue; set => asciiValue = value; }
        public int NumberOfRegisters { get => registerCount; set => registerCount = value; }
        public int ByteOffset { get => byteOffset; set => byteOffset = value; }
        public int numberOfAsciiChars { get => asciiCharCount; set => asciiCharCount = value; }

        public string Channel;
        public bool ReadError = false;
        public bool UpdateError = false;
        public int updateCount = 0;
        public int lastUpdateCount = 0;
        public int messageDelay = 0;
        public int messageWaitTime = 0;

        public bool Active;
        public bool LogToFile;

        public byte ChDeviceAddress;

        public ModbusRegisterType ChannelRegisterType = ModbusRegisterType.HoldingRegister;
       
        public ModbusDataValueType ChannelDataValueType = ModbusDataValueType.Int16;
        public short RegisterAddress;

        public double ScaleOffset;
        public double ScaleFactor;

        /// <summary>
        /// Repeats the register and data type defaults, and sets one ASCII character and an empty
        /// ASCII value. Fields not set here keep language defaults, so ScaleFactor and ScaleOffset
        /// start at 0 and Active starts false.
        /// </summary>
        public ModbusRtuChannelConfig()
        {
            ChannelRegisterType = ModbusRegisterType.HoldingRegister;
            ChannelDataValueType = ModbusDataValueType.Int16;
            Value = 0;
            numberOfAsciiChars = 1;
            AsciiValue = "";
        }
    }
}
