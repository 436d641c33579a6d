/*
 * Controls one remote radio head channel of a channel card. It powers the head up and down, routes
 * amplitude triggers to it, passes modem register reads, writes and waits through SCPI queries on
 * the VISA client, and starts and polls calibration file reads. Power and trigger work goes
 * through the parent card's head control register for this channel, chosen by Id. Modem and
 * calibration calls are text commands sent with Visa.Query. Modem read and write and both
 * calibration calls require PowerApplied and throw otherwise, so the channel must be powered
 * first. The static CC120XRegister table only supplies register names for the API entry log lines.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Keysight.HiSlip.Client;
using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.UXM.Platform.CIU
{
	/// <summary>
	/// Implementation of the RRH channel; object returned from a call to GetRemoteHeadChannel().
	/// In UXM V3
	/// </summary>
    internal class CIURRHChannel : CIUChannel, ICIURRHChannel, ICIURRHChannelEvents
    {
        /// <summary>
        /// Returns a constant, so every read yields 30000 ms. Changing it moves only the power-good
        /// wait bound in ActuallyPowerUp, not the 1 s poll interval used there.
        /// </summary>
        private uint RRHPowerGoodTimeoutMillisecond
        {
            get { return 30000; }
        }

        #region Constructors

        /// <summary>
        /// Passes ChannelInterfaceType.RemoteRadioHead to the base channel along with the card,
        /// channel Id, logger and VISA client. The Id given here later picks the head control
        /// register, the modem channel number in SCPI commands and the GPIO byte.
        /// </summary>
        internal CIURRHChannel(CIUChannelCard parent, Channel id, Logger logInstance, CIUVisaClient visa)
            : base(parent, ChannelInterfaceType.RemoteRadioHead, id, logInstance, visa)
        {
        }

        #endregion /* Constructors */

        #region Callback/event support

        // event via the ICIURRHChannelEvents class and also directly via ICIURRHChannel
		/// <inheritdoc cref="ICIURRHChannel.HotSwap"/>
		public event CIUHotSwapEventHandler HotSwap;
        /// <summary>
        /// Called with readings from the hot-swap sensor. A warning is logged only when swapped is
        /// true, yet subscribers are notified in both cases, so handlers must check the swapped
        /// value in the event args themselves.
        /// </summary>
        internal void OnHotSwap(bool swapped, double busVolts, double shuntVolts, double shuntCurrent)
        {
            if (swapped)
            {
                Log(LogStatus.Warning, "Hot swap occurred.  Bus volts: {0}, shunt volts {1}, shunt current {2}",
                    busVolts, shuntVolts, shuntCurrent);
            }

            // The null check skips raising the event when no handler has subscribed. The readings
            // are passed on unchanged in the event args.
            if (HotSwap != null)
            {
                HotSwap(this, new CIUHotSwapEventArgs(swapped, busVolts, shuntVolts, shuntCurrent));
            }
        }

		/// <inheritdoc cref="ICIURRHChannel.PowerInformation"/>
		public event CIUChannelCardRRHPowerConsumptionEventHandler PowerInformation;
        /// <summary>
        /// Forwards power readings to PowerInformation subscribers without logging anything.
        /// Nothing happens when no handler is attached.
        /// </summary>
        internal void OnPowerInformation(double busVolts, double shuntVolts, double shuntCurrent)
        {
            if (PowerInformation != null)
            {
                PowerInformation(this, new CIUChannelCardRRHPowerConsumptionArgs(busVolts, shuntVolts, shuntCurrent));
            }
        }
        #endregion /* Callback/event support */

		#region RRH-specific stuff

        /// <summary>
        /// Channel A uses the card's channel A head control register, and every other Id falls
        /// through to the channel B register. All power and trigger bit operations in this class
        /// act only on the register chosen here.
        /// </summary>
        private CIUChannelCard.RegisterHeadControl HeadControlRegister
        {
            get
            {
                if (Id == Channel.A)
                {
                    return Parent.HeadControlChannelARegister;
                }
                return Parent.HeadControlChannelBRegister;
            }
        }

		/// <summary>
		/// The teardown runs in this order: log the readings, disable hot-swap alerts, remove head
		/// power, stop the clock, put the RF path into reset, clear the fixed trigger bit, and log
		/// again. Each sensor log is written only if the sensor query succeeds.
		/// </summary>
		protected override void ActuallyPowerDown()
		{
            // First, make a log of the power situation
            double busVolts, shuntVolts, shuntCurrent;
            // If the sensor query returns false, the reading taken before switch-off is skipped
            // and the teardown still proceeds. The same out variables are reused for the final
            // reading.
            if (Parent.QueryHotswapSensor(Id, out busVolts, out shuntVolts, out shuntCurrent))
            {
                Log(LogStatus.Info, "Bus voltage {0}V, shunt voltage: {1}V, current {2}A prior to switch off",
                                                                busVolts, shuntVolts, shuntCurrent);
            }

            // Disable alerts before the power goes, so its fall raises no hot-swap alert
            Parent.EnableHotswapAlerts(Id, false);

            // Turn off power plane
            HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitsEnableHeadPower);

            // Turn off clock
            HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitHeadControlRFEnable);

            // Put RF path back into reset
            HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTrxResetLow);

            // Switch off any trigger lines
            HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeControlFixed);

            // This second reading is taken after every head control bit has been cleared, so the
            // two log lines bracket the switch-off.
            if (Parent.QueryHotswapSensor(Id, out busVolts, out shuntVolts, out shuntCurrent))
            {
                Log(LogStatus.Info, "Bus voltage {0}V, shunt voltage: {1}V, current {2}A",
                                                                busVolts, shuntVolts, shuntCurrent);
            }
		}

        /// <summary>
        /// Runs in this order: parent common power up, a sensor log, head power on and reset
        /// released in one SetBit call, polling of the power-good flag, and hot-swap alerts
        /// enabled. Then either the RF enable bit is set on success, or head power and reset are
        /// cleared and CIUException is thrown on timeout. Alerts are enabled before the outcome is
        /// checked, so they end up enabled on both paths. Example: if power-good reads true on the
        /// third poll, two 1 s sleeps have passed and the method returns after about 2 s.
        /// </summary>
        protected override void ActuallyPowerUp()
        {
            // Start time for the power-good timeout. It is taken before common power up and the
            // first sensor query, so time spent in those calls counts against the 30 s.
            DateTime powerOnStarted = DateTime.Now;
            bool c1HotSwap, c2HotSwap, c1PowerGood, c2PowerGood;

            // Starts false so the loop body runs at least once. It is also the value the timeout
            // check after the loop tests.
            bool powerIsGood = false;

		    TimeSpan powerOnWaitTimeout = TimeSpan.FromMilliseconds(this.RRHPowerGoodTimeoutMillisecond);

            // Make sure any common power is up
            Parent.CommonChannelChannelsPowerUp(Type);

            // First, make a log of the power situation
            double busVolts, shuntVolts, shuntCurrent;
            // Logs the reading taken after CommonChannelChannelsPowerUp but before head power is
            // switched on. A failed query only drops the line.
            if (Parent.QueryHotswapSensor(Id, out busVolts, out shuntVolts, out shuntCurrent))
            {
                Log(LogStatus.Info, "Bus voltage {0}V, shunt voltage: {1}V, current: {2}A prior to switch on",
                                                                busVolts, shuntVolts, shuntCurrent);
            }

            // Turn power on, take RRH out of reset
            HeadControlRegister.SetBit(CIUChannelCard.RegisterHeadControl.BitsEnableHeadPower, 
                                       CIUChannelCard.RegisterHeadControl.BitTrxResetLow);

            // The loop ends when the channel's power-good flag is set or 30 s after powerOnStarted,
            // whichever comes first. Every pass that is not ready sleeps for 1 s, so at most about
            // 30 status queries are made. DateTime.Now is wall-clock time, so changing the system
            // clock can shorten or lengthen the wait.
            while ((DateTime.Now - powerOnStarted) < powerOnWaitTimeout && !powerIsGood)
            {
                // Query power up status
                Parent.QueryHotSwapAndModemStatus(out c1HotSwap, out c2HotSwap, 
                                                  out c1PowerGood, out c2PowerGood);

                // Log the voltages
                if (Parent.QueryHotswapSensor(Id, out busVolts, out shuntVolts, out shuntCurrent))
                {
                    // One line is written per poll whose sensor query succeeds, so a full timeout
                    // can add around thirty voltage lines to the log.
                    Log(LogStatus.Info, "Bus voltage {0}V, shunt voltage: {1}V, current: {2}A",
                                                                    busVolts, shuntVolts, shuntCurrent);
                }

                // Channel A follows its own flags and any other Id follows channel B's. Only the
                // power-good flag decides readiness; the hot-swap flags are read but not used.
                if (Id == Channel.A)
                {
                    powerIsGood = c1PowerGood;
                }
                else
                {
                    powerIsGood = c2PowerGood;
                }

                // There is no sleep once the flag is good, so the loop exits right after the
                // successful poll without a further 1 s delay.
                if (!powerIsGood)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }

            // Set the alerts for the hotswap controller when we know we're physically up and running 
            Parent.EnableHotswapAlerts(Id, true);

            // Reached when the last poll still showed power not good. Only head power and the
            // reset-release bit are cleared, because the RF enable bit is never set on this path.
            // The hot-swap alerts enabled just above remain enabled when the exception leaves the
            // method.
            if (!powerIsGood)
            {
                // Can't have powered up, turn it off
                this.HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitsEnableHeadPower);
                this.HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTrxResetLow);

                Log(LogStatus.Exception, "Timeout waiting for RRH to boot");
                throw new CIUException("Timeout waiting for RRH to boot");
            }

            // Issue clock when we're done with power on 
            HeadControlRegister.SetBit(CIUChannelCard.RegisterHeadControl.BitHeadControlRFEnable);
        }
        #endregion /* RRH-specific stuff */

		#region Modem control and reset

        /// <summary>
        /// Zero-based modem channel number placed first in every :MODEM command. It is 0 for
        /// channel A and 1 for any other Id; for example, channel B reads its modem with
        /// ":MODEM:RD? 1,...".
        /// </summary>
        private int ModemChannelId
        {
            get { return (Channel.A == this.Id) ? 0 : 1; }
        }

        /// <summary>
        /// Sends :MODEM:WAIT? with this channel, 1 for RX or 0 for TX, and the timeout as given,
        /// then reads an unsigned reply. Returns true only for reply 4 when waiting for RX or reply
        /// 2 when waiting for TX. Reply 1 is logged as a timeout; anything else, including the
        /// other direction's success code, is logged as an error. A failed SCPI query also returns
        /// false rather than throwing, and no PowerApplied check is made here.
        /// </summary>
        public bool ModemWait(bool rx, int timeout)
        {
            bool ret = false;
            CIUVisaClient.ScpiErrorCodes scpiStatus;
            uint result;

            this.Log(LogStatus.ApiEnter, string.Format("ICIURRHChannel.ModemWait({0}, {1})", rx ? "RX" : "TX", timeout));

            // Example: channel A waiting for RX with timeout 500 sends ":MODEM:WAIT? 0,1,500". The
            // status is kept in scpiStatus so the failure branch can log it.
            if (CIUVisaClient.ScpiErrorCodes.NoError == (scpiStatus = this.Visa.Query(string.Format(":MODEM:WAIT? {0},{1},{2}", this.ModemChannelId, rx ? 1 : 0, timeout), out result)))
            {
                // Hooray, the query worked
                if (rx && 4 == result)
                {
                    ret = true;
                    this.Log(LogStatus.Info, "Received wait for RRH modem RX");
                }
                else if (!rx && 2 == result)
                {
                    ret = true;
                    this.Log(LogStatus.Info, "Received wait for RRH modem TX");
                }
                else if (1 == result)
                {
                    if (rx)
                    {
                        this.Log(LogStatus.Warning, "Received timeout waiting for RRH modem RX");
                    }
                    else
                    {
                        this.Log(LogStatus.Warning, "Received timeout waiting for RRH modem TX");
                    }
                }
                else
                {
                    // Also reached for rx true with reply 2, or rx false with reply 4, because
                    // each success code counts only in its own direction.
                    this.Log(LogStatus.Error, "Error waiting for RRH modem RX/TX {0}", result);
                }
            }            
            else
            {
                // The query didn't work
                this.Log(LogStatus.Info, "Failed to wait for RRH modem TX/RX{0}", scpiStatus);
            }

            this.Log(LogStatus.ApiExit, string.Format("ICIURRHChannel.ModemWait({0}, {1}) : {2}", rx ? "RX" : "TX", timeout, ret));
            return ret;
        }

        /// <summary>
        /// Looks up a register name for logging, then, if power is applied, sends :MODEM:RD? with
        /// channel, register and byte count and decodes the hex reply into data. A SCPI failure
        /// throws CIUException and missing power throws InvalidProgramException, so data is
        /// non-null only on a normal return. The number of bytes returned is whatever the decoder
        /// yields; dataLength is only sent to the instrument and logged.
        /// </summary>
        public void ReadModem(int register, int dataLength, out byte[] data)
        {
            // Need to set the data to null to make the C# compiler happy
            data = null;

            // Finds the table entry whose range covers register, or a single entry at register
            // whose mode allows reading. The mode test separates the two 0x003F entries, so a read
            // of 0x003F matches only RX FIFO, while range entries match whatever their mode.
            // Casting to the nullable type makes SingleOrDefault return null when nothing matches,
            // as for 0x002E. SingleOrDefault would throw if two entries matched, which the table's
            // non-overlapping entries avoid.
            CC120XRegister? intendedOperation = _modemRegisterLookup.Where(x => (x.IsRange && x.Register <= register &&
                                                                                                        x.EndRegister >= register) ||
                                                                                          (!x.IsRange && x.Register == register &&
                                                                                                        (CC120XRegisterMode.ReadWrite == x.Mode ||
                                                                                                         CC120XRegisterMode.Read == x.Mode)))
                                                                    .Select(x => (CC120XRegister?)x).SingleOrDefault();
            // The entry only adds a description to the log line. A register missing from the table
            // is still read, but it is logged without a name and in decimal instead of the
            // four-digit hex used here.
            if (intendedOperation.HasValue)
            {
                this.Log(LogStatus.ApiEnter, string.Format("ICIURRHChannel.ReadModem({0:X4} ({1}), {2})",
                                                                       register, intendedOperation.Value.Description, dataLength));
            }
            else
            {
                this.Log(LogStatus.ApiEnter, "ICIURRHChannel.ReadModem({0}, {1})", register, dataLength);
            }

            if (this.PowerApplied)
            {
                // Send the request to the UXM
                string response;
                CIUVisaClient.ScpiErrorCodes scpiStatus;
                // Example: channel B reading 4 bytes from 0x2F8F sends ":MODEM:RD? 1,12175,4". The
                // register goes out in decimal because it is formatted as a plain int.
                if (CIUVisaClient.ScpiErrorCodes.NoError == (scpiStatus = this.Visa.Query(string.Format(":MODEM:RD? {0},{1},{2}",
                                                                                                this.ModemChannelId,
                                                                                                register, dataLength), out response)))
                {
                    // data is whatever DecodeHEXString returns for the reply. Because response is
                    // passed by ref, the log line that follows shows response as that call leaves
                    // it.
                    data = Helpers.DecodeHEXString(ref response);
                    this.Log(LogStatus.Info, "Data read from RRH modem {0}", response);
                }
                else
                {
                    this.Log(LogStatus.Exception, "Failed to read RRH modem data{0}", scpiStatus);
                    throw new CIUException(string.Format("SCPI query failed {0}", scpiStatus));
                }
            }
            else
            {
                this.Log(LogStatus.Exception, "Power not applied to RRH channel prior to read operation");
                // The power check comes after the entry log, so a call on an unpowered channel
                // writes an ApiEnter line but no ApiExit line. The same holds for WriteModem and
                // both calibration calls.
                throw new InvalidProgramException("Power must be applied to RRH channel prior to read operation");
            }

            // Reached only after a successful query, since both failure branches throw, so data
            // has been assigned by the decode.
            this.Log(LogStatus.ApiExit, "ICIURRHChannel.ReadModem() : {0}", Helpers.ByteArrayToHexString(data, 0, data.Length));
        }

        /// <summary>
        /// Works like ReadModem but for writing. Its lookup accepts Write or ReadWrite entries, so
        /// 0x003F resolves to TX FIFO. With non-null data and non-zero length, length bytes from
        /// offset are copied out and sent as an IEEE 488.2 block after :MODEM:WR?; otherwise the
        /// command is sent with no payload. Power must be applied, and any SCPI failure throws
        /// CIUException.
        /// </summary>
        public void WriteModem(int register, byte[] data, int offset, int length)
        {
            CC120XRegister? intendedOperation = _modemRegisterLookup.Where(x => (x.IsRange && x.Register <= register &&
                                                                                                        x.EndRegister >= register) ||
                                                                                          (!x.IsRange && x.Register == register &&
                                                                                                        (CC120XRegisterMode.ReadWrite == x.Mode ||
                                                                                                         CC120XRegisterMode.Write == x.Mode)))
                                                                    .Select(x => (CC120XRegister?)x).SingleOrDefault();

            // Decides only how the entry log line is built. Zero length counts as no data, both
            // here and in the send below, so the log shows null even for a non-null array when
            // length is 0.
            if (null != data && 0 != length)
            {
                if (intendedOperation.HasValue)
                {
                    this.Log(LogStatus.ApiEnter, string.Format("ICIURRHChannel.WriteModem({0} ({1}), {2}, {3}, {4})",
                                                                           register, intendedOperation.Value.Description,
                                                                           Helpers.ByteArrayToHexString(data, offset, length),
                                                                           offset, length));
                }
                else
                {
                    this.Log(LogStatus.ApiEnter, "ICIURRHChannel.WriteModem({0}, {1}, {2}, {3})",
                                                   register, Helpers.ByteArrayToHexString(data, offset, length),
                                                   offset, length);
                }
            }
            else
            {
                if (intendedOperation.HasValue)
                {
                    this.Log(LogStatus.ApiEnter, string.Format("ICIURRHChannel.WriteModem({0} ({1}), null)",
                                                                           register,
                                                                           intendedOperation.Value.Description));
                }
                else
                {
                    this.Log(LogStatus.ApiEnter, "ICIURRHChannel.WriteModem({0}, null)", register);
                }
            }

            if (this.PowerApplied)
            {
                CIUVisaClient.ScpiErrorCodes scpiStatus;
                if (null != data && 0 != length)
                {
                    // Copies the slice out so the encoder sees exactly length bytes starting at
                    // index zero. Array.Copy throws if offset plus length runs past the end of
                    // data, and this happens before anything is sent.
                    byte[] newData = new byte[length];
                    // Move out the data section
                    Array.Copy(data, offset, newData, 0, length);

                    // The format string ends in a comma so the encoded block follows the length
                    // argument directly. Example: channel A writing 3 bytes to 0x2F0C sends
                    // ":MODEM:WR? 0,12044,3," followed by the block, with the register again in
                    // decimal.
                    if (CIUVisaClient.ScpiErrorCodes.NoError == (scpiStatus = this.Visa.Query(string.Format(":MODEM:WR? {0},{1},{2},",
                                                                                                    this.ModemChannelId,
                                                                                                    register, length),
                                                                                Helpers.EncodeAsIEEE4882(ref newData, (uint)length, 0))))
                    {
                        this.Log(LogStatus.Info, "Data written to RRH modem {0}", Helpers.ByteArrayToHexString(data, offset, length));
                    }
                    else
                    {
                        this.Log(LogStatus.Exception, "Failed to send data to RRH modem{0}", scpiStatus);
                        throw new CIUException(string.Format("SCPI query failed {0}", scpiStatus));
                    }
                }
                else
                {
                    // With no data, the length is still placed in the command.
                    if (CIUVisaClient.ScpiErrorCodes.NoError == (scpiStatus = this.Visa.Query(string.Format(":MODEM:WR? {0},{1},{2}",
                                                                                                    this.ModemChannelId,
                                                                                                    register, length), null)))
                    {
                        this.Log(LogStatus.Info, "Null Data written to RRH modem");
                    }
                    else
                    {
                        this.Log(LogStatus.Exception, "Failed to send data to RRH modem{0}", scpiStatus);
                        throw new CIUException(string.Format("SCPI query failed {0}", scpiStatus));
                    }
                }

            }
            else
            {
                this.Log(LogStatus.Exception, "Power not applied to RRH channel prior to write operation");
                throw new InvalidProgramException("Power must be applied to RRH channel prior to write operation");
            }

            this.Log(LogStatus.ApiExit, "ICIURRHChannel.WriteModem()");
        }

        #endregion /* RRH modem control and reset */

		#region Trigger control

        /// <summary>
        /// Channel A may use trigger lines A and B, and channel B lines C and D. A line that
        /// belongs to the other channel throws ArgumentException, and an unlisted line value throws
        /// InvalidProgramException. An Id other than A or B throws InvalidProgramException before
        /// the line is examined. Both amplitude trigger enable methods call this first, even when
        /// disabling, so a bad line changes no bits.
        /// </summary>
        private void CheckTriggerLineValid(ChannelCardTrigger triggerLine)
        {
            switch (Id)
            {
                case Channel.A:
                    {
                        switch (triggerLine)
                        {
                            case ChannelCardTrigger.A:
                            case ChannelCardTrigger.B:
                                break;

                            case ChannelCardTrigger.C:
                            case ChannelCardTrigger.D:
                                Log(LogStatus.Exception, "Invalid trigger ID for this channel!");
                                throw new ArgumentException("Unknown trigger ID for this channel!");

                            default:
                                Log(LogStatus.Exception, "Unknown trigger ID!");
                                // The default branches catch enum values outside A to D, such as a
                                // value cast from an int, and treat them as a program error rather
                                // than a bad argument.
                                throw new InvalidProgramException("Unknown trigger ID!");
                        }
                        break;
                    }

                case Channel.B:
                    {
                        switch (triggerLine)
                        {
                            case ChannelCardTrigger.A:
                            case ChannelCardTrigger.B:
                                Log(LogStatus.Exception, "Invalid trigger ID for this channel!");
                                throw new ArgumentException("Unknown trigger ID for this channel!");

                            case ChannelCardTrigger.C:
                            case ChannelCardTrigger.D:
                                break;

                            default:
                                Log(LogStatus.Exception, "Unknown trigger ID!");
                                throw new InvalidProgramException("Unknown trigger ID!");
                        }
                        break;
                    }

                default:
                    {
                        Log(LogStatus.Exception, "Unknown channel ID!");
                        throw new InvalidProgramException("Unknown channel ID!");
                    }
            }
        }

        /// <summary>
        /// On enable, lines A and C set the route-select bit and lines B and D clear it. The
        /// route-to-head bit is then set, and the fixed bit is set or cleared to match testMode. On
        /// disable, only the route and fixed bits are cleared and the select bit keeps its last
        /// value. Example: channel B, line D, testMode false clears select, sets route and clears
        /// fixed.
        /// </summary>
        public void EnableAmplitudeTrigger(bool enable, ChannelCardTrigger triggerLine, bool testMode)
        {
            this.Log(LogStatus.ApiEnter, "ICIURRHChannel.EnableAmplitudeTrigger({0}, {1}, {2})", enable, triggerLine, testMode);

            this.CheckTriggerLineValid(triggerLine);

            if (enable)
            {
				// Set the trigger selector
				if (ChannelCardTrigger.A == triggerLine || ChannelCardTrigger.C == triggerLine)
                {
                    this.HeadControlRegister.SetBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitureEnableRouteSeleteControlCardTrigger);
                }
                else
                {
                    this.HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitureEnableRouteSeleteControlCardTrigger);
                }

				// Now set the route
	            this.HeadControlRegister.SetBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitureEnableRouteControlCardToHead);

                this.HeadControlRegister.UpdateBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeEnableFixed, testMode);
            }
            else
            {
	            this.HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitureEnableRouteControlCardToHead);
                this.HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeEnableFixed);
            }
            this.Log(LogStatus.ApiExit, "ICIURRHChannel.EnableAmplitudeTrigger()");
        }

        /// <summary>
        /// Uses the same selector and route pattern as EnableAmplitudeTrigger, but on the
        /// amplitude-control bits and without a testMode argument. Enabling leaves
        /// BitTriggerAmplitudeControlFixed as it was, while disabling clears the route bit and that
        /// fixed bit. The route bit set here is the one ConfigureAmplitudeControlTrigger checks
        /// before it writes anything.
        /// </summary>
        public void EnableAmplitudeControlTrigger(bool enable, ChannelCardTrigger triggerLine)
        {
            this.Log(LogStatus.ApiEnter, "ICIURRHChannel.EnableAmplitudeControlTrigger({0}, {1})", enable, triggerLine);

            this.CheckTriggerLineValid(triggerLine);

            if (enable)
            {
				// Set the trigger selector
				if (ChannelCardTrigger.A == triggerLine || ChannelCardTrigger.C == triggerLine)
                {
                    this.HeadControlRegister.SetBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeRouteSelectControlCardTrigger);
                }
                else
                {
                    this.HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeRouteSelectControlCardTrigger);
                }

				// Now set the route
	            this.HeadControlRegister.SetBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeRouteControlCardTriggerToHead);
            }
            else
            {                
                this.HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeRouteControlCardTriggerToHead);
                // Clearing the fixed bit on disable also undoes any testMode that
                // ConfigureAmplitudeControlTrigger set. The F1 and F2 bits are left as they are.
                this.HeadControlRegister.ClearBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeControlFixed);
            }
            this.Log(LogStatus.ApiExit, "ICIURRHChannel.EnableAmplitudeControlTrigger()");
        }

        /// <summary>
        /// Requires the control route bit to have been set by EnableAmplitudeControlTrigger;
        /// otherwise it throws InvalidOperationException without touching any bit. When the route
        /// is on, the F1, F2 and fixed bits are each set or cleared to match f1, f2 and testMode,
        /// so every call writes all three. No trigger line is checked here.
        /// </summary>
        public void ConfigureAmplitudeControlTrigger(bool f1, bool f2, bool testMode)
        {
            this.Log(LogStatus.ApiEnter, "ICIURRHChannel.ConfigureAmplitudeControlTrigger({0}, {1}, {2})", f1, f2, testMode);

            if (this.HeadControlRegister.QueryBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeRouteControlCardTriggerToHead))
            {
                this.HeadControlRegister.UpdateBit(CIUChannelCard.RegisterHeadControl.BitTriggerFrequencyControlF1, f1);
                this.HeadControlRegister.UpdateBit(CIUChannelCard.RegisterHeadControl.BitTriggerFrequencyControlF2, f2);
                this.HeadControlRegister.UpdateBit(CIUChannelCard.RegisterHeadControl.BitTriggerAmplitudeControlFixed, testMode);
            }
            else
            {
                this.Log(LogStatus.Exception, "Control trigger not enabled!");
                throw new InvalidOperationException("Control trigger not enabled!");
            }

            this.Log(LogStatus.ApiExit, "ICIURRHChannel.ConfigureAmplitudeControlTrigger()");
        }

        /// <inheritdoc cref="ICIURRHChannel.HeadCalibrationFileReadStart"/>
        public void HeadCalibrationFileReadStart(ushort headID, uint flashOffset, string uri, string checksum = "")
        {
            if (0 > headID)
            {
                throw new ArgumentOutOfRangeException("headID", "RRH identity must be greater than '0'.");
            }

            if (0 > flashOffset)
            {
                throw new ArgumentOutOfRangeException("flashOffset", "RRH flash offset must be greater than '0'.");
            }

            // uri is required. An empty checksum is allowed and simply drops the fourth argument
            // from both the log line and the SCPI command.
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentNullException("uri", "URI to copy the RRH calibration file is null or empty.");
            }

            if (string.IsNullOrEmpty(checksum))
            {
                this.Log(LogStatus.ApiEnter, "ICIURRHChannel.HeadCalibrationFileReadStart({0}, {1}, {2})", headID, flashOffset, uri);
            }
            else
            {
                this.Log(LogStatus.ApiEnter, "ICIURRHChannel.HeadCalibrationFileReadStart({0}, {1}, {2}, {3})", headID, flashOffset, uri, checksum);
            }

            // Argument checks and the entry log run before the power check, so a missing uri
            // throws even on an unpowered channel.
            if (this.PowerApplied)
            {
                // When issuing a SCPI command in the RRH calibration file read context, the instrument will reference the RRHA as RRH1 and refernce the RRHB as RRH2.
                headID++;
                CIUVisaClient.ScpiErrorCodes scpiStatus;
                // Double quotes in uri are doubled so it stays one quoted SCPI string. Example:
                // headID 0, flashOffset 4096 and uri a"b give RRH1:CALFile:READ? 4096, "a""b".
                string command = string.Format("RRH{0}:CALFile:READ? {1}, \"{2}\"", headID, flashOffset, uri.Replace("\"", "\"\""));
                if (!string.IsNullOrEmpty(checksum))
                {
                    // A checksum is appended as a fifth quoted field with the same quote doubling.
                    // For example, checksum abc turns the command above into one ending in 4096,
                    // "a""b", "abc".
                    command = string.Format("{0}, \"{1}\"", command, checksum.Replace("\"", "\"\""));
                }
                // Issue the command to copy the calibration file.
                if (CIUVisaClient.ScpiErrorCodes.NoError == (scpiStatus = this.Visa.Query(command, null)))
                {
                    this.Log(LogStatus.Info, "Calibration file read started from RRH{0}", headID);
                }
                else
                {
                    // The failure log shows the one-based head number, because headID has already
                    // been incremented.
                    this.Log(LogStatus.Exception, "Failed to start calibration file read from RRH{0}", headID);
                    throw new CIUException(string.Format("SCPI query failed {0}", scpiStatus));
                }
            }
            else
            {
                this.Log(LogStatus.Exception, "Power not applied to RRH channel prior to calibration file read operation");
                throw new InvalidProgramException("Power must be applied to RRH channel prior to calibration file read operation");
            }
            
            this.Log(LogStatus.ApiExit, "ICIURRHChannel.HeadCalibrationFileReadStart()");
        }

        /// <inheritdoc cref="ICIURRHChannel.HeadCalibrationFileReadStatus"/>
        public string HeadCalibrationFileReadStatus(ushort headID)
        {
            if (0 > headID)
            {
                throw new ArgumentOutOfRangeException("headID", "RRH identity must be greater than '0'.");
            }

            this.Log(LogStatus.ApiEnter, "ICIURRHChannel.HeadCalibrationFileReadStatus({0})", headID);

            if (this.PowerApplied)
            {
                // When issuing a SCPI command in the RRH calibration file read context, the instrument will reference the RRHA as RRH1 and refernce the RRHB as RRH2.
                headID++;
                string response;
                CIUVisaClient.ScpiErrorCodes scpiStatus;
                // Example: headID 1 becomes 2 and sends "RRH2:CALFile:READ?", which is the start
                // command's header without arguments. The reply string is returned to the caller
                // as received, and ApiExit is logged only on this path.
                if (CIUVisaClient.ScpiErrorCodes.NoError == (scpiStatus = this.Visa.Query(string.Format("RRH{0}:CALFile:READ?", headID), out response)))
                {
                    this.Log(LogStatus.ApiExit, "ICIURRHChannel.HeadCalibrationFileReadStatus()");
                    return response;
                }
                else
                {
                    this.Log(LogStatus.Exception, "Failed to check calibration file read process status from RRH{0}", headID);
                    throw new CIUException(string.Format("SCPI query failed {0}", scpiStatus));
                }
            }
            else
            {
                this.Log(LogStatus.Exception, "Power not applied to RRH channel prior to calibration file read process status operation");
                throw new InvalidProgramException("Power must be applied to RRH channel prior to calibration file read process status operation");
            }
        }
        #endregion /* Trigger control */

        /// <summary>
        /// Both RF path overrides hand this channel's Id to the parent card, with true to enable or
        /// false to disable. No head control bits are touched here.
        /// </summary>
        protected override void EnableRFPaths()
        {
            this.Parent.SetRFOptionRRH(this.Id, true);
        }

        protected override void DisableRFPaths()
        {
            this.Parent.SetRFOptionRRH(this.Id, false);
        }

        /// <summary>
        /// Returns whether the parent reports hot-swap monitoring enabled for this Id. The method
        /// issues nothing itself beyond that parent call, and the result is logged on exit.
        /// </summary>
        public bool CurrentSink() // From ICIURRHChannel
        {
            this.Log(LogStatus.ApiEnter, "ICIURRHChannel.CurrentSink()");

            bool ret = this.Parent.HotswapMonitoringEnabled(Id);

            this.Log(LogStatus.ApiExit, string.Format("ICIURRHChannel.CurrentSink() : {0}", ret));
            return ret;
        }

        #region  Modem GPIO query
        /// <summary>
        /// The parent returns both channels' GPIO bytes in one call, and this method picks the one
        /// for Id. The value is logged as two hex digits, so 0x05 appears as 05.
        /// </summary>
        public byte QueryModemGPIO() // From ICIURRHChannel
        {
            this.Log(LogStatus.ApiEnter, "ICIURRHChannel.QueryModemGPIO()");

            byte aGPIO, bGPIO, ret;
            Parent.QueryModemGPIOStatus(out aGPIO, out bGPIO);

            if (Id == Channel.A)
            {
                ret = aGPIO;
            }
            else if (Channel.B == this.Id)
            {
                ret = bGPIO;
            }
            else
            {
                // HeadControlRegister and ModemChannelId treat any non-A Id as B, but this throws
                // for an Id that is neither A nor B. The throw happens after the parent query has
                // already run, and no exit log is written.
                throw new InvalidProgramException("Unknown channel ID!");
            }

            this.Log(LogStatus.ApiExit, string.Format("ICIURRHChannel.QueryModemGPIO() : {0:X2}", ret));
            return ret;
        }
        #endregion

        #region IDisposable interface

        /// <summary>
        /// The override body is empty, so disposing this channel does no work here and does not run
        /// the base class Dispose.
        /// </summary>
        public override void Dispose()
        {
        }

        #endregion /* IDisposable interface */
    
        #region Modem register look-up table

        /// <summary>
        /// One entry of the modem register name table: either a single address with its access
        /// mode, or an inclusive address range. Entries are compared only against the register
        /// argument of ReadModem and WriteModem, to find a description for logging.
        /// </summary>
        private struct CC120XRegister
        {
            public UInt16 Register;
            public string Description;
            public CC120XRegisterMode Mode;
            public bool IsRange;
            /// <summary>
            /// Inclusive upper end for range entries. Single entries store 0xFFFF, which the
            /// lookups never read because they test IsRange first.
            /// </summary>
            public UInt16 EndRegister;

            public CC120XRegister(UInt16 register, string description, CC120XRegisterMode mode)
            {
                this.Register = register;
                this.Description = description;
                this.Mode = mode;
                this.IsRange = false;
                this.EndRegister = 0xFFFF;
            }

            /// <summary>
            /// Range form, where Register holds the start. For the 0x2F41 to 0x2F63 entry, any
            /// register from 12097 to 12131 inclusive matches.
            /// </summary>
            public CC120XRegister(UInt16 startRegister, UInt16 endRegister, string description, CC120XRegisterMode mode)
            {
                this.Register = startRegister;
                this.Description = description;
                this.Mode = mode;
                this.IsRange = true;
                this.EndRegister = endRegister;
            }
        }

        /// <summary>
        /// Access direction of an entry. For single addresses, ReadModem accepts Read or ReadWrite
        /// and WriteModem accepts Write or ReadWrite, which is how the two 0x003F entries are told
        /// apart. Range entries are matched without looking at the mode.
        /// </summary>
        private enum CC120XRegisterMode
        {
            Write,
            Read,
            ReadWrite
        }

        /// <summary>
        /// Static table shared by all channels and searched linearly on every modem read or write.
        /// Single addresses cover 0x0000 to 0x002D, 0x0030 to 0x003F, and extended addresses from
        /// 0x2F00. Gaps such as 0x002E and 0x002F have no entry, so those registers are logged
        /// without a name. Ranges fill the unnamed extended areas, and no two entries overlap apart
        /// from the 0x003F pair, which is split by mode.
        /// </summary>
        private static CC120XRegister[] _modemRegisterLookup = new CC120XRegister[]
        {
            new CC120XRegister(0x0000, "IOCFG3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0001, "IOCFG2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0002, "IOCFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0003, "IOCFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0004, "SYNC3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0005, "SYNC2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0006, "SYNC1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0007, "SYNC0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0008, "SYNC_CFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0009, "SYNC_CFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x000A, "DEVIATION_M", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x000B, "MODCFG_DEV_E", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x000C, "DCFILT_CFG", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x000D, "PREAMBLE_CFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x000E, "PREAMBLE_CFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x000F, "IQIC", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0010, "CHAN_BW", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0011, "MDMCFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0012, "MDMCFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0013, "SYMBOL_RATE2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0014, "SYMBOL_RATE1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0015, "SYMBOL_RATE0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0016, "AGC_REF", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0017, "AGC_CS_THR", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0018, "AGC_GAIN_ADJUST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0019, "AGC_CFG3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x001A, "AGC_CFG2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x001B, "AGC_CFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x001C, "AGC_CFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x001D, "FIFO_CFG", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x001E, "DEV_ADDR", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x001F, "SETTLING_CFG", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0020, "FS_CFG", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0021, "WOR_CFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0022, "WOR_CFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0023, "WOR_EVENT0_MSB", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0024, "WOR_EVENT0_LSB", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0025, "RXDCM_TIME", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0026, "PKT_CFG2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0027, "PKT_CFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0028, "PKT_CFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0029, "RFEND_CFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x002A, "RFEND_CFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x002B, "PA_CFG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x002C, "PA_CFG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x002D, "ASK_CFG", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0030, "SRES", CC120XRegisterMode.ReadWrite),  // Strobes
            new CC120XRegister(0x0031, "SFSTXON", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0032, "SXOFF", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0033, "SCAL", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0034, "SRX", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0035, "STX", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0036, "SIDLE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0037, "SAFC", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0038, "SWOR", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x0039, "SPWD", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x003A, "SFRX", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x003B, "SFTX", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x003C, "SWORRST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x003D, "SNOP", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x003E, "DIRECT MEMORY ACCESS", CC120XRegisterMode.ReadWrite),   // XData
            new CC120XRegister(0x003F, "TX FIFO", CC120XRegisterMode.Write),
            new CC120XRegister(0x003F, "RX FIFO", CC120XRegisterMode.Read),

            new CC120XRegister(0x2F00, "IF_MIX_CFG", CC120XRegisterMode.ReadWrite), // Extended Configuration Registers
            new CC120XRegister(0x2F01, "FREQOFF_CFG", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F02, "TOC_CFG", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F03, "MARC_SPARE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F04, "ECG_CFG", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F05, "MDMCFG2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F06, "EXT_CTRL", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F07, "RCCAL_FINE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F08, "RCCAL_COARSE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F09, "RCCAL_OFFSET", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F0A, "FREQOFF1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F0B, "FREQOFF0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F0C, "FREQ2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F0D, "FREQ1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F0E, "FREQ0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F0F, "IF_ADC2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F10, "IF_ADC1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F11, "IF_ADC0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F12, "FS_DIG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F13, "FS_DIG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F14, "FS_CAL3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F15, "FS_CAL2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F16, "FS_CAL1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F17, "FS_CAL0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F18, "FS_CHP", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F19, "FS_DIVTWO", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F1A, "FS_DSM1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F1B, "FS_DSM0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F1C, "FS_DVC1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F1D, "FS_DVC0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F1E, "FS_LBI", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F1F, "FS_PFD", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F20, "FS_PRE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F21, "FS_REG_DIV_CML", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F22, "FS_SPARE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F23, "FS_VCO4", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F24, "FS_VCO3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F25, "FS_VCO2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F26, "FS_VCO1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F27, "FS_VCO0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F28, "GBIAS6", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F29, "GBIAS5", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F2A, "GBIAS4", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F2B, "GBIAS3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F2C, "GBIAS2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F2D, "GBIAS1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F2E, "GBIAS0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F2F, "IFAMP", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F30, "LNA", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F31, "RXMIX", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F32, "XOSC5", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F33, "XOSC4", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F34, "XOSC3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F35, "XOSC2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F36, "XOSC1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F37, "XOSC0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F38, "ANALOG_SPARE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F39, "PA_CFG3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F3A, 0x2F3E, "Not Used", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F3F, 0x2F40, "Reserved", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F41, 0x2F63, "Not Used", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F64, "WOR_TIME1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F65, "WOR_TIME0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F66, "WOR_CAPTURE1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F67, "WOR_CAPTURE0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F68, "BIST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F69, "DCFILTOFFSET_I1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F6A, "DCFILTOFFSET_I0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F6B, "DCFILTOFFSET_Q1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F6C, "DCFILTOFFSET_Q0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F6D, "IQIE_I1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F6E, "IQIE_I0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F6F, "IQIE_Q1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F70, "IQIE_Q0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F71, "RSSI1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F72, "RSSI0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F73, "MARCSTATE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F74, "LQI_VAL", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F75, "PQT_SYNC_ERR", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F76, "DEM_STATUS", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F77, "FREQOFF_EST1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F78, "FREQOFF_EST0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F79, "AGC_GAIN3", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F7A, "AGC_GAIN2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F7B, "AGC_GAIN1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F7C, "AGC_GAIN0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F7D, "CFM_RX_DATA_OUT", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F7E, "CFM_TX_DATA_IN", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F7F, "ASK_SOFT_RX_DATA", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F80, "RNDGEN", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F81, "MAGN2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F82, "MAGN1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F83, "MAGN0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F84, "ANG1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F85, "ANG0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F86, "CHFILT_I2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F87, "CHFILT_I1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F88, "CHFILT_I0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F89, "CHFILT_Q2", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F8A, "CHFILT_Q1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F8B, "CHFILT_Q0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F8C, "GPIO_STATUS", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F8D, "FSCAL_CTRL", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F8E, "PHASE_ADJUST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F8F, "PARTNUMBER", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F90, "PARTVERSION", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F91, "SERIAL_STATUS", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F92, "MODEM_STATUS1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F93, "MODEM_STATUS0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F94, "MARC_STATUS1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F95, "MARC_STATUS0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F96, "PA_IFAMP_TEST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F97, "FSRF_TEST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F98, "PRE_TEST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F99, "PRE_OVR", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F9A, "ADC_TEST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F9B, "DVC_TEST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F9C, "ATEST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F9D, "ATEST_LVDS", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F9E, "ATEST_MODE", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2F9F, "XOSC_TEST1", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FA0, "XOSC_TEST0", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FA1, "AES", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FA2, "MDM_TEST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FA3, 0x2FD1, "Not Used", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FD2, "RXFIRST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FD3, "TXFIRST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FD4, "RXLAST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FD5, "TXLAST", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FD6, "NUM_TXBYTES", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FD7, "NUM_RXBYTES", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FD8, "FIFO_NUM_TXBYTES", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FD9, "FIFO_NUM_RXBYTES", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FDA, "RXFIFO_PRE_BUF", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FDB, 0x2FDF, "Not Used", CC120XRegisterMode.ReadWrite),
            new CC120XRegister(0x2FE0, 0x2FFF, "AES Workspace", CC120XRegisterMode.ReadWrite)
        };
        #endregion /* Modem register look-up table */
    }
}
