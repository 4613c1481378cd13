/*
 * A small dialog for entering one numeric value suited to a Modbus value type. The constructor
 * builds the controls, stores the current value and type, sets the spinner's range and decimals
 * from the type, and then shows the current value. Pressing the button copies the spinner's value
 * into Value, sets ValueSet and closes the form. Closing the form any other way leaves ValueSet
 * false and Value at the value that was passed in.
 */
using System;
using System.Drawing;
using TelvaDex.ModbusRTU;
using System.Windows.Forms;

namespace AltaDex
{
    public class SetValue : Form
    {
        private NumericUpDown nudValue;
        private Button bSet;

        #region properties

        private double value;
        public double Value
        {
            get { return value; }
            set { this.value = value; }
        }

        private ModbusRegisterInfo.ModbusDataValueType dataValueType;
        public ModbusRegisterInfo.ModbusDataValueType DataValueType
        {
            get { return dataValueType; }
            set { dataValueType = value; }
        }

        /// <summary>
        /// True only after the Set button has been pressed, so the caller can tell a confirmed
        /// value from a cancelled dialog.
        /// </summary>
        private bool valueSet = false;
        public bool ValueSet
        {
            get { return valueSet; }
            set { valueSet = value; }
        }
        #endregion

        #region stuff

        public SetValue(double currentValue, ModbusRegisterInfo.ModbusDataValueType dataValType)
        {
            // Must run first, because it creates nudValue, which setNumericInput and the lines
            // after it use.
            InitializeComponent();
            DataValueType = dataValType;
            Value = currentValue;
            // Limits must be set before nudValue.Value is assigned, since the control's default
            // range is only 0 to 100. A current value outside the limits is shown at the nearest
            // limit, and a NaN leaves the control at 0, so the dialog still opens for editing.
            setNumericInput();
            if (!double.IsNaN(this.Value))
                this.nudValue.Value = (decimal)Math.Max((double)nudValue.Minimum, Math.Min((double)nudValue.Maximum, this.Value));
            ValueSet = false;
        }

        /// <summary>
        /// An unlisted type leaves the control's current range and decimals as they are. On the
        /// constructor path that is the NumericUpDown default of 0 to 100 with no decimals.
        /// </summary>
        public void setNumericInput()
        {
            switch (DataValueType)
            {
                case ModbusRegisterInfo.ModbusDataValueType.Int16:
                    nudValue.Maximum = Int16.MaxValue;
                    nudValue.Minimum = Int16.MinValue;
                    nudValue.DecimalPlaces = 0;
                    break;
                case ModbusRegisterInfo.ModbusDataValueType.UInt16:
                    nudValue.Maximum = UInt16.MaxValue;
                    nudValue.Minimum = UInt16.MinValue;
                    nudValue.DecimalPlaces = 0;
                    break;
                case ModbusRegisterInfo.ModbusDataValueType.Int32:
                    nudValue.Maximum = Int32.MaxValue;
                    nudValue.Minimum = Int32.MinValue;
                    nudValue.DecimalPlaces = 0;
                    break;
                case ModbusRegisterInfo.ModbusDataValueType.Int32Swapped:
                    nudValue.Maximum = Int32.MaxValue;
                    nudValue.Minimum = Int32.MinValue;
                    nudValue.DecimalPlaces = 0;
                    break;
                case ModbusRegisterInfo.ModbusDataValueType.UInt32:
                    // UInt32.MaxValue, 4294967295, fits in the decimal-typed Maximum without loss.
                    nudValue.Maximum = UInt32.MaxValue;
                    nudValue.Minimum = UInt32.MinValue;
                    nudValue.DecimalPlaces = 0;
                    break;
                case ModbusRegisterInfo.ModbusDataValueType.UInt32Swapped:
                    nudValue.Maximum = UInt32.MaxValue;
                    nudValue.Minimum = UInt32.MinValue;
                    nudValue.DecimalPlaces = 0;
                    break;
                case ModbusRegisterInfo.ModbusDataValueType.SingleFloat:
                    // Float types get the Int32 range with six decimal places, so values beyond
                    // about plus or minus 2147483647 cannot be entered.
                    nudValue.Maximum = Int32.MaxValue;
                    nudValue.Minimum = Int32.MinValue;
                    nudValue.DecimalPlaces = 6;
                    break;
                case ModbusRegisterInfo.ModbusDataValueType.SingleFloatSwapped:
                    nudValue.Maximum = Int32.MaxValue;
                    nudValue.Minimum = Int32.MinValue;
                    nudValue.DecimalPlaces = 6;
                    break;
            }            
        }

        #endregion

        private void bSet_Click(object sender, EventArgs e)
        {
            ValueSet = true;
            // The decimal is converted to double. A six-decimal entry such as 1.234567 becomes the
            // nearest double.
            this.Value = Convert.ToDouble(nudValue.Value);
            // Value and ValueSet are already set before the close, so they are ready to read once
            // the form has closed.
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
        /// <summary>
        /// Creates both controls, positions them and wires the button's Click to bSet_Click.
        /// Without that wiring, ValueSet would never become true.
        /// </summary>
        private void InitializeComponent()
        {
            this.nudValue = new System.Windows.Forms.NumericUpDown();
            this.bSet = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.nudValue)).BeginInit();
            this.SuspendLayout();
            // 
            // nudValue
            // 
            this.nudValue.Location = new System.Drawing.Point(35, 34);
            this.nudValue.Name = "nudValue";
            this.nudValue.Size = new System.Drawing.Size(120, 20);
            this.nudValue.TabIndex = 0;
            this.nudValue.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // bSet
            // 
            this.bSet.Location = new System.Drawing.Point(197, 34);
            this.bSet.Name = "bSet";
            this.bSet.Size = new System.Drawing.Size(75, 23);
            this.bSet.TabIndex = 1;
            this.bSet.Text = "Set Value";
            this.bSet.UseVisualStyleBackColor = true;
            this.bSet.Click += new System.EventHandler(this.bSet_Click);
            // 
            // SetValue
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(306, 95);
            this.Controls.Add(this.bSet);
            this.Controls.Add(this.nudValue);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "SetValue";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "   Set Value";
            ((System.ComponentModel.ISupportInitialize)(this.nudValue)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
