namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Register addresses and command strobes for the CC1201 modem chip on the remote radio head
    /// link.
    /// </summary>
    public class RRHModemRegisters
    {
        #region CC120x_Defs
        //** CC120x CONFIG & STATUS REGISTERS**

        //*** Device and chip configuration registers ***
        //-- General Purpose IO Registers
        public const ushort CC1201_IOCFG3 = 0x00;
        public const ushort CC1201_IOCFG2 = 0x01;
        public const ushort CC1201_IOCFG1 = 0x02;
        public const ushort CC1201_IOCFG0 = 0x03;

        //-- Sync Word Configuration Registers **
        public const ushort CC1201_SYNC3 = 0x04;
        public const ushort CC1201_SYNC2 = 0x05;
        public const ushort CC1201_SYNC1 = 0x06;
        public const ushort CC1201_SYNC0 = 0x07;
        public const ushort CC1201_SYNC_CFG1 = 0x08;
        public const ushort CC1201_SYNC_CFG0 = 0x09;

        //-- Frequency Deviation Configuration Register **
        public const ushort CC1201_DEVIATION_M = 0x0A;
        public const ushort CC1201_MODCFG_DEV_E = 0x0B;
        //-- DC Filter Configuration Register **
        public const ushort CC1201_DCFILT_CFG = 0x0C;

        //-- Preamble Detection Configuration Registers **
        public const ushort CC1201_PREAMBLE_CFG1 = 0x0D;
        public const ushort CC1201_PREAMBLE_CFG0 = 0x0E;

        //-- IQ Image Compensation Register
        public const ushort CC1201_IQIC = 0x0F;

        //-- Channel Filter Configuration Register **
        public const ushort CC1201_CHAN_BW = 0x10;

        //-- Generic Modem Configuration Registers **
        public const ushort CC1201_MDMCFG1 = 0x11;
        public const ushort CC1201_MDMCFG0 = 0x12;

        //-- Symbol Rate Configuration Registers **
        public const ushort CC1201_SYMBOL_RATE2 = 0x13;
        public const ushort CC1201_SYMBOL_RATE1 = 0x14;
        public const ushort CC1201_SYMBOL_RATE0 = 0x15;

        //-- AGC Reference level configuration register **
        public const ushort CC1201_AGC_REF = 0x16;

        //-- Carrier Sense Threshold configuration register
        public const ushort CC1201_AGC_CS_THR = 0x17;

        //-- AGC Gain adjust register **
        public const ushort CC1201_AGC_GAIN_ADJUST = 0x18;

        //-- AGC configuration registers **
        public const ushort CC1201_AGC_CFG3 = 0x19;
        public const ushort CC1201_AGC_CFG2 = 0x1A;
        public const ushort CC1201_AGC_CFG1 = 0x1B;
        public const ushort CC1201_AGC_CFG0 = 0x1C;

        //-- FIFO configuration register **
        public const ushort CC1201_FIFO_CFG = 0x1D;

        //-- Device Address Configuration register
        public const ushort CC1201_DEV_ADDR = 0x1E;

        //-- Frequency Synthesizer Calibration and Settling Configuration Register
        public const ushort CC1201_SETTLING_CFG = 0x1F;

        //-- Frequency Synthesizer Configuration Register
        public const ushort CC1201_FS_CFG = 0x20;

        //-- WOR (Wake On Radio) Configuration Registers
        public const ushort CC1201_WOR_CFG1 = 0x21;
        public const ushort CC1201_WOR_CFG0 = 0x22;
        public const ushort CC1201_WOR_EVENT0_MSB = 0x23;
        public const ushort CC1201_WOR_EVENT0_LSB = 0x24;

        //-- RX Duty Cycle Mode Configuration Register
        public const ushort CC1201_RXDCM_TIME = 0x25;

        //-- Packet Configuration Registers
        public const ushort CC1201_PKT_CFG2 = 0x26;
        public const ushort CC1201_PKT_CFG1 = 0x27;
        public const ushort CC1201_PKT_CFG0 = 0x28;

        //-- RF End-of-Packet Configuration Registers
        public const ushort CC1201_RFEND_CFG1 = 0x29;
        public const ushort CC1201_RFEND_CFG0 = 0x2A;

        //-- Power Amplifier Configuration Registers
        public const ushort CC1201_PA_CFG1 = 0x2B;
        public const ushort CC1201_PA_CFG0 = 0x2C;

        //-- ASK Configuration Register
        public const ushort CC1201_ASK_CFG = 0x2D;

        //-- Packet Length Configuration Register
        public const ushort CC1201_PKT_LEN = 0x2E;



        //** Command Strobes ***
        // Reset chip.
        public const ushort SRES = 0x30;
        // Enable and calibrate frequency synthesizer.
        public const ushort SFSTXON = 0x31;
        //Turn off crystal oscillator
        public const ushort SXOFF = 0x32;
        // Calibrate frequency synthesizer and turn it off.
        public const ushort SCAL = 0x33;
        // Enable RX.
        public const ushort SRX = 0x34;
        // Enable TX.
        public const ushort STX = 0x35;
        // Exit RX / TX.
        public const ushort SIDLE = 0x36;
        // Automatic frequency compensation.
        public const ushort SAFC = 0x37;
        // Start automatic RX polling sequence.
        public const ushort SWOR = 0x38;
        // Enter power down mode.
        public const ushort SPWD = 0x39;
        // Flush the RX FIFO buffer.
        public const ushort SFRX = 0x3A;
        // Flush the TX FIFO buffer.
        public const ushort SFTX = 0x3B;
        // Reset real time clock.
        public const ushort SWORRST = 0x3C;
        // No operation.
        public const ushort SNOP = 0x3D;
        // Direct memory access command.
        public const ushort SDMA = 0x3E;
        // FIFO access command.
        public const ushort SFIFO = 0x3F;

        //EXTENDED CONFIGURATION REGISTERS
        public const ushort CC1201_IF_MIX_CFG = 0x2F00;
        public const ushort CC1201_FREQOFF_CFG = 0x2F01;
        public const ushort CC1201_TOC_CFG = 0x2F02;
        public const ushort CC1201_MARC_SPARE = 0x2F03;
        public const ushort CC1201_ECG_CFG = 0x2F04;
        public const ushort CC1201_MDMCFG2 = 0x2F05;
        public const ushort CC1201_EXT_CTRL = 0x2F06;

        //RC Oscillator Calibration
        public const ushort CC1201_RCCAL_FINE = 0x2F07;
        public const ushort CC1201_RCCAL_COARSE = 0x2F08;
        public const ushort CC1201_RCCAL_OFFSET = 0x2F09;

        //Frequency Offset
        public const ushort CC1201_FREQOFF1 = 0x2F0A;
        public const ushort CC1201_FREQOFF0 = 0x2F0B;


        //FREQUENCY SYNTHESIZER CONTROL
        //Frequency Control Word, High Byte.
        public const ushort CC1201_FREQ2 = 0x2F0C;
        //Frequency Control Word, Middle Byte.
        public const ushort CC1201_FREQ1 = 0x2F0D;
        //Frequency Control Word, Low Byte.
        public const ushort CC1201_FREQ0 = 0x2F0E;

        // IF-ADC control
        public const ushort CC1201_IF_ADC2 = 0x2F0F;
        public const ushort CC1201_IF_ADC1 = 0x2F10;
        public const ushort CC1201_IF_ADC0 = 0x2F11;

        // Digital divider chain settings, FS calibration
        public const ushort CC1201_FS_DIG1 = 0x2F12;
        public const ushort CC1201_FS_DIG0 = 0x2F13;
        public const ushort CC1201_FS_CAL3 = 0x2F14;
        public const ushort CC1201_FS_CAL2 = 0x2F15;
        public const ushort CC1201_FS_CAL1 = 0x2F16;
        public const ushort CC1201_FS_CAL0 = 0x2F17;

        // Frequency synthesizer charge pump configuration
        public const ushort CC1201_FS_CHP = 0x2F18;
        // Frequency synthesizer divide by two
        public const ushort CC1201_FS_DIVTWO = 0x2F19;
        // Frequency Synthesizer digital Sigma-Delta Modulator configuration registers
        public const ushort CC1201_FS_DSM1 = 0x2F1A;
        public const ushort CC1201_FS_DSM0 = 0x2F1B;
        // Frequency synthesizer divider chain configuration
        public const ushort CC1201_FS_DVC1 = 0x2F1C;
        public const ushort CC1201_FS_DVC0 = 0x2F1D;
        // Frequency synthesizer local bias configuration registers
        public const ushort CC1201_FS_LBI = 0x2F1E;
        // Frequency synthesizer phase frequency detector configuration
        public const ushort CC1201_FS_PFD = 0x2F1F;
        // Frequency synthesizer prescaler configuration
        public const ushort CC1201_FS_PRE = 0x2F20;
        // Frequency synthesizer divider regulator configuration
        public const ushort CC1201_FS_REG_DIV_CML = 0x2F21;
        public const ushort CC1201_FS_SPARE = 0x2F22;
        // Frequency synthesizer VCO configuration
        public const ushort CC1201_FS_VCO4 = 0x2F23;
        public const ushort CC1201_FS_VCO3 = 0x2F24;
        public const ushort CC1201_FS_VCO2 = 0x2F25;
        public const ushort CC1201_FS_VCO1 = 0x2F26;
        public const ushort CC1201_FS_VCO0 = 0x2F27;

        //GLOBAL BIAS CONFIGURATION
        public const ushort CC1201_GBIAS6 = 0x2F28;
        public const ushort CC1201_GBIAS5 = 0x2F29;
        public const ushort CC1201_GBIAS4 = 0x2F2A;
        public const ushort CC1201_GBIAS3 = 0x2F2B;
        public const ushort CC1201_GBIAS2 = 0x2F2C;
        public const ushort CC1201_GBIAS1 = 0x2F2D;
        public const ushort CC1201_GBIAS0 = 0x2F2E;

        //IFAMP CONFIGURATION register
        public const ushort CC1201_IFAMP = 0x2F2F;
        //LNA_CONFIGURATION
        public const ushort CC1201_LNA = 0x2F30;
        //RXMIX_CONFIGURATION
        public const ushort CC1201_RXMIX = 0x2F31;
        // Crystal Oscillator Configuration
        public const ushort CC1201_XOSC5 = 0x2F32;
        public const ushort CC1201_XOSC4 = 0x2F33;
        public const ushort CC1201_XOSC3 = 0x2F34;
        public const ushort CC1201_XOSC2 = 0x2F35;
        public const ushort CC1201_XOSC1 = 0x2F36;
        public const ushort CC1201_XOSC0 = 0x2F37;
        //ANALOG SPARE
        public const ushort CC1201_ANALOG_SPARE = 0x2F38;
        //Power Amplifier Configuration
        public const ushort CC1201_PA_CFG3 = 0x2F39;


        //EXTENDED STATUS REGISTERS

        //WOR_TIME RESULT
        public const ushort CC1201_WOR_TIME1 = 0x2F64;
        public const ushort CC1201_WOR_TIME0 = 0x2F65;
        //WOR_CAPTURE_RESULT
        public const ushort CC1201_WOR_CAPTURE1 = 0x2F66;
        public const ushort CC1201_WOR_CAPTURE0 = 0x2F67;
        //BUILT-IN SELF-TEST (BIST)
        public const ushort CC1201_BIST = 0x2F68;

        //DC Filter Offset adjustments (on both I & Q)
        public const ushort CC1201_DCFILTOFFSET_I1 = 0x2F69;
        public const ushort CC1201_DCFILTOFFSET_I0 = 0x2F6A;
        public const ushort CC1201_DCFILTOFFSET_Q1 = 0x2F6B;
        public const ushort CC1201_DCFILTOFFSET_Q0 = 0x2F6C;
        // IQ Imbalance corrections (on both I & Q)
        public const ushort CC1201_IQIE_I1 = 0x2F6D;
        public const ushort CC1201_IQIE_I0 = 0x2F6E;
        public const ushort CC1201_IQIE_Q1 = 0x2F6F;
        public const ushort CC1201_IQIE_Q0 = 0x2F70;


        //RSSI
        public const ushort CC1201_RSSI1 = 0x2F71;
        public const ushort CC1201_RSSI0 = 0x2F72;
        //MARC State Machine State.
        public const ushort CC1201_MARCSTATE = 0x2F73;
        //Link Quality Indicator
        public const ushort CC1201_LQI_VAL = 0x2F74;

        //Preamble and Sync Word Error
        public const ushort CC1201_PQT_SYNC_ERR = 0x2F75;

        //Demodulator Status
        public const ushort CC1201_DEM_STATUS = 0x2F76;

        // Frequency Offset estimate from demodulator
        public const ushort CC1201_FREQOFF_EST1 = 0x2F77;
        public const ushort CC1201_FREQOFF_EST0 = 0x2F78;

        //AGC state variables
        public const ushort CC1201_AGC_GAIN3 = 0x2F79;
        public const ushort CC1201_AGC_GAIN2 = 0x2F7A;
        public const ushort CC1201_AGC_GAIN1 = 0x2F7B;
        public const ushort CC1201_AGC_GAIN0 = 0x2F7C;

        //RX data output
        public const ushort CC1201_CFM_RX_DATA_OUT = 0x2F7D;

        //TX data input
        public const ushort CC1201_CFM_TX_DATA_IN = 0x2F7E;

        //ASK soft decision output
        public const ushort CC1201_ASK_SOFT_RX_DATA = 0x2F7F;


        //Random number generator value.
        public const ushort CC1201_RNDGEN = 0x2F80;

        //Signal magnitude and angle after IQ correction
        public const ushort CC1201_MAGN2 = 0x2F81;
        public const ushort CC1201_MAGN1 = 0x2F82;
        public const ushort CC1201_MAGN0 = 0x2F83;
        public const ushort CC1201_ANG1 = 0x2F84;
        public const ushort CC1201_ANG0 = 0x2F85;
        //Channel filter data
        public const ushort CC1201_CHFILT_I2 = 0x2F86;
        public const ushort CC1201_CHFILT_I1 = 0x2F87;
        public const ushort CC1201_CHFILT_I0 = 0x2F88;
        public const ushort CC1201_CHFILT_Q2 = 0x2F89;
        public const ushort CC1201_CHFILT_Q1 = 0x2F8A;
        public const ushort CC1201_CHFILT_Q0 = 0x2F8B;
        // GPIO status register
        public const ushort CC1201_GPIO_STATUS = 0x2F8C;

        //Frequency synthesizer calibration control
        public const ushort CC1201_FSCAL_CTRL = 0x2F8D;
        //Frequency synthesizer phase adjust
        public const ushort CC1201_PHASE_ADJUST = 0x2F8E;

        //Part Number for Device.
        public const ushort CC1201_PARTNUMBER = 0x2F8F;
        //Part Revision.
        public const ushort CC1201_PARTVERSION = 0x2F90;
        public const ushort CC1201_SERIAL_STATUS = 0x2F91;
        //Modem Status
        public const ushort CC1201_MODEM_STATUS1 = 0x2F92;
        public const ushort CC1201_MODEM_STATUS0 = 0x2F93;
        //MARC Status
        public const ushort CC1201_MARC_STATUS1 = 0x2F94;
        public const ushort CC1201_MARC_STATUS0 = 0x2F95;

        //MISCELLANEOUS TEST REGISTERS
        public const ushort CC1201_PA_IFAMP_TEST = 0x2F96;
        public const ushort CC1201_FSRF_TEST = 0x2F97;
        public const ushort CC1201_PRE_TEST = 0x2F98;
        public const ushort CC1201_PRE_OVR = 0x2F99;
        public const ushort CC1201_ADC_TEST = 0x2F9A;
        public const ushort CC1201_DVC_TEST = 0x2F9B;
        public const ushort CC1201_ATEST = 0x2F9C;
        public const ushort CC1201_ATEST_LVDS = 0x2F9D;
        public const ushort CC1201_ATEST_MODE = 0x2F9E;
        public const ushort CC1201_XOSC_TEST1 = 0x2F9F;
        public const ushort CC1201_XOSC_TEST0 = 0x2FA0;

        //ADVANCED ENCRYPTION STANDARD CONFIG
        public const ushort CC1201_AES = 0x2FA1;

        //Modem Test Register
        public const ushort CC1201_MDM_TEST = 0x2FA2;
        //FIFO pointers and byte counts
        public const ushort CC1201_RXFIRST = 0x2FD2;
        public const ushort CC1201_TXFIRST = 0x2FD3;
        public const ushort CC1201_RXLAST = 0x2FD4;
        public const ushort CC1201_TXLAST = 0x2FD5;
        public const ushort CC1201_NUM_TXBYTES = 0x2FD6;
        public const ushort CC1201_NUM_RXBYTES = 0x2FD7;
        public const ushort CC1201_FIFO_NUM_TXBYTES = 0x2FD8;
        public const ushort CC1201_FIFO_NUM_RXBYTES = 0x2FD9;
        public const ushort CC1201_RXFIFO_PRE_BUF = 0x2FDA;
        #endregion

    }
}
