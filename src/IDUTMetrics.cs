/*
 * Counters of device power-ups, path enables and amplifier under-voltage issues, each paired with
 * a success or recovery count.
 */
namespace Keysight.UXM.Platform.CIU
{
    #region Interfaces
    public interface IDUTMetrics
    {
        uint PowerUps { get; }
        uint SuccessfulPowerUps { get; }

        uint PathEnables { get; }
        uint SuccessfulPathEnables { get; }

        uint AMP3UnderVoltageIssues { get; }
        uint AMP3UnderVoltageIssuesRecoveredAfterRetries { get; }

    }
    #endregion
}
