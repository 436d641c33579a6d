namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Raised when a card is inserted or removed, together with the power rail readings taken at
    /// that moment.
    /// </summary>
    public class CIUHotSwapEventArgs : System.EventArgs
    {
        /// <summary>
        /// Card swap state
        /// </summary>
        /// <value>True if card is installed</value>
        public bool Swapped { get; private set; }

        /// <summary>
        /// Power rail bus voltage
        /// </summary>
        /// <value>Voltage</value>
        public double BusVoltage { get; private set; }

        /// <summary>
        /// Power rail shunt voltage
        /// </summary>
        /// <value>Voltage</value>
        public double ShuntVoltage { get; private set; }

        /// <summary>
        /// Power rail current
        /// </summary>
        /// <value>Current in Amps</value>
        public double Current { get; private set; }

        public CIUHotSwapEventArgs(bool swapped, double bus, double shunt, double current)
        {
            this.Swapped = swapped;
            this.BusVoltage = bus;
            this.ShuntVoltage = shunt;
            this.Current = current;
        }
    }
}
