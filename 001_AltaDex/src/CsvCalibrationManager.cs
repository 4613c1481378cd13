/*
 * Reads a comma-separated register list from a file and turns each data row into a ConfigItems
 * entry bound to one device address. GetConfigItemsListFromCsv skips the header lines and fills
 * each entry's name, start register, register count, value type and default value. It numbers the
 * entries in file order. getValTypeFromCodeString maps the short type codes in the fourth column
 * to Modbus value types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TelvaDex.ModbusRTU;

namespace AltaDex
{
    public class CsvCalibrationManager
    {
        public List<ConfigItems> GetConfigItemsListFromCsv(string CsvFilePath, byte deviceAddress)
        {
            List<ConfigItems> configItemList = new List<ConfigItems>();
            string csvRecord = "";
            try
            {
                // A read failure is swallowed and leaves csvRecord empty, so a missing or
                // unreadable file yields an empty list instead of an exception.
                csvRecord = System.IO.File.ReadAllText(CsvFilePath);
            }
            catch
            {
            }

            uint internalID = 0;
            if (csvRecord != String.Empty)
            {
               // Lines are split only at Environment.NewLine, so line breaks of any other form
               // stay inside a single line.
               string[] csvLines = csvRecord.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.None);
                // Starting at index 4 skips the first four lines as header, so a file with four or
                // fewer lines gives an empty list.
                for (int i = 4; i < csvLines.Length; i++)
                {
                    // Blank lines, such as the empty element after a trailing newline, are skipped
                    // and use up no ID.
                    if (csvLines[i] != String.Empty)
                    {
                        ConfigItems cI = new ConfigItems();
                        // Columns are name, register address, register count, type code and
                        // default value. A row with fewer than five fields, or with a non-numeric
                        // number field, throws. No catch covers this loop, so the exception
                        // reaches the caller and the rows already parsed are lost.
                        string[] csvLineItems = csvLines[i].Split(new char[] { ',' }, StringSplitOptions.None);
                        cI.ModbusRegInfo.DeviceAddress = deviceAddress;
                        cI.ModbusRegInfo.Name = csvLineItems[0];
                        // Convert.ToInt16 throws OverflowException outside -32768 to 32767.
                        cI.ModbusRegInfo.RegisterAddress = Convert.ToInt16(csvLineItems[1]);
                        cI.ModbusRegInfo.NumberOfRegisters = Convert.ToInt16(csvLineItems[2]);
                        cI.ModbusRegInfo.DataValueType = getValTypeFromCodeString(csvLineItems[3]);
                        // internalID counts only the rows added, so the IDs run 0, 1, 2 in file
                        // order even when blank lines lie between rows.
                        cI.ModbusRegInfo.InternalID = internalID;
                        // The invariant culture makes "1.5" parse as 1.5 whatever the system
                        // locale is.
                        cI.defaultValue = Convert.ToDouble(csvLineItems[4], CultureInfo.InvariantCulture);
                        cI.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.InputRegister;
                        cI.ModbusRegInfo.ValueToWrite = 0;
                        internalID++;
                        configItemList.Add(cI);
                    }
                }
            }
            
            return configItemList;
        }

        private ModbusRegisterInfo.ModbusDataValueType getValTypeFromCodeString(string stringValType)
        {
            // Lower-casing lets codes such as "F32S" match, and any unrecognised code falls back
            // to Int16.
            stringValType = stringValType.ToLower();
            ModbusRegisterInfo.ModbusDataValueType modValType = ModbusRegisterInfo.ModbusDataValueType.Int16;
            switch (stringValType)
            {
                case "f32":
                    modValType = ModbusRegisterInfo.ModbusDataValueType.SingleFloat;
                    break;
                case "f32s":
                    modValType = ModbusRegisterInfo.ModbusDataValueType.SingleFloatSwapped;
                    break;
                case "i16":
                    modValType = ModbusRegisterInfo.ModbusDataValueType.Int16;
                    break;
                case "u16":
                    modValType = ModbusRegisterInfo.ModbusDataValueType.UInt16;
                    break;
                case "i32":
                    modValType = ModbusRegisterInfo.ModbusDataValueType.Int32;
                    break;
                case "i32s":
                    modValType = ModbusRegisterInfo.ModbusDataValueType.Int32Swapped;
                    break;
                case "u32":
                    modValType = ModbusRegisterInfo.ModbusDataValueType.UInt32;
                    break;
                case "u32s":
                    modValType = ModbusRegisterInfo.ModbusDataValueType.UInt32Swapped;
                    break;
            }
            return modValType;
        }
    }
}
