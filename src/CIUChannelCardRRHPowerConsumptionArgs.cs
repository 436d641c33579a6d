/*
 * Immutable event data holding one power-rail reading of bus voltage, shunt voltage and current.
 */
using System;

namespace Keysight.UXM.Platform.CIU
{
    public class CIUChannelCardRRHPowerConsumptionArgs : EventArgs
    {
        public double BusVoltage { get; private set; }
        public double ShuntVoltage { get; private set; }
        public double Current { get; private set; }


        /// <summary>
        /// Arguments are stored unchanged in order: bus, shunt, then current, with no range checks.
        /// </summary>
        public CIUChannelCardRRHPowerConsumptionArgs(double bus, double shunt, double current)
        {
            this.BusVoltage = bus;
            this.ShuntVoltage = shunt;
            this.Current = current;
        }
    }
}
