/*
 * Holds the serial link settings (port name, baud rate, parity, stop bits, data bits, an ASCII
 * flag and a device address) and copies them to and from the application's stored settings.
 * loadFromSettings reads every stored value into the properties, and saveSettings writes them back
 * and persists them. Parity and stop bits are stored as enum names and parsed back on load.
 */
using System;
using System.IO.Ports;

namespace AltaDex
{
    public class CommsConfig
    {
        private string commPort;
        private int baudRate;
        private Parity parity;
        private StopBits stopBits;
        private int dataBits;
        private bool isAscii;
        private byte deviceAddress;

        public string CommPort
        {
            get { return commPort; }
            set { commPort = value; }
        }

        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        public Parity Parity
        {
            get { return parity; }
            set { parity = value; }
        }

        public StopBits StopBits
        {
            get { return stopBits; }
            set { stopBits = value; }
        }

        public int DataBits
        {
            get { return dataBits; }
            set { dataBits = value; }
        }

        public bool IsAscii
        {
            get { return isAscii; }
            set { isAscii = value; }
        }

        public byte DeviceAddress
        {
            get { return deviceAddress; }
            set { deviceAddress = value; }
        }

        public void loadFromSettings()
        {
            CommPort = AltaDex.Properties.Settings.Default.ComPort;
            BaudRate = AltaDex.Properties.Settings.Default.BaudRate;
            // Enum.Parse ignores case here, so both "none" and "None" work. An unknown name
            // throws, and nothing in this method catches it, so a bad stored value stops the load
            // partway with the earlier properties already assigned.
            Parity = (Parity)Enum.Parse(typeof(Parity), AltaDex.Properties.Settings.Default.Parity, true);
            StopBits = (StopBits)Enum.Parse(typeof(StopBits), AltaDex.Properties.Settings.Default.StopBits, true);
            DataBits = AltaDex.Properties.Settings.Default.DataBits;
            IsAscii = AltaDex.Properties.Settings.Default.IsAscii;
            DeviceAddress = AltaDex.Properties.Settings.Default.DeviceAddress;
        }

        public bool saveSettings()
        {
            bool success = false;
            try
            {
                AltaDex.Properties.Settings.Default.ComPort = this.CommPort;
                AltaDex.Properties.Settings.Default.BaudRate = this.BaudRate;
                // Stored as the enum name so that loadFromSettings can parse it back with
                // Enum.Parse.
                AltaDex.Properties.Settings.Default.Parity = this.Parity.ToString();
                AltaDex.Properties.Settings.Default.StopBits = this.StopBits.ToString();
                AltaDex.Properties.Settings.Default.DataBits = this.DataBits;
                AltaDex.Properties.Settings.Default.IsAscii = this.IsAscii;
                AltaDex.Properties.Settings.Default.DeviceAddress = this.DeviceAddress;
                // Any exception from Save or from the assignments above is swallowed and reported
                // as a false return, so callers must check the result to know whether anything was
                // persisted.
                AltaDex.Properties.Settings.Default.Save();
                success = true;
            }
            catch
            {
                success = false;
            }
            return success;
        }
    }
}
