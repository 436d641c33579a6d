/*
 * Models an LO board that only routes signals and does not generate them. It copies its identity
 * from a CIUDDSLoSource, then reads the board's distribution switch through the parent
 * CIUManagement and applies the matching routing mode with ConfigureLOControlLines. SelectedLO is
 * fixed at DISTRIBUTION. The frequency, clock and configuration members of ICIULoCard throw, so
 * callers should check SelectedLO or SupportedLO before using them.
 */
using System;
using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.UXM.Platform.CIU
{
    internal sealed class CIULODistribution : LoggerClient, ICIULODistributionModule, ICIULoCard, ICIULoCardEvents, IDisposable
    {
        #region Constructors

        private CIUManagement Parent { get; set; }

        public string PartNumber { get; private set; }
        public string BoardRevision { get; private set; }

        /// <summary>
        /// boardId is zero based on entry and stored one based, so boardId 0 gives the logger name
        /// LODIST1 and Data.Id 1 on channel 1. Parent and Data must both be assigned before the
        /// switch read, because the read and SetDistributionMode use Parent and Data.Id.
        /// </summary>
        public CIULODistribution(CIUManagement parent, uint boardId, Logger logInstance, CIUDDSLoSource originator)
            : base(logInstance, $"LODIST{boardId + 1}")
        {
            PartNumber = originator.PartNumber;
            Serial = originator.Serial;
            Data = new LoCard((int)boardId + 1, 1);
            
            BoardRevision = originator.BoardRevision;
            Parent = parent;
            FWRevision = originator.FWRevision;
            // The hardware's current switch reading picks the starting mode, so the object starts
            // out matching the board. A reading of true selects DistributeLoIn2ToAuxOutputs and
            // false selects DistributeAuxInToAuxOutputs. CurrentDistributionMode is therefore
            // always set once the constructor returns.
            if (Parent.ReadDistributionSwitchState((uint)Data.Id))
            {
                SetDistributionMode(DistributionMode.DistributeLoIn2ToAuxOutputs);
            }
            else
            {
                SetDistributionMode(DistributionMode.DistributeAuxInToAuxOutputs);
            }
        }

        #endregion // Constructors

        #region ICIULoCard Members

        public event CIULOClockStatusEventHandler ClockStatusChanged;

        #endregion

        public Keysight.InstrumentServices.Common.Domain.LoCard Data { get; }

        #region ICIULODistributionModule Members

        /// <summary>
        /// Each valid mode passes Data.Id, SelectedLO (always DISTRIBUTION) and a routing flag to
        /// the parent. CurrentDistributionMode is updated only after the parent call returns, so if
        /// that call throws the property keeps the previous mode. Any other enum value is logged
        /// and rejected with ArgumentException, and the state is left unchanged.
        /// </summary>
        public void SetDistributionMode(DistributionMode mode)
        {
            Log(LogStatus.ApiEnter, "ICIULODistributionModule.SetDistributionMode({0})", mode);

            switch (mode)
            {
                case DistributionMode.DistributeAuxInToAuxOutputs:
                    Parent.ConfigureLOControlLines((UInt32)Data.Id, SelectedLO, SWITCH_TO_AUX_IN);
                    CurrentDistributionMode = mode;
                    break;

                case DistributionMode.DistributeLoIn2ToAuxOutputs:
                    Parent.ConfigureLOControlLines((UInt32)Data.Id, SelectedLO, SWITCH_TO_LO_IN2);
                    CurrentDistributionMode = mode;
                    break;
                default:
                    Log(LogStatus.Exception, "Invalid distribution mode {0}", mode);
                    throw new ArgumentException("Invalid distribution mode");
            }
            

            Log(LogStatus.ApiExit, "ICIULODistributionModule.SetDistributionMode()");
        }

        /// <summary>
        /// Written only by SetDistributionMode. It records the last mode that was sent
        /// successfully, not a fresh read of the hardware.
        /// </summary>
        public DistributionMode CurrentDistributionMode { get; private set; }

        /// <summary>
        /// The routing flag sent to ConfigureLOControlLines: true selects the aux input and false
        /// selects LO input 2.
        /// </summary>
        private const bool SWITCH_TO_AUX_IN = true;
        private const bool SWITCH_TO_LO_IN2 = false;
        #endregion

        #region ICIULoCard members that aren't applicable

        /// <summary>
        /// Each of these getters logs an Exception entry and then throws NotSupportedException.
        /// Reading one of them through an ICIULoCard reference fails unless the caller first checks
        /// SelectedLO.
        /// </summary>
        public string Address
        {
            get
            {
                Log(LogStatus.Exception, "Method not implemented on distribution LO!");
                throw new NotSupportedException("Method not implemented on distribution LO!");
            }
        }

        public bool ClockLocked
        {
            get
            {
                Log(LogStatus.Exception, "Method not implemented on distribution LO!");
                throw new NotSupportedException("Method not implemented on distribution LO!");
            }
        }

        public bool Configured
        {
            get
            {
                Log(LogStatus.Exception, "Method not implemented on distribution LO!");
                throw new NotSupportedException("Method not implemented on distribution LO!");
            }
        }

        public ulong FrequencyHz
        {
            get
            {
                Log(LogStatus.Exception, "Method not implemented on distribution LO!");
                throw new NotSupportedException("Method not implemented on distribution LO!");
            }
        }

        public uint FrequencyMHz
        {
            get
            {
                Log(LogStatus.Exception, "Method not implemented on distribution LO!");
                throw new NotSupportedException("Method not implemented on distribution LO!");
            }
        }

        public string FWRevision { get; private set; }

        public LoOscillator SelectedLO
        {
            get { return LoOscillator.DISTRIBUTION; }
        }

        public string Serial { get; private set; }

        /// <summary>
        /// A new array is built on each read, so a caller that changes the returned array does not
        /// affect later reads.
        /// </summary>
        public LoOscillator[] SupportedLO
        {
            get { return new[] {LoOscillator.DISTRIBUTION}; }
        }

        #region Functions

        public void Configure(LoOscillator oscillator, uint loFrequencyMHz)
        {
            Log(LogStatus.Exception, "Method not implemented on distribution LO!");
            throw new NotSupportedException("Method not implemented on distribution LO!");
        }

        /// <summary>
        /// Has nothing to release, because this class creates no VISA client of its own.
        /// </summary>
        public void Dispose()
        {
        }

        public UInt64 GetLOMaximumFrequencyHz(LoOscillator oscillator)
        {
            Log(LogStatus.Exception, "Method not implemented on distribution LO!");
            throw new NotSupportedException("Method not implemented on distribution LO!");
        }

        public uint GetLOMaximumFrequencyMHz(LoOscillator oscillator)
        {
            Log(LogStatus.Exception, "Method not implemented on distribution LO!");
            throw new NotSupportedException("Method not implemented on distribution LO!");
        }

        public UInt64 GetLOMinimumFrequencyHz(LoOscillator oscillator)
        {
            Log(LogStatus.Exception, "Method not implemented on distribution LO!");
            throw new NotSupportedException("Method not implemented on distribution LO!");
        }

        public uint GetLOMinimumFrequencyMHz(LoOscillator oscillator)
        {
            Log(LogStatus.Exception, "Method not implemented on distribution LO!");
            throw new NotSupportedException("Method not implemented on distribution LO!");
        }

        /// <summary>
        /// Throws NotImplementedException, unlike the other members here, which throw
        /// NotSupportedException. A handler that catches only NotSupportedException will not catch
        /// this one.
        /// </summary>
        public void GetFrequencyPlanInformation(uint requiredRfMHz, out IFrequencyPlan plan)
        {
            Log(LogStatus.Exception, "Method not implemented on distribution LO!");
            throw new NotImplementedException("Method not implemented on distribution LO!");
        }

        #endregion

        #endregion
    }
}
