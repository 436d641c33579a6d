using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Keysight.InstrumentServices.Common.Domain;
using Microsoft.Win32;
namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Definition of CIUManagement
    /// </summary>
    internal sealed class CIUManagement : LoggerClient, ICIUManagement, ICIUManagementEvents, IDisposable
    {

        /// <summary>
        /// Local container for list of detected external LO's
        /// </summary>
        private List<ICIULoCard> _externalLOs;

        /// <summary>
        /// Local container for the background server thread function
        /// </summary>
        private Helpers.PeriodicServiceThread _serviceThread;

        /// <summary>
        /// Parent definition storage
        /// </summary>
        internal CIUDriver Parent { get; set; }

        /// <summary>
        /// Address setting storage
        /// </summary>
        public IPAddress Address { get; private set; }

        /// <summary>
        /// Serial number
        /// </summary>
        public string Serial { get; private set; }

        /// <summary>
        /// Versions from firmware, per module type
        /// </summary>
        public string FWRevision { get; private set; }

        //minimum firmware version required of the control card - any later
        //running version is allowed to connect
        private static readonly Version MinimumControllerVersion = new Version("1.0.1");
#pragma warning restore 169

        /// <summary>
        /// Definition of abstract class for item created by VISA instantiation
        /// </summary>
        private abstract class VISAClassCreation
        {
            private Thread _thread;

            /// <summary>
            /// Container for any exception read by the thread function
            /// </summary>
            private Exception _ex;

            /// <summary>
            /// Virtual that must be defined
            /// </summary>
            protected abstract void DoWork();

            /// <summary>
            /// Virtual that must be defined - name of thread
            /// </summary>
            /// <returns></returns>
            protected abstract string Name { get; }

            /// <summary>
            /// Parent CIU instance
            /// </summary>
            protected CIUManagement Parent { get; private set; }


            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="parent"></param>
            public VISAClassCreation(CIUManagement parent)
            {
                Parent = parent;
                // The thread is created but not started. Start must be called separately, after
                // the derived constructor has set the fields that Name and DoWork use.
                _thread = new Thread(RunThread);
                // Name is virtual and is read from the base constructor. Derived fields set in the
                // derived constructor body are not assigned yet at this point; ChannelId is still
                // 0 and SetupInfo is still default.
                _thread.Name = string.Format("{0}_Thread", Name);
            }


            /// <summary>
            /// Start thread
            /// </summary>
            public void Start()
            {
                _thread.Start();
            }

            /// <summary>
            /// Check the completion status
            /// </summary>
            /// <returns>
            /// True if the thread is waiting to join due to completion; otherwise, false.
            /// </returns>
            public bool Completed(int timeout)
            {
                // Join returns false while the worker is still running. An exception captured by
                // the worker is rethrown here to the caller, on the thread that polls completion.
                bool rc = _thread.Join(timeout);

                if (_ex != null)
                {
                    throw _ex;
                }

                return rc;
            }

            /// <summary>
            /// Function wrapped by code that calls the virtual function
            /// and checks/contains any resulting exception
            /// </summary>
            private void RunThread()
            {
                try
                {
                    DoWork();
                }
                catch (Exception ex)
                {
                    Parent.Log(LogStatus.Exception, "Exception occurred whilst running object creation worker {0}", ex);
                    // A worker thread cannot throw to its creator, so the exception is stored and
                    // surfaced later by Completed.
                    _ex = ex;
                }
            }
        }

        /// <summary>
        /// Definition of object creation for CIUChannelCard
        /// </summary>
        private class CIUChannelCreation : VISAClassCreation
        {

            /// <summary>
            /// Storage for channel ID being created
            /// </summary>
            private UInt32 ChannelId { get; set; }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="channelId">Channel ID being created</param>
            /// <param name="parent">Parent CIU instance</param>
            public CIUChannelCreation(UInt32 channelId, CIUManagement parent) : base(parent)
            {
                ChannelId = channelId;
            }

            /// <summary>
            /// Create channel card instance
            /// </summary>
            protected override void DoWork()
            {
                // The card constructors run on this worker thread, so several cards connect in
                // parallel.
                Card = new CIUChannelCard(Parent, ChannelId, Parent.LogInstance, (int) Parent.VISAConnectionTimeoutMilliseconds, Parent.ChannelCardPollFrequencyMilliseconds);
            }

            /// <summary>
            /// Storage for resulting instance if created
            /// </summary>
            public CIUChannelCard Card { get; private set; }

            /// <summary>
            /// Abstract definition - name of thread
            /// </summary>
            /// <returns></returns>
            protected override string Name
            {
                get { return string.Format("Channel{0}Creation", ChannelId); }
            }
        }

        /// <summary>
        /// Definition of object creation for CIULoCard
        /// </summary>
        private class CIULOCreation : VISAClassCreation
        {
            /// <summary>
            /// Storage for board information - whether or not a card is present
            /// and details of the lock status
            /// </summary>
            public LOCardInfo SetupInfo
            {
                get;
                private set;
            }

            /// <summary>
            /// Flag - whether or not it is possible to try & read hardware
            /// as a 4x2700 type card
            /// </summary>
            public bool PossibleDDS
            {
                get;
                private set;
            }

            /// <summary>
            /// Flag - whether or not the unit responded to the read of a 4x2700
            /// EEPROM information
            /// </summary>
            public bool ConfirmedDDS
            {
                get;
                private set;
            }

            /// <summary>
            /// Flag - whether or not the board is to be created in 'development' mode
            /// against no hardware - for testing/development use
            /// </summary>
            public bool DevOnlyK2700
            {
                get;
                private set;
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="parent"></param>
            /// <param name="loInfo"></param>
            /// <param name="devK2700"></param>
            public CIULOCreation(LOCardInfo loInfo, CIUManagement parent, bool possibleDDS, bool devK2700)
            : base(parent)
            {
                SetupInfo = loInfo;
                PossibleDDS = possibleDDS;
                DevOnlyK2700 = devK2700;

                // A slot is either probed as DDS, when it is not reported present, or created as a
                // plain LO card, so both flags cannot be true together.
                if (PossibleDDS && DevOnlyK2700)
                {
                    throw new InvalidProgramException("DDS and K2700 are mutually exclusive!");
                }
            }

            /// <summary>
            /// Abstract definition - create LO instance
            /// </summary>
            protected override void DoWork()
            {
                try
                {
                    if (PossibleDDS)
                    {
                        // The mux must switch the SPI lines to DDS before the DDS probe talks to
                        // the card. The board Id here is 0-based, so + 1 is added for the 1-based
                        // register lookup.
                        Parent.ConfigureDDSLOMux(SetupInfo.boardId + 1u, DDSSpiMode.DDS);

                        try
                        {
                            CIUDDSLoSource dds = new CIUDDSLoSource(Parent, SetupInfo.boardId, Parent.LogInstance, (int)Parent.VISAConnectionTimeoutMilliseconds, 0, Parent.DDSLOPollFrequencyMilliseconds);

                            if (dds.DetectedDDS)
                            {
                                // A DDS card is exposed as two cards: the DDS source on channel 0
                                // and a PLDRO on channel 1 that shares the first instance.
                                CIUDDSLoSource pldro = new CIUDDSLoSource(Parent, SetupInfo.boardId, Parent.LogInstance, (int)Parent.VISAConnectionTimeoutMilliseconds, 1, dds);

                                Cards = new ICIULoCard[] { dds, pldro };
                                ConfirmedDDS = true;
                            }
                            else if (dds.DetectedLODistribution)
                            {
                                CIULODistribution lod = new CIULODistribution(Parent, SetupInfo.boardId, Parent.LogInstance, dds);

                                Cards = new ICIULoCard[] { lod };
                                ConfirmedDDS = true;
                            }
                            else
                            {
                                // When neither a DDS card nor a distribution card answers, the SPI
                                // lines are handed back to legacy mode and the probe's client is
                                // removed. Cards stays null, so the caller logs that the slot is empty.
                                Parent.ConfigureDDSLOMux(SetupInfo.boardId + 1u, DDSSpiMode.Legacy);
                                dds.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed probe leaves the slot empty, with its SPI lines back in
                            // legacy mode.
                            Parent.Log(LogStatus.Error, "Failed probing LO slot {0} for a DDS card {1}", SetupInfo.boardId + 1, ex);
                            Parent.ConfigureDDSLOMux(SetupInfo.boardId + 1u, DDSSpiMode.Legacy);
                        }
                    }
                    else
                    {
                        // Plain LO cards are always driven in legacy SPI mode.
                        Parent.ConfigureDDSLOMux(SetupInfo.boardId + 1u, DDSSpiMode.Legacy);

                        if (DevOnlyK2700)
                        {
                            Cards = new ICIULoCard[] { new CIULoCard(Parent, SetupInfo.boardId, Parent.LogInstance, (int)Parent.VISAConnectionTimeoutMilliseconds, 0, true) };
                        }
                        else
                        {
                            Cards = new ICIULoCard[] { new CIULoCard(Parent, SetupInfo.boardId, Parent.LogInstance, (int)Parent.VISAConnectionTimeoutMilliseconds, 0, false) };
                        }
                    }

                    if (Cards != null)
                    {
                        foreach (ICIULoCard card in Cards)
                        {
                            // This cast requires every created LO type, including the DDS and
                            // distribution classes, to derive from CIULoCard.
                            CIULoCard loCard = (CIULoCard)card;

                            loCard.SetLockStatus(LoOscillator.SYNTH, SetupInfo.lockNELDetect);
                            loCard.SetLockStatus(LoOscillator.PLDRO, SetupInfo.lockPLDRODetect);
                            // The DDS lock is never taken from the status word; it always starts
                            // out false.
                            loCard.SetLockStatus(LoOscillator.DDS, false);
                        }
                    }
                }
                catch (Exception) when (PossibleDDS)
                {
                }
            }

            /// <summary>
            /// Storage of LO objects detected/instantiated
            /// </summary>
            public ICIULoCard[] Cards { get; private set; }

            /// <summary>
            /// Abstract definition - name of thread
            /// </summary>
            /// <returns></returns>
            protected override string Name
            {
                // The thread name uses the 0-based slot, so slot 0 gives "LO0Creation".
                get { return string.Format("LO{0}Creation", SetupInfo.boardId); }
            }
        }

        /// <summary>
        /// Container for version of data from Query Board operation
        /// </summary>
        internal struct LOCardInfo
        {
            /// <summary>
            /// Storage - board Id
            /// </summary>
            public byte boardId;

            /// <summary>
            /// Whether or not the card was present
            /// </summary>
            public bool present;

            /// <summary>
            /// Whether or not the card defines lock detect on PLDRO
            /// </summary>
            public bool lockPLDRODetect;

            /// <summary>
            /// Whether or not the card defines lock detect on Synth (NEL)
            /// </summary>
            public bool lockNELDetect;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="argBoardId"></param>
            /// <param name="argPresent"></param>
            public LOCardInfo(byte argBoardId, bool argPresent)
            {
                boardId = argBoardId;
                present = argPresent;
                lockPLDRODetect = false;
                lockNELDetect = false;
            }
        }

        /// <summary>
        /// Storage for current VISA client instance
        /// for the Control Card
        /// </summary>
        private CIUVisaClient ControlCardInstance { get; set; }

        /// <summary>
        /// Caller function for service thread instance
        /// used to monitor the control card
        /// </summary>
        /// <param name="sender">PeriodicServiceThread instance</param>
        private void ServiceControlCard(object sender)
        {
            LOCardInfo[] loCards;

            Log(LogStatus.Info, "Monitor thread polling hardware status....");

            try
            {
                BitArray chCards;
                bool tempAlert, fanAlert;
                BitArray bncTrigState;

                QueryBoardStatus(out chCards, out loCards, out tempAlert, out fanAlert, out bncTrigState);
                Log(LogStatus.Info, "Monitor thread polled hardware status");

                if (tempAlert)
                {
                    OnTemperatureAlert(this, null);
                }

                if (fanAlert)
                {
                    OnFanAlert(this, null);
                }

                if (LoCards != null)
                {
                    for (int i = 0; i < MaxLOCards; i++)
                    {
                        // Lock status is only pushed to present slots. A slot that probed as DDS
                        // or distribution was marked not present, so it is skipped here.
                        if (loCards[i].present)
                        {
                            // The polled boardId is 0-based and card Ids are 1-based, hence the +
                            // 1. Single throws if no card, or more than one card, has that Id on
                            // channel 1; that exception is logged and rethrown by the non-VISA
                            // handler below.
                            CIULoCard loCard = (CIULoCard)LoCards.Single(x => x.Data.Id == loCards[i].boardId + 1 && x.Data.Channel == 1);

                            if (!loCard.SupportedLO.Contains(LoOscillator.DDS))
                            {
                                // In substitute mode the synth lock bit reports the selected
                                // oscillator, so the lock is stored under SYNTH_PLDRO_SUBSTITUTE
                                // instead of SYNTH.
                                if (loCard.SelectedLO == LoOscillator.SYNTH_PLDRO_SUBSTITUTE)
                                {
                                    loCard.SetLockStatus(loCard.SelectedLO, loCards[i].lockNELDetect);
                                }
                                else
                                {
                                    loCard.SetLockStatus(LoOscillator.SYNTH, loCards[i].lockNELDetect);
                                }

                                loCard.SetLockStatus(LoOscillator.PLDRO, loCards[i].lockPLDRODetect);
                            }
                        }
                    }
                }
            }
            catch (VisaException eVisa)
            {
                Log(LogStatus.Exception, "VISA exception querying board status {0}", eVisa);
            }
            catch (Exception eUnknown)
            {
                Log(LogStatus.Exception, "Exception querying board status {0}", eUnknown);

                // VISA failures are only logged, so polling goes on through link drops. Any other
                // exception is rethrown to the service thread.
                throw;
            }
        }

        /// <summary>
        /// Monitor thread polling time period for channel cards
        /// </summary>
        public UInt32 ChannelCardPollFrequencyMilliseconds { get; set; }

        /// <summary>
        /// Monitor thread polling time period for DDS LO
        /// </summary>
        public UInt32 DDSLOPollFrequencyMilliseconds { get; set; }

        /// <summary>
        /// Timeout period for VISA queries - stored from driver level
        /// timeout values
        /// </summary>
        private UInt32 VISAConnectionTimeoutMilliseconds { get; set; }

        /// <summary>
        /// Helper definition - polling frequency of CIU HW to update
        /// register values & current status
        /// </summary>
#pragma warning disable 169
        private const UInt32 HWPollFrequency = 5000;

        /// <summary>
        /// Base address (of control card generally) for all registers defined in CIU FW
        /// </summary>
        private const UInt32 ControllerBase = 0x41000000;

        /// <summary>
        /// Maximum number of LO cards possible
        /// </summary>
        internal const UInt32 MaxLOCards = 2;

        /// <summary>
        /// Maximum number of channel cards possible
        /// </summary>
#pragma warning disable 169
        private const UInt32 MaxChannelCards = 4;

        /// <summary>
        /// Process required on FW to indicate updated status (hence valid LO/Channel card count)
        /// </summary>
        private const string FWProcess = @"/mnt/System.elf";
#pragma warning restore 169

        /// <summary>
        /// SCPI telnet connection credentials
        /// </summary>
        internal const string FWTelnetUser = "root";
        internal const string FWTelnetPassword = "root";


        /// <summary>
        /// Register 'Status' - this register has the arrangement:
        /// 
        /// 0     BNC In 1 TrigSt
        /// 1     BNC In 2 TrigSt
        /// 2     BNC In 3 TrigSt
        /// 3     BNC In 4 TrigSt
        /// 4-8   RESERVED
        /// 9     LO1 Modulation SW Position (dds)
        /// 10-12 RESERVED
        /// 13    LO2 Modulation SW Position (dds)
        /// 14-15 RESERVED
        /// 16    CLKRfB/NELock1Detect
        /// 17    CL1 Synth lock NoEL
        /// 18    L01 PLDRO lock
        /// 19    RESERVED
        /// 20    CLKRFA/NELock2Detect
        /// 21    LO2 Synth lock NoEL
        /// 22    L02 PLDRO lock
        /// 23    RESERVED
        /// 24    HK FanAlert
        /// 25    HK TempAlert
        /// 26-27 RESERVED
        /// 28    ChannelBoard1 Enabled
        /// 29    ChannelBoard2 Enabled
        /// 30    ChannelBoard3 Enabled
        /// 31    ChannelBoard4 Enabled
        /// </summary>
        private class RegisterControllerStatus : CIUVisaClient.Register
        {
            public RegisterControllerStatus(CIUVisaClient client)
                : base(ControllerBase, 0, CIUVisaClient.RegisterAccessType.Input, "HCS STATUS", false, client)
            {
            }


            public const byte BitsBNCTrigInput = 0;
            public const byte BitLO1DDSSwitchPosState = 9;
            public const byte BitLO2DDSSwitchPosState = 13;
            public const byte BitLO1CardPresent = 16;
            public const byte BitLO1LockDetectNEL = 17;
            public const byte BitLO1LockDetectPLDRO = 18;
            public const byte BitLO2CardPresent = 20;
            public const byte BitLO2LockDetectNEL = 21;
            public const byte BitLO2LockDetectPLDRO = 22;
            public const byte BitHKFanAlert = 24;
            public const byte BitHKTempAlert = 25;
            public const byte BitsCHCardDetected = 28;
        }

        /// <summary>
        /// Register 'BNC Config' - this register has the arrangement:
        /// 
        /// 0      Enable bit
        /// 1-7    <res>
        /// 8      Dir BNC_T_IN1 (central input pin of unit)
        /// 9      Dir BNC_T_IN2 (rear - trig connections) pin .
        /// 10     Dir BNC_T_IN3 (rear - trig connections) pin .
        /// 11     Dir BNC_T_IN4 (rear - trig connections) pin .
        /// 16     Send trig on BNC_T_IN1
        /// 17     Send trig on BNC_T_IN2
        /// 18     Send trig on BNC_T_IN3
        /// 19     Send trig on BNC_T_IN4
        /// 20-23  <undef>/do not use
        /// 24-31  <undef>/do not use
        /// 
        ///  Direction bits default to 'input' - only output at present on BNC_T_IN1 via
        ///  software control if taken out of 'input' (bit 0) - as there is no point
        ///  putting out the same trigger level as detected on this line
        /// </summary>
        private class RegisterBNCTriggerConfig : CIUVisaClient.Register
        {
            public RegisterBNCTriggerConfig(CIUVisaClient client)
                : base(ControllerBase, 0x0C, CIUVisaClient.RegisterAccessType.InOut, "HCS BNC_T_CONFIG", true, client)
            {
            }

            public const byte BitBNCTrigEnable = 0;
            public const byte BitsDirection = 8;
            public const byte BitsOutputState = 16;
        }

        /// <summary>
        /// Register 'T_CONFIG Cxxx2700EnumCard' - this register has an arrangement
        /// dependent upon the boardId (offset 0x10, 0x14, 0x18, 0x1C)
        /// 
        /// This register has the configuration of the trigger inputs from the channel card mezzanine
        /// cards and their routing to BNC output of the tofino
        /// </summary>
        private class RegisterChannelCardTriggerConfig : CIUVisaClient.Register
        {
            public RegisterChannelCardTriggerConfig(UInt32 offset, string name, CIUVisaClient client)
                : base(ControllerBase, offset, CIUVisaClient.RegisterAccessType.InOut, name, true, client)
            {
            }

            public const byte BitsTrigASelectBits = 0;
            public const byte BitsTrigBSelectBits = 2;
            public const byte BitsTrigCSelectBits = 4;
            public const byte BitsTrigDSelectBits = 6;
            public const byte BitTriggerEnable = 8;
            public const byte BitFixedTrigger = 9;
            public const byte BitFixedTriggerA = 12;
            public const byte BitFixedTriggerB = 13;
            public const byte BitFixedTriggerC = 14;
            public const byte BitFixedTriggerD = 15;
            public const byte BitTriggerAInverted = 16;
            public const byte BitTriggerBInverted = 17;
            public const byte BitTriggerCInverted = 18;
            public const byte BitTriggerDInverted = 19;
        }

        /// <summary>
        /// Register 'HDMI Config' - this register has the arrangement:
        /// 
        /// 0      Enable bit
        /// 1-7    <res>
        /// 8      Dir 0 - IF any one of these is set to 1 it is an OUTPUT
        /// 9      Dir 1
        /// 10     Dir 2   0 = INPUT channel to receive triggers from downstream devices
        /// 11     Dir 3                    (such as another CIU, or settop box)
        /// 12     Dir 4
        /// 13     Dir 5
        /// 14     Dir 6
        /// 15     Dir 7
        /// 16     Send trig on line 0
        /// 17     Send trig on line 1
        /// 18     Send trig on line 2
        /// 19     Send trig on line 3
        /// 20     Send trig on line 4
        /// 21     Send trig on line 5
        /// 22     Send trig on line 6
        /// 23     Send trig on line 7
        /// 24     <un-def/not used>
        /// 25     <undef/not used>
        /// 26     Output type, 0 SPI, 1 (not used)
        /// 27     Output type, 0 = output 1 = input
        /// 28-31  <un-def/not used>
        /// 
        ///  Direction bits default to 'input' - output only used as a NAK ack
        ///  for queries from hardware controller when accepting commands
        /// </summary>
        private class RegisterChannelHdmiTriggerConfig : CIUVisaClient.Register
        {
            public RegisterChannelHdmiTriggerConfig(UInt32 offset, string name, CIUVisaClient client)
                : base(ControllerBase, offset, CIUVisaClient.RegisterAccessType.InOut, name, true, client)
            {
            }

            public const byte BitTriggerEnable = 0;
            public const byte BitsTriggerDirection = 8;
            public const byte BitsOutputState = 16;
        }

        /// <summary>
        /// Register 'HKCARD_T_OUT' - this register has the arrangement:
        /// 
        /// 0        HK Trigger enable (to also turn on/off the BNC_OUT1 trigger)
        /// 1        PSU Inhibit (set high to assert)
        /// 
        /// Direction bits default to 'input' - output only used as a NAK ack
        /// for queries from hardware controller when accepting commands
        /// </summary>
        private class RegisterHouseKeepingCard : CIUVisaClient.Register
        {
            public RegisterHouseKeepingCard(CIUVisaClient client)
                : base(ControllerBase, 0x30, CIUVisaClient.RegisterAccessType.InOut, "HCS HKCARD_T_OUT", true, client)
            {
            }

            public const byte BitHouseKeepingTriggerEnable = 0;
            public const byte BitPSUInhibit = 1;
        }

        /// <summary>
        /// Register 'HDMI T_IN' - this register has the arrangement:
        /// 
        /// 0      Input status of HDMI line 0
        /// 1      Input status of HDMI line 1
        /// 2      Input status of HDMI line 2
        /// 3      Input status of HDMI line 3
        /// 4      Input status of HDMI line 4
        /// 5      Input status of HDMI line 5
        /// 6      Input status of HDMI line 6
        /// 7      Input status of HDMI line 7
        /// 8-15   Reserved
        /// 16-31  Reserved
        /// 
        /// As these are inputs, a 'clear' of 0 is provided - though not strictly applicable as
        /// the register is Read operation only - there was a mention to 'clear' the
        /// status, so that is being provided.
        /// </summary>
        private class RegisterChannelHdmiTriggerInput : CIUVisaClient.Register
        {
            public RegisterChannelHdmiTriggerInput(UInt32 offset, string name, CIUVisaClient client)
                : base(ControllerBase, offset, CIUVisaClient.RegisterAccessType.Input, name, false, client)
            {
            }

            public const byte BitsInputState = 0;
        }

        /// <summary>
        /// Register LOCards - this register has the configuration of the control 
        /// lines for the LO cards
        /// </summary>
        private class RegisterLOCard : CIUVisaClient.Register
        {
            public RegisterLOCard(UInt32 offset, string name, CIUVisaClient client)
                : base(ControllerBase, offset, CIUVisaClient.RegisterAccessType.InOut, name, true, client)
            {
            }

            public const byte BitSYNTH12VEnable = 0;
            public const byte BitPLDRO12VEnable = 1;
            public const byte BitSWACtrl = 2;
            public const byte BitSWBCtrl = 3;
            public const byte BitLOCardTriggerEnable = 8;

            public const byte BitLOSPIMux = 16; /* host/k2700 selection for SPI interface to 4x2700 board */
            public const byte BitEEPROMAccess = 17; /* EEPROM access signals to nLO board to change nLO board identification - this is an active high signal */
        }

        /// <summary>
        /// Definition of list for Channel type registers
        /// </summary>
        private List<RegisterChannelCardTriggerConfig> _registerChannelCardTriggerConfig = new List<RegisterChannelCardTriggerConfig>();

        /// <summary>
        /// Local container for Channel type register
        /// </summary>
        private List<RegisterChannelHdmiTriggerConfig> _registerChannelHdmiTriggerConfig = new List<RegisterChannelHdmiTriggerConfig>();

        /// <summary>
        /// Local container for Channel type register
        /// </summary>
        private List<RegisterChannelHdmiTriggerInput> _registerChannelHdmiTriggerInput = new List<RegisterChannelHdmiTriggerInput>();

        /// <summary>
        /// Local container for LO card type register
        /// </summary>
        private List<RegisterLOCard> _registerLOCard = new List<RegisterLOCard>();

        /// <summary>
        /// Local container for global register Control Register
        /// </summary>
        private RegisterControllerStatus _registerControllerStatus;

        /// <summary>
        /// Local container for global register BNC Trigger Config
        /// </summary>
        private RegisterBNCTriggerConfig _registerBNCTriggerConfig;

        /// <summary>
        /// Local container for global register Housekeeping card
        /// </summary>
        private RegisterHouseKeepingCard _registerHouseKeepingCard;

        /// <summary>
        /// Container for VISA management instance used for all
        /// SCPI communications by multiple instances
        /// </summary>
        internal CIUVisaClientManagement VisaClientManagement { get; private set; }

        /// <summary>
        /// Helper function to paste dump information into a string
        /// </summary>
        /// <returns></returns>
        internal string DumpRegisters()
        {
            StringBuilder sb = new StringBuilder(_registerControllerStatus.Dump(false, true));

            sb.Append(_registerBNCTriggerConfig.Dump(false, true));

            foreach (RegisterChannelCardTriggerConfig rcc in _registerChannelCardTriggerConfig)
            {
                sb.Append(rcc.Dump(false, true));
            }

            foreach (RegisterChannelHdmiTriggerConfig rch in _registerChannelHdmiTriggerConfig)
            {
                sb.Append(rch.Dump(false, true));
            }

            sb.Append(_registerHouseKeepingCard.Dump(false, true));

            foreach (RegisterChannelHdmiTriggerInput rci in _registerChannelHdmiTriggerInput)
            {
                sb.Append(rci.Dump(false, true));
            }

            foreach (RegisterLOCard rloStruct in _registerLOCard)
            {
                sb.Append(rloStruct.Dump(false, true));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Function to calculate subnet address
        /// </summary>
        /// <param name="address">IP address objext</param>
        /// <param name="subnetMask">Subnet mask</param>
        /// <returns></returns>
        private IPAddress GetSubnetAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            // An IPv4 address has 4 bytes and an IPv6 address has 16, so mixed families are
            // rejected rather than masked byte by byte.
            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Mask and address need to be same length!");
            }

            byte[] subnetAddress = new byte[ipAdressBytes.Length];

            for (int i = 0; i < subnetAddress.Length; i++)
            {
                subnetAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }

            return new IPAddress(subnetAddress);
        }

        /// <summary>
        /// Function to check that communication to the CIU will be possible
        /// i.e. check for network connectivity
        /// </summary>
        private void CheckNetworkConnections()
        {
            //long winded function as MS chose to only have Subnet masks on the IPV4 address (not V6)
            //hence need to find interface with an IPV4 address that has the appropriate subnet, do a
            //setts check round the network to confirm activity, rather than being able to just query 
            //the system for teh correct underlying subnet

            Ping pingSender = new Ping();
            DateTime startTime = DateTime.Now;
            // TimeSpan ticks are 100 ns, so milliseconds times 10000 gives ticks; for example 5000
            // ms becomes 50,000,000 ticks, which is 5 s. The long literal keeps the product from
            // overflowing UInt32.
            TimeSpan timeOutReference = new TimeSpan(VISAConnectionTimeoutMilliseconds * 10000L);    //up-cast to 'ticks'
            bool responded = false;
            bool addressFound = false;

            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (NetworkInterfaceType.Ethernet == adapter.NetworkInterfaceType)
                {
                    // This check runs once per Ethernet adapter. An IPv6 target therefore throws
                    // as soon as the first Ethernet adapter is seen, before any ping is tried.
                    if (AddressFamily.InterNetwork == Address.AddressFamily)
                    {
                        foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                        {
                            if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                IPAddress subnet1 = GetSubnetAddress(unicast.Address, unicast.IPv4Mask);
                                IPAddress subnet2 = GetSubnetAddress(Address, unicast.IPv4Mask);

                                if (subnet1.Equals(subnet2))
                                {
                                    addressFound = true;

                                    Log(LogStatus.Info, "Detected adapter {0} {1}/{2} for {3}", 
                                                                        adapter.Name, 
                                                                        unicast.Address, 
                                                                        unicast.IPv4Mask, 
                                                                        Address);
                                    // The first matching unicast address on the adapter is enough.
                                    // The outer adapter loop still goes on, but addressFound stays
                                    // true.
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        //the FW has no concept of IPV6 - so driver can't support until that time
                        //(driver will know how to handle with client classes, but no way to switch from IPV4 client
                        //to IPV6 client yet on an as needed basis)
                        Log(LogStatus.Exception, "IPV6 not supported yet!");
                        throw new ArgumentException("IPV6 not supported yet!");
                    }
                }
            }

            if (addressFound)
            {
                do
                {
                    // Each ping waits at most 1 s. The loop keeps pinging until a reply arrives or
                    // the VISA timeout measured from method entry runs out.
                    PingReply reply = pingSender.Send(Address, 1000);

                    if (IPStatus.Success == reply.Status)
                    {
                        responded = true;
                    }
                    else
                    {
                        Log(LogStatus.Warning, "No response to ping of {0} - {1}", Address, reply.Status);
                    }
                }
                while (!responded && (DateTime.Now - startTime) < timeOutReference);

                if (responded)
                {
                    Log(LogStatus.Info, "Received ping response from {0}", Address);
                }
                else
                {
                    Log(LogStatus.Exception, "No response to ping of {0} - network issue?", Address);
                    throw new CIUException(string.Format("No ping response of CIU {0} - network issue?", Address));
                }
            }
            else
            {
                Log(LogStatus.Exception, "Failed to detect network adapter for {0} - network issue?", Address);
                throw new CIUException(string.Format("Failed to detect network adapter for {0} - network issue?", Address));
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">Parent CIUDriver instance</param>
        /// <param name="address">IP address of the CIU</param>
        /// <param name="logInstance">Logger instance</param>
        /// <param name="visa">VisaManagement instance</param>
        /// <param name="timeout">VISA timeout to employ</param>
        /// <param name="checkNetwork">Flag - whether or not to carry out initial CIU network
        /// check</param>
        /// <param name="supportVISARetry">Flag - whether or not to attempt to retry/reconnect VISA
        /// connections on error</param>
        internal CIUManagement(CIUDriver parent, IPAddress address, Logger logInstance, VisaManagement visa, int timeout, bool checkNetwork, bool supportVISARetry) : base(logInstance, address.ToString())
        {
            VisaClientManagement = new CIUVisaClientManagement(ref visa, (UInt32)timeout, logInstance);
            VisaClientManagement.SupportReestablishmentOnFailure = supportVISARetry;

            Parent = parent;
            Address = address;
            ChannelCardPollFrequencyMilliseconds = 0;
            // DDS LO polling defaults to 30,000 ms. Channel card polling defaults to 0, which is
            // reported as monitor off.
            DDSLOPollFrequencyMilliseconds = 30000;
            HasCurrentFanAlert = false;
            HasCurrentTemperatureAlert = false;
            VISAConnectionTimeoutMilliseconds = (UInt32) timeout;

            if (supportVISARetry)
            {
                Log(LogStatus.Info, "{0} VISA connection on error active", Address);
            }

            if (checkNetwork)
            {
                //check the environment to see if this looks like we are dealing with
                //another node on the LAN / WLAN etc (physical indications exist to confirm)
                Log(LogStatus.Info, "{0} Checking network connections....", Address);
                CheckNetworkConnections();
            }

            Log(LogStatus.Info, "{0} Checking unit firmware....", Address);
            // The firmware check happens before any VISA client is created, so a stopped process
            // can be started first. Its own exceptions are logged and not rethrown.
            CheckFirmwareActive();

            Log(LogStatus.Info, "{0} Creating initial connection to hardware....", Address);
            ControlCardInstance = VisaClientManagement.CreateClient(Address,
                                                                          "hislipHWCTRLSTAT",
                                                                          "HWCTRLSTAT",
                                                                          string.Format("CIU{0}CONTROLCARD", Address),
                                                                          logInstance,
                                                                          timeout,
                                                                          UInt32.MaxValue);
            // The connectivity handler is attached before the interface is opened, so state
            // changes during the open are logged too.
            ControlCardInstance.VisaConnectivity += ControlCardInstance_VisaConnectivity;
            // The service thread is created now but started only after ResetBoards, so polling
            // never reads state from before the reset.
            _serviceThread = new Helpers.PeriodicServiceThread(this, "CIUStatus", HWPollFrequency, ServiceControlCard);

            //check control card type is E7770, and device type is 'ChannelCard' i.e. have v.bad unit - kick back!
            //also gather the revision and serial number of the device
            CIUVisaClient.ScpiErrorCodes rc;
            if ((rc = ControlCardInstance.OpenInterface(UInt32.MaxValue)) == CIUVisaClient.ScpiErrorCodes.NoError)
            {
                //define our registers
                _registerControllerStatus = new RegisterControllerStatus(ControlCardInstance);
                _registerBNCTriggerConfig = new RegisterBNCTriggerConfig(ControlCardInstance);

                _registerChannelCardTriggerConfig.Add(new RegisterChannelCardTriggerConfig(0x10, "HCS CHCARD1_T_OUT", ControlCardInstance));
                _registerChannelCardTriggerConfig.Add(new RegisterChannelCardTriggerConfig(0x14, "HCS CHCARD2_T_OUT", ControlCardInstance));
                _registerChannelCardTriggerConfig.Add(new RegisterChannelCardTriggerConfig(0x18, "HCS CHCARD3_T_OUT", ControlCardInstance));
                _registerChannelCardTriggerConfig.Add(new RegisterChannelCardTriggerConfig(0x1C, "HCS CHCARD4_T_OUT", ControlCardInstance));

                _registerChannelHdmiTriggerConfig.Add(new RegisterChannelHdmiTriggerConfig(0x20, "HCS HDMI_1_T_OUT", ControlCardInstance));
                _registerChannelHdmiTriggerConfig.Add(new RegisterChannelHdmiTriggerConfig(0x24, "HCS HDMI_2_T_OUT", ControlCardInstance));

                _registerHouseKeepingCard = new RegisterHouseKeepingCard(ControlCardInstance);

                _registerChannelHdmiTriggerInput.Add(new RegisterChannelHdmiTriggerInput(0x4, "HCS HDMI_1_T_IN", ControlCardInstance));
                _registerChannelHdmiTriggerInput.Add(new RegisterChannelHdmiTriggerInput(0x8, "HCS HDMI_2_T_IN", ControlCardInstance));

                _registerLOCard.Add(new RegisterLOCard(0x28, "HCS LOCARD1_T_OUT", ControlCardInstance));
                _registerLOCard.Add(new RegisterLOCard(0x2c, "HCS LOCARD2_T_OUT", ControlCardInstance));

                //rather than registering them with internal dictionaries with the server instance and so endure 
                //a lot of data shuffling in network/lookup, which would erode and impact max throughput - 
                //they are defined in the CIU object, which in turn has its own internal lookup/dictionary that
                //the helper function 'RegSet/RegGet' uses to lookup target register locally - no read/write is performed
                //on definition though.  This is the easiest way to create all the WriteUnternalRegister (broadcast) addressed registers 
                //that correspond to the internal state dictionaries on the fw in one place, and have all sections link to them
                //in a simple fashion

                //ensure all our registers are defined locally for RegGet/RegSet
                ControlCardInstance.DefineRegister(_registerControllerStatus);
                ControlCardInstance.DefineRegister(_registerBNCTriggerConfig);
                _registerChannelCardTriggerConfig.ForEach(ControlCardInstance.DefineRegister);
                _registerChannelHdmiTriggerConfig.ForEach(ControlCardInstance.DefineRegister);
                ControlCardInstance.DefineRegister(_registerHouseKeepingCard);
                _registerChannelHdmiTriggerInput.ForEach(ControlCardInstance.DefineRegister);
                _registerLOCard.ForEach(ControlCardInstance.DefineRegister);

                string model;
                string serial;
                string control_rev;
                string control_resource;

                //our master IDN can also firmware of everything - though the comp/ch/lo/hk/psu parameters are optional.
                //note, we are checking for 'minimum' validity of the 'Control' Card - defined by the 'Controller' label
                //at the end of the slotUsage parameter
                if ((rc = ControlCardInstance.QueryIDN(MinimumControllerVersion, out model, out control_resource, out serial, out control_rev)) == CIUVisaClient.ScpiErrorCodes.NoError)
                {
                    Log(LogStatus.Info, "Created initial connection to Control Card {0}, {1}, {2}", model, serial, control_rev);

                    //check.  note - Invariant comparison - protect against the cultural settings on the box by making
                    //use of the invariant culture comparison
                    if (!model.Equals("E7770", StringComparison.InvariantCulture))
                    {
                        Log(LogStatus.Exception, "Invalid model type - expected E7770 {0}!", model);

                        throw new CIUException(string.Format("Invalid model type - expected E7770 {0}!", model));
                    }

                    if (!control_resource.Equals("hislipHWCTRLSTAT", StringComparison.InvariantCulture))
                    {
                        Log(LogStatus.Exception, "Invalid LO card hardware {0}!", control_resource);

                        throw new CIUException(string.Format("Invalid LO card hardware {0}!", control_resource));
                    }

                    Serial = serial;
                    FWRevision = control_rev;

                    //reset/disable/make sure all boards are 'clean'
                    ResetBoards();

                    //finally, we can start the thread running that will startup an action to
                    //poll the status of the underlying hardware
                    _serviceThread.Start();
                    // The interval shown is HWPollFrequency, 5000 ms.
                    Log(LogStatus.Info, "Started Control Card monitor thread (@ {0} milliseconds)", _serviceThread.ServiceInterval);

                    //create storage for user defined LO instances that are to be added to a list
                    _externalLOs = new List<ICIULoCard>();

                    //this operation throws no error by itself - don't throw any exception on
                    //the operation failing (not much point, as it is a boot read anyway, automatically in new version of firmware)
                    try
                    {
                        TimeSpan ts;
                        // Uptime is only logged here, and any failure is ignored so that
                        // construction still succeeds.
                        GetUpTime(out ts);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Failed to query IDN{0}", rc);
                    throw new CIUException(string.Format("SCPI query failed {0}", rc));
                }
            }
            else
            {
                Log(LogStatus.Exception, "Failed to create initial hardware connection {0}", rc);
                throw new CIUException(string.Format("SCPI query failed {0}", rc));
            }
        }

        /// <summary>
        /// Function to log the status of the visa connectivity
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="status"></param>
        private void ControlCardInstance_VisaConnectivity(object sender, CIUVisaClient.VISAStatus status)
        {
            try
            {
                CIUVisaClient cl = (CIUVisaClient) sender;

                Log(LogStatus.Error, "Change in state of VISA connection: {0} {1}", cl.Address, status);

                // After a reconnect, the uptime is read again so that it gets logged. Failures are
                // swallowed because this runs inside a connectivity event.
                if (CIUVisaClient.VISAStatus.ConnectionReestablished == status)
                {
                    TimeSpan ct;

                    GetUpTime(out ct);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called at rates defined by server instance (thread)
        /// to keep the cache (general internal register states) used during reads in the LO class up to date to
        /// real-time values of those registers in hardware
        /// </summary>
        /// <param name="channelCards">BitArray to store presence of cards in term of bit positions, 0-3</param>
        /// <param name="loCards">Array to store information for two potential LO cards (swap/spare/dev)</param>
        /// <param name="tempAlert">Flag indicating temperature exceedence in chassis</param>
        /// <param name="fanAlert">Flag indicating fan not running in chassis</param>
        internal void QueryBoardStatus(out BitArray channelCards, out LOCardInfo[] loCards, out bool tempAlert, out bool fanAlert, out BitArray bncTrigState)
        {
            channelCards = null;
            loCards = null;
            tempAlert = false;
            fanAlert = false;
            bncTrigState = null;

            //status word
            UInt32 hardwareState = _registerControllerStatus.Query();

            //channel card presence
            channelCards = new BitArray((int)MaxChannelCards);

            for (UInt32 loop = 0; loop < MaxChannelCards; loop++)
            {
                // Channel card presence is read from status bits 28 to 31. For example, loop 2
                // tests bit 30, which is channel board 3.
                if (Helpers.IsBitSet(hardwareState, (byte)(loop + RegisterControllerStatus.BitsCHCardDetected)))
                {
                    channelCards[(int)loop] = true;
                }
            }

            //alerts of temperature/fan performance
            if (Helpers.IsBitSet(hardwareState, RegisterControllerStatus.BitHKTempAlert))
            {
                tempAlert = true;
            }

            if (Helpers.IsBitSet(hardwareState, RegisterControllerStatus.BitHKFanAlert))
            {
                fanAlert = true;
            }

            // The cached alert properties are refreshed on every query, so they follow the latest
            // hardware state and clear again when an alert goes away.
            HasCurrentFanAlert = fanAlert;
            HasCurrentTemperatureAlert = tempAlert;

            //LO cards presence & detect values
            loCards = new LOCardInfo[MaxLOCards];

            // Slot indices here are 0 and 1. Callers that address the LO control registers add 1,
            // because those helpers expect a 1-based board Id.
            loCards[0] = new LOCardInfo(0, Helpers.IsBitSet(hardwareState, RegisterControllerStatus.BitLO1CardPresent));

            // Lock flags are read only when the card is present. An absent slot keeps both lock
            // flags false from the constructor.
            if (loCards[0].present)
            {
                loCards[0].lockNELDetect = Helpers.IsBitSet(hardwareState, RegisterControllerStatus.BitLO1LockDetectNEL);
                loCards[0].lockPLDRODetect = Helpers.IsBitSet(hardwareState, RegisterControllerStatus.BitLO1LockDetectPLDRO);
            }

            loCards[1] = new LOCardInfo(1, Helpers.IsBitSet(hardwareState, RegisterControllerStatus.BitLO2CardPresent));

            if (loCards[1].present)
            {
                loCards[1].lockNELDetect = Helpers.IsBitSet(hardwareState, RegisterControllerStatus.BitLO2LockDetectNEL);
                loCards[1].lockPLDRODetect = Helpers.IsBitSet(hardwareState, RegisterControllerStatus.BitLO2LockDetectPLDRO);
            }

            //BNC trigger status
            bncTrigState = new BitArray(RegisterControllerStatus.BitsBNCTrigInput + (int)BncTrigger.NumTriggers);

            for (byte loop = RegisterControllerStatus.BitsBNCTrigInput; 
                loop < RegisterControllerStatus.BitsBNCTrigInput + (int)BncTrigger.NumTriggers; loop++)
            {
                if (Helpers.IsBitSet(hardwareState, loop))
                {
                    bncTrigState[loop] = true;
                }
            }
        }

        /// <summary>
        /// Helper function to disable all triggers, especially routed via the 
        /// tofino box before (re)-enabling CIU channel cards/LO cards
        /// </summary>
        private void ResetBoards()
        {
            foreach (RegisterLOCard rl in _registerLOCard)
            {
                rl.Clear();
            }

            _registerBNCTriggerConfig.Clear();

            foreach (RegisterChannelHdmiTriggerConfig rh in _registerChannelHdmiTriggerConfig)
            {
                rh.Clear();
            }

            foreach (RegisterChannelCardTriggerConfig rcc in _registerChannelCardTriggerConfig)
            {
                rcc.Clear();
            }

            _registerHouseKeepingCard.Clear();
            // After the reset, the housekeeping trigger is enabled and the PSU inhibit is
            // released. Bit 1 set would assert the inhibit.
            _registerHouseKeepingCard.SetBit(RegisterHouseKeepingCard.BitHouseKeepingTriggerEnable);
            _registerHouseKeepingCard.ClearBit(RegisterHouseKeepingCard.BitPSUInhibit);
        }

        /// <summary>
        /// see interface for notes - api entry point
        /// </summary>
        public void EnumerateHardware()
        {
            BitArray channelCards;
            LOCardInfo[] loCardInfo;
            bool tempAlert;
            bool fanAlert;
            BitArray trigs;

            //the following thread code is quite complicated, and could be improved in the future but offers a design pattern
            //to re-use should the need/desire arise (also a compromise: LOs all in ON state - for D&R - so making this as parallel as possible
            //is a useful exercise)

            //we put 'wrappers' around the VISA Class so that we can catch and distil the info from the exceptions thrown - as 
            //thread has no way to send back information on an exception it throws.  Furthermore this allows for a common thread/check completion
            //framework for all the VISA class object creations, even though they have different parameters.
            List<CIUChannelCard> channelCardList = new List<CIUChannelCard>();
            List<ICIULoCard> cardList = new List<ICIULoCard>();
            List<VISAClassCreation> visaClassCreationList = new List<VISAClassCreation>();

            UInt16 detectedLoCards = 0;
            UInt16 detectedChCards = 0;

            Log(LogStatus.ApiEnter, "ICIUManagement.EnumerateHardware()");
            Log(LogStatus.Info, "Enumerating hardware....");

            // Triggers and LO control lines are cleared before any card objects are created, so
            // new instances start from a known register state.
            ResetBoards();

            //read the hardware state
            QueryBoardStatus(out channelCards, out loCardInfo, out tempAlert, out fanAlert, out trigs);

            int tempValue;

            // Registry overrides are applied before the creation threads start, because the card
            // constructors read these poll periods.
            if (Helpers.ReadE770RegValue("ChannelCardPollPeriod", out tempValue))
            {
                Log(LogStatus.Warning, string.Format("Override of Channel Card Monitor Value {0}", tempValue));
                ChannelCardPollFrequencyMilliseconds = (UInt32)tempValue;
            }

            if (Helpers.ReadE770RegValue("DDSPollPeriod", out tempValue))
            {
                Log(LogStatus.Warning, string.Format("Override of DDS Monitor Value {0}", tempValue));
                DDSLOPollFrequencyMilliseconds = (UInt32)tempValue;
            }

            Log(LogStatus.Info, "Enumerated detection status.  Spawn Channel Card creation thread(s)....");
            for (UInt32 loop = 0; loop < MaxChannelCards; loop++)
            {
                if (channelCards[(int)loop])
                {
                    //one more chCard found
                    detectedChCards++;

                    //spawn channel card creator thread
                    visaClassCreationList.Add(new CIUChannelCreation(loop, this));
                }
            }

            // This counts only the channel creators. LO creators are added to the same list later.
            int channelcardsSpawned = visaClassCreationList.Count(x => x.GetType() == typeof(CIUChannelCreation));

            if (channelcardsSpawned > 0)
            {
                Log(LogStatus.Info, "Spawned {0} Channel Card creation thread(s).", visaClassCreationList.Count(x => x.GetType() == typeof(CIUChannelCreation)));
            }
            else
            {
                // This branch is about channel cards, although the log text mentions LO cards.
                Log(LogStatus.Info, "Spawned 0 Channel Card creation thread(s) - no LO cards fitted/detected?");
            }

            if (loCardInfo != null)
            {
                LoOscillator[] lotypes = new LoOscillator[MaxLOCards];

                for (int i = 0; i < MaxLOCards; i++)
                {
                    lotypes[i] = LoOscillator.NONE;
                }

                try
                {
                    RegistryKey localKey;

                    if (Environment.Is64BitOperatingSystem)
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    }

                    if (localKey != null)
                    {
                        RegistryKey rk = localKey.OpenSubKey(@"SOFTWARE\Keysight\E7770");

                        for (int i = 0; i < MaxLOCards; i++)
                        {
                            try
                            {
                                // If the value is missing, the cast of null throws, and the slot
                                // falls back to NONE. An integer value is taken directly as a
                                // LoOscillator.
                                lotypes[i] = ((LoOscillator)(rk.GetValue(string.Format("LOCardType{0}", i + 1))));
                            }
                            catch
                            {
                                lotypes[i] = LoOscillator.NONE;
                            }
                        }

                        rk?.Dispose();
                        localKey.Dispose();
                    }
                }
                catch (Exception)
                {
                }

                Log(LogStatus.Info, "Spawn LO Card creation thread(s)....");
                //two possible types of LO card (21XE - with RSA7xx REV - Tofino box or 21XE - channel card series)
                //the problem is, the RSA 7xx REV IA Tofino box as a LO card, looks like it could be a channel card -
                //to stop the IA card type speaking to SPI based devices.  So -  we have to settle for dev-only K2700 style errors
                //on anything that looks like could be a IA board - but is a LO card - as no programmable way for driver to tell which
                //software board type is it
                for (UInt16 loop = 0; loop < MaxLOCards; loop++)
                {
                    if (loCardInfo[loop].present)
                    {
                        detectedLoCards++;

                        //spawn LO card creator thread - we won't test K2700 DEV only mode with new CIU types
                        if (lotypes[loop] == LoOscillator.SYNTH_PLDRO_SUBSTITUTE)
                        {
                            // Substitute-type cards are built in development-only K2700 mode and
                            // skip the DDS probe.
                            visaClassCreationList.Add(new CIULOCreation(loCardInfo[loop], this, false, true));
                        }
                        else
                        {
                            //if the card types are RSA 7xx REV IA, the K2700 probe will succeed, as it is just a 'plain LO card' from the programmers PoV 
                            //(no 4x2700 banks), hence have to rely on the DevOnlyK2700 mode for now - this will generate just the expected LO card in L01 port 1
                            //(no L02 port 1 or ports 2 to 5 mezzanine card instances)
                            visaClassCreationList.Add(new CIULOCreation(loCardInfo[loop], this, false, false));
                        }
                    }
                    else
                    {
                        //spawn creator thread - probe for a possible DDS/distribution card in the slot
                        visaClassCreationList.Add(new CIULOCreation(loCardInfo[loop], this, true, false));
                    }
                }

                int losSpawned = visaClassCreationList.Count(x => x.GetType() == typeof(CIULOCreation));

                if (losSpawned > 0)
                {
                    Log(LogStatus.Info, "Spawned {0} LO Card creation thread(s).", visaClassCreationList.Count(x => x.GetType() == typeof(CIULOCreation)));
                }
                else
                {
                    Log(LogStatus.Info, "Spawned 0 LO Card creation thread(s) - no LO cards fitted/detected?");
                }
            }

            Log(LogStatus.Info, "Starting {0} creation threads....", visaClassCreationList.Count);
            foreach (VISAClassCreation visaCreator in visaClassCreationList)
            {
                visaCreator.Start();
            }

            //wait for creation threads to complete - with a indefinite wait 'for now' - 
            //this driver design will only be valid at startup, after disconnect or reboot
            //we will have to create again
            Log(LogStatus.Info, "Waiting for {0} creation threads to complete....", visaClassCreationList.Count);
            do
            {
                List<VISAClassCreation> needingRemoval = new List<VISAClassCreation>();

                foreach (VISAClassCreation visaCreator in visaClassCreationList)
                {
                    // Each creator is polled for up to 100 ms per pass. A creator that failed
                    // throws here, which ends enumeration with that exception; creators still
                    // running are not joined.
                    if (visaCreator.Completed(100))
                    {
                        needingRemoval.Add(visaCreator);

                        //cache any creation and throw on any exception - mop up
                        if (visaCreator.GetType() == typeof(CIUChannelCreation))
                        {
                            //we don't know that the type was instantiated correctly yet - but if it wasn't then we must have got an exception
                            //of some flavour to get here - hardware in power saver mode etc.  Added checks that the objects exist before
                            //adding them - otherwise there will be some problems - we 'could' try and run with a channel card
                            //missing in power saver mode etc, but don't know how other parts of the system will behave/have other dependencies good/bad
                            if (((CIUChannelCreation)visaCreator).Card != null)
                            {
                                channelCardList.Add(((CIUChannelCreation)visaCreator).Card);
                            }
                            else
                            {
                                Log(LogStatus.Error, "Failed creating channel card instance!");
                            }

                        }
                        else if (visaCreator.GetType() == typeof(CIULOCreation))
                        {
                            CIULOCreation loCreator = (CIULOCreation)visaCreator;

                            if (loCreator.Cards != null)
                            {
                                foreach (ICIULoCard card in loCreator.Cards)
                                {
                                    cardList.Add(card);

                                    //we know this was something that was checked where we hadn't confirmed it
                                    //earlier on a 'possible' oscillator - when the hardware checks out as DDS card
                                    //add to our 'detected' tally
                                    if (loCreator.ConfirmedDDS)
                                    {
                                        // The tally rises once per card object. A DDS slot adds 2
                                        // (DDS plus PLDRO) and a distribution slot adds 1, which
                                        // keeps the tally equal to the expected LoCards length.
                                        detectedLoCards++;
                                    }
                                }
                            }
                            else
                            {
                                Log(LogStatus.Warning, "Didn't detect any LO in slot {0}", loCreator.SetupInfo.boardId + 1);
                            }
                        }
                        else
                        {
                            throw new InvalidProgramException("No idea what this type is - should be LO or CC");
                        }
                    }
                }

                foreach (VISAClassCreation itemToRemove in needingRemoval)
                {
                    visaClassCreationList.Remove(itemToRemove);
                }

            } while (visaClassCreationList.Count > 0);

            Log(LogStatus.Info, "Creation threads complete.");

            //check counts of actual found compared with expected component card count
            //and either accept the list object output from VISA Class A, or throw a wobbler
            if (cardList.Count > 0)
            {
                //we place in sort order immediately
                cardList.Sort((x, y) => x.Data.Id == y.Data.Id ? x.Data.Channel == y.Data.Channel ? 0 : x.Data.Channel > y.Data.Channel ? 1 : -1 : x.Data.Id > y.Data.Id ? 1 : -1);

                LoCards = cardList.ToArray();

                // Expected count = present slots + objects from confirmed DDS or distribution
                // probes. Any mismatch throws after LoCards has already been assigned.
                if (LoCards.Count() != detectedLoCards)
                {
                    Log(LogStatus.Exception, string.Format("Error enumerating LO cards - expected {0}, detected {1}", detectedLoCards, LoCards.Count()));
                    throw new CIUException(string.Format("Error enumerating LO cards - expected {0}, detected {1}", detectedLoCards, LoCards.Count()));
                }
            }
            else
            {
                LoCards = null;

                if (detectedLoCards != 0)
                {
                    Log(LogStatus.Exception, string.Format("Error enumerating LO cards - expected {0}, detected none", detectedLoCards));
                    throw new CIUException(string.Format("Error enumerating LO cards - expected {0}, detected none", detectedLoCards));
                }
            }

            //sort / handle the presence of external LO cards
            if (_externalLOs.Count > 0)
            {
                if (LoCards == null)
                {
                    // With no detected LO cards, user-defined LOs are added without the Configure
                    // check below.
                    LoCards = _externalLOs.ToArray();
                }
                else
                {
                    //not hugely optimal - but simple - what would be better is to mix the extra LOs in one at a time
                    //on sort order before writing back to LoCards variable above

                    List<ICIULoCard> l = new List<ICIULoCard>();

                    foreach (ICIULoCard lo in LoCards)
                    {
                        l.Add(lo);
                    }

                    foreach (ICIULoCard uc in _externalLOs)
                    {
                        try
                        {
                            // Configuring to NONE is expected to leave Configured false. A card
                            // that still reports Configured is left out.
                            uc.Configure(LoOscillator.NONE, 0);

                            //check - indicates that card has been brought out of reset
                            //if this is the case it says the card is operational
                            if (!uc.Configured)
                            {
                                l.Add(uc);
                            }
                            else
                            {
                                Log(LogStatus.Error, "Can't add user defined LO - indicates that it is in configured state!");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(LogStatus.Exception, "Exception adding user defined LO {0}", ex);
                        }
                    }

                    LoCards = l.ToArray();
                }
            }

            //do equivalent for channel card
            if (channelCardList.Count > 0)
            {
                ChannelCards = channelCardList.ToArray();

                // Expected channel cards equal the presence bits that were set. One failed
                // creation makes enumeration throw.
                if (ChannelCards.Count() != detectedChCards)
                {
                    Log(LogStatus.Exception, string.Format("Error enumerating Channel Cards - expected {0}, detected {1}", detectedChCards, ChannelCards.Count()));
                    throw new CIUException(string.Format("Error enumerating Channel Cards - expected {0}, detected {1}", detectedChCards, ChannelCards.Count()));
                }
            }
            else
            {
                ChannelCards = null;

                if (detectedChCards != 0)
                {
                    Log(LogStatus.Exception, string.Format("Error enumerating Channel Cards - expected {0}, detected none", detectedChCards));
                    throw new CIUException(string.Format("Error enumerating Channel Cards - expected {0}, detected none", detectedChCards));
                }
            }

            Log(LogStatus.Info, "Hardware enumeration complete");

            Log(LogStatus.ApiExit, "ICIUManagement.EnumerateHardware()");
        }

        /// <summary>
        /// This function is what it says on the tin, inhibits the on board PSU - this should probably be a 'soft' function - it
        /// just kills the fans and disables the supply... - with a reset / clear fault, that over-rides and spins up everything.
        /// There might be an advantage to creating a function to 'program' the undertemp/overtemp thresholds, which will result in the
        /// unit powering down into hibernate or 'soft mode' (will need to check that) - generally this shouldn't be a user exposed function.
        /// 
        /// Effectively the sequence is, PSU inhibit (Bit 1 on Control card reg), and CLKREF out sources (Bit 0 on Control card reg - 0 (ignored internal), 1 -TCLKREF, 2 - REFA from LO1/LO channels 1&3, 3 - ref B from LO1/LO channels 1&3)
        /// The clock sources determine what the LO section tofino box sends back to the LO sub systems - and hence how they are clocked.  all
        /// other boards are 100% inter-connected form the clock sources.
        /// </summary>
        public void InhibitSupply(bool inhibit, UInt32 timeoutMilliseconds = UInt32.MaxValue)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.InhibitSupply({0}, {1})", inhibit, timeoutMilliseconds);

            if (inhibit)
            {
                // The monitor thread is paused so that status polling does not fail while the unit
                // is losing power. It is resumed when the unit is back or the wait for it fails.
                _serviceThread.Suspend(2000, "PSU inhibit");
            }

            _registerHouseKeepingCard.UpdateBit(RegisterHouseKeepingCard.BitPSUInhibit, inhibit);

            Log(LogStatus.Warning, "Set PSU inhibit to {0}", inhibit);

            //inhibit for ever - may take down other parties if this is the case
            //which is true of channel '4' which often times is usually reference clock
            //for the other boards (we hope, so they all can get on, on the same timebase)
            if (inhibit && UInt32.MaxValue == timeoutMilliseconds)
            {
                //default to two minutes - the APIs can't know how to reconnect gracefully, but the CIUDriver can,
                //and it presumes in its code off the convention that infinite timeout = 2 minutes
                timeoutMilliseconds = 2 * 60 * 1000;
            }

            //we want to log how the unit is reponding - to see if it gets up and goes offline all by itself.  It will
            //take several seconds for the unit to timeout
            if (inhibit && timeoutMilliseconds > 0)
            {
                DateTime startTime = DateTime.Now;
                bool responded = false;
                TimeSpan timeOutReference = new TimeSpan(timeoutMilliseconds * 10000L);    //up-cast to 'ticks'

                //sleep 30 seconds to allow the unit to settle & start the timer
                Thread.Sleep(30 * 1000);

                do
                {
                    try
                    {
                        CheckNetworkConnections();

                        //if we re-established a connection to the device, any connection are here on in good
                        if (CIUVisaClient.ScpiErrorCodes.NoError == VisaClientManagement.ReestablishConnections())
                        {
                            // Success needs both a ping reply and reestablished VISA connections.
                            // CIU and VISA exceptions just start another try.
                            responded = true;
                        }
                    }
                    catch (CIUException)
                    {}
                    catch (VisaException)
                    {}
                }
                while (!responded && (DateTime.Now - startTime) < timeOutReference);

                if (!responded)
                {
                    _serviceThread.Resume();
                    Log(LogStatus.Exception, "Failed to detect CIU after PSU inhibit");
                    throw new CIUException("Failed to detect CIU after PSU inhibit!");
                }
            }

            if (inhibit)
            {
                _serviceThread.Resume();
            }

            Log(LogStatus.ApiExit, "ICIUManagement.InhibitSupply()");
        }

        /// <summary>
        /// Simple - enable / disable BNC triggers on the CIU main-box BNC connector
        /// </summary>
        /// <param name="enable">yes/no</param>
        public void EnableBncTriggers(bool enable)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.EnableBncTriggers({0})", enable);
            _registerBNCTriggerConfig.UpdateBit(RegisterBNCTriggerConfig.BitBNCTrigEnable, enable);
            Log(LogStatus.ApiExit, "ICIUManagement.EnableBncTriggers()");
        }

        /// <summary>
        /// Simple - configure individual BNC trigger to an output or input (default is input state)
        /// </summary>
        /// <param name="bncPort">port to configure</param>
        /// <param name="direction">state to apply</param>
        public void ConfigureBncTrigger(BncTrigger bncPort, TriggerDirection direction)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.ConfigureBncTrigger({0}, {1})", bncPort, direction);

            switch (direction)
            {
                case TriggerDirection.Input:
                case TriggerDirection.Output:
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid/unknown trigger configuration");
                    throw new ArgumentException("Invalid/unknown trigger configuration", "direction");
            }

            switch (bncPort)
            {
                case BncTrigger.Trigger1:
                case BncTrigger.Trigger2:
                case BncTrigger.Trigger3:
                case BncTrigger.Trigger4:

                    // The direction bit is BitsDirection (8) plus the numeric BncTrigger value; a
                    // set bit means output.
                    _registerBNCTriggerConfig.UpdateBit((byte)(RegisterBNCTriggerConfig.BitsDirection + (byte)bncPort), 
                                                              direction == TriggerDirection.Output);

                    Log(LogStatus.Info, "Configured BNC trigger {0} direction {1}", bncPort, direction);
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid/unknown BNC trigger");
                    throw new ArgumentException("Invalid/unknown BNC trigger", "bncPort");
            }

            Log(LogStatus.ApiExit, "ICIUManagement.ConfigureBncTrigger()");
        }

        /// <summary>
        /// Simple - set the value of the BNC out trigger on the main unit
        /// </summary>
        /// <param name="bncPort">trigger to set</param>
        /// <param name="state">state to apply</param>
        public void SetBncTrigger(BncTrigger bncPort, bool state)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.SetBncTrigger({0}, {1})", bncPort, state);

            // The register is read fresh so that the enable and direction checks use the current
            // hardware state.
            UInt32 val = _registerBNCTriggerConfig.Query();

            switch (bncPort)
            {
                case BncTrigger.Trigger1:
                case BncTrigger.Trigger2:
                case BncTrigger.Trigger3:
                case BncTrigger.Trigger4:

                    //have to check that they are specified as an output - trigger line, and that the trigger system is enabled for this
                    if (Helpers.IsBitSet(val, RegisterBNCTriggerConfig.BitBNCTrigEnable))
                    {
                        //check that the direction has been set to output
                        if (Helpers.IsBitSet(val, (byte)(RegisterBNCTriggerConfig.BitsDirection + (byte)bncPort)))
                        {
                            //set the value required
                            Helpers.ApplyBitValue(ref val, 
                                                        (byte)(RegisterBNCTriggerConfig.BitsOutputState + (byte)bncPort), 
                                                                state);
                        }
                        else
                        {
                            Log(LogStatus.Exception, "Unable to set value of trigger {0} - not configured as output", bncPort);
                            throw new InvalidOperationException(string.Format("Unable to set value of trigger {0} - not configured as output", bncPort));
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Unable to set value of trigger {0} - triggers not enabled", bncPort);
                        throw new InvalidOperationException(string.Format("Unable to set value of trigger {0} - triggers not enabled", bncPort));
                    }
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid/unknown BNC trigger");
                    throw new ArgumentException("Invalid/unknown BNC trigger", "bncPort");
            }

            //update the driver's knowledge of what it is in the box - without re-querying/reloading the register from the hardware
            _registerBNCTriggerConfig.Update(val);

            Log(LogStatus.Info, "Configured BNC trigger {0} state {1}", bncPort, state);

            Log(LogStatus.ApiExit, "ICIUManagement.SetBncTrigger()");
        }

        /// <summary>
        /// Simple - query the status of one of the BNC triggers in the hardware
        /// </summary>
        /// <param name="bncPort">BNC trigger to query</param>
        /// <returns>value of BNC trigger if allowed to query</returns>
        public bool QueryBncTrigger(BncTrigger bncPort)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.QueryBncTrigger({0})", bncPort);

            UInt32 val = _registerBNCTriggerConfig.Query();
            bool triggerState;

            switch (bncPort)
            {
                case BncTrigger.Trigger1:
                case BncTrigger.Trigger2:
                case BncTrigger.Trigger3:
                case BncTrigger.Trigger4:

                    //have to check that they are specified as an input - trigger line, and that the trigger system is enabled for this
                    if (Helpers.IsBitSet(val, RegisterBNCTriggerConfig.BitBNCTrigEnable))
                    {
                        //check that the direction has not been set to output
                        if (Helpers.IsBitSet(val, (byte) (RegisterBNCTriggerConfig.BitsDirection + (int)bncPort)))
                        {
                            Log(LogStatus.Exception, "Unable to query value of trigger {0} - not configured as input", bncPort);
                            throw new InvalidOperationException(string.Format("Unable to query value of trigger {0} - not configured as input", bncPort));
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Unable to query value of trigger {0} - triggers not enabled", bncPort);
                        throw new InvalidOperationException(string.Format("Unable to query value of trigger {0} - triggers not enabled", bncPort));
                    }
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid/unknown BNC trigger");
                    throw new ArgumentException("Invalid/unknown BNC trigger", "bncPort");
            }

            triggerState = _registerControllerStatus.QueryBit((byte)(RegisterControllerStatus.BitsBNCTrigInput + (int)bncPort));

            Log(LogStatus.ApiExit, "ICIUManagement.QueryBncTrigger() : {0}", triggerState);

            return triggerState;
        }

        /// <summary>
        /// Simple - enable / disable individual HDMI triggering at the port level
        /// </summary>
        /// <param name="port">port to update</param>
        /// <param name="enable">state to update</param>
        public void EnableHdmiTriggers(HdmiTriggerPort port, bool enable)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.EnableHdmiTriggers({0}, {1})", port, enable);

            int n = (int)port; //will be variable suitable for index operations

            // Only two HDMI ports have registers, so the port value must be 0 or 1.
            if (n >= _registerChannelHdmiTriggerConfig.Count)
            {
                Log(LogStatus.Exception, "Invalid HDMI port");
                throw new ArgumentException("Invalid HDMI port", "port");
            }

            _registerChannelHdmiTriggerConfig[n].UpdateBit(RegisterChannelHdmiTriggerConfig.BitTriggerEnable, enable);

            Log(LogStatus.Info, "{0} HDMI trigger {1}", enable ? "Enabled" : "Disabled", port);

            Log(LogStatus.ApiExit, "ICIUManagement.EnableHdmiTriggers()");
        }

        /// <summary>
        /// Simple - configure individual HDMI trigger (on a port) to an output or input (default is input state)
        /// </summary>
        /// <param name="port">port to configure</param>
        /// <param name="line">target HDMI line for action</param>
        /// <param name="direction">direction to set</param>
        public void ConfigureHdmiTrigger(HdmiTriggerPort port, HdmiTrigger line, TriggerDirection direction)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.ConfigureHdmiTrigger({0}, {1}, {2})", port, line, direction);

            int n = (int)port; //will be variable suitable for index operations

            if (n >= _registerChannelHdmiTriggerConfig.Count)
            {
                Log(LogStatus.Exception, "Invalid HDMI port");
                throw new ArgumentException("Invalid HDMI port", "port");
            }

            RegisterChannelHdmiTriggerConfig r = _registerChannelHdmiTriggerConfig[n];

            switch (direction)
            {
                case TriggerDirection.Input:
                case TriggerDirection.Output:
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid/unknown trigger configuration");
                    throw new ArgumentException("Invalid/unknown trigger configuration", "direction");
            }

            switch (line)
            {
                case HdmiTrigger.Trigger1:
                case HdmiTrigger.Trigger2:
                case HdmiTrigger.Trigger3:
                case HdmiTrigger.Trigger4:
                case HdmiTrigger.Trigger5:
                case HdmiTrigger.Trigger6:
                case HdmiTrigger.Trigger7:
                case HdmiTrigger.Trigger8:
                    r.UpdateBit((byte)(RegisterChannelHdmiTriggerConfig.BitsTriggerDirection + (byte)line),
                                                              direction == TriggerDirection.Output);

                    Log(LogStatus.Info, "Configured HDMI trigger {0}/{1} direction {2}", port, line, direction);

                    break;

                default:
                    Log(LogStatus.Exception, "Invalid/unknown BNC trigger");
                    throw new ArgumentException("Invalid/unknown BNC trigger", "bncPort");
            }

            Log(LogStatus.ApiExit, "ICIUManagement.ConfigureHdmiTrigger()");
        }

        /// <summary>
        /// Simple - set the value of an HDMI out trigger on the HDMI port (could be one of many types
        /// that have been defined for the hardware controlling the specific port)
        /// </summary>
        /// <param name="port">trigger port to set</param>
        /// <param name="line">target HDMI line for set operation</param>
        /// <param name="state">state to apply</param>
        public void SetHdmiTrigger(HdmiTriggerPort port, HdmiTrigger line, bool state)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.SetHdmiTrigger({0}, {1}, {2})", port, line, state);

            int n = (int)port; //will be variable suitable for index operations

            if (n >= _registerChannelHdmiTriggerConfig.Count)
            {
                Log(LogStatus.Exception, "Invalid HDMI port");
                throw new ArgumentException("Invalid HDMI port", "port");
            }

            RegisterChannelHdmiTriggerConfig r = _registerChannelHdmiTriggerConfig[n];

            UInt32 val = r.Query();

            switch (line)
            {
                case HdmiTrigger.Trigger1:
                case HdmiTrigger.Trigger2:
                case HdmiTrigger.Trigger3:
                case HdmiTrigger.Trigger4:
                case HdmiTrigger.Trigger5:
                case HdmiTrigger.Trigger6:
                case HdmiTrigger.Trigger7:
                case HdmiTrigger.Trigger8:

                    //have to check that they are specified as an output - trigger line, and that the trigger system is enabled for this
                    if (Helpers.IsBitSet(val, RegisterChannelHdmiTriggerConfig.BitTriggerEnable))
                    {
                        //check that the direction has been set to output
                        if (Helpers.IsBitSet(val, (byte)(RegisterChannelHdmiTriggerConfig.BitsTriggerDirection + (byte)line)))
                        {
                            //set the value required
                            Helpers.ApplyBitValue(ref val,
                                                        (byte)(RegisterChannelHdmiTriggerConfig.BitsOutputState + (byte)line),
                                                                state);
                        }
                        else
                        {
                            Log(LogStatus.Exception, "Unable to set value of trigger {0} - not configured as output", line);
                            throw new InvalidOperationException(string.Format("Unable to set value of trigger {0} - not configured as output", line));
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Unable to set value of trigger {0} - triggers not enabled", line);
                        throw new InvalidOperationException(string.Format("Unable to set value of trigger {0} - triggers not enabled", line));
                    }
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid/unknown BNC trigger");
                    throw new ArgumentException("Invalid/unknown BNC trigger", "bncPort");
            }

            //update the driver's knowledge of what it is in the box - without re-querying/reloading the register from the hardware
            r.Update(val);

            Log(LogStatus.Info, "Configured HDMI trigger {0} state {1}", line, state);

            Log(LogStatus.ApiExit, "ICIUManagement.SetHdmiTrigger()");
        }

        /// <summary>
        /// Simple - query the status of an HDMI trigger line at the port level in the hardware - once configured to be an input
        /// </summary>
        /// <param name="port">port to query</param>
        /// <param name="line">target HDMI line for query operation</param>
        /// <param name="state">state of line, provided operation is not disallowed</param>
        public void QueryHdmiTrigger(HdmiTriggerPort port, HdmiTrigger line, out bool state)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.QueryHdmiTrigger({0}, {1})", port, line);

            int n = (int)port; //will be variable suitable for index operations

            if (n >= _registerChannelHdmiTriggerConfig.Count)
            {
                Log(LogStatus.Exception, "Invalid HDMI port");
                throw new ArgumentException("Invalid HDMI port", "port");
            }

            RegisterChannelHdmiTriggerConfig r = _registerChannelHdmiTriggerConfig[n];

            // Input registers are indexed the same way as config registers: index 0 is HDMI_1 and
            // index 1 is HDMI_2.
            RegisterChannelHdmiTriggerInput ri = _registerChannelHdmiTriggerInput[n];

            state = false;

            UInt32 val = r.Query();

            switch (line)
            {
                case HdmiTrigger.Trigger1:
                case HdmiTrigger.Trigger2:
                case HdmiTrigger.Trigger3:
                case HdmiTrigger.Trigger4:
                case HdmiTrigger.Trigger5:
                case HdmiTrigger.Trigger6:
                case HdmiTrigger.Trigger7:
                case HdmiTrigger.Trigger8:

                    //have to check that they are specified as an input - trigger line, and that the trigger system is enabled for this
                    if (Helpers.IsBitSet(val, RegisterChannelHdmiTriggerConfig.BitTriggerEnable))
                    {
                        //check that the direction has been set to input
                        if (Helpers.IsBitSet(val, (byte)(RegisterChannelHdmiTriggerConfig.BitsTriggerDirection + (byte)line)))
                        {
                            Log(LogStatus.Exception, "Unable to query value of trigger {0} - not configured as input", line);
                            throw new InvalidOperationException(string.Format("Unable to query value of trigger {0} - not configured as input", line));
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Unable to query value of trigger {0} - triggers not enabled", line);
                        throw new InvalidOperationException(string.Format("Unable to query value of trigger {0} - triggers not enabled", line));
                    }
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid/unknown HDMI trigger");
                    throw new ArgumentException("Invalid/unknown HDMI trigger", "bncPort");
            }

            // Line status is read from the T_IN register at bit BitsInputState plus the line
            // number.
            state = ri.QueryBit((byte)(RegisterChannelHdmiTriggerInput.BitsInputState + (int)line));

            Log(LogStatus.ApiExit, "ICIUManagement.QueryHdmiTrigger() : {0}", state);
        }

        /// <summary>
        /// Simple - iniate power cycle of the CIU (until the next System.elf 'load' via Pico it won't do anything to the underlying
        /// system.
        /// </summary>
        /// <param name="powerCycle">whether or not to inhibit the device after performing a warm reboot</param>
        /// <param name="durationMilliseconds">time to wait between shutdown and bootup operations
        /// note: including expired time to detect device - usually called as [ForceUnitReboot(true, very_large_number_if_you_dont_know_unit_is_there)]
        /// which will result in the ForceUnitReboot function finishing in about a minute and a half to 2 minutes.</param>
        public void ForceUnitReboot(bool powerCycle, UInt16 durationMilliseconds)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.ForceUnitReboot({0})", powerCycle);

            //put the CIU in inhibit mode, as it won't recover otherwise
            if (powerCycle)
            {
                // With powerCycle, monitoring is paused before the reboot. InhibitSupply(true)
                // later resumes it once the unit answers again.
                _serviceThread.Suspend(2000, "PSU inhibit");
            }

            //parent function forces reboot and then sucks in all connections
            Parent.ForceUnitReboot(Address, durationMilliseconds);

            if (powerCycle)
            {
                VisaClientManagement.ReestablishConnections();
                // This call uses the default infinite timeout, so it waits the 30 s settle time
                // plus up to 2 minutes.
                InhibitSupply(true);
            }

            Log(LogStatus.ApiExit, "ICIUManagement.ForceUnitReboot()");
        }

        /// <summary>
        /// Interface definition - see interface def
        /// </summary>
        public ICIUChannelCard[] ChannelCards
        {
            get;
            private set;
        }

        /// <summary>
        /// Interface definition - see interface def
        /// </summary>
        public ICIULoCard[] LoCards
        {
            get;
            private set;
        }

        /// <summary>
        /// Interface definition - see interface def
        /// </summary>
        public event EventHandler TemperatureAlert;

        /// <summary>
        /// Interface definition - see interface def
        /// </summary>
        public event EventHandler FanAlert;

        /// <summary>
        /// Interface definition - see interface def
        /// </summary>
        public event EventHandler PSUIssue;

        /// <summary>
        /// Helper function for raising non-null status event handler
        /// </summary>
        /// <param name="sender">object publishing event</param>
        /// <param name="args">args</param>
        private void OnTemperatureAlert(object sender, EventArgs args)
        {
            TemperatureAlert?.Invoke(sender, args);
        }

        /// <summary>
        /// Helper function for raising non-null status event handler
        /// </summary>
        /// <param name="sender">object publishing event</param>
        /// <param name="args">args</param>
        private void OnFanAlert(object sender, EventArgs args)
        {
            FanAlert?.Invoke(sender, args);
        }

        /// <summary>
        /// Helper function for raising non-null status event handler
        /// </summary>
        /// <param name="sender">object publishing event</param>
        /// <param name="args">args</param>
        private void OnPSUIssue(object sender, EventArgs args)
        {
            PSUIssue?.Invoke(sender, args);
        }

        /// <summary>
        /// Helper function to try and find valid LO register block
        /// </summary>
        /// <param name="boardId">target board Id</param>
        /// <returns></returns>
        private RegisterLOCard LOCardControlRegister(UInt32 boardId)
        {
            // boardId is unsigned, so an Id of 0 wraps to 4294967295 and is rejected by the range
            // check below.
            boardId = boardId - 1;  //our register block list is always 0/1, but 'boardId [like channel card Id]' is always 1 based

            if (boardId >= _registerLOCard.Count)
            {
                Log(LogStatus.Exception, "BoardId doesn't correspond to an expected/actual LO board ID!");
                throw new InvalidOperationException("BoardId doesn't correspond to an expected/actual LO board ID!");
            }

            return _registerLOCard[(int)boardId];
        }

        /// <summary>
        /// Helper function to retrieve the correct register on a per board basis
        /// </summary>
        /// <param name="boardId">target board/device id</param>
        /// <returns></returns>
        private RegisterChannelCardTriggerConfig ChannelCardTriggerRegister(UInt32 boardId)
        {
            // The same unsigned wrap applies here, so an Id of 0 is rejected.
            boardId = boardId - 1;  //register block list is always 0 based, but 'boardId' is always 1 based (starting with channel card 'Id' 1)

            if (boardId >= _registerChannelCardTriggerConfig.Count)
            {
                Log(LogStatus.Exception, "BoardId doesn't correspond to an expected/actual board ID!");
                throw new InvalidOperationException("BoardId doesn't correspond to an expected/actual board ID!");
            }

            return _registerChannelCardTriggerConfig[(int)boardId];
        }

        /// <summary>
        /// Helper function to transition the ports on a specified board into a 'routing' mode (set inactive)
        /// that is to say, the routing of BNC triggers into the LO card 'top' module (inputs C and D on
        /// the LO card) is turned off (it is turned on by ConfigureBncTriggerMapping) - providing a 'neat'
        /// set of conditions (until otherwise programmed into the unit - is it desirable to have another
        /// function to actually set these again?) - is it disruptive?
        /// </summary>
        /// <param name="boardId">target channel/LO card</param>
        /// <param name="enable">Boolean state</param>
        /// <param name="enableTestMode">determine whether to use test mode/software controlled lines on inputs A-D</param>
        internal void ConfigureBncTriggers(UInt32 boardId, bool enable, bool enableTestMode = false)
        {
            //current operation uses the existing bits - but a more thorough solution might be to clear the input
            //configuration (bits 0-7) and their real/test mode states 
            RegisterChannelCardTriggerConfig r = ChannelCardTriggerRegister(boardId);
            // The test mode bit selects software-driven fixed trigger levels instead of routed BNC
            // inputs. TestTrigger requires it to be set.
            r.UpdateBit(RegisterChannelCardTriggerConfig.BitTriggerEnable, enable);
            r.UpdateBit(RegisterChannelCardTriggerConfig.BitFixedTrigger, enableTestMode);

            Log(LogStatus.Info, "{0} CC BNC triggers", enable ? "Enabled" : "Disabled");
        }

        /// <summary>
        /// Helper function to route from the Tofino switch based box (on a per board/module basis) the 
        /// trigger 1-4 outputs (BNC ports) to the LO's top module that receives the C & D trigger
        /// inputs
        /// </summary>
        /// <param name="boardId">target channel/LO card</param>
        /// <param name="bncPort">target BNC port</param>
        /// <param name="ccTrigger">target LO module input</param>
        /// <param name="invertSignal">Flag sent to HW - True: apply 180° phase shift
        /// False: no phase shift</param>
        internal void ConfigureBncTriggerMapping(UInt32 boardId, BncTrigger bncPort, ChannelCardTrigger ccTrigger, bool invertSignal)
        {
            RegisterChannelCardTriggerConfig r = ChannelCardTriggerRegister(boardId);

            switch (ccTrigger)
            {
                case ChannelCardTrigger.A:
                    // Each trigger input takes a 2-bit BNC selector at bits 0, 2, 4 and 6 for A to
                    // D, so the BncTrigger value must fit in 2 bits.
                    r.InsertValue((byte)bncPort, RegisterChannelCardTriggerConfig.BitsTrigASelectBits, 2);
                    r.UpdateBit(RegisterChannelCardTriggerConfig.BitTriggerAInverted, invertSignal);
                    break;

                case ChannelCardTrigger.B:
                    r.InsertValue((byte)bncPort, RegisterChannelCardTriggerConfig.BitsTrigBSelectBits, 2);
                    r.UpdateBit(RegisterChannelCardTriggerConfig.BitTriggerBInverted, invertSignal);
                    break;

                case ChannelCardTrigger.C:
                    r.InsertValue((byte)bncPort, RegisterChannelCardTriggerConfig.BitsTrigCSelectBits, 2);
                    r.UpdateBit(RegisterChannelCardTriggerConfig.BitTriggerCInverted, invertSignal);
                    break;

                case ChannelCardTrigger.D:
                    r.InsertValue((byte)bncPort, RegisterChannelCardTriggerConfig.BitsTrigDSelectBits, 2);
                    r.UpdateBit(RegisterChannelCardTriggerConfig.BitTriggerDInverted, invertSignal);
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid channel card trigger ID");
                    throw new ArgumentException("Invalid channel card trigger ID", "ccTrigger");
            }

            Log(LogStatus.Info, "CC BNC trigger mapping updated {0}-{1}", bncPort, ccTrigger);
        }

        /// <summary>
        /// Helper function to query the state bit showing which of the input switches on a 'top' module is highlighted
        /// as the currently active one - this is defined per LO card Id (1 - 2)
        /// </summary>
        /// <param name="boardId">LO card Id</param>
        /// <returns>Which state the switch matrix on the board is set to - true: input 2 (synthesizer/DDS input signal), false: input 1 (local input from top module)</returns>
        internal bool ReadDistributionSwitchState(UInt32 boardId)
        {
            bool modulationMode;

            // The status is re-read first so that QueryBit sees the current switch position rather
            // than a cached one.
            _registerControllerStatus.Query();

            if (1 == boardId)
            {
                modulationMode = _registerControllerStatus.QueryBit(RegisterControllerStatus.BitLO1DDSSwitchPosState);
            }
            else if (2 == boardId)
            {
                modulationMode = _registerControllerStatus.QueryBit(RegisterControllerStatus.BitLO2DDSSwitchPosState);
            }
            else
            {
                throw new InvalidProgramException("Unexpected board ID");
            }

            if (modulationMode)
            {
                Log(LogStatus.Info, "Current source of distribution module {0} is LO IN 2", boardId);
            }
            else
            {
                Log(LogStatus.Info, "Current source of distribution module {0} is LO AUX IN", boardId);
            }

            return modulationMode;
        }

        private TimeSpan SwitchChangeTimeout
        {
            get
            {
                // The switch confirmation loop gives up after 1 s. Giving up is logged as an error
                // but does not throw.
                return new TimeSpan(0, 0, 1);
            }
        }

        /// <summary>
        /// Helper function to configure the control lines on the LO's top module, in terms of enabling/disabling that it's 
        /// output is switched in, or that communications software control of it's mode select lines is allowed (versus false to disable)
        /// </summary>
        /// <param name="boardId">target board Id</param>
        /// <param name="oscillator">target oscillator</param>
        /// <param name="state">target state</param>
        internal void ConfigureLOControlLines(UInt32 boardId, LoOscillator oscillator, bool state)
        {
            switch (oscillator)
            {
                case LoOscillator.DISTRIBUTION:

                    //register space 0x28/0x2C - LOCARD1_T_OUT/LOCARD2_T_OUT
                    //bit - 2
                    //description = 'Allow LO07B to control the modulation port switch
                    LOCardControlRegister(boardId).UpdateBit(RegisterLOCard.BitSWACtrl, state);

                    //we need to check that the switch was set as requested before proceeding
                    //since on a slow old MZ7A/8A K2700 mode card, the board will take > 600ms
                    DateTime actionTime = DateTime.Now;
                    bool knownState = false;
                    bool switchState;

                    do
                    {
                        switchState = ReadDistributionSwitchState(boardId);

                        // The read-back switch position is expected to be the inverse of the
                        // requested control state. For example, state true should read back false.
                        if (!state != switchState)
                        {
                            Log(LogStatus.Info, "Intermediate distribution state varies from expected on board {2} - expected {0}, detected {1} after {3}.", !state, switchState, boardId, DateTime.Now - actionTime);
                            // Each retry re-queries the status register over VISA, so the 1 ms
                            // sleep only adds a short pause between reads.
                            Thread.Sleep(1);
                        }
                        else
                        {
                            knownState = true;
                        }
                    }
                    while (!knownState && (DateTime.Now - actionTime) < SwitchChangeTimeout);

                    if (!knownState)
                    {
                        Log(LogStatus.Error, "Distribution state varies from expected on board {2} - expected {0}, detected {1} after {3}", !state, switchState, boardId, DateTime.Now - actionTime);
                    }
                    else
                    {
                        Log(LogStatus.Info, "Distribution state confirmed on board {0} - after {1}", boardId, DateTime.Now - actionTime);
                    }
                    break;

                default:
                    Log(LogStatus.Exception, "Unknown/unsupported oscillator type");
                    throw new ArgumentException("Unknown/unsupported oscillator type", "oscillator");
            }
        }

        /// <summary>
        /// Helper function to mux in/out the SPI comms from utx02B and the 4x2700 type card
        /// </summary>
        /// <param name="mode">Mode target</param>
        internal void ConfigureDDSLOMux(UInt32 boardId, DDSSpiMode mode)
        {
            RegisterLOCard r = LOCardControlRegister(boardId);

            switch (mode)
            {
                case DDSSpiMode.DDS:
                    r.ClearBit(RegisterLOCard.BitEEPROMAccess);
                    r.SetBit(RegisterLOCard.BitLOSPIMux);
                    break;

                case DDSSpiMode.DDS_EEPROM:
                    r.ClearBit(RegisterLOCard.BitLOSPIMux);
                    r.SetBit(RegisterLOCard.BitEEPROMAccess);
                    break;

                case DDSSpiMode.Legacy:
                    r.ClearBit(RegisterLOCard.BitEEPROMAccess);
                    r.ClearBit(RegisterLOCard.BitLOSPIMux);
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid DDS MUX state!");
                    throw new ArgumentException("Invalid DDS MUX state", "mode");
            }
        }

        /// <summary>
        /// Helper function - configure LO power
        /// </summary>
        /// <param name="boardId">target board</param>
        /// <param name="oscillator">target oscillator on board</param>
        internal void ConfigureLOPowerAndSwitches(UInt32 boardId, LoOscillator oscillator)
        {
            UInt32 val = 0;
            bool poweredUp = false;

            RegisterLOCard r = LOCardControlRegister(boardId);

            //only check LO enabled/disabled states
            val = r.Query();

            //'fail to power down successfully' means that the card is in an unknown
            //state (fns can change service mode state over this sockets interface,
            //so we could have spawned a new instance of the driver ver the top of
            //one running with card ON already) - trap for an advent that this has
            //happened - programming a card without removing power, might cause it
            //to reset over and over (Temperature LO cut-off protection / runaway)
            //before booting - or worse :(  so trap the event - the user must be
            //aware that they are composing things wrong hence they must manage
            //at a higher level the state of things
            if (Helpers.IsBitSet(val, RegisterLOCard.BitSYNTH12VEnable) ||
               Helpers.IsBitSet(val, RegisterLOCard.BitPLDRO12VEnable))
            {
                switch (oscillator)
                {
                    case LoOscillator.NONE:

                        //just disable the card
                        r.Clear();
                        break;

                    case LoOscillator.SYNTH:
                    case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                    case LoOscillator.PLDRO:

                        //check the state - the other oscillator may already be on
                        //if so, disable and wait for operation to complete
                        bool alreadyOn = false;

                        switch (oscillator)
                        {
                            case LoOscillator.PLDRO:

                                if (Helpers.IsBitSet(val, RegisterLOCard.BitSYNTH12VEnable))
                                {
                                    alreadyOn = true;
                                }

                                break;

                            case LoOscillator.SYNTH:
                            case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:

                                if (Helpers.IsBitSet(val, RegisterLOCard.BitPLDRO12VEnable))
                                {
                                    alreadyOn = true;
                                }
                                break;
                        }

                        //other oscillator already ON
                        if (alreadyOn)
                        {
                            Log(LogStatus.Info, "LO already powered, powering down first.");

                            //drop into transition state/power down first
                            r.Clear();
                            // poweredUp is set only when the other oscillator was on. If the
                            // requested oscillator is already the one powered, nothing further is
                            // written.
                            poweredUp = true;

                            Log(LogStatus.Info, "Wait for LO to be powered off....");
                            DateTime powerOffTimeMark = DateTime.Now;
                            TimeSpan powerOffTimeout = new TimeSpan(0, 0, 10);
                            TimeSpan bufferTime = new TimeSpan(0, 0, 5);
                            bool cleared = false;

                            // Power off is confirmed by both lock-detect bits of this board going
                            // low, polled every 100 ms for up to 10 s.
                            while (!cleared && (DateTime.Now - powerOffTimeMark) < powerOffTimeout)
                            {
                                switch (oscillator)
                                {
                                    case LoOscillator.SYNTH:
                                    case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                                    case LoOscillator.PLDRO:

                                        if (_registerControllerStatus.QueryBit(1 == boardId ? RegisterControllerStatus.BitLO1LockDetectNEL : RegisterControllerStatus.BitLO2LockDetectNEL) ||
                                           _registerControllerStatus.QueryBit(1 == boardId ? RegisterControllerStatus.BitLO1LockDetectPLDRO : RegisterControllerStatus.BitLO2LockDetectPLDRO))
                                        {
                                            cleared = false;
                                            Thread.Sleep(100);
                                        }
                                        else
                                        {
                                            cleared = true;
                                        }
                                        break;
                                }
                            }

                            if (cleared)
                            {
                                Log(LogStatus.Info, "Lock detect cleared after {0}", DateTime.Now - powerOffTimeMark);

                                // After the locks clear, the wait is padded to at least 5 s from
                                // power-down. For example, clearing at 1.2 s adds another 3.8 s of
                                // sleep.
                                if ((DateTime.Now - powerOffTimeMark) < bufferTime)
                                {
                                    Thread.Sleep(bufferTime - (DateTime.Now - powerOffTimeMark));
                                }

                                Log(LogStatus.Info, "LO off.");
                            }
                            else
                            {
                                Log(LogStatus.Error, "Failed to detect lock cleared after {0}!", DateTime.Now - powerOffTimeMark);
                            }
                        }
                        break;

                    default:
                        Log(LogStatus.Exception, "Unknown oscillator type");
                        throw new ArgumentException("Unknown oscillator type", "oscillator");
                }
            }
            else
            {
                //indicate off - go around power up structure just below
                switch (oscillator)
                {
                    case LoOscillator.NONE:
                        break;

                    case LoOscillator.SYNTH:
                    case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                    case LoOscillator.PLDRO:
                        poweredUp = true;
                        break;
                    default:
                        Log(LogStatus.Exception, "Unknown oscillator type");
                        throw new ArgumentException("Unknown oscillator type", "oscillator");
                }
            }

            if (poweredUp)
            {
                Log(LogStatus.Info, "Apply LO power....");

                //turn master card on
                r.SetBit(RegisterLOCard.BitLOCardTriggerEnable);

                switch (oscillator)
                {
                    case LoOscillator.NONE:
                        Log(LogStatus.Exception, "Shouldn't get this far for LO off!");
                        throw new InvalidProgramException("Shouldn't get this far for LO off!");

                    // SYNTH sets switch B and falls through to the rail selection, which turns on
                    // the synth 12 V rail.
                    case LoOscillator.SYNTH:
                        r.SetBit(RegisterLOCard.BitSWBCtrl);
                        goto case LoOscillator.PLDRO;

                    // The substitute sets switch A and also uses the synth 12 V rail, not the
                    // PLDRO rail.
                    case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                        r.SetBit((RegisterLOCard.BitSWACtrl));
                        goto case LoOscillator.PLDRO;

                    case LoOscillator.PLDRO:
                        switch (oscillator)
                        {
                            case LoOscillator.NONE:
                                Log(LogStatus.Exception, "Shouldn't get this far for LO off!");
                                throw new InvalidProgramException("Shouldn't get this far for LO off!");

                            case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                                r.SetBit(RegisterLOCard.BitSYNTH12VEnable);
                                break;

                            case LoOscillator.PLDRO:
                                r.SetBit(RegisterLOCard.BitPLDRO12VEnable);
                                break;

                            case LoOscillator.SYNTH:
                                r.SetBit(RegisterLOCard.BitSYNTH12VEnable);
                                break;
                            default:
                                Log(LogStatus.Exception, "Unknown oscillator type");
                                throw new ArgumentException("Unknown oscillator type", "oscillator");
                        }

                        break;

                    default:
                        Log(LogStatus.Exception, "Unknown oscillator type");
                        throw new ArgumentException("Unknown oscillator type", "oscillator");
                }
            }
        }

        /// <summary>
        /// Helper function - allow user to test connectivity from host & CIU to channel card
        /// by manually toggling triggers from host on/off
        /// </summary>
        /// <param name="boardId">target board Id</param>
        /// <param name="ccTrigger">trigger line to set</param>
        /// <param name="state">state to apply</param>
        internal void TestTrigger(UInt32 boardId, ChannelCardTrigger ccTrigger, bool state)
        {
            //check test mode is set - then can do software trigging
            //mods v.similar to set bnc trigger
            UInt32 val;

            RegisterChannelCardTriggerConfig r = ChannelCardTriggerRegister(boardId);
            val = r.Query();

            //if bit set for BitFixedTrigger, allow software setting/clearing of this trigger to be set
            //otherwise, throw - no point carrying on.
            if (Helpers.IsBitSet(val, RegisterChannelCardTriggerConfig.BitFixedTrigger))
            {
                // Fixed trigger bits are 12 to 15. The bit index is BitFixedTriggerA plus the
                // ChannelCardTrigger value.
                Helpers.ApplyBitValue(ref val, (byte)(RegisterChannelCardTriggerConfig.BitFixedTriggerA + (byte)ccTrigger), state);

                r.Update(val);
                
                Log(LogStatus.Info, "Set test mode state of trigger {0} to {1}", ccTrigger, state);
            }
            else
            {
                Log(LogStatus.Exception, "Unable to set test mode for trigger {0} - not configured in test mode", ccTrigger);
                throw new InvalidOperationException(string.Format("Unable to set test mode for trigger {0} - not configured in test mode", ccTrigger));
            }
        }

        /// <summary>
        /// Sub Type definitions
        /// </summary>
        internal enum DDSSpiMode
        {
            Legacy = 0x0,
            DDS = 0x1,
            DDS_EEPROM = 0x2,
        };

        /// <summary>
        /// Helper function to program an EEPROM value and return whether or not it was set successfully
        /// </summary>
        /// <param name="slot">Defined as 0 for DDS card, 1 for pldro card</param>
        /// <param name="offset">Offset to write parameter at</param>
        /// <param name="maxLength">max length permitted for parameter</param>
        /// <param name="paramValue">Value to write into the box always ASCII string</param>
        /// <returns></returns>
        private bool WriteDDSParameter(ushort slot, ushort offset, ushort maxLength, string paramValue)
        {
            // The buffer is always maxLength bytes. Unused bytes are filled with 0xff, so for
            // example "AB" in a 16-byte field writes 2 characters and 14 bytes of 0xff.
            byte[] writeParam = new byte[maxLength];

            if (maxLength < paramValue.Length)
            {
                Log(LogStatus.Exception, "EEPROM Parameter too long for field: {0}", paramValue);
                throw new InvalidProgramException("EEPROM Parameter too long for field!");
            }

            //pad as neccessary
            for (int loop = 0; loop < maxLength; loop++)
            {
                if (loop < paramValue.Length)
                {
                    // Each char is cast to a byte, which keeps only the low 8 bits of each
                    // character.
                    writeParam[loop] = (byte) paramValue[loop];
                }
                else
                {
                    writeParam[loop] = CIUDDSLoSource.EEPROMParameters.EEPROMPadByte;
                }
            }

            return CIUDDSLoSource.WriteDeviceEEPROM(this, slot, offset, writeParam);
        }

        /// <summary>
        /// Helper function to return a string E.G. serial number, part #, revision # from the DDS
        /// card.
        /// </summary>
        /// <param name="slot">Defined as 0 for DDS card, 1 for pldro card</param>
        /// <param name="offset">Offset to read parameter at</param>
        /// <param name="maxLength">max length permitted for parameter
        /// i.e. serial # = 16 ->31, part # = 0-15, rev # = 32-47
        /// </param>
        /// <returns>null if operation is not successful, otherwise a valid string - with trailing 0xff
        /// characters removed</returns>
        private string ReadDDSStringParameter(ushort slot, ushort offset, ushort maxLength)
        {
            // Field layout as used by the callers: part at offset 0, serial at offset 16 and
            // revision at offset 32, each 16 bytes.
            byte[] readParam = CIUDDSLoSource.ReadDeviceEEPROM(this, slot, offset, maxLength);

            //strip off 0xff bytes from the byte array back/to front
            string nativeString = null;
            bool nullRunFinished = false;
            // null when the slot's interface does not open: the loop and the test below take it
            // as no bytes
            for (int loop = (readParam?.Length ?? 0) - 1;
                     loop >= 0 && !nullRunFinished;
                    loop--)
            {
                try
                {
                    if (CIUDDSLoSource.EEPROMParameters.EEPROMPadByte == readParam[loop])
                    {
                        // Trailing 0xff bytes are the padding written by WriteDDSParameter, so
                        // they are cut off from the end.
                        Array.Resize(ref readParam, loop);
                    }
                    else
                    {
                        nullRunFinished = true;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            //check to see if  all params is null
            if (readParam != null && readParam.Length != 0)
            {
                nativeString = System.Text.Encoding.ASCII.GetString(readParam);
                nativeString = nativeString.TrimEnd(new char[] { '\0' });
            }

            return nativeString;
        }


        /// <summary>
        /// Helper function
        /// </summary>
        /// <param name="info"></param>
        /// <param name="data"></param>
        public void Diagnostics(byte[] info, out object data)
        {
            data = null;

            if (info != null)
            {
                string debugCommand = Encoding.ASCII.GetString(info);

                if (debugCommand.Equals("Dump", StringComparison.InvariantCulture))
                {
                    //dump all registers into string
                    //then catenate CC dump strings
                    //then catenate LO dump strings
                    //output to calling program.
                    string dump = DumpRegisters();

                    // Dump, I2CMetrics and RRHVoltages walk ChannelCards and LoCards, which are
                    // null until an enumeration finds cards; a null array is taken as no cards.
                    foreach (CIUChannelCard ci in ChannelCards ?? new ICIUChannelCard[0])
                    {
                        dump += ci.DumpRegisters();
                    }

                    foreach (ICIULoCard ia in LoCards ?? new ICIULoCard[0])
                    {
                        if (ia.SupportedLO.Contains(LoOscillator.DDS))    //DDS card detected - has been programmed to operate in DDS mode successfully
                        {
                            CIUDDSLoSource ddsLo = (CIUDDSLoSource) ia;

                            dump += ddsLo.DumpRegisters();
                        }
                    }

                    data = dump;
                }
                else if (debugCommand.Equals("I2CMetrics", StringComparison.InvariantCulture))
                {
                    Dictionary<UInt32, Dictionary<string, UInt64[]>> allBoardMetrics = new Dictionary<UInt32, Dictionary<string, UInt64[]>>();

                    foreach (CIUChannelCard ci in ChannelCards ?? new ICIUChannelCard[0])
                    {
                        Dictionary<string, XilinxI2C.I2CTransferMetrics> readMetrics = ci.QueryI2CMetrics(true);
                        Dictionary<string, XilinxI2C.I2CTransferMetrics> writeMetrics = ci.QueryI2CMetrics(false);

                        allBoardMetrics[ci.BoardId] = new Dictionary<string, ulong[]>();

                        //we better have the same channels on read & write with identical names as they are from the same pool
                        if (readMetrics.Keys.Except(writeMetrics.Keys).Any() ||
                            writeMetrics.Keys.Except(readMetrics.Keys).Any())
                        {
                            throw new CIUException("Expected read & write metrics to have identical channels!");
                        }

                        //for each type in updated structure - place read then write values per channel

                        foreach (KeyValuePair<string, XilinxI2C.I2CTransferMetrics> im in readMetrics)
                        {
                            // Exactly four counters are expected per direction. Read counters go
                            // into slots 0 to 3 and write counters into slots 4 to 7.
                            if (4 == readMetrics[im.Key].GetType().GetFields().Length)
                            {
                                int order = 0;

                                allBoardMetrics[ci.BoardId][im.Key] = new UInt64[readMetrics[im.Key].GetType().GetFields().Length * 2];

                                allBoardMetrics[ci.BoardId][im.Key][order++] = readMetrics[im.Key].NumberOfFailedTransfers;
                                allBoardMetrics[ci.BoardId][im.Key][order++] = readMetrics[im.Key].NumberOfSuccessfulTransfers;
                                allBoardMetrics[ci.BoardId][im.Key][order++] = readMetrics[im.Key].NumberOfSuccessfulTransfersWithOneOrMoreRetries;
                                allBoardMetrics[ci.BoardId][im.Key][order++] = readMetrics[im.Key].NumberOfTransferIssues;

                                allBoardMetrics[ci.BoardId][im.Key][order++] = writeMetrics[im.Key].NumberOfFailedTransfers;
                                allBoardMetrics[ci.BoardId][im.Key][order++] = writeMetrics[im.Key].NumberOfSuccessfulTransfers;
                                allBoardMetrics[ci.BoardId][im.Key][order++] = writeMetrics[im.Key].NumberOfSuccessfulTransfersWithOneOrMoreRetries;
                                allBoardMetrics[ci.BoardId][im.Key][order++] = writeMetrics[im.Key].NumberOfTransferIssues;
                            }
                            else
                            {
                                throw new CIUException("Expected four I2C parameters!");
                            }
                        }
                    }

                    data = allBoardMetrics;
                }
                else if (debugCommand.Equals("RRHVoltages", StringComparison.InvariantCulture))
                {
                    Dictionary<UInt32, Dictionary<Channel, double[]>> allBoardMetrics = new Dictionary<UInt32, Dictionary<Channel, double[]>>();

                    foreach (CIUChannelCard ci in ChannelCards ?? new ICIUChannelCard[0])
                    {
                        allBoardMetrics[ci.BoardId] = new Dictionary<Channel, double[]>();

                        double voltage;
                        double rshunt0;
                        double rshunt1;
                        if (!ci.QueryHotswapSensor(Channel.A, out voltage, out rshunt0, out rshunt1))
                        {
                            throw new CIUException("Hotswap information for channel A unavailable!");
                        }

                        allBoardMetrics[ci.BoardId][Channel.A] = new double[3];

                        allBoardMetrics[ci.BoardId][Channel.A][0] = voltage;
                        allBoardMetrics[ci.BoardId][Channel.A][1] = rshunt0;
                        allBoardMetrics[ci.BoardId][Channel.A][2] = rshunt1;

                        if (!ci.QueryHotswapSensor(Channel.B, out voltage, out rshunt0, out rshunt1))
                        {
                            throw new CIUException("Hotswap information for channel B unavailable!");
                        }

                        allBoardMetrics[ci.BoardId][Channel.B] = new double[3];

                        allBoardMetrics[ci.BoardId][Channel.B][0] = voltage;
                        allBoardMetrics[ci.BoardId][Channel.B][1] = rshunt0;
                        allBoardMetrics[ci.BoardId][Channel.B][2] = rshunt1;
                    }

                    data = allBoardMetrics;
                }
                else if (debugCommand.Equals("ChannelCardMonitorThreadEnabled", StringComparison.InvariantCulture))
                {
                    // A poll period of 0 is taken to mean the channel card monitor is off. The
                    // constructor default is 0.
                    if (ChannelCardPollFrequencyMilliseconds.Equals(0))
                    {
                        data = false;
                    }
                    else
                    {
                        data = true;
                    }
                }
                else if (debugCommand.Equals("DDSMonitorThreadEnabled", StringComparison.InvariantCulture))
                {
                    if (DDSLOPollFrequencyMilliseconds.Equals(0))
                    {
                        data = false;
                    }
                    else
                    {
                        data = true;
                    }
                }
                else if (debugCommand.Equals("ControlCardMonitorThreadEnabled", StringComparison.InvariantCulture))
                {
                    //you can't disable this thread in current design
                    data = true;
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_WRITE\\s(?<slot>\\d{1}),(?<address>[0-9a-fA-F][0-9a-fA-F]),(?<data>([0-9a-fA-F][0-9a-fA-F])*)$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_WRITE\\s(?<slot>\\d{1}),(?<address>[0-9a-fA-F][0-9a-fA-F]),(?<data>([0-9a-fA-F][0-9a-fA-F])*)$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);
                        UInt16 address = Convert.ToUInt16(match.Groups["address"].Value, 16);
                        // Two hex characters make one byte. For example, data "0A1B" gives the two
                        // bytes 0x0A and 0x1B, and the address must be exactly two hex digits.
                        UInt16 length = (UInt16)(match.Groups["data"].Value.Length/2);   //two hex characters per byte
                        byte[] values = new byte[length];

                        //hex string split into byte array
                        for (UInt16 loop = 0; loop < length; loop++)
                        {
                            values[loop] = Convert.ToByte(match.Groups["data"].Value.Substring((loop * 2), 2), 16);
                        }
                        CIUDDSLoSource.WriteDeviceEEPROM(this, slot, address, values);
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_READ\\s(?<slot>\\d{1}),(?<address>[0-9a-fA-F][0-9a-fA-F]),(?<length>[0-9a-fA-F][0-9a-fA-F])$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_READ\\s(?<slot>\\d{1}),(?<address>[0-9a-fA-F][0-9a-fA-F]),(?<length>[0-9a-fA-F][0-9a-fA-F])$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);
                        UInt16 address = Convert.ToUInt16(match.Groups["address"].Value, 16);
                        // Length is two hex digits, so at most 0xFF = 255 bytes can be read.
                        UInt16 length = Convert.ToUInt16(match.Groups["length"].Value, 16);

                        data = CIUDDSLoSource.ReadDeviceEEPROM(this, slot, address, length);
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_UPDATE_SERIAL\\s(?<slot>\\d{1}),(?<data>(\\S)*)$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_UPDATE_SERIAL\\s(?<slot>\\d{1}),(?<data>(\\S)*)$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);
                        string data_string = match.Groups["data"].Value;

                        // Serial is written at offset 16 with a length limit of 16. A longer
                        // string throws InvalidProgramException.
                        data = WriteDDSParameter(slot, CIUDDSLoSource.EEPROMParameters.DDSEEPROMSerialNumberOffset, CIUDDSLoSource.EEPROMParameters.DDSEEPROMSerialNumberFieldLength, data_string);
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_UPDATE_PART\\s(?<slot>\\d{1}),(?<data>(\\S)*)$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_UPDATE_PART\\s(?<slot>\\d{1}),(?<data>(\\S)*)$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);
                        string data_string = match.Groups["data"].Value;

                        data = WriteDDSParameter(slot, CIUDDSLoSource.EEPROMParameters.DDSEEPROMPartNumberOffset, CIUDDSLoSource.EEPROMParameters.DDSEEPROMPartNumberFieldLength, data_string);
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_UPDATE_REVISION\\s(?<slot>\\d{1}),(?<data>(\\S)*)$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_UPDATE_REVISION\\s(?<slot>\\d{1}),(?<data>(\\S)*)$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);
                        string data_string = match.Groups["data"].Value;

                        data = WriteDDSParameter(slot, CIUDDSLoSource.EEPROMParameters.DDSEEPROMRevisionOffset, CIUDDSLoSource.EEPROMParameters.DDSEEPROMRevisionFieldLength, data_string);
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_QUERY_SERIAL\\s(?<slot>\\d{1})$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_QUERY_SERIAL\\s(?<slot>\\d{1})$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);

                        data = ReadDDSStringParameter(slot, CIUDDSLoSource.EEPROMParameters.DDSEEPROMSerialNumberOffset, CIUDDSLoSource.EEPROMParameters.DDSEEPROMSerialNumberFieldLength);
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_QUERY_PART\\s(?<slot>\\d{1})$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_QUERY_PART\\s(?<slot>\\d{1})$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);

                        data = ReadDDSStringParameter(slot, CIUDDSLoSource.EEPROMParameters.DDSEEPROMPartNumberOffset, CIUDDSLoSource.EEPROMParameters.DDSEEPROMPartNumberFieldLength);
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_QUERY_REVISION\\s(?<slot>\\d{1})$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_QUERY_REVISION\\s(?<slot>\\d{1})$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);

                        data = ReadDDSStringParameter(slot, CIUDDSLoSource.EEPROMParameters.DDSEEPROMRevisionOffset, CIUDDSLoSource.EEPROMParameters.DDSEEPROMRevisionFieldLength);
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
                else if (Regex.IsMatch(debugCommand, "^DDSEEPROM_WIPE\\s(?<slot>\\d{1})$"))
                {
                    Match match = Regex.Match(debugCommand, "^DDSEEPROM_WIPE\\s(?<slot>\\d{1})$");
                    if (match.Success)
                    {
                        UInt16 slot = UInt16.Parse(match.Groups["slot"].Value);
                        bool chunkWriteResult = true;
                        byte[] writeData = new byte[CIUDDSLoSource.EEPROMParameters.DDSPageSizeBytes];

                        for (int i = 0; i < writeData.Length; i++)
                        {
                            writeData[i] = CIUDDSLoSource.EEPROMParameters.EEPROMPadByte;
                        }

                        // The wipe writes 8 chunks of 16 bytes of 0xff at offsets 0, 16 and so on
                        // up to 112, which covers 128 bytes.
                        for (UInt32 loop = 0; loop < 8 && chunkWriteResult; loop++)
                        {
                            chunkWriteResult = CIUDDSLoSource.WriteDeviceEEPROM(this, slot, (UInt16)(loop * CIUDDSLoSource.EEPROMParameters.DDSPageSizeBytes), writeData);
                        }

                        data = chunkWriteResult;
                    }
                    else
                    {
                        //we shouldn't get here as the outer regex test should stop this happening!
                        throw new InvalidProgramException("Regular expression mismatch!");
                    }
                }
            }
            
        }

        /// <summary>
        /// Release all card instances, the monitor thread and the VISA connections
        /// </summary>
        public void Dispose()
        {
            // Cards are released before the monitor thread, the control client and the shared VISA
            // management instance, which is disposed last because the others use it.
            if (ChannelCards != null)
            {
                foreach (ICIUChannelCard card in ChannelCards)
                {
                    card.Dispose();
                }

                ChannelCards = null;
            }

            if (LoCards != null)
            {
                foreach (ICIULoCard card in LoCards)
                {
                    card.Dispose();
                }

                LoCards = null;
            }

            if (_serviceThread != null)
            {
                _serviceThread.Dispose();
                _serviceThread = null;
            }

            if (ControlCardInstance != null)
            {
                VisaClientManagement.RemoveClient(ControlCardInstance);
                ControlCardInstance = null;
            }

            // The parent drops this instance before the VISA management instance goes away.
            Parent.RemoveInstance(this);

            if (VisaClientManagement != null)
            {
                VisaClientManagement.Dispose();
                VisaClientManagement = null;
            }
        }
        
        /// <summary>
        /// Interface definition - query the up-time of the unit
        /// </summary>
        /// <param name="uptime"></param>
        public void GetUpTime(out TimeSpan uptime)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.GetUpTime()");

            // Each call opens and closes its own terminal session.
            LinuxTerminal lt = new LinuxTerminal(Address, FWTelnetUser, FWTelnetPassword);

            // An exception from Connect or Uptime goes to the caller, after the session is closed
            // and the handler detached.
            lt.LogEvent += Linux_LogEvent;

            try
            {
                //underlying function throws exceptions for problems connecting to Linux, or querying data
                lt.Connect();

                lt.Uptime(out uptime);

                Log(LogStatus.Info, "Unit up-time {0}", uptime);
            }
            finally
            {
                lt.Disconnect();

                lt.LogEvent -= Linux_LogEvent;
            }

            Log(LogStatus.ApiExit, "ICIUManagement.GetUpTime()");
        }

        /// <summary>
        /// Internal function to log info coming from the Telnet instance to 
        /// the logger instance used by this driver/process/application
        /// </summary>
        /// <param name="status">Log info in the Telnet instance</param>
        /// <param name="info">String to log</param>
        private void Linux_LogEvent(LogGeneration.LogStatus status, string info)
        {
            switch(status)
            {
                case LogGeneration.LogStatus.Info:
                    Log(LogStatus.Info, info);
                    break;

                case LogGeneration.LogStatus.Error:
                    Log(LogStatus.Error, info);
                    break;

                case LogGeneration.LogStatus.Warning:
                    Log(LogStatus.Warning, info);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("Unexpected value for LogGeneration.LogStatus!");
            }
        }


        /// <summary>
        /// Interface definition - see interface def
        /// </summary>
        /// <param name="card"></param>
        public void AddUserDefinedLO(ICIULoCard card)
        {
            Log(LogStatus.ApiEnter, "ICIUManagement.AddUserDefinedLO()");

            try
            {
                // Failures, including a null card, are logged and not rethrown. _externalLOs must
                // already exist from a successful constructor.
                Log(LogStatus.Info, "Adding user defined LO: {0}, {1}, {2}, {3}", card.Address, card.Data.Id, card.Serial, (card.SupportedLO == null) ? "" : string.Join(",", card.SupportedLO.Select(s => s.ToString()).ToArray()));
                _externalLOs.Add(card);
            }
            catch (Exception ex)
            {
                Log(LogStatus.Exception, "Exception adding user defined LO card! {0}", ex);
            }

            Log(LogStatus.ApiExit, "ICIUManagement.AddUserDefinedLO()");
        }

        /// <summary>
        /// Interface definition
        /// </summary>
        /// <param name="state"></param>
        /// <param name="info"></param>
        public void ExternalLogEntry(LogStatus state, string info, params object[] args)
        {
            // The prefix marks entries that come from outside the driver in the shared log.
            info = "EXTERNAL_LOG: " + info;

            Log(state, info, args);
        }

        /// <summary>
        /// Helper function to check the firmware system process is running (starting it if not), and to
        /// log cautionary messages if stale/waiting socket states are reported
        /// </summary>
        private void CheckFirmwareActive()
        {
            //log on.
            LinuxTerminal lt = new LinuxTerminal(Address, FWTelnetUser, FWTelnetPassword);

            try
            {
                bool processQueried = false;

                lt.LogEvent += Linux_LogEvent;

                lt.Connect();

                ushort pid;
                // The process lookup is tried twice before it is reported as unqueryable.
                if (!(processQueried = lt.QueryProcessID(FWProcess, out pid)))
                {
                    //read it again if not true.
                    processQueried = lt.QueryProcessID(FWProcess, out pid);
                }

                if (processQueried)
                {
                    // A PID of ushort.MaxValue is the value used here for "process not running".
                    if (ushort.MaxValue == pid)
                    {
                        int iteration = 0;

                        Log(LogStatus.Warning, "System process not running on unit {0}!  Starting....", Address);

                        ushort startPid;
                        lt.StartProcess(FWProcess, out startPid);

                        Thread.Sleep(1000);

                        //check up to approx 10 seconds for the image to start up
                        while (ushort.MaxValue == pid && iteration++ < 10)
                        {
                            lt.QueryProcessID(FWProcess, out pid);

                            if (ushort.MaxValue == pid)
                            {
                                //wait another second, then have another go
                                Thread.Sleep(1000);
                            }
                        }

                        //didn't have any luck with starting the process
                        //throw to prevent clients performing operations that might
                        //get messy
                        if (ushort.MaxValue == pid)
                        {
                            Log(LogStatus.Exception, "System process still not running on unit {0}!", Address);

                            throw new CIUException("Firmware system process not detected!");
                        }

                        //procees running, but not yet done its business - poss via PICO as we have had to start the process
                        Thread.Sleep(10 * 1000);

                        Log(LogStatus.Warning, "Had to start system process on unit {0} (PID: {1})", Address, pid);

                        if(pid != startPid)
                        {
                            Log(LogStatus.Warning, "System process ID mismatch {0} (PID: {1} - expected {2})", Address, pid, startPid);
                        }
                    }
                    else
                    {
                        Log(LogStatus.Info, "Confirmed system process running on unit {0} (PID: {1})", Address, pid);
                        LinuxTerminal.NetworkInfo[] info;

                        lt.QueryNetworkInfo(out info);

                        foreach (LinuxTerminal.NetworkInfo ni in info)
                        {
                            bool triggerAlarm = false;

                            //only the HiSLIP socket of the unit is considered - warn if it is in a waiting/established state
                            //or has any stale data in rx/tx queues
                            if (ni.LocalAddress.Equals(string.Format("{0}:{1}", Address.ToString(), CIUVisaClientManagement.HiSlipPort)))
                            {
                                if (ni.State.Contains("FIN_WAIT"))
                                {
                                    triggerAlarm = true;
                                }
                                else if (ni.RxQueue > 0 ||
                                         ni.TxQueue > 0)
                                {
                                    triggerAlarm = true;
                                }
                                else if (ni.State.Contains("TIME_WAIT"))
                                {
                                    triggerAlarm = true;
                                }
                                else if (ni.State.Contains("ESTABLISHED"))
                                {
                                    triggerAlarm = true;
                                }
                            }

                            if (triggerAlarm)
                            {
                                Log(LogStatus.Warning, "Netstat indicate potential queue issue: {0}\t{1}\t{2}\t{3}\t{4}\t{5}", ni.Protocol, ni.RxQueue, ni.TxQueue, ni.LocalAddress, ni.ForeignAddress, ni.State);
                            }
                        }
                    }
                }
                else
                {
                    Log(LogStatus.Warning, "Unable to query system process status {0}", Address, pid);
                }
            }
            catch (Exception ex)
            {
                // Every failure in the firmware check is only logged, so construction goes on to
                // the VISA connection.
                Log(LogStatus.Error, "Exception checking firmware status {0}", ex);
            }
            finally
            {
                lt.Disconnect();

                lt.LogEvent -= Linux_LogEvent;
            }
        }


        public bool HasCurrentFanAlert { get; private set; }
        public bool HasCurrentTemperatureAlert { get; private set; }
    };
}
