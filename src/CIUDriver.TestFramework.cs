/*
 * A small telnet client over one TCP connection, with error reports sent through the LogEvent of
 * its base class. Open connects and keeps the network stream. Send writes ASCII text with a CRLF
 * added, or raw bytes, and SendCommand puts IAC in front of the bytes. Read never blocks: it takes
 * what is available, removes telnet command sequences and records option negotiations. Receive
 * trims that result to size and decodes it, Flush drains it, and WaitForTerminalResponse polls it
 * until a marker shows up or time runs out. Read, the Send methods and Close throw
 * InvalidOperationException when no connection is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Keysight.UXM.Platform.CIU
{
    internal class LogGeneration
    {
        public enum LogStatus
        {
            Info,
            Error,
            Warning
        }
        public delegate void LogEntry(LogStatus status, string info);

        public event LogEntry LogEvent = null;

        /// <summary>
        /// With no extra arguments, params passes an empty array rather than null, so the text
        /// still goes through string.Format and its braces must be valid. The plain branch runs
        /// only when null is passed explicitly. Nothing is formatted unless LogEvent has a
        /// subscriber.
        /// </summary>
        protected void Log(LogStatus status, string info, params object[] args)
        {
            if (LogEvent != null)
            {
                if (args != null)
                {
                    LogEvent(status, string.Format(info, args));
                }
                else
                {
                    LogEvent(status, info);
                }
            }
        }
    }

    /// <summary>
    /// Holds at most one connection: Open requires that none exists and Close requires one.
    /// </summary>
    internal sealed class BasicTelnet : LogGeneration, IDisposable
    {
        // very good source of information for future telnet clients
        // http://support.microsoft.com/kb/231866
        public enum Commands : byte
        {
            SE = 240,
            NOP = 241,
            DataMark = 242,
            Break = 243,
            IP = 244,
            AO = 245,
            AYT = 246,
            EC = 247,
            EL = 248,
            GA = 249,
            SB = 250,
            WILL = 251,
            WONT = 252,
            DO = 253,
            DONT = 254,
            IAC = 255
        }

        public enum TelnetOptions : byte
        {
            Echo = 1
        }

        TcpClient _client;
        NetworkStream _stream;
        /// <summary>
        /// Pairs of negotiation command and option byte from the last read that returned data. The
        /// list is replaced on each such read and is null before the first read and after Close.
        /// </summary>
        List<KeyValuePair<Commands, int>> _options;

        public ReadOnlyCollection<KeyValuePair<Commands, int>> Options
        {
            get
            {
                // While _options is null, the ReadOnlyCollection constructor throws
                // ArgumentNullException, so Options can only be read after a read that returned
                // data.
                return new ReadOnlyCollection<KeyValuePair<Commands, int>>(_options);
            }
        }

        /// <summary>
        /// Makes one Read call of at most 1024 bytes, and only when DataAvailable is set, so a
        /// reply may arrive split across several calls. The data array has bytesRead entries but
        /// only the first length are filled. For example, the bytes 'A', IAC, WILL, 1, 'B' give
        /// data "AB", length 2 and options [(WILL, 1)].
        /// </summary>
        void Read(out byte[] data, out int length)
        {
            if (_client != null)
            {
                // expand Chunk size to 1024 bytes
                // note that each read from (an AVIO I/O 24) telnet server has an implicit Terminator \r\n !!  (hence each response received has a trailing CRLF)
                byte[] chunk = new byte[1024];
                if (_stream.DataAvailable)
                {
                    int bytesRead = _stream.Read(chunk, 0, 1024);

                    // reset options
                    _options = new List<KeyValuePair<Commands, int>>();

                    data = new byte[bytesRead];
                    length = 0;

                    int i = 0;
                    while (i < bytesRead)
                    {
                        if (chunk[i] == (byte)Commands.IAC)
                        {
                            // handle server commands
                            // can have embedded IAC IAC - double it to generate a single IAC !!
                            i++;
                            // An IAC as the last byte of the chunk is dropped, and the next read
                            // does not know it was there.
                            if (i >= bytesRead)
                            {
                                break;
                            }
                            // IAC IAC stands for a literal 255 and adds one data byte.
                            if (chunk[i] == (byte)Commands.IAC)
                            {
                                data[length++] = chunk[i++];
                            }
                            else
                            {
                                // A byte below 240 after IAC matches no case and i is not
                                // advanced. The IAC is dropped and that byte is then copied as
                                // ordinary data on the next pass of the loop.
                                switch ((Commands)chunk[i])
                                {
                                    case Commands.SE:
                                    case Commands.NOP:
                                    case Commands.DataMark:
                                    case Commands.Break:
                                    case Commands.IP:
                                    case Commands.AO:
                                    case Commands.AYT:
                                    case Commands.EC:
                                    case Commands.EL:
                                    case Commands.GA:
                                        i++;
                                        break;
                                    // Only the SB byte is skipped. The bytes that follow it are
                                    // copied as data until an IAC SE, which the cases above skip.
                                    case Commands.SB:
                                        // requires more parsing - assume it is never the responsibility of the client
                                        i++;
                                        break;
                                    case Commands.WILL:
                                    case Commands.WONT:
                                    case Commands.DO:
                                    case Commands.DONT:
                                        // A negotiation needs both the command byte and the option
                                        // byte in this chunk. If the option byte is missing, the
                                        // rest of the chunk is discarded.
                                        if (i + 1 < bytesRead)
                                        {
                                            // The arguments are evaluated left to right, so the
                                            // key is the command byte and the value is the option
                                            // byte after it, and i moves past both.
                                            _options.Add(new KeyValuePair<Commands, int>((Commands)chunk[i++], chunk[i++]));
                                        }
                                        else
                                        {
                                            i = bytesRead;
                                        }
                                        break;
                                }
                            }
                        }
                        else
                        {
                            data[length++] = chunk[i++];
                        }
                    }
                }
                else
                {
                    data = null;
                    length = 0;
                }
            }
            else
            {
                throw new InvalidOperationException("No existing client!");
            }
        }

        /// <summary>
        /// Returns null when nothing was available. It returns an empty array when the chunk held
        /// only telnet commands. Otherwise it copies the filled part, so 5 bytes read with length 2
        /// give a 2-byte array.
        /// </summary>
        public void Receive(out byte[] data)
        {
            int length;
            Read(out data, out length);
            if (data != null)
            {
                if (length != data.Length)
                {
                    byte[] reallocData = new byte[length];
                    Array.Copy(data, reallocData, length);
                    data = reallocData;
                }
            }
        }

        public void Receive(out string data)
        {
            byte[] raw;
            Receive(out raw);
            if (raw != null)
            {
                // expect all ASCII - maybe need some special casing for non ASCII compliant servers??
                data = System.Text.Encoding.ASCII.GetString(raw);
            }
            else
            {
                data = null;
            }
        }

        public string Terminator
        {
            get
            {
                return "\r\n";
            }
        }

        // read until no more data to flush
        public void Flush()
        {
            // Stops at the first poll that gets null or an empty string. Data still in transit, or
            // a chunk that held only commands, ends the drain early.
            string output = null;

            bool reading;
            do
            {
                Receive(out output);
                if (output != null && output.Length > 0)
                {
                    reading = true;
                }
                else
                {
                    reading = false;
                }
            }
            while (reading);
        }

        // returns entire buffer of characters (for evaluation by higher level)
        public string WaitForTerminalResponse(string response, out string prefix, out string postFix, TimeSpan duration, string initialData = @"")
        {
            // Polls Receive in a tight loop without sleeping. It leaves when the marker is in the
            // buffer after a non-empty read, or when duration has passed. initialData that already
            // holds the marker skips polling.
            DateTime start = DateTime.Now;
            string buffer = initialData;

            postFix = null;
            prefix = null;

            if (!buffer.Contains(response))
            {
                string newData = null;

                while ((newData == null || newData.Length == 0 || !buffer.Contains(response)) && (DateTime.Now - start) < duration)
                {
                    Receive(out newData);
                    if (newData != null)
                    {
                        buffer += newData;
                    }
                }
            }

            if (!buffer.Contains(response))
            {
                Log(LogStatus.Error, @"{0}: Unexpected response - {1}", Address, buffer);
                // The whole buffer is logged first, so the unexpected text can be seen by LogEvent
                // subscribers.
                throw new System.InvalidProgramException("Failed to detect terminal prompt!");
            }

            // response found - set prefix and postFix
            int index = buffer.LastIndexOf(response);
            // Splits around the last match. For example, response "> " in "abc\r\n> x" is at index
            // 5, which gives prefix "abc\r\n" and postFix "x". A match at index 0 leaves prefix
            // null.
            if (index != 0)
            {
                prefix = buffer.Substring(0, index);
            }
            if (index < buffer.Length)
            {
                postFix = buffer.Substring(index + response.Length);
            }

            return buffer;
        }

        // returns the postFix following the Terminator
        public void WaitForTerminalReady(out string postFix, TimeSpan duration)
        {
            string prefix;
            // postFix is whatever came after the last CRLF received.
            WaitForTerminalResponse(this.Terminator, out prefix, out postFix, duration);
        }

        public void Send(string command)
        {
            // CRLF is added only when it is missing, so a command that already ends with it is not
            // sent twice.
            if (!command.EndsWith(this.Terminator))
            {
                command += this.Terminator;
            }

            Send(System.Text.Encoding.ASCII.GetBytes(command));
        }

        public void Send(Byte[] command)
        {
            if (_client != null)
            {
                _stream.Write(command, 0, command.Length);
            }
            else
            {
                throw new System.InvalidOperationException("No existing client!");
            }
        }

        public void SendCommand(Byte[] command)
        {
            if (_client != null)
            {
                // For example, {DO, Echo} becomes {255, 253, 1} on the wire.
                Byte[] framedCommand = new Byte[command.Length + 1];
                framedCommand[0] = (byte)Commands.IAC;
                Array.Copy(command, 0, framedCommand, 1, command.Length);

                Send(framedCommand);
            }
            else
            {
                throw new System.InvalidOperationException("No existing client!");
            }
        }

        public IPAddress Address { get; private set; }

        public ushort Port { get; private set; }

        public void Open(IPAddress ip, ushort port = 23)
        {
            if (_client == null)
            {
                _client = new TcpClient();

                // Address and Port are set before Connect. If Connect throws, _client stays set,
                // so Close is needed before Open will accept another call.
                Address = ip;
                Port = port;

                _client.Connect(ip, port);

                _stream = _client.GetStream();
            }
            else
            {
                throw new InvalidOperationException("Existing client!");
            }
        }

        public void Close(int timeout = 0)
        {
            if (_client != null)
            {
                if (_stream != null)
                {
                    // Sends 0x04 before closing, on the same stream, so it goes out before the
                    // stream is shut; a peer that has already dropped the connection is closed all
                    // the same.
                    try
                    {
                        Send(new byte[] { 0x04 });
                    }
                    catch (System.IO.IOException)
                    {
                    }

                    // NetworkStream.Close(timeout) waits up to that many milliseconds for pending
                    // data to be sent. Zero skips that wait and only disposes the stream.
                    if (timeout != 0)
                    {
                        _stream.Close(timeout);
                    }

                    _stream.Dispose();
                }
                _client.Close();
                // Clearing these fields lets the same instance be opened again.
                _client = null;
                _stream = null;
                _options = null;
            }
            else
            {
                throw new InvalidOperationException("No existing client!");
            }
        }

        /// <summary>
        /// For example, (WILL, 1) and (DO, 1) give true, while (WONT, 1) or (WILL, 3) give false.
        /// </summary>
        public static bool DoesEcho(KeyValuePair<Commands, int> option)
        {
            // determines if option suggests the remote service will echo all traffic
            bool does = false;
            // The server announcing WILL ECHO, or asking DO ECHO, is treated as meaning traffic will
            // be echoed.
            if ((option.Key == Commands.DO || option.Key == Commands.WILL) && (option.Value == (int)TelnetOptions.Echo))
            {
                does = true;
            }
            return does;
        }

        #region IDisposable Support

        public void Dispose()
        {
            // Close throws when no connection is open, so an unopened or already closed instance
            // is left as it is.
            if (_client != null)
            {
                Close();
            }
        }
        #endregion
    }
}
