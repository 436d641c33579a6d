// Stands in for the unit's telnet shell (port 23): login and the few commands the driver runs.
namespace CIUStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    public partial class Unit
    {
        /// <summary>
        /// Host name the shell shows in its log-in and command prompts.
        /// </summary>
        public const string HostName = "ciu";

        private int _nextPid = 700;

        /// <summary>
        /// The shell announces that it will echo (IAC WILL ECHO) with its log-in prompt.
        /// </summary>
        public bool OffersEcho { get; set; }

        /// <summary>
        /// `reboot -f` was received (the unit power-cycles).
        /// </summary>
        partial void RebootForced();

        private void ServeTelnet(TcpClient client)
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            int shellPid;
            lock (Sync)
            {
                shellPid = _nextPid++;
            }
            Action<string> write = text =>
            {
                byte[] data = Encoding.GetEncoding("iso-8859-1").GetBytes(text);
                stream.Write(data, 0, data.Length);
            };
            write((OffersEcho ? "\u00FF\u00FB\u0001" : "") + "\r\n" + HostName + " login: ");
            string user = null;
            bool loggedIn = false;
            int job = 0;
            var line = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0 || b == 0x04)
                {
                    return;
                }
                // Only the byte after IAC is consumed, plus one option byte after WILL, WONT, DO
                // or DONT. Unlike RFC 854 telnet, in this stub IAC IAC yields no 0xFF data byte,
                // and subnegotiation bytes after IAC SB are taken into the line as text.
                if (b == 0xFF)
                {
                    // IAC: skip the command and record WILL/WONT/DO/DONT with its option, e.g. "IAC 254 1"
                    int command = stream.ReadByte();
                    if (command >= 251 && command <= 254)
                    {
                        Record(string.Format("IAC {0} {1}", command, stream.ReadByte()));
                    }
                    continue;
                }
                if (b == '\r')
                {
                    continue;
                }
                if (b != '\n')
                {
                    line.Append((char)b);
                    continue;
                }
                string text = line.ToString();
                line.Clear();
                if (user == null)
                {
                    user = text;
                    write(user + "\r\nPassword: ");
                }
                else if (!loggedIn)
                {
                    loggedIn = true;
                    write("\r\n" + Prompt(user));
                }
                else
                {
                    string output;
                    lock (Sync)
                    {
                        Record(text);
                        output = Shell(text.Trim(), shellPid, ref job);
                    }
                    write(text + "\r\n" + output + Prompt(user));
                }
            }
        }

        private static string Prompt(string user)
        {
            return user + "@" + HostName + ":~# ";
        }

        /// <summary>
        /// Output of a shell command line (each line ending in CRLF); job is the process the shell
        /// started in the background (0: none).
        /// </summary>
        private string Shell(string command, int shellPid, ref int job)
        {
            TimeSpan up = DateTime.Now - BootTime;
            switch (command)
            {
                case "":
                    return "";
                case "uptime":
                    string since = (up.Days > 0 ? string.Format("{0} day{1}, ", up.Days, up.Days > 1 ? "s" : "") : "")
                        + (up.Hours > 0 ? string.Format("{0,2}:{1:D2}", up.Hours, up.Minutes) : string.Format("{0} min", up.Minutes));
                    return string.Format(" {0:HH:mm:ss} up {1},  load average: 0.00, 0.00, 0.00\r\n", DateTime.Now, since);
                case "cat /proc/uptime":
                    return string.Format(CultureInfo.InvariantCulture, "{0:F2} {0:F2}\r\n", up.TotalSeconds);
                case "ps":
                    var rows = new List<string> { ProcessRow("PID", "USER", "VSZ", "STAT", "COMMAND"), ProcessRow("1", "root", "1764", "S", "init"),
                        ProcessRow("540", "root", "1768", "S", "/usr/sbin/telnetd") };
                    if (FirmwareRunning)
                    {
                        rows.Add(ProcessRow(FirmwarePid.ToString(), "root", "40m", "S", "/mnt/System.elf"));
                    }
                    rows.Add(ProcessRow(shellPid.ToString(), "root", "1772", "S", "-sh"));
                    return string.Concat(rows.Select(r => r + "\r\n"));
                case "/mnt/System.elf > /dev/null &":
                    FirmwareRunning = true;
                    FirmwarePid = job = _nextPid++;
                    return string.Format("[1] {0}\r\n", job);
                case "jobs":
                    return FirmwareRunning && FirmwarePid == job ? "[1]+  Running                    /mnt/System.elf > /dev/null\r\n" : "";
                case "netstat -a":
                    return Netstat();
                case "reboot -f":
                    RebootForced();
                    return "";
                default:
                    return string.Format("-sh: {0}: not found\r\n", command.Split(' ')[0]);
            }
        }

        /// <summary>
        /// A `ps` line in BusyBox layout.
        /// </summary>
        private static string ProcessRow(string pid, string user, string vsz, string stat, string command)
        {
            return string.Format("{0,5} {1,-8} {2,5} {3,-4} {4}", pid, user, vsz, stat, command);
        }

        /// <summary>
        /// `netstat -a` (BusyBox layout) from the listening sockets and open connections.
        /// </summary>
        private string Netstat()
        {
            const string format = "{0,-5} {1,6} {2,6} {3,-23} {4,-23} {5}\r\n";
            var output = new StringBuilder("Active Internet connections (servers and established)\r\n");
            output.AppendFormat(format, "Proto", "Recv-Q", "Send-Q", "Local Address", "Foreign Address", "State");
            lock (_listeners)
            {
                foreach (TcpListener listener in _listeners)
                {
                    output.AppendFormat(format, "tcp", 0, 0, listener.LocalEndpoint, "0.0.0.0:*", "LISTEN");
                }
            }
            lock (_connections)
            {
                foreach (TcpClient connection in _connections)
                {
                    try
                    {
                        EndPoint local = connection.Client.LocalEndPoint, remote = connection.Client.RemoteEndPoint;
                        output.AppendFormat(format, "tcp", 0, 0, local, remote, "ESTABLISHED");
                    }
                    catch (Exception)
                    {
                        // closed meanwhile
                    }
                }
            }
            return output.ToString();
        }
    }
}
