namespace Keysight.UXM.Platform.CIU
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// A class for manipulating a Linux terminal connected by Telnet.
    /// </summary>
    internal sealed class LinuxTerminal : LogGeneration, IDisposable
    {
        /// <summary>
        /// Gets Status for these processes.
        /// </summary>
        public struct ProcessInfo
        {
            /// <summary>
            /// The process identifier.
            /// </summary>
            public ushort PID;

            /// <summary>
            /// The command.
            /// </summary>
            public string COMMAND;

            /// <summary>
            /// The user associated with the allocated resources.
            /// </summary>
            public string USER;

            /// <summary>
            /// The virtual memory allocated to the process.
            /// </summary>
            public uint VSZ;

            /// <summary>
            /// The status of the running process.
            /// </summary>
            /// <seealso>
            ///     <cref>http://linux.die.net/man/1/ps</cref>
            /// </seealso>
            public string STAT;
        }

        /// <summary>
        /// Gets Status for these networking channels.
        /// </summary>
        public struct NetworkInfo
        {
            /// <summary>
            /// The protocol.
            /// </summary>
            public string Protocol;

            /// <summary>
            /// The receive queue.
            /// </summary>
            public int RxQueue;

            /// <summary>
            /// The transmit queue
            /// </summary>
            public int TxQueue;

            /// <summary>
            /// Local end of the socket.
            /// </summary>
            public string LocalAddress;

            /// <summary>
            /// Remote end of the socket.
            /// </summary>
            public string ForeignAddress;

            /// <summary>
            /// The channel status.
            /// </summary>
            public string State;
        }

        /// <summary>
        /// Null whenever no session is open; Connected tests only this field, so every path that
        /// ends a session must set it back to null.
        /// </summary>
        private BasicTelnet _telnetSession;

        /// <summary>
        /// Initializes a new instance of the <see cref="LinuxTerminal"/> class.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="user">Optional user name.</param>
        /// <param name="password">Optional password.</param>
        public LinuxTerminal(IPAddress address, string user = null, string password = null)
        {
            // The 15 second timeout applies to each wait for terminal output, not to a whole
            // command or the whole log-in.
            Address = address;
            UserName = user;
            Password = password;
            Timeout = TimeSpan.FromSeconds(15);
            TerminalEcho = true;
        }

        /// <summary>
        /// Gets or sets the address of the unit we are communicating with/.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public IPAddress Address { get; private set; }

        /// <summary>
        /// Gets the name of the established session.
        /// </summary>
        /// <value>
        /// The domain.
        /// </value>
        public string Domain { get; private set; }

        /// <summary>
        /// Gets the current terminal prompt.
        /// </summary>
        /// <value>
        /// The prompt.
        /// </value>
        private string Prompt { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        /// <value>
        /// The user name.
        /// </value>
        public string UserName { get; private set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password { get; private set; }

        /// <summary>
        /// Gets or sets the timeout value.
        /// </summary>
        /// <value>
        /// The timeout.
        /// </value>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether we expect the terminal to echo.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [terminal echo]; otherwise, <c>false</c>.
        /// </value>
        public bool TerminalEcho { get; set; }

        /// <summary>
        /// Waits for the terminal to confirm our command has been received.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="postfix">Output if we were expecting anything following the expected command.</param>
        /// <param name="duration">The wait time.</param>
        private void WaitForEchoResponse(string command, out string postfix, TimeSpan duration)
        {
            string payload;
            string match;

            if (TerminalEcho)
            {
                //// We expect the terminal to echo our command after
                //// a CRLF.
                match = string.Format("{3}{4}{0}{1}{2}", Prompt, command, _telnetSession.Terminator, command, _telnetSession.Terminator);
            }
            else
            {
                //// Some terminals (ST6104 as an example) will echo our
                //// command back but will not add a CRLF before or
                //// will there be anything following the CRLF.
                match = string.Format("{0}{1}{2}", Prompt, command, _telnetSession.Terminator);
            }

            // The postfix is whatever the terminal sent after the match, which callers can feed
            // into their next wait.
            _telnetSession.WaitForTerminalResponse(match, out payload, out postfix, duration);
        }

        /// <summary>
        /// Connects and performs any necessary log in etc.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Missing credentials!</exception>
        /// <exception cref="System.InvalidProgramException">
        /// Existing connection!
        /// or
        /// Expected log-in prompt!
        /// </exception>
        public void Connect()
        {
            // Calling Connect on a live session throws instead of quietly opening a second one.
            if (!Connected)
            {
                try
                {
                    _telnetSession = new BasicTelnet();
                    _telnetSession.LogEvent += _telnetSession_LogEvent;
                    Log(LogStatus.Info, "Attempting to create Telnet connection to {0}", Address);
                    // Port 23 is the standard Telnet port.
                    _telnetSession.Open(Address, 23);
                    Log(LogStatus.Info, "Created Telnet connection to {0}", Address);
                    string preamble, payload;

                    // The preamble gathered here is the text that should contain the log-in
                    // prompt.
                    _telnetSession.WaitForTerminalReady(out preamble, Timeout);


                    // If the unit offers to echo, refuse it both ways, so that each sent command
                    // comes back once as terminal echo and not doubled.
                    if (_telnetSession.Options.Count(BasicTelnet.DoesEcho) > 0)
                    {
                        /// DONT 0x01 (echo)
                        _telnetSession.SendCommand(new byte[] 
                        { 
                            (byte)BasicTelnet.Commands.DONT, 
                            (byte)BasicTelnet.TelnetOptions.Echo 
                        });

                        /// WONT 0x01 (do not echo)
                        _telnetSession.SendCommand(new byte[] 
                        { 
                            (byte)BasicTelnet.Commands.WONT, 
                            (byte)BasicTelnet.TelnetOptions.Echo 
                        });
                    }

                    // Expects a single line of the form "<domain> login:", for example "debian
                    // login: ", and the domain is captured from it.
                    var loginPromptMatch = Regex.Match(preamble, @"^(?<domain>[\S]+)([\s]+)(login:)([\s]*)$");

                    if (!loginPromptMatch.Success)
                    {
                        Log(LogStatus.Info, "No expected login prompt {0} - waiting", Address);

                        // Text seen so far is passed in so that a prompt arriving in pieces can
                        // still be matched; the rest after the match becomes the new preamble.
                        preamble = _telnetSession.WaitForTerminalResponse("login:", out payload, out preamble, Timeout, preamble);

                        loginPromptMatch = Regex.Match(preamble, @"^(?<domain>[\S]+)([\s]+)(login:)([\s]*)$");
                    }

                    if (loginPromptMatch.Success)
                    {
                        Log(LogStatus.Info, "Authenticating {0}", Address);

                        if (UserName != null && Password != null)
                        {
                            //// Determine the new domain and get ready to change prompt
                            Domain = loginPromptMatch.Groups["domain"].Value;
                            // The prompt has to match the shell exactly, for example
                            // "root@debian:~# ", because every later command waits for it to know
                            // the output is finished.
                            Prompt = string.Format("{0}@{1}:~# ", UserName, Domain);

                            //// Send the user name
                            _telnetSession.Send(UserName);

                            /// We expect the terminal to echo the user name back once we
                            /// have CR/LF.
                            string match = string.Format("{0}{1}", UserName, _telnetSession.Terminator);
                            // The text that follows the echoed name may already hold the password
                            // prompt.
                            _telnetSession.WaitForTerminalResponse(match, out payload, out preamble, Timeout);

                            //// The Linux terminal on a target may already be configured to echo.
                            if (!preamble.Contains("Password:"))
                            {
                                //// We need to wait for the password prompt when the terminal
                                //// has been configured to echo our name.
                                _telnetSession.WaitForTerminalResponse("Password:", out payload, out preamble, Timeout);
                            }

                            //// Send the password - we expect the terminal not to echo the password back.
                            _telnetSession.Send(Password);
                            // The password is not echoed, so there is no echo to wait for; wait
                            // only until the terminal is ready again.
                            _telnetSession.WaitForTerminalReady(out preamble, Timeout);

                            Log(LogStatus.Info, "Authenticated {0}", Address);

                            //// Wait for the new bash prompt
                            _telnetSession.WaitForTerminalResponse(Prompt, out payload, out preamble, Timeout, preamble);
                        }
                        else
                        {
                            Log(LogStatus.Error, "{0}: Credentials missing", Address);
                            throw new InvalidOperationException("Missing credentials!");
                        }
                    }
                    else
                    {
                        Log(LogStatus.Error, "{0}: expected to supply credentials ([{1}])!", Address, preamble);
                        throw new InvalidProgramException("Expected log-in prompt!");
                    }
                }
                catch (Exception)
                {
                    // On any failure the half-open session is closed and the field is reset, so
                    // Connected reports false and Connect can be tried again.
                    _telnetSession.Close();
                    _telnetSession.LogEvent -= _telnetSession_LogEvent;
                    _telnetSession = null;
                    throw;
                }
            }
            else
            {
                // Connecting while already connected counts as a caller error.
                throw new InvalidProgramException("Existing connection!");
            }
        }

        /// <summary>
        /// Handles the LogEvent event of the _telnetSession control.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="info">The information.</param>
        private void _telnetSession_LogEvent(LogStatus status, string info)
        {
            Log(status, info);
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LinuxTerminal" /> is connected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        public bool Connected
        {
            get
            {
                return _telnetSession != null;
            }
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            if (Connected)
            {
                // Domain is cleared, but Prompt keeps its old value until the next Connect sets it
                // again.
                Domain = null;

                // Unhook the log event before closing, so that closing the session logs nothing
                // through this instance.
                _telnetSession.LogEvent -= _telnetSession_LogEvent;
                _telnetSession.Close();
                _telnetSession = null;
            }
        }

        /// <summary>
        /// Gets the uptime.
        /// </summary>
        /// <param name="up">Length of time since the terminal was re-booted.</param>
        /// <exception cref="System.ArgumentException">Unexpected response from uptime query!</exception>
        public void Uptime(out TimeSpan up)
        {
            // TimeSpan.MaxValue means no uptime was read.
            up = TimeSpan.MaxValue;

            if (Connected)
            {
                string payload;

                RunLinuxCommand("cat /proc/uptime", out payload);

                /// response looks something like
                /// root@debian:~# cat /proc/uptime
                /// 92340.57 90311.42
                payload = payload.Trim();

                // The first token is the number of seconds since boot.
                if (payload.IndexOf(' ') != -1)
                {
                    payload = payload.Substring(0, payload.IndexOf(' '));

                    up = TimeSpan.FromSeconds(double.Parse(payload, System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    Log(LogStatus.Error, "{0}: Unexpected response to up-time query ({1})", Address, payload);
                    throw new ArgumentException("Unexpected response from uptime query!");
                }
            }
            else
            {
                throw new InvalidProgramException("Expected session to be established!");
            }
        }

        /// <summary>
        /// Queries the process identifier for the given process
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <param name="id">The process id.</param>
        /// <returns>true if the query is successful, otherwise false.</returns>
        public bool QueryProcessID(string processName, out ushort id)
        {
            bool ret = false;

            if (Connected)
            {
                // ushort.MaxValue means the process was not found; the method still returns true
                // as long as the process list could be read.
                id = ushort.MaxValue;

                LinuxTerminal.ProcessInfo[] processes;

                this.QueryProcesses(out processes);

                if (processes != null)
                {
                    // The name must match the whole ps COMMAND column, ignoring case, not just
                    // part of it.
                    if (Array.Exists(processes, x => x.COMMAND.Equals(processName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        LinuxTerminal.ProcessInfo p = Array.Find(processes, x => x.COMMAND.Equals(processName, StringComparison.InvariantCultureIgnoreCase));

                        id = p.PID;
                    }

                    ret = true;
                }
            }
            else
            {
                throw new InvalidProgramException("Expected session to be established!");
            }

            return ret;
        }

        /// <summary>
        /// Kills the process identifier.
        /// </summary>
        /// <param name="id">The process id.</param>
        public void KillProcessID(ushort id)
        {
            if (Connected)
            {
                string payload;

                // Sends kill with its default signal and ignores the output, so a PID that does
                // not exist produces no error here.
                RunLinuxCommand(string.Format("kill {0}", id), out payload);
            }
            else
            {
                throw new InvalidProgramException("Expected session to be established!");
            }
        }

        /// <summary>
        /// Starts a server application redirecting output to null.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <param name="pid">The process identifier.</param>
        public void StartProcess(string process, out ushort pid)
        {
            pid = ushort.MaxValue;

            if (Connected)
            {
                string payload;

                // Output goes to /dev/null and the job runs in the background, so the shell prompt
                // comes back and RunLinuxCommand can finish.
                RunLinuxCommand(string.Format("{0} > /dev/null &", process), out payload);

                // The shell reports a background job as "[job] pid", for example "[1] 1234", and
                // the second number is taken as the PID.
                var regEx = new Regex(@"\[(?<count>\d{1,5})\]\s(?<pid>\d{1,5})");

                var match = regEx.Match(payload);

                if (match.Success)
                {
                    // If the PID is above 65535, ushort.Parse throws.
                    pid = ushort.Parse(match.Groups["pid"].Value);

                    //// List the jobs to show the process is still running.
                    RunLinuxCommand("jobs", out payload);
                }
            }
            else
            {
                throw new InvalidProgramException("Expected session to be established!");
            }
        }

        /// <summary>
        /// Sends the given command expecting a response or a timeout.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="response">The response.</param>
        private void RunLinuxCommand(string command, out string response)
        {
            response = null;

            // Flush drops any output left over from earlier, so it is not mistaken for this
            // command's response.
            _telnetSession.Flush();
            _telnetSession.Send(command);

            string preamble;
            string payload;
            // Skip the echoed command line first, so that what the next wait collects is only the
            // command's output.
            _telnetSession.WaitForTerminalResponse(command + _telnetSession.Terminator, out preamble, out payload, Timeout);

            // The output is everything up to the next prompt; what was left after the echo is
            // passed in as text already received.
            _telnetSession.WaitForTerminalResponse(Prompt, out preamble, out payload, Timeout, payload);

            if (preamble != null)
            {
                response = preamble;
            }
        }

        /// <summary>
        /// Extracts the sub string.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="start">The start.</param>
        /// <param name="length">The length.</param>
        /// <returns>The trimmed sub string, or null if out of range.</returns>
        private string ExtractSubString(ref string input, int start, int length = -1)
        {
            string ret = null;

            /// length is defaulted to -1, which is interpreted as
            /// rest of string
            if (-1 == length)
            {
                if (start < input.Length)
                {
                    ret = input.Substring(start).Trim();
                }
            }
            else
            {
                // A fixed-length field must end before the last character of the line, or null is
                // returned and the line is rejected.
                if ((start < input.Length) && ((start + length) < input.Length))
                {
                    ret = input.Substring(start, length).Trim();
                }
            }

            return ret;
        }

        /// <summary>
        /// Parses the CLI output of a machine command
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="responseData">The response data.</param>
        /// <param name="headerRow">The header row.</param>
        private void CLIMachineParser(
            string response, 
            out string[] columns, 
            out List<string[]> responseData,
            int headerRow = 0,
            bool leadingWhitesapce = true)
        {
            // Empty lines are removed, so headerRow counts only lines that have text.
            string[] responseLines = response.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Column names are header words split on spaces, so a name that contains a space must
            // be joined with a hyphen before parsing.
            columns = responseLines[headerRow].Split(new char[] { ' ', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            var columnOffsets = new Dictionary<string, KeyValuePair<int, int>>();

            int firstIndex = 0;

            responseData = new List<string[]>();

            for (int cn = 0; cn < columns.Length; cn++)
            {
                if (leadingWhitesapce)
                {
                    // The last column always reaches to the end of the line, because command text
                    // can be any length.
                    if (cn == (columns.Length - 1))
                    {
                        columnOffsets.Add(columns[cn], new KeyValuePair<int, int>(firstIndex, -1));
                    }
                    else
                    {
                        // Each column ends where its header word ends, which suits right-aligned
                        // fields. Example: header "  PID USER" gives PID the range 0 to 5, and
                        // USER starts at 6.
                        int lastIndex = responseLines[headerRow].IndexOf(columns[cn]) + columns[cn].Length;

                        columnOffsets.Add(columns[cn], new KeyValuePair<int, int>(firstIndex, lastIndex));

                        // The next column starts one character after the previous header word
                        // ends.
                        firstIndex = lastIndex + 1;
                    }
                }
                else
                {
                    /// This handles the case where the header entry overlaps with
                    /// a subsequent column
                    firstIndex = responseLines[headerRow].IndexOf(columns[cn]);

                    int lastIndex = responseLines[headerRow].IndexOf(columns[cn]) + columns[cn].Length;

                    // Left-aligned columns reach past their header, across the padding, up to
                    // where the next header starts.
                    for (; lastIndex < responseLines[headerRow].Length; lastIndex++)
                    {
                        if (!char.IsWhiteSpace(responseLines[headerRow][lastIndex]))
                        {
                            break;
                        }
                    }

                    columnOffsets.Add(columns[cn], new KeyValuePair<int, int>(firstIndex, lastIndex));
                }
            }

            for (int rn = (headerRow + 1); rn < responseLines.Length; rn++)
            {
                try
                {
                    var lineData = new string[columns.Length];

                    bool validData = true;

                    // Columns are taken in header order; this relies on the dictionary's order
                    // matching the order the keys were added.
                    for (int cn = 0; (cn < columnOffsets.Count) && validData; cn++)
                    {
                        if (cn == (columnOffsets.Count - 1))
                        {
                            lineData[cn] = this.ExtractSubString(ref responseLines[rn], columnOffsets[columns[cn]].Key, -1);
                        }
                        else
                        {
                            // A line too short for the column gives null, and the line is then
                            // rejected and logged below.
                            lineData[cn] = this.ExtractSubString(ref responseLines[rn], columnOffsets[columns[cn]].Key, columnOffsets[columns[cn]].Value - columnOffsets[columns[cn]].Key);
                        }

                        if (lineData[cn] == null)
                        {
                            validData = false;
                        }
                        else
                        {
                            /// Clean up and ready for convert
                            lineData[cn] = lineData[cn].Trim();
                        }
                    }

                    if (validData)
                    {
                        responseData.Add(lineData);
                    }
                    else
                    {
                        Log(LogStatus.Error, "{0}: Exception parsing CLI data line {1} ({2})", Address, rn + 1, responseLines[rn]);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Gets the network information.
        /// </summary>
        /// <param name="networkInfo">The network information.</param>
        /// <exception cref="System.InvalidProgramException">
        /// Expected session to be established!
        /// </exception>
        public void QueryNetworkInfo(out NetworkInfo[] networkInfo)
        {
            var retNetworkInfo = new List<NetworkInfo>();

            if (Connected)
            {
                string cliResponse;

                RunLinuxCommand("netstat -a", out cliResponse);

                // Joining the two-word headers into one token keeps the column split lined up with
                // the header words.
                cliResponse = cliResponse.Replace("Local Address", "Local-Address");
                cliResponse = cliResponse.Replace("Foreign Address", "Foreign-Address");

                string[] headers;
                List<string[]> responseDatas;

                // Row 0 of netstat output is a title line, so the column headers are on row 1.
                CLIMachineParser(cliResponse, out headers, out responseDatas, 1, false);

                foreach (var line in responseDatas)
                {
                    try
                    {
                        NetworkInfo info;

                        info = new NetworkInfo();

                        // A header that is missing gives index -1, which throws and is logged by
                        // the catch below as a bad line.
                        info.Protocol = line[Array.IndexOf(headers, "Proto")];
                        string recvq = line[Array.IndexOf(headers, "Recv-Q")];
                        string sendq = line[Array.IndexOf(headers, "Send-Q")];
                        info.LocalAddress = line[Array.IndexOf(headers, "Local-Address")];
                        info.ForeignAddress = line[Array.IndexOf(headers, "Foreign-Address")];
                        info.State = line[Array.IndexOf(headers, "State")];

                        if ((info.Protocol != null) &&
                            (recvq != null) &&
                            (sendq != null) &&
                            (info.LocalAddress != null) &&
                            (info.ForeignAddress != null) &&
                            (info.State != null))
                        {
                            info.RxQueue = int.Parse(recvq);
                            info.TxQueue = int.Parse(sendq);

                            retNetworkInfo.Add(info);
                        }
                        else
                        {
                            Log(LogStatus.Error, "{0}: Bad response to network query ({1}) - column data missing", Address, string.Join(",", line));
                        }
                    }
                    catch
                    {
                        /// Not our process or missing data
                        Log(LogStatus.Error, "{0}: Bad response to network query ({1})", Address, string.Join(",", line));
                    }
                }

                networkInfo = retNetworkInfo.ToArray();
            }
            else
            {
                throw new InvalidProgramException("Expected session to be established!");
            }
        }

        /// <summary>
        /// Exercutes the command <c>ps</c> on the unit for the remote access session to obtain the list of processes running.
        /// </summary>
        /// <param name="processes">The list of processes.</param>
        /// <exception cref="System.InvalidProgramException">Expected session to be established!</exception>
        public void QueryProcesses(out ProcessInfo[] processes)
        {
            var retProcesses = new List<ProcessInfo>();

            if (Connected)
            {
                string cliResponse;

                // Assumes the BusyBox-style ps layout with the five columns PID, USER, VSZ, STAT
                // and COMMAND.
                RunLinuxCommand("ps", out cliResponse);

                string[] headers;
                List<string[]> responseDatas;

                CLIMachineParser(cliResponse, out headers, out responseDatas, 0, true);

                foreach (var line in responseDatas)
                {
                    try
                    {
                        // Only rows that split into exactly five fields are used.
                        if (line.Length == 5)
                        {
                            ProcessInfo info;

                            info = new ProcessInfo();

                            info.COMMAND = line[Array.IndexOf(headers, "COMMAND")];
                            string pid = line[Array.IndexOf(headers, "PID")];
                            info.USER = line[Array.IndexOf(headers, "USER")];
                            info.STAT = line[Array.IndexOf(headers, "STAT")];
                            string vsz = line[Array.IndexOf(headers, "VSZ")];

                            if ((info.COMMAND != null) && (pid != null) && (info.USER != null) && (info.STAT != null) && (vsz != null))
                            {
                                //// Linux shells also have have PIDs in the process list but since... not actually a process
                                //// they dont have a number but a job number in ps
                                if (!pid.StartsWith("["))
                                {
                                    info.PID = ushort.Parse(pid);

                                    // A VSZ with a suffix is turned into kilobytes, for example
                                    // "2m" becomes 2048 and "1g" becomes 1048576.
                                    if (vsz.EndsWith("m") || vsz.EndsWith("g"))
                                    {
                                        info.VSZ = uint.Parse((vsz.Substring(0, vsz.Length - 1)));

                                        if (vsz.EndsWith("m"))
                                        {
                                            info.VSZ *= 1024;
                                        }
                                        else if (vsz.EndsWith("g"))
                                        {
                                            // A large enough value overflows uint without any
                                            // error, because this code is not in a checked
                                            // context.
                                            info.VSZ *= 1024 * 1024;
                                        }
                                    }
                                    else
                                    {
                                        info.VSZ = uint.Parse(vsz);
                                    }

                                    retProcesses.Add(info);
                                }
                                else
                                {
                                    Log(LogStatus.Info, "{0}: Ignoring job response to processes query ({1})", Address, string.Join(",", line));
                                }
                            }
                            else
                            {
                                Log(LogStatus.Error, "{0}: Bad response to processes query ({1}) - missing expected data", Address, string.Join(",", line));
                            }
                        }
                        else
                        {
                            Log(LogStatus.Error, "{0}: Bad response to processes query ({1}) - missing expected data", Address, string.Join(",", line));
                        }
                    }
                    catch
                    {
                        /// Not our process or missing data
                        Log(LogStatus.Error, "{0}: Bad response to processes query ({1})", Address, string.Join(",", line));
                    }
                }

                processes = retProcesses.ToArray();
            }
            else
            {
                throw new InvalidProgramException("Expected session to be established!");
            }
        }

        /// <summary>
        /// Reboots unit via telnet command.
        /// </summary>
        /// <param name="numRetries">Number of retries.</param>
        /// <exception cref="System.InvalidProgramException">Expected to have connection!</exception>
        /// <exception cref="System.InvalidOperationException">Failed to detect unit in reboot.</exception>
        public void Reboot(int numRetries = 3)
        {
            bool success = false;

            if (Connected)
            {
                // Each try sends reboot again, but only while the unit keeps answering pings.
                for (int i = 0; (i < numRetries) && !success; i++)
                {
                    if (i == 0)
                    {
                        Log(LogStatus.Info, "Attempting to reboot unit {0}", Address);
                    }
                    else
                    {
                        Log(LogStatus.Info, "Attempting to reboot unit {0} (attempt {1})", Address, i + 1);
                    }

                    _telnetSession.Send("reboot -f");

                    string preamble;
                    string payload;
                    // Waits only for the echo, since a forced reboot may never show a prompt
                    // again.
                    _telnetSession.WaitForTerminalResponse("reboot -f\r\n", out preamble, out payload, Timeout);

                    Log(LogStatus.Info, "Reboot sent, wait for command to be actuated {0}", Address);

                    Ping ping = new Ping();
                    PingOptions options = new PingOptions();

                    options.DontFragment = true;
                    string data = "abcd1234efgh5678";
                    byte[] buffer = Encoding.ASCII.GetBytes(data);

                    PingReply reply;

                    DateTime start = DateTime.Now;

                    TimeSpan waitForThePost = TimeSpan.FromSeconds(5);

                    // Pings every 0.5 s for at most 5 s; the loop ends early as soon as a ping
                    // fails, which is taken to mean the unit went down.
                    do
                    {
                        // The second argument is the ping timeout in milliseconds.
                        reply = ping.Send(Address, 128, buffer, options);

                        if (reply.Status == IPStatus.Success)
                        {
                            Log(LogStatus.Info, "Detected {1} after {0}", DateTime.Now - start, Address);
                            Thread.Sleep(500);
                        }
                    }
                    while ((reply.Status == IPStatus.Success) && ((DateTime.Now - start) < waitForThePost));

                    ping.Dispose();

                    if (reply.Status != IPStatus.Success)
                    {
                        /// The unit no longer answers, so it appears to be
                        /// going down for the reboot.
                        success = true;
                        Log(LogStatus.Info, "Detected {1} reboot after {0}", DateTime.Now - start, Address);
                    }
                    else
                    {
                        Log(LogStatus.Warning, "Failed to confirm {1} reboot after {0}", DateTime.Now - start, Address);
                    }
                }

                if (!success)
                {
                    Log(LogStatus.Error, "Failed to confirm reboot {0}", Address);
                    throw new InvalidOperationException("Failed to detect unit in reboot.");
                }

                // The Telnet session dies when the unit reboots, so it is dropped locally only
                // after the reboot has been confirmed.
                Disconnect();
            }
            else
            {
                throw new InvalidProgramException("Expected to have connection!");
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose does not unhook the log event, unlike Disconnect.
            if (_telnetSession != null)
            {
                _telnetSession.Dispose();
                _telnetSession = null;
            }
        }
    }
}
