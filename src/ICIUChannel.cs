using Keysight.InstrumentServices.Common.Domain;
using System;

namespace Keysight.UXM.Platform.CIU
{    
    /// <summary>
    /// Type of interface
    /// </summary>
    public enum ChannelInterfaceType
    {
        /// <summary>
        /// Invalid is 0, so an uninitialised type reads as Invalid.
        /// </summary>
        Invalid = 0,
        RemoteRadioHead,    // proprietary CPRI or AISG
        DutIf,              // IF in/out
    }

    /// <summary>
    /// Channel interface
    /// </summary>
    public interface ICIUChannel : IDisposable
    {
        /// <summary>
        /// Type of interface
        /// </summary>
        ChannelInterfaceType Type { get; }
        /// <summary>
        /// Channel identifier
        /// </summary>
        Channel Id { get; }

        /// <summary>
        /// Apply power
        /// </summary>
        void PowerUp();
        /// <summary>
        /// Remove power
        /// </summary>
        void PowerDown();
        /// <summary>
        /// Power currently applied
        /// </summary>
        bool PowerApplied { get; }

        /// <summary>
        /// Enable or disable RF paths
        /// </summary>
        /// <param name="enable"></param>
        void ConfigureRFPaths(bool enable);
        /// <summary>
        /// RF paths currently enabled
        /// </summary>
        bool RFPathsEnabled { get; }

        /// <summary>
        /// Owning channel card
        /// </summary>
        ICIUChannelCard ParentChannelCard { get; }
    }
}
