/*
 * Fills WinForms combo boxes with serial port settings and converts byte arrays to and from
 * dash-separated hex text. attachCommonUiItems takes up to four boxes, skips any passed as null
 * and keeps the others in fields; the port box also gets a trailing +REFRESH+ entry whose
 * selection reloads the port list through the stored handler.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Ports;

namespace TelvaDex.ModbusRTU
{
    public class byteDiagnosticsHelper
    {
        public void attachCommonUiItems(ComboBox commPortComboBox, ComboBox ParityComboBox, ComboBox StopBitsComboBox, ComboBox BaudRateComboBox)
        {
            if (commPortComboBox != null)
            {
                _commPortComboBox = commPortComboBox;
                PopulateCommPortCombobox(_commPortComboBox);
                _commPortComboBox.SelectedIndexChanged += new EventHandler(_commPortComboBox_SelectedIndexChanged);
            }

            if (ParityComboBox != null)
            {
                _parityComboBox = ParityComboBox;
                // Binding DataSource lists every Parity value.
                _parityComboBox.DataSource = Enum.GetValues(typeof(Parity));
            }

            if (StopBitsComboBox != null)
            {
                _stopBitsComboBox = StopBitsComboBox;
                _stopBitsComboBox.Items.Add(StopBits.One);
                _stopBitsComboBox.Items.Add(StopBits.Two);
                // StopBits.None and OnePointFive are not offered.
                _stopBitsComboBox.SelectedIndex = 0;

            }

            if (BaudRateComboBox != null)
            {
                _baudRateComboBox = BaudRateComboBox;

                for (int i = 0; i < _baudRates.Length; i++)
                {
                    _baudRateComboBox.Items.Add(_baudRates[i]);
                }
                // Index 6 of _baudRates is 9600, so that rate is preselected; the index assumes
                // the box was empty, since the rates are appended to what it already holds.
                _baudRateComboBox.SelectedIndex = 6;

           }


        }

        void _commPortComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Compares with the literal entry added by PopulateCommPortCombobox; the cast needs
            // the selected item to be a string or null, as are the items added there.
            if ((String)_commPortComboBox.SelectedItem == "+REFRESH+")
            {
                this.PopulateCommPortCombobox(_commPortComboBox);
            }

        }

        /// <summary>
        /// Expects the form made by BitConverter.ToString, such as "0A-FF". Empty parts are
        /// skipped, so the empty text of an empty array gives an empty array; any other text makes
        /// Convert.ToByte throw.
        /// </summary>
        public byte[] StringToByteArray(String value)
        {
            String[] sKeys = value.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);  
            byte[] keys = new byte[sKeys.Length];

            for (int i = 0; i < sKeys.Length; i++)  
                keys[i] = Convert.ToByte(sKeys[i], 16);  
            return keys;  
        }

        /// <summary>
        /// Gives uppercase hex pairs joined by dashes: {10, 255} becomes "0A-FF", which
        /// StringToByteArray turns back into the same bytes; an empty array gives empty text.
        /// </summary>
        public String ByteArrayToString(byte[] ba)  
        {  
            return BitConverter.ToString(ba);  
        }

        /// <summary>
        /// Each starts as a placeholder box that attachCommonUiItems replaces with a caller's box;
        /// the port field is what the refresh handler reads.
        /// </summary>
        ComboBox _commPortComboBox = new ComboBox();
        ComboBox _parityComboBox = new ComboBox();
        ComboBox _stopBitsComboBox = new ComboBox();
        ComboBox _baudRateComboBox = new ComboBox();
        public int[] _baudRates = new int[] { 110, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 56000, 57600, 115200, 128000, 153600, 230400, 256000, 460800, 921600 };

        public void PopulateCommPortCombobox(ComboBox comboBoxCommPortSelect)
        {
            // The list is rebuilt from scratch with +REFRESH+ always last, so a refresh also loses
            // the current selection.
            comboBoxCommPortSelect.Items.Clear();



            String[] tempStringArray = System.IO.Ports.SerialPort.GetPortNames();


            comboBoxCommPortSelect.Items.AddRange(tempStringArray);
            comboBoxCommPortSelect.Items.Add("+REFRESH+");

        }

        /// <summary>
        /// Binds the box to every ModbusRegisterType value after removing any items added earlier.
        /// </summary>
        public void PopulateModbusRegisterTypeCommPort(ComboBox comboBoxRegisterType)
        {
            comboBoxRegisterType.Items.Clear();

            comboBoxRegisterType.DataSource = Enum.GetValues(typeof(ModbusRegisterInfo.ModbusRegisterType));



        }


    }
}
