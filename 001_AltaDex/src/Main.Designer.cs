namespace AltaDex
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;
	
	public partial class Main : Form
	{
		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}
		
		private void InitializeComponent ()
		{
			this.components = new System.ComponentModel.Container ();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle9 = new System.Windows.Forms.DataGridViewCellStyle ();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle10 = new System.Windows.Forms.DataGridViewCellStyle ();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle11 = new System.Windows.Forms.DataGridViewCellStyle ();
			this.tbHardwareNum = new System.Windows.Forms.TextBox ();
			this.label1 = new System.Windows.Forms.Label ();
			this.label2 = new System.Windows.Forms.Label ();
			this.tbFirmware = new System.Windows.Forms.TextBox ();
			this.tbSerial = new System.Windows.Forms.TextBox ();
			this.label3 = new System.Windows.Forms.Label ();
			this.bCommStatus = new System.Windows.Forms.Button ();
			this.label7 = new System.Windows.Forms.Label ();
			this.dgvConfigData = new System.Windows.Forms.DataGridView ();
			this.menuStrip1 = new System.Windows.Forms.MenuStrip ();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem ();
			this.tsmiCommsSetup = new System.Windows.Forms.ToolStripMenuItem ();
			this.tsmiExportConfig = new System.Windows.Forms.ToolStripMenuItem ();
			this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem ();
			this.tsmiWriteAllValues = new System.Windows.Forms.ToolStripMenuItem ();
			this.tsmiReadAllValues = new System.Windows.Forms.ToolStripMenuItem ();
			this.tsmiWriteAllDefaultValues = new System.Windows.Forms.ToolStripMenuItem ();
			this.timUpdate = new System.Windows.Forms.Timer (this.components);
			this.panProcessing = new System.Windows.Forms.Panel ();
			this.label4 = new System.Windows.Forms.Label ();
			this.pictureBox1 = new System.Windows.Forms.PictureBox ();
			this.timProcessCheck = new System.Windows.Forms.Timer (this.components);
			this.colWriteValue = new System.Windows.Forms.DataGridViewButtonColumn ();
			this.colReadValue = new System.Windows.Forms.DataGridViewButtonColumn ();
			this.colName = new System.Windows.Forms.DataGridViewTextBoxColumn ();
			this.colDefaultValue = new System.Windows.Forms.DataGridViewTextBoxColumn ();
			this.colOfflineValue = new System.Windows.Forms.DataGridViewTextBoxColumn ();
			this.colOnlineValue = new System.Windows.Forms.DataGridViewTextBoxColumn ();
			this.colStatus = new System.Windows.Forms.DataGridViewImageColumn ();
			((System.ComponentModel.ISupportInitialize)(this.dgvConfigData)).BeginInit ();
			this.menuStrip1.SuspendLayout ();
			this.panProcessing.SuspendLayout ();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit ();
			this.SuspendLayout ();
			// 
			// tbHardwareNum
			// 
			this.tbHardwareNum.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.tbHardwareNum.Location = new System.Drawing.Point (739, 29);
			this.tbHardwareNum.Name = "tbHardwareNum";
			this.tbHardwareNum.ReadOnly = true;
			this.tbHardwareNum.Size = new System.Drawing.Size (114, 20);
			this.tbHardwareNum.TabIndex = 0;
			this.tbHardwareNum.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point (680, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size (53, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Hardware";
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point (684, 58);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size (49, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "Firmware";
			// 
			// tbFirmware
			// 
			this.tbFirmware.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.tbFirmware.Location = new System.Drawing.Point (739, 55);
			this.tbFirmware.Name = "tbFirmware";
			this.tbFirmware.ReadOnly = true;
			this.tbFirmware.Size = new System.Drawing.Size (114, 20);
			this.tbFirmware.TabIndex = 2;
			this.tbFirmware.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// tbSerial
			// 
			this.tbSerial.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.tbSerial.Location = new System.Drawing.Point (739, 81);
			this.tbSerial.Name = "tbSerial";
			this.tbSerial.ReadOnly = true;
			this.tbSerial.Size = new System.Drawing.Size (114, 20);
			this.tbSerial.TabIndex = 4;
			this.tbSerial.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point (684, 84);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size (43, 13);
			this.label3.TabIndex = 5;
			this.label3.Text = "Serial #";
			// 
			// bCommStatus
			// 
			this.bCommStatus.BackColor = System.Drawing.Color.Red;
			this.bCommStatus.Enabled = false;
			this.bCommStatus.FlatAppearance.BorderSize = 0;
			this.bCommStatus.Location = new System.Drawing.Point (16, 36);
			this.bCommStatus.Name = "bCommStatus";
			this.bCommStatus.Size = new System.Drawing.Size (45, 23);
			this.bCommStatus.TabIndex = 70;
			this.bCommStatus.UseVisualStyleBackColor = false;
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point (67, 41);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size (36, 13);
			this.label7.TabIndex = 69;
			this.label7.Text = "Comm";
			// 
			// dgvConfigData
			// 
			this.dgvConfigData.AllowUserToAddRows = false;
			this.dgvConfigData.AllowUserToDeleteRows = false;
			this.dgvConfigData.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
			this.dgvConfigData.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvConfigData.Columns.AddRange (new System.Windows.Forms.DataGridViewColumn[] {
                        this.colWriteValue,
                        this.colReadValue,
                        this.colName,
                        this.colDefaultValue,
                        this.colOfflineValue,
                        this.colOnlineValue,
                        this.colStatus});
			this.dgvConfigData.Location = new System.Drawing.Point (12, 113);
			this.dgvConfigData.Name = "dgvConfigData";
			this.dgvConfigData.Size = new System.Drawing.Size (841, 410);
			this.dgvConfigData.TabIndex = 71;
			this.dgvConfigData.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler (this.dgvConfigData_CellContentClick);
			this.dgvConfigData.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler (this.dgvConfigData_CellDoubleClick);
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange (new System.Windows.Forms.ToolStripItem[] {
                        this.fileToolStripMenuItem,
                        this.toolsToolStripMenuItem});
			this.menuStrip1.Location = new System.Drawing.Point (0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size (865, 24);
			this.menuStrip1.TabIndex = 73;
			this.menuStrip1.Text = "menuStripMain";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange (new System.Windows.Forms.ToolStripItem[] {
                        this.tsmiCommsSetup,
                        this.tsmiExportConfig});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size (37, 20);
			this.fileToolStripMenuItem.Text = "File";
			// 
			// tsmiCommsSetup
			// 
			this.tsmiCommsSetup.Name = "tsmiCommsSetup";
			this.tsmiCommsSetup.Size = new System.Drawing.Size (149, 22);
			this.tsmiCommsSetup.Text = "Comms Setup";
			this.tsmiCommsSetup.Click += new System.EventHandler (this.tsmiCommsSetup_Click);
			// 
			// tsmiExportConfig
			// 
			this.tsmiExportConfig.Name = "tsmiExportConfig";
			this.tsmiExportConfig.Size = new System.Drawing.Size (152, 22);
			this.tsmiExportConfig.Text = "Export Config";
			this.tsmiExportConfig.Click += new System.EventHandler (this.tsmiExportConfig_Click);
			// 
			// toolsToolStripMenuItem
			// 
			this.toolsToolStripMenuItem.DropDownItems.AddRange (new System.Windows.Forms.ToolStripItem[] {
                        this.tsmiWriteAllValues,
                        this.tsmiReadAllValues,
                        this.tsmiWriteAllDefaultValues});
			this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
			this.toolsToolStripMenuItem.Size = new System.Drawing.Size (47, 20);
			this.toolsToolStripMenuItem.Text = "Tools";
			// 
			// tsmiWriteAllValues
			// 
			this.tsmiWriteAllValues.Name = "tsmiWriteAllValues";
			this.tsmiWriteAllValues.Size = new System.Drawing.Size (196, 22);
			this.tsmiWriteAllValues.Text = "Write All Values";
			this.tsmiWriteAllValues.Click += new System.EventHandler (this.tsmiWriteAllValues_Click);
			// 
			// tsmiReadAllValues
			// 
			this.tsmiReadAllValues.Name = "tsmiReadAllValues";
			this.tsmiReadAllValues.Size = new System.Drawing.Size (196, 22);
			this.tsmiReadAllValues.Text = "Read All Values";
			this.tsmiReadAllValues.Click += new System.EventHandler (this.tsmiReadAllValues_Click);
			// 
			// tsmiWriteAllDefaultValues
			// 
			this.tsmiWriteAllDefaultValues.Name = "tsmiWriteAllDefaultValues";
			this.tsmiWriteAllDefaultValues.Size = new System.Drawing.Size (196, 22);
			this.tsmiWriteAllDefaultValues.Text = "Write All Default Values";
			this.tsmiWriteAllDefaultValues.Click += new System.EventHandler (this.tsmiWriteAllDefaultValues_Click);
			// 
			// timUpdate
			// 
			this.timUpdate.Tick += new System.EventHandler (this.timUpdate_Tick);
			// 
			// panProcessing
			// 
			this.panProcessing.Controls.Add (this.label4);
			this.panProcessing.Controls.Add (this.pictureBox1);
			this.panProcessing.Location = new System.Drawing.Point (325, 245);
			this.panProcessing.Name = "panProcessing";
			this.panProcessing.Size = new System.Drawing.Size (162, 68);
			this.panProcessing.TabIndex = 74;
			this.panProcessing.Visible = false;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point (75, 28);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size (68, 13);
			this.label4.TabIndex = 1;
			this.label4.Text = "Processing...";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = global::AltaDex.Properties.Resources.Loading;
			this.pictureBox1.Location = new System.Drawing.Point (6, 9);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size (63, 51);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// timProcessCheck
			// 
			this.timProcessCheck.Interval = 10000;
			this.timProcessCheck.Tick += new System.EventHandler (this.timProcessCheck_Tick);
			// 
			// colWriteValue
			// 
			this.colWriteValue.HeaderText = "Write Value";
			this.colWriteValue.Name = "colWriteValue";
			this.colWriteValue.Width = 50;
			// 
			// colReadValue
			// 
			this.colReadValue.HeaderText = "Read Value";
			this.colReadValue.Name = "colReadValue";
			this.colReadValue.Width = 50;
			// 
			// colName
			// 
			this.colName.HeaderText = "Name";
			this.colName.Name = "colName";
			this.colName.ReadOnly = true;
			this.colName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.colName.Width = 250;
			// 
			// colDefaultValue
			// 
			dataGridViewCellStyle9.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
			this.colDefaultValue.DefaultCellStyle = dataGridViewCellStyle9;
			this.colDefaultValue.HeaderText = "Default Value";
			this.colDefaultValue.Name = "colDefaultValue";
			this.colDefaultValue.ReadOnly = true;
			this.colDefaultValue.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.colDefaultValue.Width = 125;
			// 
			// colOfflineValue
			// 
			dataGridViewCellStyle10.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
			this.colOfflineValue.DefaultCellStyle = dataGridViewCellStyle10;
			this.colOfflineValue.HeaderText = "Offline Value";
			this.colOfflineValue.Name = "colOfflineValue";
			this.colOfflineValue.ReadOnly = true;
			this.colOfflineValue.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.colOfflineValue.Width = 125;
			// 
			// colOnlineValue
			// 
			dataGridViewCellStyle11.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
			this.colOnlineValue.DefaultCellStyle = dataGridViewCellStyle11;
			this.colOnlineValue.HeaderText = "Online Value";
			this.colOnlineValue.Name = "colOnlineValue";
			this.colOnlineValue.ReadOnly = true;
			this.colOnlineValue.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.colOnlineValue.Width = 125;
			// 
			// colStatus
			// 
			this.colStatus.HeaderText = "Status";
			this.colStatus.ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Zoom;
			this.colStatus.Name = "colStatus";
			this.colStatus.ReadOnly = true;
			this.colStatus.Width = 50;
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size (865, 535);
			this.Controls.Add (this.panProcessing);
			this.Controls.Add (this.dgvConfigData);
			this.Controls.Add (this.bCommStatus);
			this.Controls.Add (this.label7);
			this.Controls.Add (this.label3);
			this.Controls.Add (this.tbSerial);
			this.Controls.Add (this.label2);
			this.Controls.Add (this.tbFirmware);
			this.Controls.Add (this.label1);
			this.Controls.Add (this.tbHardwareNum);
			this.Controls.Add (this.menuStrip1);
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "Main";
			this.ShowIcon = false;
			this.Text = "AltaDex";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler (this.Main_FormClosing);
			this.Load += new System.EventHandler (this.Main_Load);
			((System.ComponentModel.ISupportInitialize)(this.dgvConfigData)).EndInit ();
			this.menuStrip1.ResumeLayout (false);
			this.menuStrip1.PerformLayout ();
			this.panProcessing.ResumeLayout (false);
			this.panProcessing.PerformLayout ();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit ();
			this.ResumeLayout (false);
			this.PerformLayout ();
		}
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.TextBox tbHardwareNum;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox tbFirmware;
		private System.Windows.Forms.TextBox tbSerial;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button bCommStatus;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.DataGridView dgvConfigData;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem tsmiCommsSetup;
		private System.Windows.Forms.ToolStripMenuItem tsmiExportConfig;
		private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem tsmiWriteAllValues;
		private System.Windows.Forms.ToolStripMenuItem tsmiReadAllValues;
		private System.Windows.Forms.ToolStripMenuItem tsmiWriteAllDefaultValues;
		private System.Windows.Forms.Timer timUpdate;
		private System.Windows.Forms.Panel panProcessing;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Timer timProcessCheck;
		private System.Windows.Forms.DataGridViewButtonColumn colWriteValue;
		private System.Windows.Forms.DataGridViewButtonColumn colReadValue;
		private System.Windows.Forms.DataGridViewTextBoxColumn colName;
		private System.Windows.Forms.DataGridViewTextBoxColumn colDefaultValue;
		private System.Windows.Forms.DataGridViewTextBoxColumn colOfflineValue;
		private System.Windows.Forms.DataGridViewTextBoxColumn colOnlineValue;
		private System.Windows.Forms.DataGridViewImageColumn colStatus;
	}
}
