namespace Keysight.UXM.Platform.CIU
{
    using System;
    using System.Threading;

    /// <summary>
    /// Encapsulation of a TPS2483 power monitor on a channel card.
    /// </summary>
    internal class TPS2483 : XilinxI2C
    {
        /// <summary>
        /// Addresses of the TPS2483 device registers.
        /// </summary>
        private enum TPS2483Registers : byte
        {
            /// <summary>
            /// Configuration register address.
            /// </summary>
            Configuration = 0x00,

            /// <summary>
            /// Shunt voltage register address.
            /// </summary>
            ShuntVoltage = 0x01,

            /// <summary>
            /// Bus voltage register address.
            /// </summary>
            BusVoltage = 0x02,

            /// <summary>
            /// Current register address.
            /// </summary>
            Current = 0x04,

            /// <summary>
            /// Calibration register address.
            /// </summary>
            Calibration = 0x05,

            /// <summary>
            /// Mask/Enable configuration register address.
            /// </summary>
            MaskEnableConfiguration = 0x06,

            /// <summary>
            /// Alert limit register address.
            /// </summary>
            AlertLimitRegister = 0x07,

            /// <summary>
            /// Die identifier register address.
            /// </summary>
            DieId = 0xFF,
        }

        /// <summary>
        /// Gets the default configuration.
        /// </summary>
        private ushort DefaultConfiguration
        {
            // All continuous
            get { return 0x41A7; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TPS2483" /> class.
        /// </summary>
        /// <param name="cc">The channel.</param>
        /// <param name="sensor">The sensor.</param>
        /// <param name="logInstance">The logging instance.</param>
        /// <param name="client">The instrument's connection for processor communication.</param>
        /// <param name="controllerAddress">The I2C bus controller address.</param>
        public TPS2483(CIUChannelCard cc, char sensor, Logger logInstance, CIUVisaClient client, uint controllerAddress)
             : base(logInstance, client, string.Format("TPS2483 {0} Channel Card {1}", sensor, cc.BoardId), controllerAddress, 0x40)
        {
            // Monitoring stays off until EnableMonitoring(true) is called; DeviceSpecificInit also
            // turns it off.
            MonitoringEnabled = false;
        }

        /// <summary>
        /// Resets the device specific.
        /// </summary>
        protected override void DeviceSpecificReset()
        {
            // Writes only bit 15 of the configuration register, then waits 500 ms before any
            // further register access.
            this.WriteRegister(TPS2483Registers.Configuration, 0x8000);
            Thread.Sleep(500);
        }

        /// <summary>
        /// Initializes the device specific.
        /// </summary>
        protected override void DeviceSpecificInit()
        {
            // If the configuration does not match the expected value, it is rewritten and read
            // back once; a second mismatch is logged but does not stop initialisation.
            ushort ret = ReadRegister(TPS2483Registers.Configuration);

            if (DefaultConfiguration != ret)
            {
                Log(LogStatus.Info, "Configuration varies from expected ({0:X2} vs {1:X2}) - resetting....", DefaultConfiguration, ret);

                WriteRegister(TPS2483Registers.Configuration, DefaultConfiguration);

                ret = ReadRegister(TPS2483Registers.Configuration);

                if (DefaultConfiguration != ret)
                {
                    Log(LogStatus.Error, "Configuration still varies from expected ({0:X2} vs {1:X2})!", DefaultConfiguration, ret);
                }
            }
            else
            {
                Log(LogStatus.Info, "Configuration matches expected ({0:X2})....", DefaultConfiguration);
            }

            // 0.00512 / ((0.85 / 32767) * 0.04) is about 4934, cut to a ushort.
            this.WriteRegister(TPS2483Registers.Calibration, (ushort)this.CalibrationFactor);

            this.EnableMonitoring(false);

            double busVoltage;
            // These reads are only for logging the starting values.
            ReadBusVoltage(out busVoltage);

            double shuntVoltage;
            ReadShuntVoltage(out shuntVoltage);

            Log(LogStatus.Info, "Initial values bus: {0} volts, shunt {1} volts", busVoltage, shuntVoltage);
        }

        /// <summary>
        /// Gets the maximum current amps.
        /// </summary>
        /// <value>
        /// The maximum current amps.
        /// </value>
        private double MaximumCurrentAmps
        {
            get
            {
                return 0.85;
            }
        }

        /// <summary>
        /// Gets the shunt resistance ohms.
        /// </summary>
        /// <value>
        /// The shunt resistance ohms.
        /// </value>
        private double ShuntResistanceOhms
        {
            get
            {
                return 0.040;
            }
        }

        /// <summary>
        /// Gets the current LSB weight.
        /// </summary>
        /// <value>
        /// The current LSB weight.
        /// </value>
        private double CurrentLSBWeight
        {
            get
            {
                // Spreads 0.85 A across the positive 15-bit range, about 25.9 µA per bit.
                return this.MaximumCurrentAmps / 32767;
            }
        }

        /// <summary>
        /// Gets the shunt voltage LSB weight.
        /// </summary>
        /// <value>
        /// The shunt voltage LSB weight.
        /// </value>
        private double ShuntVoltageLSBWeight
        {
            get
            {
                return 0.0000025;
            }
        }

        /// <summary>
        /// Gets the bus voltage LSB weight.
        /// </summary>
        /// <value>
        /// The bus voltage LSB weight.
        /// </value>
        private double BusVoltageLSBWeight
        {
            get
            {
                return 0.00125;
            }
        }

        /// <summary>
        /// Gets the calibration factor.
        /// </summary>
        /// <value>
        /// The calibration factor.
        /// </value>
        private double CalibrationFactor
        {
            get
            {
                return 0.00512 / (this.CurrentLSBWeight * this.ShuntResistanceOhms);
            }
        }

        /// <summary>
        /// Gets the threshold current for finished power supply.
        /// </summary>
        /// <value>
        /// The threshold current.
        /// </value>
        private double ThresholdCurrent
        {
            get
            {
                return 0.1;
            }
        }

        /// <summary>
        /// Gets or sets the monitoring state of the device.
        /// </summary>
        public bool MonitoringEnabled { get;  private set; }

        /// <summary>
        /// Enables the monitoring.
        /// </summary>
        /// <param name="enable">Indicates whether monitoring should be enabled or disabled.</param>
        public void EnableMonitoring(bool enable)
        {
            if (this.Lock())
            {
                try
                {
                    if (enable)
                    {
                        // 0.1 A across 0.04 Ω is 4 mV, which is 1600 steps of 2.5 µV in the alert
                        // limit register.
                        double limit = this.ThresholdCurrent * ShuntResistanceOhms;

                        this.WriteRegister(TPS2483Registers.AlertLimitRegister, (ushort)(limit / this.ShuntVoltageLSBWeight));
                        // Alert enable bit 14, written as 0x4000.
                        this.WriteRegister(TPS2483Registers.MaskEnableConfiguration, 0x4000);
                    }
                    else
                    {
                        this.WriteRegister(TPS2483Registers.AlertLimitRegister, 0x0000);
                        this.WriteRegister(TPS2483Registers.MaskEnableConfiguration, 0x0000);
                    }

                    this.MonitoringEnabled = enable;
                }
                finally
                {
                    this.Unlock();
                }
            }
        }

        /// <summary>
        /// Reads the register.
        /// </summary>
        /// <param name="register">The register.</param>
        /// <returns>The register value.</returns>
        /// <remarks>
        /// Registers are 16 bit wide MSB transmitted first over I2C.
        /// </remarks>
        private ushort ReadRegister(TPS2483Registers register)
        {
            byte[] data;

            this.ReadI2CRegister((byte)register, out data, 2, 1000);

            // The first byte received is the high byte, for example {0x12, 0x34} gives 0x1234.
            return (ushort)((data[0] << 8) + data[1]);
        }

        /// <summary>
        /// Writes the register.
        /// </summary>
        /// <param name="register">The register.</param>
        /// <param name="value">The value.</param>
        /// <remarks>
        /// Registers are 16 bit wide MSB transmitted first over I2C.
        /// </remarks>
        private void WriteRegister(TPS2483Registers register, ushort value)
        {
            var data = new byte[] { (byte)((value >> 8) & 0x00FF), (byte)(value & 0xFF) };
            
            WriteI2CRegister((byte)register, data, 1000);
        }

        /// <summary>
        /// Reads the die identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void QueryDieId(out ushort id)
        {
            if (this.Lock())
            {
                try
                {
                    // If the lock cannot be taken, 0 is returned instead of a real id.
                    id = this.ReadRegister(TPS2483Registers.DieId);
                }
                finally
                {
                    this.Unlock();
                }
            }
            else
            {
                id = 0x00;
            }
        }

        /// <summary>
        /// Waits for supply to reach threshold current.
        /// </summary>
        /// <param name="timeoutMilliseconds">Time to allow for conversion (in ms).</param>
        /// <returns>true if the threshold current is reached, false otherwise.</returns>
        public bool WaitForSupplyThresholdToBeReached(uint timeoutMilliseconds)
        {
            bool stabilised = false;

            DateTime startTime = DateTime.Now;
            TimeSpan timeout = new TimeSpan(timeoutMilliseconds * 10000);


            double maximumCurrent = 0.0;

            // Polls about every 100 ms and returns as soon as the current exceeds 0.1 A.
            while (!stabilised && (DateTime.Now - startTime) < timeout)
            {
                double currentDraw;
                
                this.ReadShuntCurrent(out currentDraw);

                if (currentDraw > this.ThresholdCurrent)
                {
                    stabilised = true;
                }
                if (currentDraw > maximumCurrent)
                {
                    maximumCurrent = currentDraw;
                }

                Thread.Sleep(100);
            }

            if (stabilised)
            {
                Log(LogStatus.Info, string.Format("Threshold reached ({0}A)", maximumCurrent));
            }
            else
            {
                Log(LogStatus.Warning, "Supply threshold not reached - required {0}A, maximum measured {1}A", this.ThresholdCurrent, maximumCurrent);
            }

            return stabilised;
        }

        /// <summary>
        /// Waits for conversion to be completed.
        /// </summary>
        /// <param name="timeoutMs">Time to allow for conversion (in ms).</param>
        /// <returns>true if the read finished successfully, false otherwise.</returns>
        public bool WaitForConversion(uint timeoutMs)
        {
            bool completed = false;

            if (this.Lock())
            {
                try
                {
                    DateTime startTime = DateTime.Now;
                    TimeSpan timeout = new TimeSpan(timeoutMs * 10000);

                    do
                    {
                        // Bit 3 of the mask/enable register is read as the conversion-ready flag;
                        // the loop spins with no delay while holding the lock.
                        if (Helpers.IsBitSet(this.ReadRegister(TPS2483Registers.MaskEnableConfiguration), 3))
                        {
                            completed = true;
                        }
                    }
                    while (!completed && (DateTime.Now - startTime) < timeout);

                    if (!completed)
                    {
                        Log(LogStatus.Warning, "TPS2483 measurement not ready after {0}", timeout);
                    }
                }
                finally
                {
                    this.Unlock();
                }
            }

            return completed;
        }

        /// <summary>
        /// Reads the shunt voltage.
        /// </summary>
        /// <param name="voltage">The voltage.</param>
        public void ReadShuntVoltage(out double voltage)
        {
            if (this.Lock())
            {
                try
                {
                    ushort data = this.ReadRegister(TPS2483Registers.ShuntVoltage);

                    // if MSB set this is -v so must truncate toward -infinity
                    voltage = data;
                    // Two's complement: for example 0xFFFF becomes -1, which gives -2.5 µV.
                    if ((data & 0x8000) != 0)
                    {
                        voltage = voltage - (1 << 16);
                    }

                    voltage = voltage * ShuntVoltageLSBWeight;
                }
                finally
                {
                    this.Unlock();
                }
            }
            else
            {
                // If the lock cannot be taken, 0 V is returned without any error.
                voltage = 0.0;
            }
        }

        /// <summary>
        /// Reads the bus voltage.
        /// </summary>
        /// <param name="voltage">The voltage.</param>
        public void ReadBusVoltage(out double voltage)
        {
            if (this.Lock())
            {
                try
                {
                    voltage = this.ReadRegister(TPS2483Registers.BusVoltage);
                    voltage = voltage * this.BusVoltageLSBWeight;
                }
                finally
                {
                    this.Unlock();
                }
            }
            else
            {
                voltage = 0.0;
            }
        }

        /// <summary>
        /// Reads the shunt current.
        /// </summary>
        /// <param name="current">The shunt current.</param>
        public void ReadShuntCurrent(out double current)
        {
            if (this.Lock())
            {
                try
                {
                    current = (short)this.ReadRegister(TPS2483Registers.Current);

                    current = current * this.CurrentLSBWeight;
                }
                finally
                {
                    this.Unlock();
                }
            }
            else
            {
                current = 0.0;
            }
        }
    }
}
