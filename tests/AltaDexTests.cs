/*
 * Tests for the application's dialogs and its CSV loader. Dialog controls are private, so Get
 * reads them by field name through reflection. Each test then sets controls, clicks or closes the
 * dialog, and checks what the dialog exposes afterwards. The CommSettings test writes the
 * application's stored settings and resets them in finally, and the CSV test swaps the thread
 * culture and restores it the same way.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AltaDex.Properties;
using TelvaDex.ModbusRTU;
using Xunit;
using static TelvaDex.ModbusRTU.ModbusRegisterInfo;

namespace AltaDex.Tests
{
    public class AltaDexTests
    {
        /// <summary>
        /// GetField returns null for an unknown or renamed field, which makes the call throw
        /// instead of comparing. A field of another type fails the cast.
        /// </summary>
        public static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// The expected ranges per type are: the 16-bit ranges for Int16 and UInt16, 0 to
        /// 4294967295 for UInt32Swapped, the int range with six decimal places for
        /// SingleFloatSwapped, and 0 to 100 for ASCII.
        /// </summary>
        [Theory]
        [InlineData(ModbusDataValueType.Int16, -32768, 32767, 0)]
        [InlineData(ModbusDataValueType.UInt16, 0, 65535, 0)]
        [InlineData(ModbusDataValueType.UInt32Swapped, 0, 4294967295, 0)]
        [InlineData(ModbusDataValueType.SingleFloatSwapped, -2147483648, 2147483647, 6)]
        [InlineData(ModbusDataValueType.ASCII, 0, 100, 0)]
        public void A6_SetValueTakesTheLimitsAndDecimalsOfTheRowType(ModbusDataValueType type, double minimum, double maximum, int decimals)
        {
            using (SetValue dialog = new SetValue(0, type))
            {
                NumericUpDown value = Get<NumericUpDown>(dialog, "nudValue");
                // Each double here is a whole number below 2^53, so the cast to decimal is exact.
                Assert.Equal((decimal)minimum, value.Minimum);
                Assert.Equal((decimal)maximum, value.Maximum);
                Assert.Equal(decimals, value.DecimalPlaces);
            }
        }

        [Fact]
        public void A6_SetValueOpensOnAValueOutsideTheLimits()
        {
            // NumericUpDown.Value throws outside its limits, so the dialog must bring such start
            // values into range itself. NaN is expected to open as 0, and 1e12 as int.MaxValue.
            using (SetValue dialog = new SetValue(double.NaN, ModbusDataValueType.SingleFloat))
                Assert.Equal(0, Get<NumericUpDown>(dialog, "nudValue").Value);
            using (SetValue dialog = new SetValue(1e12, ModbusDataValueType.SingleFloat))
                Assert.Equal(int.MaxValue, Get<NumericUpDown>(dialog, "nudValue").Value);
        }

        [Fact]
        public void A6_OnlySetValueStoresTheValue()
        {
            using (SetValue dialog = new SetValue(5, ModbusDataValueType.Int16))
            {
                // Button.PerformClick only clicks a button that can be selected, which needs the
                // form shown and visible.
                dialog.Show();
                Get<NumericUpDown>(dialog, "nudValue").Value = -7;
                dialog.Close();
                // Closing without Set keeps the value passed in, 5, even though the box was
                // changed to -7.
                Assert.False(dialog.ValueSet);
                Assert.Equal(5, dialog.Value);
            }
            using (SetValue dialog = new SetValue(5, ModbusDataValueType.Int16))
            {
                dialog.Show();
                Get<NumericUpDown>(dialog, "nudValue").Value = -7;
                Get<Button>(dialog, "bSet").PerformClick();
                Assert.True(dialog.ValueSet);
                Assert.Equal(-7, dialog.Value);
            }
        }

        [Fact]
        public void A7_CommSettingsSavesIntoTheConfigAndSettingsWhichLoadBack()
        {
            // Every field differs from what the second dialog saves, so the final comparison only
            // passes if Save copied each one.
            CommsConfig config = new CommsConfig { CommPort = "/dev/ttyS9", BaudRate = 19200, Parity = Parity.Even, StopBits = StopBits.Two, DataBits = 7, IsAscii = true, DeviceAddress = 5 };
            try
            {
                using (CommSettings dialog = new CommSettings(config))
                {
                    dialog.Show();
                    Assert.Equal("/dev/ttyS9", Get<ComboBox>(dialog, "cbCommPort").Text);
                    Assert.Equal(19200, Get<ComboBox>(dialog, "cbBaudRate").SelectedItem);
                    Assert.Equal(Parity.Even, Get<ComboBox>(dialog, "cbParity").SelectedItem);
                    Assert.Equal(StopBits.Two, Get<ComboBox>(dialog, "cbStopBits").SelectedItem);
                    Assert.Equal(7, Get<NumericUpDown>(dialog, "nudDataBits").Value);
                    Assert.True(Get<CheckBox>(dialog, "chkAscii").Checked);
                    Assert.Equal(5, Get<NumericUpDown>(dialog, "nudDeviceAddress").Value);
                    Get<ComboBox>(dialog, "cbCommPort").Text = "/dev/ttyS8";
                    dialog.Close();
                    Assert.False(dialog.ConfigChanged);
                    // Closing without Save leaves the caller's config untouched, although the port
                    // box was edited.
                    Assert.Equal("/dev/ttyS9", config.CommPort);
                }
                using (CommSettings dialog = new CommSettings(config))
                {
                    dialog.Show();
                    Get<ComboBox>(dialog, "cbCommPort").Text = "/tmp/port";
                    Get<ComboBox>(dialog, "cbBaudRate").SelectedItem = 38400;
                    Get<ComboBox>(dialog, "cbParity").SelectedItem = Parity.Odd;
                    Get<ComboBox>(dialog, "cbStopBits").SelectedItem = StopBits.One;
                    Get<NumericUpDown>(dialog, "nudDataBits").Value = 8;
                    Get<CheckBox>(dialog, "chkAscii").Checked = false;
                    Get<NumericUpDown>(dialog, "nudDeviceAddress").Value = 17;
                    Get<Button>(dialog, "bSave").PerformClick();
                    Assert.True(dialog.ConfigChanged);
                }
                // Reload drops the in-memory settings and rereads the stored ones, so loaded
                // proves that saveSettings persisted the values.
                Settings.Default.Reload();
                CommsConfig loaded = new CommsConfig();
                loaded.loadFromSettings();
                foreach (CommsConfig c in new[] { config, loaded })
                {
                    // DeviceAddress is compared as a byte because a boxed int 17 does not equal a
                    // boxed byte 17.
                    Assert.Equal(new object[] { "/tmp/port", 38400, Parity.Odd, StopBits.One, 8, false, (byte)17 },
                                 new object[] { c.CommPort, c.BaudRate, c.Parity, c.StopBits, c.DataBits, c.IsAscii, c.DeviceAddress });
                }
            }
            finally
            {
                // Reset puts the settings back to their defaults, so later runs start from them.
                Settings.Default.Reset();
            }
        }

        [Fact]
        public void CsvRowsFollowTheHeaderSkipBlankLinesAndMapTypeCodes()
        {
            string path = Path.GetTempFileName();
            // Rows before the header line are skipped, as are blank lines. The codes i16, U16 and
            // f32s map to Int16, UInt16 and SingleFloatSwapped, and the unknown code xyz is
            // expected to fall back to Int16.
            string[] lines = { "title", "a,b", "c", "Name,Register,Count,Type,Default",
                               "Zero,10,1,i16,-1", "", "Span,11,1,U16,2", "Gain,12,2,f32s,1.5", "Other,14,2,xyz,3", "" };
            File.WriteAllText(path, string.Join(Environment.NewLine, lines));
            // The file's decimal point holds where the culture's decimal separator is a comma.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var items = new CsvCalibrationManager().GetConfigItemsListFromCsv(path, 7);
                Assert.Equal(new[] { "Zero", "Span", "Gain", "Other" }, items.ConvertAll(i => i.ModbusRegInfo.Name));
                // InternalID counts the kept rows from 0 in file order, so blank lines take no
                // number.
                Assert.Equal(new uint[] { 0, 1, 2, 3 }, items.ConvertAll(i => i.ModbusRegInfo.InternalID));
                Assert.Equal(new short[] { 10, 11, 12, 14 }, items.ConvertAll(i => i.ModbusRegInfo.RegisterAddress));
                Assert.Equal(new short[] { 1, 1, 2, 2 }, items.ConvertAll(i => i.ModbusRegInfo.NumberOfRegisters));
                Assert.Equal("Int16 UInt16 SingleFloatSwapped Int16", string.Join(" ", items.ConvertAll(i => i.ModbusRegInfo.DataValueType)));
                // new[] mixes ints with 1.5, so the array is double[] and compares with
                // defaultValue as doubles.
                Assert.Equal(new[] { -1, 2, 1.5, 3 }, items.ConvertAll(i => i.defaultValue));
                Assert.All(items, i => Assert.Equal((byte)7, i.ModbusRegInfo.DeviceAddress));
                // A missing file gives an empty list rather than an exception.
                Assert.Empty(new CsvCalibrationManager().GetConfigItemsListFromCsv(path + ".missing", 7));
            }
            finally
            {
                // The culture is restored so that tests which follow on this thread do not run
                // under de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(path);
            }
        }
    }
}
