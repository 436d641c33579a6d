/*
 * Drives one channel of an LO card through a VISA client obtained from the parent CIUManagement.
 * Construction connects, checks the identity reply (model E7770, hardware hislipLOCARD), and
 * records SupportedLO, Serial and FWRevision. Configure checks the oscillator and frequency
 * against per-oscillator limits and asks the parent to set power and switches. For synth
 * oscillators it also waits on ClockLocked and then writes the frequency offset from the synth
 * minimum with a SCPI query. Any failure inside Configure resets the card to NONE. Lock flags
 * change only in SetLockStatus, which raises ClockStatusChanged on transitions.
 * GetFrequencyPlanInformation picks a plan from a static table filtered by SupportedLO.
 */
using System;
using System.Linq;
using Keysight.InstrumentServices.Common.Domain;
using LoCard = Keysight.InstrumentServices.Common.Domain.LoCard;
using VisaStatus = Keysight.UXM.Platform.CIU.CIUVisaClient.VISAStatus;

namespace Keysight.UXM.Platform.CIU
{
    using System.Threading;
    using ScpiErrorCodes = CIUVisaClient.ScpiErrorCodes;

    /// <summary>
    /// Connect, the frequency limit getters and GetSupportedFrequencyPlans are virtual, and most
    /// state has protected setters, so a derived card can replace the hardware connection and the
    /// plan lookup.
    /// </summary>
    internal class CIULoCard : LoggerClient, ICIULoCard, ICIULoCardEvents, IDisposable
    {
        #region Constructors and Destructor

        /// <summary>
        /// The client is keyed by Parent.Address and Data.Id, so the constructor must set Parent
        /// and Data before calling this. LOCardInstance is assigned before any check can fail,
        /// which lets the constructor's Dispose remove it if a later check throws. SupportedLO is
        /// chosen before the hardware is queried, so it is set even when the identity checks fail.
        /// </summary>
        protected virtual void Connect(int timeout)
        {
            Log(LogStatus.Info, "Creating initial connection to LO card....");
            LOCardInstance = Parent.VisaClientManagement.CreateClient(Parent.Address, "hislipLOCARD", "LOCARD",
                $"CIU{Parent.Address}LOCARD{Data.Id}", LogInstance, timeout, (uint)Data.Id);

            // DevOnlyK2700 must already be set; the constructor assigns it just before Connect
            // runs. A card flagged this way offers only SYNTH_PLDRO_SUBSTITUTE, and that choice
            // later limits both Configure and the plan table.
            if (DevOnlyK2700)
            {
                Log(LogStatus.Warning, "User states that LO card is Development only K2700 device");
                SupportedLO = new[] {LoOscillator.SYNTH_PLDRO_SUBSTITUTE};
            }
            else
            {
                SupportedLO = new[] {LoOscillator.PLDRO, LoOscillator.SYNTH};
            }

            Log(LogStatus.Info, "Created connection to LO card.");

            ScpiErrorCodes result;
            // OpenInterface and QueryIDN report failure through error codes rather than
            // exceptions. Any code other than NoError becomes a CIUException that carries the code
            // in its message.
            if (ScpiErrorCodes.NoError == (result = LOCardInstance.OpenInterface((uint)Data.Id)))
            {
                string modelType, version, hardware, moduleSerial;
                if (ScpiErrorCodes.NoError == (result = LOCardInstance.QueryIDN(MinimumLOVersion, out modelType,
                        out hardware, out moduleSerial, out version)))
                {
                    Log(LogStatus.Info, "Created initial connection to LO card {0}, {1}, {2}", modelType,
                        moduleSerial, version);

                    // The comparison is case sensitive with the invariant culture, so a reply such
                    // as e7770 is rejected.
                    if (!modelType.Equals("E7770", StringComparison.InvariantCulture))
                    {
                        Log(LogStatus.Exception, "Invalid model type - expected E7770 {0}!", modelType);
                        throw new CIUException(string.Format("Invalid model type - expected E7770 {0}!", modelType));
                    }

                    if (!hardware.Equals("hislipLOCARD", StringComparison.InvariantCulture))
                    {
                        Log(LogStatus.Exception, "Invalid LO card hardware {0}!", hardware);
                        throw new CIUException(string.Format("Invalid LO card hardware {0}!", hardware));
                    }

                    Serial = moduleSerial;
                    FWRevision = version;
                    // The connectivity handler is attached only after both identity checks pass,
                    // so a rejected card never gets connectivity callbacks.
                    if (null != LOCardInstance)
                    {
                        LOCardInstance.VisaConnectivity += LOCardInstance_VisaConnectivity;
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Failed to query IDN {0}", result);
                    throw new CIUException(string.Format("SCPI query failed {0}", result));
                }
            }
            else
            {
                Log(LogStatus.Exception, "Failed to create initial hardware connection {0}", result);
                throw new CIUException(string.Format("SCPI query failed {0}", result));
            }
        }

        /// <summary>
        /// Board and channel ids are zero based on entry and stored one based, so boardId 0 with
        /// channelId 0 becomes LO1_CH1. Connect runs first and may throw, leaving no object; the
        /// client it created is then removed here, since no caller can dispose it.
        /// </summary>
        internal CIULoCard(CIUManagement parent, uint boardId, Logger logInstance, int timeout, ushort channelId, bool devOnlyK2700)
            : base(logInstance, $"LO{(boardId + 1)}_CH{channelId + 1}")
        {
            Parent = parent;
            Data = new LoCard((int)boardId + 1, channelId + 1);
            DevOnlyK2700 = devOnlyK2700;
            try
            {
                Connect(timeout);
            }
            catch
            {
                Dispose();
                throw;
            }

            // These defaults are applied only after Connect succeeds. FrequencyHz set to
            // UInt64.MaxValue marks "no frequency", and FrequencyMHz maps that value to
            // UInt32.MaxValue.
            Configured = false;
            FrequencyHz = UInt64.MaxValue;

            SelectedLO = LoOscillator.NONE;
        }

        /// <summary>
        /// Logs every connectivity change at Error level. The cast and log are wrapped in an empty
        /// catch, so a sender of another type or a logging failure cannot propagate back into the
        /// code that raised the event.
        /// </summary>
        private void LOCardInstance_VisaConnectivity(object sender, VisaStatus status)
        {
            try
            {
                CIUVisaClient client = (CIUVisaClient) sender;
                Log(LogStatus.Error, "Change in state of VISA connection: {0} {1}", client.Address, status);
            }
            catch { }
        }

        #endregion // Constructors and Destructor

        #region ICIULoCard Members

        #region Frequency

        /// <summary>
        /// PLDRO accepts only 13500 MHz. This getter and the K2700 limits are static because the
        /// static _supportedPlans initializer uses them; the K2697 limits are not used by the
        /// table, so they are instance members.
        /// </summary>
        internal static uint PLDROFixedFreqMHz
        {
            get { return 13500; }
        }

        private uint K2697MinFreqMHz
        {
            get { return 10200; }
        }

        private uint K2697MaxFreqMHz
        {
            get { return 11000; }
        }

        internal static uint K2700MinFreqMHz
        {
            get { return 2575; }
        }

        internal static uint K2700MaxFreqMHz
        {
            get { return 3375; }
        }

        /// <summary>
        /// NONE returns UInt32.MaxValue as a "no frequency" marker, which is the same marker
        /// FrequencyMHz uses. PLDRO has the same minimum and maximum, 13500. Oscillators not
        /// listed, such as DDS, fall into the default branch and throw ArgumentOutOfRangeException.
        /// </summary>
        public virtual uint GetLOMinimumFrequencyMHz(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIULoCard.GetLOMinimumFrequencyMHz({0})", oscillator);

            uint result;
            switch (oscillator)
            {
                case LoOscillator.NONE:
                    result = UInt32.MaxValue;
                    break;

                case LoOscillator.PLDRO:
                    result = PLDROFixedFreqMHz;
                    break;

                case LoOscillator.SYNTH:
                    result = K2697MinFreqMHz;
                    break;

                case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                    result = K2700MinFreqMHz;
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid oscillator specified!");
                    throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIULoCard.GetLOMinimumFrequencyMHz() : {0}", result);
            return result;
        }

        public virtual uint GetLOMaximumFrequencyMHz(LoOscillator oscillator)
        {
            Log(LogStatus.ApiEnter, "ICIULoCard.GetLOMaximumFrequencyMHz({0})", oscillator);

            uint result;
            switch (oscillator)
            {
                case LoOscillator.NONE:
                    result = UInt32.MaxValue;
                    break;

                case LoOscillator.PLDRO:
                    result = PLDROFixedFreqMHz;
                    break;

                case LoOscillator.SYNTH:
                    result = K2697MaxFreqMHz;
                    break;

                case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                    result = K2700MaxFreqMHz;
                    break;

                default:
                    Log(LogStatus.Exception, "Invalid oscillator specified!");
                    throw new ArgumentOutOfRangeException("oscillator", "Invalid oscillator specified!");
            }

            Log(LogStatus.ApiExit, "ICIULoCard.GetLOMaximumFrequencyMHz() : {0}", result);
            return result;
        }

        /// <summary>
        /// For NONE this passes UInt32.MaxValue into Helpers.MHzToHertz, so the Hz result is
        /// whatever that conversion returns, not the UInt64.MaxValue marker that FrequencyHz uses.
        /// </summary>
        public virtual UInt64 GetLOMinimumFrequencyHz(LoOscillator oscillator)
        {
            return Helpers.MHzToHertz(GetLOMinimumFrequencyMHz(oscillator));
        }

        public virtual UInt64 GetLOMaximumFrequencyHz(LoOscillator oscillator)
        {
            return Helpers.MHzToHertz(GetLOMaximumFrequencyMHz(oscillator));
        }

        /// <summary>
        /// Polls ClockLocked once a second until it is true or the delay has passed, so it returns
        /// at most about one second after the delay. A zero delay never reads the clock and returns
        /// false. ClockLocked changes only through SetLockStatus, so the wait can end early only if
        /// SetLockStatus(…, true) runs on another thread while this thread sleeps. Elapsed time
        /// comes from DateTime.Now, so a wall clock change can lengthen or shorten the wait.
        /// </summary>
        private bool WaitForClockLocked(TimeSpan delay)
        {
            DateTime timeStarted = DateTime.Now;
            bool locked = false;
            while (!locked && (DateTime.Now - timeStarted) < delay)
            {
                locked = ClockLocked;
                if (!locked)
                {
                    Thread.Sleep(1000);
                }
            }

            if (!locked)
            {
                Log(LogStatus.Error, "Expected clock to be locked - it isn't");
            }
            else
            {
                Log(LogStatus.Info, "Clock locked after {0}", DateTime.Now - timeStarted);
            }

            return locked;
        }

        /// <summary>
        /// Configure can use this timeout up to five times in a row for SYNTH, which is about 150 s
        /// in the worst case.
        /// </summary>
        private TimeSpan K2697ClockLockTimeout
        {
            get { return new TimeSpan(0, 0, 30); }
        }

        /// <summary>
        /// Used for a single wait in the SYNTH_PLDRO_SUBSTITUTE path, with no retries.
        /// </summary>
        private TimeSpan K2700ClockLockTimeout
        {
            get { return new TimeSpan(0, 1, 0); }
        }

        /// <summary>
        /// Three paths. NONE powers the card down and clears its state without entering the try. An
        /// oscillator missing from SupportedLO is rejected before the try, so the existing
        /// configuration is kept. Every other failure happens inside the try, and its catch resets
        /// the card to NONE before rethrowing.
        /// </summary>
        public void Configure(LoOscillator oscillator, uint loFrequencyMHz)
        {
            Log(LogStatus.ApiEnter, "ICIULoCard.Configure({0}, {1})", oscillator, loFrequencyMHz);

            // Evaluate options...
            if (LoOscillator.PLDRO != oscillator && LoOscillator.SYNTH != oscillator
                && LoOscillator.SYNTH_PLDRO_SUBSTITUTE != oscillator)  // NONE
            {
                // DDS, DISTRIBUTION and any other value besides the three handled oscillators are
                // rejected here. NONE is sent to the parent first and then clears Configured,
                // SelectedLO, FrequencyHz and the lock flags. SetLockStatus(NONE, false) raises
                // ClockStatusChanged only if some flag was set.
                if (LoOscillator.NONE != oscillator)
                {
                    Log(LogStatus.Exception, "Invalid value for oscillator type");
                    throw new ArgumentException("Invalid value for oscillator type", "oscillator");
                }

                Parent.ConfigureLOPowerAndSwitches((UInt32)Data.Id, oscillator);
                Configured = false;
                SelectedLO = oscillator;
                FrequencyHz = UInt64.MaxValue;
                SetLockStatus(oscillator, false);

                Log(LogStatus.ApiExit, "ICIULoCard.Configure()");
                return;
            }
            else if (!SupportedLO.Contains(oscillator))
            {
                Log(LogStatus.Exception, "Unknown/unsupported LO {0} cannot be configured", oscillator);
                throw new NotSupportedException(string.Format("Unknown/unsupported LO {0} cannot be configured",
                    oscillator));
            }

            // Configure...
            try
            {
                // The lock flag for the new oscillator is cleared only when the card was not
                // already configured. Reconfiguring a configured card keeps its flags until the
                // hardware reports otherwise.
                if (!Configured)
                {
                    SetLockStatus(oscillator, false);
                }

                // FrequencyHz is set before the range checks below. If a check throws, the catch
                // puts it back to UInt64.MaxValue.
                FrequencyHz = Helpers.MHzToHertz(loFrequencyMHz);

                // Configured is set to true, and SelectedLO is set in each branch, before
                // WaitForClockLocked runs. This ordering lets a SetLockStatus(…, true) that
                // arrives during the wait pass both guards in SetLockStatus. Without it, the lock
                // report would throw InvalidProgramException.
                Configured = true;
                // PLDRO has one legal frequency, 13500 MHz. It needs no lock wait and no SCPI
                // write; only the parent's power and switch setup runs.
                if (LoOscillator.PLDRO == oscillator)
                {
                    if (loFrequencyMHz == PLDROFixedFreqMHz)
                    {
                        Configured = true;
                        Parent.ConfigureLOPowerAndSwitches((UInt32)Data.Id, oscillator);
                        SelectedLO = oscillator;
                    }
                    else
                    {
                        Log(LogStatus.Exception, "When using PLDRO, frequency can only be {0} MHz",
                            PLDROFixedFreqMHz);
                        throw new ArgumentOutOfRangeException(
                            string.Format("When using PLDRO, frequency can only be {0} MHz",
                                PLDROFixedFreqMHz), "loFrequency");
                    }
                }
                else
                {
                    ScpiErrorCodes error;
                    if (LoOscillator.SYNTH == oscillator)
                    {
                        // The range is inclusive, so 10200 and 11000 are accepted and 11001
                        // throws. The check also keeps the subtraction in the SCPI command from
                        // wrapping the uint.
                        if (loFrequencyMHz >= K2697MinFreqMHz && loFrequencyMHz <= K2697MaxFreqMHz)
                        {
                            Parent.ConfigureLOPowerAndSwitches((UInt32)Data.Id, oscillator);
                            SelectedLO = oscillator;

                            // Wait for clocks to lock
                            DateTime timeStarted = DateTime.Now;
                            // One 30 s wait, then up to four more, stopping at the first success.
                            // If the clock never locks, only Configured is cleared and nothing is
                            // thrown. The frequency command below is still sent, and Configure
                            // returns normally with Configured false.
                            if (!WaitForClockLocked(K2697ClockLockTimeout))
                            {
                                bool locked = false;
                                Log(LogStatus.Error, "Clock not locked after {0}.  Wait a little longer....",
                                    DateTime.Now - timeStarted);
                                for (uint retries = 0; retries < 4 && !locked; retries++)
                                {
                                    if (WaitForClockLocked(K2697ClockLockTimeout))
                                    {
                                        locked = true;
                                        Log(LogStatus.Warning, "Clock locked after extended delay of {0}!",
                                            DateTime.Now - timeStarted);
                                    }
                                    else
                                    {
                                        Log(LogStatus.Error, "Clock not locked after extended delay of {0} (retry {1})!",
                                            DateTime.Now - timeStarted, retries + 1);
                                    }
                                }

                                if (!locked)
                                {
                                    Configured = false;
                                    Log(LogStatus.Error, "Clock not locked after extended delay of {0}",
                                        DateTime.Now - timeStarted);
                                }
                            }

                            // Now send the command
                            if (ScpiErrorCodes.NoError !=
                                (error = LOCardInstance.Query($":SYNTH:WR? {loFrequencyMHz - K2697MinFreqMHz}", null)))
                            {
                                Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", error);
                                throw new CIUException(string.Format("Failed to set the LO source frequency! {0}",
                                    error));
                            }
                        }
                        else
                        {
                            Log(LogStatus.Exception, "When using SYNTH, frequency can only be between {0} and {1} MHz",
                                K2697MinFreqMHz, K2697MaxFreqMHz);
                            throw new ArgumentOutOfRangeException(
                                string.Format("When using SYNTH, frequency can only be between {0} and {1} MHz",
                                    K2697MinFreqMHz, K2697MaxFreqMHz), "loFrequency");
                        }
                    }
                    else if (LoOscillator.SYNTH_PLDRO_SUBSTITUTE == oscillator) // SYNTH_PLDRO_SUBSTITUTE
                    {
                        // The range is inclusive, 2575 to 3375 MHz. For example, 3000 MHz is
                        // written as ":SYNTH:WR? 425". A missed lock after the single 60 s wait
                        // clears Configured but, as with SYNTH, does not stop the write.
                        if (loFrequencyMHz >= K2700MinFreqMHz && loFrequencyMHz <= K2700MaxFreqMHz)
                        {
                            Parent.ConfigureLOPowerAndSwitches((UInt32)Data.Id, oscillator);
                            SelectedLO = oscillator;

                            // Wait for clocks to lock
                            if (!WaitForClockLocked(K2700ClockLockTimeout))
                            {
                                Configured = false;
                            }

                            // Now send the command
                            if (ScpiErrorCodes.NoError !=
                                (error = LOCardInstance.Query($":SYNTH:WR? {loFrequencyMHz - K2700MinFreqMHz}", null)))
                            {
                                Log(LogStatus.Exception, "Failed to set the LO source frequency! {0}", error);
                                throw new CIUException(string.Format("Failed to set the LO source frequency! {0}",
                                    error));
                            }
                        }
                        else
                        {
                            Log(LogStatus.Exception, "When using K2700, frequency can only be between {0} and {1} MHz",
                                K2700MinFreqMHz, K2700MaxFreqMHz);
                            throw new ArgumentOutOfRangeException(
                                string.Format("When using K2700, frequency can only be between {0} and {1} MHz",
                                    K2700MinFreqMHz, K2700MaxFreqMHz), "loFrequency");
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Unknown oscillator type!");
                        throw new InvalidProgramException("Unknown oscillator type!");
                    }
                }
            }
            catch (Exception ex)
            {
                Parent.ConfigureLOPowerAndSwitches((UInt32)Data.Id, LoOscillator.NONE);
                Configured = false;
                SelectedLO = LoOscillator.NONE;
                FrequencyHz = UInt64.MaxValue;
                SetLockStatus(SelectedLO, false);
                Log(LogStatus.Exception, "Failed to configure LO {0}", ex);
                throw;
            }

            Log(LogStatus.ApiExit, "ICIULoCard.Configure()");
        }

        /// <summary>
        /// Serial and FWRevision come from the identity reply read in Connect.
        /// </summary>
        public string Serial { get; protected set; }
        public string FWRevision { get; protected set; }

        #endregion

        public Keysight.InstrumentServices.Common.Domain.LoCard Data { get; private set; }
        public event CIULOClockStatusEventHandler ClockStatusChanged;

        /// <summary>
        /// Keeps two rules: a lock can be reported only while Configured is true, and only for the
        /// current SelectedLO. Breaking either rule throws InvalidProgramException. The event fires
        /// only when a flag actually changes. SYNTH and SYNTH_PLDRO_SUBSTITUTE share NELLocked, so
        /// switching between them at the same lock state raises nothing. NONE fires once with the
        /// given value if any flag was set, then clears all three flags.
        /// </summary>
        internal void SetLockStatus(LoOscillator type, bool locked)
        {
            if (locked && !Configured)
            {
                Log(LogStatus.Exception, "How can the clocks be locked when the LO isn't configured!?");
                throw new InvalidProgramException("How can the clocks be locked when the LO isn't configured!?");
            }

            if (locked && Configured)
            {
                if (type != SelectedLO)
                {
                    Log(LogStatus.Exception, "How can clock be locked for different LO source {0} vs {1}?", type,
                        SelectedLO);
                    throw new InvalidProgramException(string.Format(
                        "How can clock be locked for different LO source {0} vs {1}?", type, SelectedLO));
                }
            }

            switch (type)
            {
                case LoOscillator.SYNTH:
                    if (NELLocked != locked)
                    {
                        NELLocked = locked;
                        OnClockStatusChanged(this, new LOClockStatusArgs(locked));
                    }
                    break;

                case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                    if (NELLocked != locked)
                    {
                        NELLocked = locked;
                        OnClockStatusChanged(this, new LOClockStatusArgs(locked));
                    }
                    break;

                case LoOscillator.PLDRO:
                    if (PLDROLocked != locked)
                    {
                        PLDROLocked = locked;
                        OnClockStatusChanged(this, new LOClockStatusArgs(locked));
                    }
                    break;

                case LoOscillator.NONE:
                    if (NELLocked || PLDROLocked || DDSLocked)
                    {
                        OnClockStatusChanged(this, new LOClockStatusArgs(locked));
                    }
                    NELLocked = false;
                    PLDROLocked = false;
                    DDSLocked = false;
                    break;

                case LoOscillator.DDS:
                    if (DDSLocked != locked)
                    {
                        DDSLocked = locked;
                        OnClockStatusChanged(this, new LOClockStatusArgs(locked));
                    }
                    break;

                default:
                    Log(LogStatus.Exception, "Unknown enumeration value");
                    throw new ArgumentOutOfRangeException("type", type, "Unknown enumeration value");
            }
        }

        public string Address => null;

        public LoOscillator[] SupportedLO { get; protected set; }
        
        private bool PLDROLocked { set; get; }

        private bool NELLocked { set; get; }

        private bool DDSLocked { set; get; }

        /// <summary>
        /// Reads the flag belonging to SelectedLO. SYNTH and SYNTH_PLDRO_SUBSTITUTE both read
        /// NELLocked. Any value without a case here, such as DISTRIBUTION, throws
        /// InvalidProgramException.
        /// </summary>
        public bool ClockLocked
        {
            get
            {
                switch (SelectedLO)
                {
                    case LoOscillator.NONE:
                        return false;

                    case LoOscillator.SYNTH_PLDRO_SUBSTITUTE:
                        return NELLocked;

                    case LoOscillator.PLDRO:
                        return PLDROLocked;

                    case LoOscillator.SYNTH:
                        return NELLocked;

                    case LoOscillator.DDS:
                        return DDSLocked;

                    default:
                        Log(LogStatus.Exception, "Invalid LO type!");
                        throw new InvalidProgramException("Invalid LO type!");
                }

            }
        }

        #region Helpers
        /// <summary>
        /// Handlers run synchronously on the thread that called SetLockStatus. That includes a
        /// Configure call that is resetting the card, so a handler that throws would interrupt that
        /// reset.
        /// </summary>
        private void OnClockStatusChanged(object sender, LOClockStatusArgs args)
        {
            if (null != ClockStatusChanged)
            {
                ClockStatusChanged(sender, args);
            }
        }

        /// <summary>
        /// Set once the overlap check has passed. It is per instance even though the table is
        /// static, so each card checks once.
        /// </summary>
        private bool CheckedFrequencyPlans { set; get; }

        /// <summary>
        /// Searched in array order, and the first entry whose IsRFInRange accepts the RF wins. The
        /// SYNTH entries come before the PLDRO ones, so a frequency covered by both resolves to
        /// SYNTH. Entries with the same first number are kept apart by their extra pair, for
        /// example 8800–8899 against 8900–9599. SYNTH plans use DefaultNELFrequency (10300), PLDRO
        /// plans use 13500, and the substitute plans use 2575 for their lower entries and 3375 for
        /// their upper ones.
        /// </summary>
        internal static FrequencyPlan[] _supportedPlans = new[]
        {
            // SYNTH
            new FrequencyPlan(6000, LoOscillator.SYNTH, DefaultNELFrequency,
                new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(6800, LoOscillator.SYNTH, DefaultNELFrequency,
                new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(7600, LoOscillator.SYNTH, DefaultNELFrequency,
                new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(8400, LoOscillator.SYNTH, DefaultNELFrequency,
                new[] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterLowIFFilter}),
            new FrequencyPlan(9200, 8800, 8899,
                LoOscillator.SYNTH, DefaultNELFrequency,
                new[] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterLowIFFilter}),

            // PLDRO
            new FrequencyPlan(9200, 8900, 9599,
                LoOscillator.PLDRO, PLDROFixedFreqMHz,
                new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(10000, LoOscillator.PLDRO, PLDROFixedFreqMHz,
                new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(10800, LoOscillator.PLDRO, PLDROFixedFreqMHz,
                new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(11600, LoOscillator.PLDRO, PLDROFixedFreqMHz,
                new[] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterLowIFFilter}),
            new FrequencyPlan(12400, LoOscillator.PLDRO, PLDROFixedFreqMHz,
                new[] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterLowIFFilter}),

            // SYNTH_PLDRO_SUBSTITUTE
            new FrequencyPlan(6000, LoOscillator.SYNTH_PLDRO_SUBSTITUTE,
                K2700MinFreqMHz, new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(6800, LoOscillator.SYNTH_PLDRO_SUBSTITUTE,
                K2700MinFreqMHz, new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(7600, LoOscillator.SYNTH_PLDRO_SUBSTITUTE,
                K2700MinFreqMHz, new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(8400, LoOscillator.SYNTH_PLDRO_SUBSTITUTE,
                K2700MinFreqMHz, new[] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterLowIFFilter}),
            new FrequencyPlan(9200, 8800, 8899,
                LoOscillator.SYNTH_PLDRO_SUBSTITUTE, K2700MinFreqMHz,
                new[] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterLowRFFilter},
                new[] {ConnectionOption.ConverterLowIFFilter}),
            new FrequencyPlan(9200, 8900, 9599,
                LoOscillator.SYNTH_PLDRO_SUBSTITUTE, K2700MaxFreqMHz,
                new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(10000, LoOscillator.SYNTH_PLDRO_SUBSTITUTE,
                K2700MaxFreqMHz, new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(10800, LoOscillator.SYNTH_PLDRO_SUBSTITUTE,
                K2700MaxFreqMHz, new[] {ConnectionOption.ConverterHighIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterHighIFFilter}),
            new FrequencyPlan(11600, LoOscillator.SYNTH_PLDRO_SUBSTITUTE,
                K2700MaxFreqMHz, new[] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterLowIFFilter}),
            new FrequencyPlan(12400, LoOscillator.SYNTH_PLDRO_SUBSTITUTE,
                K2700MaxFreqMHz, new[] {ConnectionOption.ConverterLowIFFilter, ConnectionOption.ConverterHighRFFilter},
                new[] {ConnectionOption.ConverterLowIFFilter}),
        };

        /// <summary>
        /// Filters by SupportedLO, so a devOnlyK2700 card sees only SYNTH_PLDRO_SUBSTITUTE entries
        /// and any other card sees only SYNTH and PLDRO entries.
        /// </summary>
        protected virtual FrequencyPlan[] GetSupportedFrequencyPlans()
        {
            return _supportedPlans
                .Where(x => SupportedLO.Contains(x.LO))
                .ToArray();
        }

        /// <summary>
        /// plan is set to null first so the out value is always assigned, including when this
        /// method throws. With no matching entry it throws NotSupportedException and plan stays
        /// null.
        /// </summary>
        public void GetFrequencyPlanInformation(uint requiredRfMHz, out IFrequencyPlan plan)
        {
            Log(LogStatus.ApiEnter, "ICIULoCard.GetFrequencyPlanInformation({0})", requiredRfMHz);

            plan = null;

            FrequencyPlan[] plans = GetSupportedFrequencyPlans();

            // The check compares only pairs with the same LO and fails when one entry's start
            // frequency lies inside another's range. If it throws, CheckedFrequencyPlans stays
            // false, so each later call repeats the check and throws again.
            if (!CheckedFrequencyPlans)
            {
                // Check to make sure that the list is consistent
                foreach (FrequencyPlan p in plans)
                {
                    foreach (FrequencyPlan o in plans)
                    {
                        if (!ReferenceEquals(p, o))
                        {
                            if (p.IsRFInRange(o.RFStartFrequencyMHz) && o.LO == p.LO)
                            {
                                Log(LogStatus.Exception, "Overlap of {0} band with {1}", o, p);
                                throw new InvalidProgramException(string.Format("Overlap of {0} band with {1}", o, p));
                            }
                        }
                    }
                }
                
                CheckedFrequencyPlans = true;
            }

            foreach (FrequencyPlan p in plans)
            {
                if (p.IsRFInRange(requiredRfMHz) && SupportedLO.Contains(p.LO))
                {
                    plan = p;
                    break;
                }
            }

            if(null == plan)
            {
                Log(LogStatus.Exception, "RF frequency of {0} MHz not supported", requiredRfMHz);
                throw new NotSupportedException(string.Format("RF frequency of {0} MHz not supported", requiredRfMHz));
            }

            Log(LogStatus.ApiExit, "ICIULoCard.GetFrequencyPlanInformation() : {0}", plan);
        }

        #endregion

        #endregion // ICIULoCard Members

        #region IDisposable Members

        /// <summary>
        /// Removes the client from the parent's manager and clears the reference, so a second call
        /// does nothing. This also runs when the constructor fails: if CreateClient itself threw,
        /// LOCardInstance is still null and nothing is removed.
        /// </summary>
        public void Dispose()
        {
            if (LOCardInstance != null)
            {
                Parent.VisaClientManagement.RemoveClient(LOCardInstance);
                LOCardInstance = null;
            }
        }

        #endregion

        #region Properties and Fields

        /// <summary>
        /// The LO frequency used in the SYNTH plan entries, inside the 10200–11000 SYNTH range. It
        /// is a const so that the static table initializer can use it.
        /// </summary>
        private const uint DefaultNELFrequency = 10300;

        public bool Configured { get; protected set; }

        public LoOscillator SelectedLO { get; protected set; }

        public string PartNumber { get; protected set; }

        /// <summary>
        /// Converts back from FrequencyHz, so a card configured at 10300 MHz reports 10300. The
        /// UInt64.MaxValue marker maps to UInt32.MaxValue instead of being converted.
        /// </summary>
        public uint FrequencyMHz
        {
            get
            {
                if (UInt64.MaxValue == FrequencyHz)
                {
                    return UInt32.MaxValue;
                }

                return Helpers.HertzToMHz(FrequencyHz);
            }
        }

        public UInt64 FrequencyHz { get; protected set; }

        protected CIUManagement Parent { get; set; }

        protected CIUVisaClient LOCardInstance { get; set; }

        /// <summary>
        /// A new Version(1, 0, 0) is created on each read and passed to QueryIDN during Connect.
        /// </summary>
        private Version MinimumLOVersion
        {
            get { return new Version(1, 0, 0); }
        }

        private bool DevOnlyK2700 { set; get; }

        #endregion
    }
}
