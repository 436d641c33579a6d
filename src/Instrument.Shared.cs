using System;

namespace Keysight.UXM.Platform.CIU
{
    public class CIULogEventArgs : EventArgs
    {
        /// <summary>
        /// Timestamp is a raw uint with no unit conversion made here.
        /// </summary>
        public uint Timestamp { get; set; }
        public LogStatus Status { get; set; }
        public string Message { get; set; }
    }

    public class CIUHotSwapEventArgs : EventArgs
    {
        public CIUHardwareStatus Status { get; set; }
    }

    public class CIUChannelCardRRHPowerConsumptionArgs : EventArgs
    {
        public double ActiveBiasMilliAmps { get; set; }
        public double ActiveBiasMilliVolts { get; set; }

        // A3 regulator measurements (can be 0 if AMP3 restriction status is ON)
        public double Amp3MilliAmps { get; set; }
        public double Amp3MilliVolts { get; set; }

        // Calculated features
        public double ActiveBiasMilliWatts { get; set; }

        // A3 power consumption (can be zero if AMP3 restriction status is ON)
        public double Amp3MilliWatts { get; set; }
    }

    /// <summary>
    /// sensor matches the index used by ReadTemperature.
    /// </summary>
    public delegate void TemperatureAlert(object sender, ushort sensor, double temperature);
    public delegate void ReferenceFrequencyLockStateChange(object sender, bool locked);
    public class LOClockStatusArgs : EventArgs
    {
        public bool Status { get; set; }
        public ICIULoCard Card { get; set; }
    }
}
