/*
 * Pairs one Modbus register description with a default value, an offline value and an updated
 * flag.
 */
using TelvaDex.ModbusRTU;

namespace AltaDex
{
    public class ConfigItems
    {
        public ModbusRegisterInfo ModbusRegInfo = new ModbusRegisterInfo();
        public double defaultValue;
        public double offlineValue = 0;
        public bool updated = true;
    }
}
