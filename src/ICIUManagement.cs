using Keysight.InstrumentServices.Common.Domain;
using System;
using System.Net;

namespace Keysight.UXM.Platform.CIU
{    
    /// <summary>
    /// NumTriggers is a count, not a trigger, and is 4; use it for array sizes only.
    /// </summary>
    public enum BncTrigger
    {
        Trigger1 = 0,
        Trigger2,
        Trigger3,
        Trigger4,
        NumTriggers
    }
    
    public enum HdmiTrigger
    {        
        Trigger1 = 0,
        Trigger2,
        Trigger3,
        Trigger4,
        Trigger5,
        Trigger6,        
        Trigger7,        
        Trigger8,
        /// <summary>
        /// NumTriggers equals 8.
        /// </summary>
        NumTriggers
    }
    
    public enum HdmiTriggerPort
    {        
        Port1 = 0,
        Port2,        
        /// <summary>
        /// NumHdmiPorts equals 2.
        /// </summary>
        NumHdmiPorts         
    }

    #region Interface
    public interface ICIUManagement : ICIUManagementEvents, IDisposable
    {
        /// <summary>
        /// IP address
        /// </summary>
        IPAddress Address { get; }
        /// <summary>
        /// Serial number
        /// </summary>
        string Serial { get; }
        /// <summary>
        /// Firmware version
        /// </summary>
        string FWRevision { get; }

        /// <summary>
        /// Enumerate the channel cards connected and manage the configured state reset.
        /// </summary>
        void EnumerateHardware();
        /// <summary>
        /// Inhibit the power supplies
        /// </summary>
        /// <param name="inhibit">inhibit state</param>
        /// <param name="timeoutMilliseconds">>inhibit timeout after which the unit is to be rebooted</param>
        void InhibitSupply(bool inhibit, uint timeoutMilliseconds = 0xffffffff);

        /// <summary>
        /// Enable/Disable BNC  front headers
        /// </summary>
        /// <param name="enable">If true, simulatenously updates all trigger lines and waits settling time before operation continues.
        /// If false, simulatenously disables all GPIO lines.</param>
        void EnableBncTriggers(bool enable);
        /// <summary>
        /// Define the line level to use for matrix triggering
        /// </summary>
        /// <param name="bncPort">connector</param>
        /// <param name="direction">input/output</param>
        void ConfigureBncTrigger(BncTrigger bncPort, TriggerDirection direction);
        /// <summary>
        /// Set trigger line level.
        /// </summary>
        /// <param name="bncPort"></param>
        /// <param name="state">trigger has gone high</param>
        void SetBncTrigger(BncTrigger bncPort, bool state);
        /// <summary>
        /// Query trigger line.
        /// </summary>
        /// <param name="bncPort"></param>
        /// <returns>true if high</returns>
        bool QueryBncTrigger(BncTrigger bncPort);

        void EnableHdmiTriggers(HdmiTriggerPort port, bool enable);
        /// <summary>
        /// Define the line level to use for matrix triggering
        /// </summary>
        /// <param name="port">connector</param>
        /// <param name="line">trig used</param>
        /// <param name="direction">input/output</param>
        void ConfigureHdmiTrigger(HdmiTriggerPort port, HdmiTrigger line, TriggerDirection direction);
        /// <summary>
        /// Set trigger line level dd method is line in output mode
        /// </summary>
        /// <param name="port">connector</param>
        /// <param name="line">trigger line</param>
        /// <param name="state">trigger state</param>
        void SetHdmiTrigger(HdmiTriggerPort port, HdmiTrigger line, bool state);
        /// <summary>
        /// Query trigger line.
        /// </summary>
        /// <param name="port">connector</param>
        /// <param name="line">trigger line</param>
        /// <param name="state"></param>
        void QueryHdmiTrigger(HdmiTriggerPort port, HdmiTrigger line, out bool state);

        /// <summary>
        /// Enumerated Channel card population.
        /// Indexing expressed for M8190x instrument count.
        /// <para>Number of entries will correlate to hardware installed</para>
        /// </summary>
        ICIUChannelCard[] ChannelCards { get; }

        /// <summary>
        /// Enumerated LO card population.
        /// <para>Number of entries will correlate to hardware installed</para>
        /// </summary>
        ICIULoCard[] LoCards { get; }

        /// <summary>
        /// The layout of info and data depends on the implementation.
        /// </summary>
        void Diagnostics(byte[] info, out object data);
        /// <summary>
        /// Stimulate unit reboot
        /// </summary>
        /// <param name="powerCycle">Allow power supply to cycle power</param>
        /// <param name="durationMilliseconds">power cycle duration</param>
        void ForceUnitReboot(bool powerCycle, ushort durationMilliseconds = 65535);
        /// <summary>
        /// Unit uptime
        /// </summary>
        /// <param name="uptime">duration</param>
        void GetUpTime(out TimeSpan uptime);
        /// <summary>
        /// Inject logged event
        /// </summary>
        /// <param name="state">status</param>
        /// <param name="info">event text</param>
        /// <param name="args">string formatting</param>
        void ExternalLogEntry(LogStatus state, string info, params object[] args);

        void AddUserDefinedLO(ICIULoCard card);
        bool HasCurrentFanAlert { get; }
        bool HasCurrentTemperatureAlert {  get; }

        /// <summary>
        /// Polling intervals in milliseconds for the channel card and DDS LO status checks.
        /// </summary>
        uint ChannelCardPollFrequencyMilliseconds { get; set; }
        uint DDSLOPollFrequencyMilliseconds { get; set; }
    }
    #endregion

    #region Events
    public interface ICIUManagementEvents
    {
        event EventHandler TemperatureAlert;
        event EventHandler FanAlert;
        event EventHandler PSUIssue;
    }
    #endregion
}
