/*
 * Holds service settings as public fields and auto-properties with no logic: a delimiter choice
 * from a five-value enum plus free-text delimiter, a list of channel configurations, an ID, serial
 * port settings and two flags. Only the channel list, created empty, and logZerosOnCommError,
 * which starts true, get initial values.
 */
using System;
using System.Collections.Generic;

using System.IO.Ports;

namespace TelvaDex.ModbusRTU
{
    public class ModbusRtuServiceConfig
    {
        public enum DelimitorType
        {
            Tab,
            Semicolon,
            Comma,
            Space,
            Custom
        }

        public DelimitorType LogFileDelimitor;

        public String CustomDelimitor;

        //channel list
        public List<ModbusRtuChannelConfig> ChannelConfigList = new List<ModbusRtuChannelConfig>();

        public Int32 serviceID
        {
            get;
            set;
        }


        public String CommPort
        {
            get;
            set;
        }

        public Int32 BaudRate
        {
            get;
            set;
        }

        public Boolean StabilityDelay
        {
            get;
            set;
        }

        public Parity SerialPortParity
        {
            get;
            set;
        }

        public StopBits SerialPortStopBits
        {
            get;
            set;
        }

        public Boolean logZerosOnCommError = true;

    }
}
