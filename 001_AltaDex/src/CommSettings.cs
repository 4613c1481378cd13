/*
 * A Windows Forms dialog that copies a CommsConfig into its controls when it is built, and copies
 * the controls back into the same object when Save is clicked. The constructor fills the port,
 * parity, stop-bit and baud-rate lists before it assigns SelectedItem, so that each assignment can
 * find the config's value among the items.
 */
using System;
using System.IO.Ports;
using TelvaDex.ModbusRTU;
using System.Windows.Forms;

namespace AltaDex
{
    /// <summary>
    /// Edits the serial settings held in a CommsConfig. Only the Save button copies the values
    /// back, saves them and sets ConfigChanged; closing the window any other way leaves
    /// ConfigChanged false and the CommsConfig as passed in.
    /// </summary>
    public class CommSettings : Form
    {
        private ComboBox cbCommPort;
        private ComboBox cbBaudRate;
        private ComboBox cbParity;
        private ComboBox cbStopBits;
        private NumericUpDown nudDataBits;
        private CheckBox chkAscii;
        private NumericUpDown nudDeviceAddress;
        private Button bSave;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;

        #region properties

        /// <summary>
        /// This is the caller's object, not a copy. bSave_Click writes into it, so the caller sees
        /// the new values through its own reference.
        /// </summary>
        private CommsConfig commsConfig;

        private bool configChanged = false;
        public bool ConfigChanged
        {
            get { return configChanged; }
            set { configChanged = value; }
        }
        #endregion

        #region stuff

        public CommSettings(CommsConfig config)
        {
            InitializeComponent();
            commsConfig = config;
            // The helper fills the port, parity, stop-bits and baud-rate lists. The port box also
            // takes a typed name, for a port that GetPortNames does not list.
            byteDiagnosticsHelper helper = new byteDiagnosticsHelper();
            helper.attachCommonUiItems(cbCommPort, cbParity, cbStopBits, cbBaudRate);
            cbCommPort.Text = commsConfig.CommPort;
            cbBaudRate.SelectedItem = commsConfig.BaudRate;
            cbParity.SelectedItem = commsConfig.Parity;
            cbStopBits.SelectedItem = commsConfig.StopBits;
            // NumericUpDown.Value throws when given a value outside Minimum and Maximum. DataBits
            // must therefore lie in 5 to 8, and DeviceAddress, below, in 1 to 247.
            nudDataBits.Value = commsConfig.DataBits;
            chkAscii.Checked = commsConfig.IsAscii;
            nudDeviceAddress.Value = commsConfig.DeviceAddress;
        }

        #endregion

        private void bSave_Click(object sender, EventArgs e)
        {
            commsConfig.CommPort = cbCommPort.Text;
            // The casts unbox the selected items, so each list needs a selection of the matching
            // type when Save is clicked.
            commsConfig.BaudRate = (int)cbBaudRate.SelectedItem;
            commsConfig.Parity = (Parity)cbParity.SelectedItem;
            commsConfig.StopBits = (StopBits)cbStopBits.SelectedItem;
            commsConfig.DataBits = (int)nudDataBits.Value;
            commsConfig.IsAscii = chkAscii.Checked;
            // The address box allows 1 to 247, which fits a byte without truncation.
            commsConfig.DeviceAddress = (byte)nudDeviceAddress.Value;
            commsConfig.saveSettings();
            // This is set only after saveSettings returns, so an exception from saving leaves
            // ConfigChanged false and the window open.
            ConfigChanged = true;
            this.Close();
        }

        #region Windows stuff

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.cbCommPort = new System.Windows.Forms.ComboBox();
            this.cbBaudRate = new System.Windows.Forms.ComboBox();
            this.cbParity = new System.Windows.Forms.ComboBox();
            this.cbStopBits = new System.Windows.Forms.ComboBox();
            this.nudDataBits = new System.Windows.Forms.NumericUpDown();
            this.chkAscii = new System.Windows.Forms.CheckBox();
            this.nudDeviceAddress = new System.Windows.Forms.NumericUpDown();
            this.bSave = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.nudDataBits)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudDeviceAddress)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(26, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Port";
            // 
            // cbCommPort
            // 
            this.cbCommPort.Location = new System.Drawing.Point(110, 12);
            this.cbCommPort.Name = "cbCommPort";
            this.cbCommPort.Size = new System.Drawing.Size(121, 21);
            this.cbCommPort.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 42);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(58, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Baud Rate";
            // 
            // cbBaudRate
            // 
            this.cbBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbBaudRate.Location = new System.Drawing.Point(110, 39);
            this.cbBaudRate.Name = "cbBaudRate";
            this.cbBaudRate.Size = new System.Drawing.Size(121, 21);
            this.cbBaudRate.TabIndex = 1;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 69);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(33, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "Parity";
            // 
            // cbParity
            // 
            this.cbParity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbParity.Location = new System.Drawing.Point(110, 66);
            this.cbParity.Name = "cbParity";
            this.cbParity.Size = new System.Drawing.Size(121, 21);
            this.cbParity.TabIndex = 2;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 96);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(49, 13);
            this.label4.TabIndex = 11;
            this.label4.Text = "Stop Bits";
            // 
            // cbStopBits
            // 
            this.cbStopBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbStopBits.Location = new System.Drawing.Point(110, 93);
            this.cbStopBits.Name = "cbStopBits";
            this.cbStopBits.Size = new System.Drawing.Size(121, 21);
            this.cbStopBits.TabIndex = 3;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 122);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(50, 13);
            this.label5.TabIndex = 12;
            this.label5.Text = "Data Bits";
            // 
            // nudDataBits
            // 
            this.nudDataBits.Location = new System.Drawing.Point(110, 120);
            this.nudDataBits.Maximum = new decimal(new int[] { 8, 0, 0, 0 });
            this.nudDataBits.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
            this.nudDataBits.Name = "nudDataBits";
            this.nudDataBits.Size = new System.Drawing.Size(121, 20);
            this.nudDataBits.TabIndex = 4;
            this.nudDataBits.Value = new decimal(new int[] { 8, 0, 0, 0 });
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 148);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(82, 13);
            this.label6.TabIndex = 13;
            this.label6.Text = "Device Address";
            // 
            // nudDeviceAddress
            // 
            this.nudDeviceAddress.Location = new System.Drawing.Point(110, 146);
            this.nudDeviceAddress.Maximum = new decimal(new int[] { 247, 0, 0, 0 });
            this.nudDeviceAddress.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudDeviceAddress.Name = "nudDeviceAddress";
            this.nudDeviceAddress.Size = new System.Drawing.Size(121, 20);
            this.nudDeviceAddress.TabIndex = 5;
            this.nudDeviceAddress.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // chkAscii
            // 
            this.chkAscii.AutoSize = true;
            this.chkAscii.Location = new System.Drawing.Point(110, 172);
            this.chkAscii.Name = "chkAscii";
            this.chkAscii.Size = new System.Drawing.Size(90, 17);
            this.chkAscii.TabIndex = 6;
            this.chkAscii.Text = "ASCII framing";
            this.chkAscii.UseVisualStyleBackColor = true;
            // 
            // bSave
            // 
            this.bSave.Location = new System.Drawing.Point(156, 199);
            this.bSave.Name = "bSave";
            this.bSave.Size = new System.Drawing.Size(75, 23);
            this.bSave.TabIndex = 7;
            this.bSave.Text = "Save";
            this.bSave.UseVisualStyleBackColor = true;
            this.bSave.Click += new System.EventHandler(this.bSave_Click);
            // 
            // CommSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(247, 236);
            this.Controls.Add(this.bSave);
            this.Controls.Add(this.chkAscii);
            this.Controls.Add(this.nudDeviceAddress);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.nudDataBits);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.cbStopBits);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.cbParity);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cbBaudRate);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cbCommPort);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "CommSettings";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "   Comms Setup";
            ((System.ComponentModel.ISupportInitialize)(this.nudDataBits)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudDeviceAddress)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
