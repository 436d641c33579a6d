/*
 * Base for one channel of a channel card. It tracks power and RF path state and leaves the
 * hardware work to the Actually* and Enable/DisableRFPaths hooks of subclasses. PowerUp asks the
 * parent card to confirm compatible power and a configured LO before calling its hook, and
 * PowerDown disables any enabled RF paths before removing power. Each state flag is set only after
 * its hook returns, so an exception in a hook leaves the flag unchanged. Repeated requests for the
 * current state only log a warning.
 */
using System;

using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.UXM.Platform.CIU
{
    internal abstract class CIUChannel : LoggerClient, ICIUChannel
    {
        public ChannelInterfaceType Type { get; private set; }
        public Channel Id { get; private set; }

        public ICIUChannelCard ParentChannelCard
        {
            get { return this.Parent; }
        }
        protected CIUChannelCard Parent { get; set; }
        protected CIUVisaClient Visa { get; set; }

        /// <summary>
        /// The logger name combines the parent card's address and board id with the channel type
        /// and id.
        /// </summary>
        protected CIUChannel(CIUChannelCard parent, ChannelInterfaceType type, Channel id, Logger logInstance, CIUVisaClient visa) : 
            base(logInstance, String.Format("{0} Channel Card {1}, {2} Channel {3}", parent.Parent.Address, parent.BoardId, type, id))
        {
            Type = type;
            Id = id;

            Parent = parent;
            Visa = visa;
        }

        /// <summary>
        /// A repeat call on a powered channel only logs a warning and skips every check. Otherwise
        /// the checks run in order: power compatibility with the other channels, then the presence
        /// of an LO, then its configuration, and the first to fail throws.
        /// </summary>
        public void PowerUp()
        {
            Log(LogStatus.ApiEnter, "ICIUChannel.PowerUp()");

            if (this.PowerApplied)
            {
                Log(LogStatus.Warning, "Power up requested, already powered");
            }
            else
            {
                if (Parent.CheckPowerStatusCompatible(this.Type))
                {
                    if (null == (Parent.AssociatedLO))
                    {
                        Log(LogStatus.Exception, "There is no LO associated with this channel");

                        throw new CIUException("There is no LO associated with this channel");
                    }
                    if (!Parent.AssociatedLO.Configured)
                    {
                        Log(LogStatus.Exception, "LO options have not been configured");

                        throw new CIUException("LO options have not been configured");
                    }

                    ActuallyPowerUp();
                    PowerApplied = true;
                }
                else
                {
                    Log(LogStatus.Exception, "Incompatible power options - probably conflicting channel types");
                    throw new CIUException("Incompatible power options - probably conflicting channel types");
                }
            }

            Log(LogStatus.ApiExit, "ICIUChannel.PowerUp()");
        }

        protected abstract void ActuallyPowerUp();

        /// <summary>
        /// Any enabled RF paths are turned off through ConfigureRFPaths, so RFPathsEnabled is
        /// cleared before power is removed. The parent card is notified even when the channel was
        /// already unpowered.
        /// </summary>
        public void PowerDown()
        {
            Log(LogStatus.ApiEnter, "ICIUChannel.PowerDown()");

            if (!PowerApplied)
            {
                Log(LogStatus.Warning, "Power down requested, not powered");
            }
            else
            {
                if (RFPathsEnabled)
                {
                    ConfigureRFPaths(false);
                }

                ActuallyPowerDown();
                PowerApplied = false;
            }

            Parent.CheckAllChannelsPowerDownState(this.Type);

            Log(LogStatus.ApiExit, "ICIUChannel.PowerDown()");
        }

        protected abstract void ActuallyPowerDown();
               
        public Boolean PowerApplied { get; private set; }

        /// <summary>
        /// Throws InvalidOperationException on an unpowered channel, whether enabling or disabling.
        /// </summary>
        public void ConfigureRFPaths(Boolean enable)
        {
            Log(LogStatus.ApiEnter, "ICIUChannel.ConfigureRFPaths({0})", enable);

            if (PowerApplied)
            {
                if (enable)
                {
                    // The parent card's shared configuration runs on every enable request, even
                    // when the paths are already enabled.
                    Parent.CommonChannelChannelsConfigure(this);

                    if (RFPathsEnabled)
                    {
                        Log(LogStatus.Warning, "Attempted enable of already enabled RF paths");
                    }
                    else
                    {
                        EnableRFPaths();
                        RFPathsEnabled = true;
                    }
                }
                else
                {
                    if (RFPathsEnabled)
                    {
                        DisableRFPaths();
                        RFPathsEnabled = false;
                    }
                    else
                    {
                        Log(LogStatus.Warning, "Attempted disable of already disabled RF paths");
                    }
                }
            }
            else
            {
                Log(LogStatus.Exception, "RF paths cannot be configured on a unpowered channel!");
                throw new InvalidOperationException("RF paths cannot be configured on a unpowered channel!");
            }

            Log(LogStatus.ApiExit, "ICIUChannel.ConfigureRFPaths()");
        }

        public Boolean RFPathsEnabled { get; private set; }

        protected abstract void EnableRFPaths();
        protected abstract void DisableRFPaths();

        public abstract void Dispose();
    }
}
