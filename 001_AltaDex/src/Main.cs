/*
 * Keeps a Modbus RTU comms service running, shows the device's hardware, firmware and serial
 * strings, and lets the user read or write the calibration values listed in a CSV file, one grid
 * row per item. Grid row i and _configItemList[i] describe the same item, and every handler relies
 * on that match. Read and write handlers put register requests into the service's manual queue,
 * clear the row's Online Value and status cells, mark the item not updated and call startProcess.
 * timUpdate_Tick then matches replies to items by InternalID and fills in the rows. It calls
 * stopProcess once every item is updated, and timProcessCheck marks items that have not replied as
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TelvaDex.ModbusRTU;

namespace AltaDex
{
    public partial class Main : Form
    {
    	/// <summary>
    	/// Replaced with a new instance each time initialize runs, so the register list and
    	/// connection belong to the current settings.
    	/// </summary>
    	private ModbusRTUCommsService _commService;
        private CommsConfig _comConfig = new CommsConfig();
        /// <summary>
        /// Built from the CSV in Main_Load, in grid-row order; its ConfigItems share their
        /// ModbusRegInfo objects with requests sent to the service.
        /// </summary>
        private List<ConfigItems> _configItemList = new List<ConfigItems>();
        /// <summary>
        /// Set by startProcess and cleared by stopProcess; timUpdate_Tick checks for completion
        /// only while it is true.
        /// </summary>
        private bool _inProcess = false;

        public Main()
        {
            InitializeComponent();
            // Runs in the constructor, before Load, so the service is already polling when
            // Main_Load fills the grid.
            initialize();
        }

        private void initialize()
        {
            _commService = new ModbusRTUCommsService();

            // Initialize Non Config tags first
            byte devAddress = AltaDex.Properties.Settings.Default.DeviceAddress;
            // These three registers are added first, and in this order, because timUpdate_Tick
            // reads them back by index 0, 1 and 2. Serial No. differs from the other two only in
            // its count arguments, 2 and 4 instead of 1 and 2.
            _commService.addModbusRTUReadRegister("Hardware No.", devAddress, 0, ModbusRegisterInfo.ModbusRegisterType.HoldingRegister, ModbusRegisterInfo.ModbusDataValueType.ASCII, 
                                                  20, 1, 0,2,0);
            _commService.addModbusRTUReadRegister("Firmware No.", devAddress,1, ModbusRegisterInfo.ModbusRegisterType.HoldingRegister, ModbusRegisterInfo.ModbusDataValueType.ASCII, 
                                                  20, 1, 0,2,0);
            _commService.addModbusRTUReadRegister("Serial No.", devAddress,2, ModbusRegisterInfo.ModbusRegisterType.HoldingRegister, ModbusRegisterInfo.ModbusDataValueType.ASCII, 
                                                  20, 2, 0,4,0);
         
            // Settings are reloaded here, so after the Comms Setup dialog this picks up whatever
            // was saved before start opens the port.
            _comConfig.loadFromSettings();
            _commService.start(_comConfig.CommPort, _comConfig.BaudRate, _comConfig.Parity, _comConfig.StopBits, _comConfig.DataBits, _comConfig.IsAscii);
            timUpdate.Start();

        }


        private void Main_Load(object sender, EventArgs e)
        {

            CsvCalibrationManager csvManager = new CsvCalibrationManager();
            // The device address here comes from _comConfig, while the three identity registers
            // above use the stored DeviceAddress setting directly.
            _configItemList = csvManager.GetConfigItemsListFromCsv("CalibrationConstants.csv",_comConfig.DeviceAddress);

            foreach (ConfigItems item in _configItemList)
            {
                // Cell order follows the designer's columns: 0 Write button, 1 Read button, 2
                // Name, 3 Default, 4 Offline, 5 Online (left empty until a read), 6 Status.
                dgvConfigData.Rows.Add("Write", "Read",item.ModbusRegInfo.Name, item.defaultValue, item.offlineValue, null, AltaDex.Properties.Resources.NotLoaded);
            }
        }

        private void tsmiCommsSetup_Click(object sender, EventArgs e)
        {
            CommSettings commSettings = new CommSettings(_comConfig);
            commSettings.ShowDialog();
            
            // Nothing restarts unless the dialog reports a change. The timer is stopped before the
            // service, so no tick reaches a stopped service while initialize builds a new one.
            if( commSettings.ConfigChanged)
            {
                timUpdate.Stop();
                _commService.stop();
                initialize();
            }
        }

        private void timUpdate_Tick(object sender, EventArgs e)
        {

            // On a comm error the identity boxes show "?" rather than keeping stale text.
            // Otherwise they are refreshed from the polled registers on every tick.
            bool isComError = _commService.checkForCommError();

            if( isComError)
            {
                bCommStatus.BackColor = Color.Red;
                tbFirmware.Text = "?";
                tbHardwareNum.Text = "?";
                tbSerial.Text ="?";
            }else
            {
                bCommStatus.BackColor = Color.Lime;

                ModbusTransferValues hardware  =  _commService.getRegisterValuesUsingIndex(0);
                ModbusTransferValues firmware = _commService.getRegisterValuesUsingIndex(1);
                ModbusTransferValues serial = _commService.getRegisterValuesUsingIndex(2);

                tbHardwareNum.Text = hardware.AsciiValue;
                tbFirmware.Text = firmware.AsciiValue;
                tbSerial.Text = serial.AsciiValue;
            }

            // Each reply is matched to the first item with the same InternalID. A reply that
            // arrives after timProcessCheck has already marked the item failed still replaces its
            // error icon with the tick.
            List<ModbusTransferValues> manualReturnList = _commService.getManualReturnList();

            foreach( ModbusTransferValues vals in manualReturnList)
            {
                for( int i = 0; i<_configItemList.Count;i++)
                {
                    if( _configItemList[i].ModbusRegInfo.InternalID == vals.internalID)
                    {
                        _configItemList[i].ModbusRegInfo.registerValue = vals.registerValue;
                        _configItemList[i].updated = true;
                        // Replies to writes (WriteSingleRegister_06 or WriteMultRegisters_16)
                        // leave the Online Value cell empty, so only reads fill column 5; values
                        // are rounded to 6 decimals for display only.
                        if( _configItemList[i].ModbusRegInfo.RegisterType != ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16 && _configItemList[i].ModbusRegInfo.RegisterType != ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06)
                        {
                            // Example: a returned 3.14159265 is shown as 3.141593.
                            dgvConfigData.Rows[i].Cells[5].Value = Math.Round(vals.registerValue, 6);
                        }
                        _configItemList[i].updated = true;
                        if( !vals.CommError)
                            dgvConfigData.Rows[i].Cells[6].Value = AltaDex.Properties.Resources._112_Tick_Green_32x32_72;
                        else
                            dgvConfigData.Rows[i].Cells[6].Value = AltaDex.Properties.Resources._109_AllAnnotations_Error_32x32_72;
                        
                        break;
                    }
                }
            }

            //Check if we're done
            if( _inProcess)
            {
                // Completion means every item's updated flag is true, whether a reply or the
                // timeout set it.
                bool done = true;
                for( int i = 0; i<_configItemList.Count;i++)
                {
                    if( _configItemList[i].updated == false)
                    {
                        done = false;
                        break;
                    }
                }

                if(done)
                    stopProcess();

            }


        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer stops first, so no later tick can query the service after it is stopped.
            timUpdate.Stop();
            _commService.stop();
        }

        private void tsmiReadAllValues_Click(object sender, EventArgs e)
        {           

            // All rows are cleared before any request is queued, so a fast reply cannot be wiped
            // out afterwards.
            for( int i = 0; i<dgvConfigData.Rows.Count;i++)
            {
                dgvConfigData.Rows[i].Cells[5].Value = null;
                dgvConfigData.Rows[i].Cells[6].Value = AltaDex.Properties.Resources.NotLoaded;
               
            }
            for( int i = 0; i<_configItemList.Count;i++)
            {
                ConfigItems item = _configItemList[i];
                _configItemList[i].updated = false;
                // The type is reset to HoldingRegister because an earlier write leaves this shared
                // ModbusRegInfo set to a write type.
                item.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.HoldingRegister;
                // This overload passes 20 and zeros for the remaining settings and carries the
                // item's current ValueToWrite and InternalID, and the InternalID lets
                // timUpdate_Tick route the reply back to this row.
                _commService.addManualRegister(item.ModbusRegInfo.Name,item.ModbusRegInfo.DeviceAddress, 
                                               item.ModbusRegInfo.RegisterAddress, item.ModbusRegInfo.RegisterType,
                                               item.ModbusRegInfo.DataValueType, 20,item.ModbusRegInfo.NumberOfRegisters,0,0,0,
                                               item.ModbusRegInfo.InternalID,item.ModbusRegInfo.ValueToWrite);
            }

            startProcess();

        }

        private void dgvConfigData_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView senderGrid = (DataGridView)sender;

            // The RowIndex check skips clicks on the header row. Only the two button columns get
            // here.
            if (senderGrid.Columns[e.ColumnIndex] is DataGridViewButtonColumn && e.RowIndex >= 0)
            {
                
                if( senderGrid.Columns[e.ColumnIndex].Name == "colWriteValue")
                {
                    // Handle Write Value.
                    dgvConfigData.Rows[e.RowIndex].Cells[6].Value = AltaDex.Properties.Resources.NotLoaded;
                    dgvConfigData.Rows[e.RowIndex].Cells[5].Value = null;

                    ConfigItems item = _configItemList[e.RowIndex];
                    _configItemList[e.RowIndex].updated = false;

                    // A single-row write sends the offline value the user set, not the default.
                    item.ModbusRegInfo.ValueToWrite = item.offlineValue;
                    // In this tool, writing a multi-register value uses WriteMultRegisters_16 and
                    // writing a single register uses WriteSingleRegister_06. Reads use
                    // HoldingRegister, and timUpdate uses the type to decide whether to show the
                    // returned value.
                    if(item.ModbusRegInfo.NumberOfRegisters > 1)
                    {
                        item.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16;
                    }else{
                        item.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06;
                    }
                    // The shared ModbusRegInfo object itself is queued here, unlike the bulk menu
                    // actions, which pass its fields separately.
                    _commService.addManualRegister(item.ModbusRegInfo);

                    startProcess();
                    
                }else if( senderGrid.Columns[e.ColumnIndex].Name == "colReadValue")
                {
                    // Handle Read Value.
                    _configItemList[e.RowIndex].updated = false;
                    dgvConfigData.Rows[e.RowIndex].Cells[6].Value = AltaDex.Properties.Resources.NotLoaded;
                    dgvConfigData.Rows[e.RowIndex].Cells[5].Value = null;

                    ConfigItems item = _configItemList[e.RowIndex];
                    // A single read still puts the default value into ValueToWrite, but its
                    // register type is set to HoldingRegister.
                    item.ModbusRegInfo.ValueToWrite = item.defaultValue;
                    item.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.HoldingRegister;
                    _commService.addManualRegister(item.ModbusRegInfo);

                    startProcess();
                }
            }
        }

        private void dgvConfigData_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {


            DataGridView senderGrid = (DataGridView)sender;

            // Only the Offline Value column can be edited, and only through the SetValue dialog.
            // Negative indices from header double-clicks are rejected first.
            if (e.ColumnIndex >= 0 && e.RowIndex >= 0 && senderGrid.Columns[e.ColumnIndex].Name == "colOfflineValue")
            {
                //Display new form for entering a value.
                SetValue valueScreen = new SetValue( _configItemList[e.RowIndex].offlineValue,_configItemList[e.RowIndex].ModbusRegInfo.DataValueType);
                valueScreen.ShowDialog();

                if(valueScreen.ValueSet)
                {
                    //User has input a new value that we should save and update.
                    _configItemList[e.RowIndex].offlineValue = valueScreen.Value;
                    // The new value is only stored locally and shown; it reaches the device only
                    // when a write is started.
                    dgvConfigData.Rows[e.RowIndex].Cells[4].Value = valueScreen.Value; // Update on screen.
                }
            }
        }


        /// <summary>
        /// Disables the menu and shows the Processing panel until stopProcess runs. It also starts
        /// the timeout, which is restarted each time a new operation begins.
        /// </summary>
        public void startProcess()
        {
            timProcessCheck.Start();
            _inProcess = true;
            menuStrip1.Enabled = false;
            panProcessing.Visible = true;
        }

        /// <summary>
        /// Called from timUpdate_Tick once all items are updated. It also stops the timeout timer,
        /// so timProcessCheck does not go on ticking.
        /// </summary>
        public void stopProcess()
        {
            timProcessCheck.Stop();
            _inProcess = false;
            menuStrip1.Enabled = true;
            panProcessing.Visible = false;
        }

        /// <summary>
        /// Fires after the 10000 ms interval set in the designer. Example: if five items are queued
        /// and three reply in time, the other two get the error icon and are marked updated, so the
        /// next timUpdate tick finds all items done and calls stopProcess.
        /// </summary>
        private void timProcessCheck_Tick(object sender, EventArgs e)
        {
            for( int i = 0; i<_configItemList.Count;i++)
            {
                if( !_configItemList[i].updated)
                {
                    _configItemList[i].updated = true;
                    dgvConfigData.Rows[i].Cells[6].Value = AltaDex.Properties.Resources._109_AllAnnotations_Error_32x32_72;
                }
            }

           
        }

        private void tsmiWriteAllValues_Click(object sender, EventArgs e)
        {
            for( int i = 0; i<dgvConfigData.Rows.Count;i++)
            {
                dgvConfigData.Rows[i].Cells[5].Value = null;
                dgvConfigData.Rows[i].Cells[6].Value = AltaDex.Properties.Resources.NotLoaded;
               
            }
            for( int i = 0; i<_configItemList.Count;i++)
            {
                _configItemList[i].updated = false;
                ConfigItems item = _configItemList[i];
                // Example: an item spanning 2 registers is written with WriteMultRegisters_16, and
                // a 1-register item with WriteSingleRegister_06.
                if(item.ModbusRegInfo.NumberOfRegisters > 1)
                {
                    item.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16;
                }else{
                    item.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06;
                }
                // Each item's offline value is queued for writing, so any values changed by
                // double-click are sent together.
                item.ModbusRegInfo.ValueToWrite = item.offlineValue;

                _commService.addManualRegister(item.ModbusRegInfo.Name,item.ModbusRegInfo.DeviceAddress, 
                                               item.ModbusRegInfo.RegisterAddress, item.ModbusRegInfo.RegisterType,
                                               item.ModbusRegInfo.DataValueType, 20,item.ModbusRegInfo.NumberOfRegisters,0,0,0,
                                               item.ModbusRegInfo.InternalID,item.ModbusRegInfo.ValueToWrite);
            }

            startProcess();
        }

        private void tsmiWriteAllDefaultValues_Click(object sender, EventArgs e)
        {
            for( int i = 0; i<dgvConfigData.Rows.Count;i++)
            {
                dgvConfigData.Rows[i].Cells[5].Value = null;
                dgvConfigData.Rows[i].Cells[6].Value = AltaDex.Properties.Resources.NotLoaded; 
            }
            for( int i = 0; i<_configItemList.Count;i++)
            {
                _configItemList[i].updated = false;
                ConfigItems item = _configItemList[i];
                if(item.ModbusRegInfo.NumberOfRegisters > 1)
                {
                    item.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.WriteMultRegisters_16;
                }else{
                    item.ModbusRegInfo.RegisterType = ModbusRegisterInfo.ModbusRegisterType.WriteSingleRegister_06;
                }
                // The same as Write All Values except that each item's CSV default is written. It
                // also sets messageDelay to 20 on the shared register info, the same value passed
                // to the overload below.
                item.ModbusRegInfo.ValueToWrite = item.defaultValue;
                item.ModbusRegInfo.messageDelay = 20;

                _commService.addManualRegister(item.ModbusRegInfo.Name,item.ModbusRegInfo.DeviceAddress, 
                                               item.ModbusRegInfo.RegisterAddress, item.ModbusRegInfo.RegisterType,
                                               item.ModbusRegInfo.DataValueType, 20,item.ModbusRegInfo.NumberOfRegisters,0,0,0,
                                               item.ModbusRegInfo.InternalID,item.ModbusRegInfo.ValueToWrite);
            }

            startProcess();
        }

        private void tsmiExportConfig_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Future Functionality");
        }
    }
}
