/*
 * Wraps a block of SPI controller registers reached through a VISA client, each at a fixed offset
 * from one base address. The constructor builds seven register objects and defines each with the
 * client, after which derived classes use the protected helpers to reset the controller, write the
 * control word, select a slave, push transmit data and read status, receive FIFO occupancy or FIFO
 * data. Each helper is one register Update or Query, so the order of steps in a transfer is left
 * to the caller.
 */
namespace Keysight.UXM.Platform.CIU
{
    internal class XilinxSPI : LoggerClient
    {
        /// <summary>
        /// Each nested register pairs a fixed offset from baseAddr with an access direction and the
        /// caller's name plus a suffix; this one is output at offset 0x40.
        /// </summary>
        private class RegisterSoftReset : CIUVisaClient.Register
        {
            public RegisterSoftReset(uint baseAddr, string name, CIUVisaClient client) :
                base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Output, name + " SPI SRR", false, client)
            {
            }

            private static uint RegisterOffset { get { return 0x40; } }
        }

        private class RegisterControlRegister : CIUVisaClient.Register
        {
            public RegisterControlRegister(uint baseAddr, string name, CIUVisaClient client) :
                base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Output, name + " SPICR", false, client)
            {
            }

            private static uint RegisterOffset { get { return 0x60; } }
        }

        private class RegisterDataTransmit : CIUVisaClient.Register
        {
            public RegisterDataTransmit(uint baseAddr, string name, CIUVisaClient client) :
                base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Output, name + " SPIDTR", false, client)
            {
            }

            private static uint RegisterOffset { get { return 0x68; } }
        }

        private class RegisterSlaveSelect : CIUVisaClient.Register
        {
            public RegisterSlaveSelect(uint baseAddr, string name, CIUVisaClient client) :
                base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Output, name + " SPISSR", false, client)
            {
            }

            private static uint RegisterOffset { get { return 0x70; } }
        }

        /// <summary>
        /// Status, FIFO occupancy and FIFO data are Input registers and are read with Query; the
        /// other four are Output and written with Update.
        /// </summary>
        private class RegisterStatus : CIUVisaClient.Register
        {
            public RegisterStatus(uint baseAddr, string name, CIUVisaClient client) :
                base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Input, name + " SPISTATUS", false, client)
            {
            }

            private static uint RegisterOffset { get { return 0x64; } }
        }

        private class RegisterReceiveFIFOOccupancy : CIUVisaClient.Register
        {
            public RegisterReceiveFIFOOccupancy(uint baseAddr, string name, CIUVisaClient client) :
                base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Input, name + " SPIRXFIFOLEN", false, client)
            {
            }

            private static uint RegisterOffset { get { return 0x78; } }
        }

        private class RegisterReceiveFIFO : CIUVisaClient.Register
        {
            public RegisterReceiveFIFO(uint baseAddr, string name, CIUVisaClient client) :
                base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Input, name + " SPIRXFIFO", false, client)
            {
            }

            private static uint RegisterOffset { get { return 0x6C; } }
        }

        private string Name { get; set; }

        /// <summary>
        /// All ones until the constructor stores the real base, which happens before any register
        /// object is built.
        /// </summary>
        private uint _baseAddress = 0xFFFFFFFF;
        private RegisterSoftReset _registerSRR;
        private RegisterControlRegister _registerCR;
        private RegisterDataTransmit _registerDTR;
        private RegisterSlaveSelect _registerSlaveSelect;
        private RegisterStatus _registerStatus;
        private RegisterReceiveFIFOOccupancy _registerRXFIFOLen;
        private RegisterReceiveFIFO _registerRXFIFO;

        protected XilinxSPI(Logger logInstance, CIUVisaClient client, string name, uint baseAddress)
            : base(logInstance, name)
        {
            _baseAddress = baseAddress;

            _registerSRR = new RegisterSoftReset(_baseAddress, name, client);
            _registerCR = new RegisterControlRegister(_baseAddress, name, client);
            _registerDTR = new RegisterDataTransmit(_baseAddress, name, client);
            _registerSlaveSelect = new RegisterSlaveSelect(_baseAddress, name, client);
            _registerStatus = new RegisterStatus(_baseAddress, name, client);
            _registerRXFIFOLen = new RegisterReceiveFIFOOccupancy(_baseAddress, name, client);
            _registerRXFIFO = new RegisterReceiveFIFO(_baseAddress, name, client);

            // All seven registers are handed to the client in turn, so each is defined before any
            // helper issues an Update or Query through it.
            client.DefineRegister(_registerSRR);
            client.DefineRegister(_registerCR);
            client.DefineRegister(_registerDTR);
            client.DefineRegister(_registerSlaveSelect);
            client.DefineRegister(_registerStatus);
            client.DefineRegister(_registerRXFIFOLen);
            client.DefineRegister(_registerRXFIFO);
            Name = name;
        }

        /// <summary>
        /// Writes 0xA to the soft reset register; XilinxFlashSPI makes this public through its own
        /// SoftReset.
        /// </summary>
        protected void SoftReset()
        {
            _registerSRR.Update(0xA);
        }

        /// <summary>
        /// Each call returns one value from the receive FIFO; ReadRxFIFOLen reports how many
        /// entries are waiting.
        /// </summary>
        protected uint ReceiveData()
        {
            return _registerRXFIFO.Query();
        }

        protected uint ReadStatus()
        {
            return _registerStatus.Query();
        }

        /// <summary>
        /// The slave value is written as given, with no mapping or range check.
        /// </summary>
        protected void SlaveSelect(uint slave)
        {
            _registerSlaveSelect.Update(slave);
        }

        protected uint ReadRxFIFOLen()
        {
            return _registerRXFIFOLen.Query();
        }

        protected void UpdateControlRegister(uint value)
        {
            _registerCR.Update(value);
        }

        /// <summary>
        /// Writes one word to the transmit register, unlike XilinxFlashSPI.SendData, which sends a
        /// whole byte array over VISA.
        /// </summary>
        protected void SendData(uint data)
        {
            _registerDTR.Update(data);
        }
    }
}
