using Microsoft.Win32;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Shared registry, conversion, bit-field, encoding and threading helpers for the CIU layer.
    /// </summary>
    internal static class Helpers
    {
        #region Registry Access
        internal const string CIUSettingsRegistryKey = @"SOFTWARE\Keysight\E7770";
        internal const string CIUSettingsUnlimitedLogOverrideKey = @"DontLimitLogSize";
        internal const string CIUSettingsLimitedLogOverrideKey = @"LimitLogFileSize";
        internal const string CIUSettingsChannelCardPollPeriod = @"ChannelCardPollPeriod";
        internal const string CIUSettingsDDSPollPeriod = @"DDSPollPeriod";

        /// <summary>
        /// Reads an int value from the E7770 settings key under HKLM. It returns false and leaves
        /// value at int.MaxValue when anything fails: missing key, missing value, or a value that
        /// is not a DWORD.
        /// </summary>
        public static bool ReadE770RegValue(string key, out int value)
        {
            bool rv = false;
            value = int.MaxValue;
            try
            {
                RegistryKey root;
                // Opens the view that matches the OS bitness, so a 32-bit process on a 64-bit OS
                // still reads the 64-bit hive and not the WOW6432Node redirect.
                if (Environment.Is64BitOperatingSystem)
                {
                    root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                if (root != null)
                {
                    using (root)
                    using (RegistryKey e770Root = root.OpenSubKey(CIUSettingsRegistryKey))
                    {
                        // A missing subkey leaves e770Root null, and a missing value makes the
                        // unboxing cast throw. Both end in the catch below, so only a real DWORD
                        // read gives true.
                        value = (int)e770Root.GetValue(key);
                        rv = true;
                    }
                }
            }
            catch (Exception)
            { }

            return rv;
        }

        #endregion

        /// <summary>
        /// Voltage levels
        /// </summary>
        public const double Voltage3_3 = 3.3;
        public const double Voltage5_0 = 5.0;

        /// <summary>
        /// Decibel step sizes
        /// </summary>
        public const double DecibelStepExact = 0.0;
        public const double DecibelStepPointFive = 0.5;
        public const double DecibelStepPointTwoFive = 0.25;
        public const double DecibelStepPointSevenFive = 0.75;

        /// <summary>
        /// Convert ADC reading
        /// </summary>
        /// <param name="adc">Raw ADC reading</param>
        /// <param name="width">Maximum width of reading</param>
        /// <param name="reference">Reference voltage</param>
        /// <returns>Voltage value</returns>
        public static double ConvertADCReading(int adc, int width, double reference)
        {
            int fullScale = (1 << width) - 1;
            // Masking drops any bits above width, so stray high bits in the raw word do not push
            // the result above the reference.
            double voltage = ((adc & fullScale) * reference) / fullScale;
            return voltage;
        }

        /// <summary>
        /// Simple Lineat Interpolation
        /// </summary>
        /// <param name="value">Value to interpolate</param>
        /// <param name="origMin">Original range min</param>
        /// <param name="origMax">Original range max</param>
        /// <param name="newMin">New range min</param>
        /// <param name="newMax">New range max</param>
        /// <returns>Interpolated value</returns>
        public static double Interpolate(double value , double origMin, double origMax, double newMin, double newMax)
        {
            return (((newMax - newMin) * (value - origMin)) / (origMax - origMin)) + newMin;
        }

        /// <summary>
        /// Get fractional part of value (double)
        /// </summary>
        /// <param name="v">Value</param>
        /// <returns>Fractional part</returns>
        public static double GetFractional(double v)
        {
           // Going through decimal keeps the fraction of values like 2.3 at 0.3 instead of the
           // binary remainder. Values outside the decimal range make the cast throw
           // OverflowException.
           return (double)GetFractional((decimal) v);
        }

        /// <summary>
        /// Get fractional part of value (decimal)
        /// </summary>
        /// <param name="v">Value</param>
        /// <returns>Fractional part</returns>
        public static decimal GetFractional(decimal v)
        {
            // The remainder keeps the sign of v, so -2.75 gives -0.75.
            return v % decimal.One;
        }

        /// <summary>
        /// Test bit position whether set or clear
        /// </summary>
        /// <param name="register">Source byte</param>
        /// <param name="position">Bit position</param>
        /// <returns>True if the bit is set, false otherwise</returns>
        public static bool IsBitSet(byte register, byte position)
        {
            // The position is a byte, so the < 0 test never holds; only values of 8 and above are
            // rejected.
            if (position < 0 || position >= 8)
            {
                throw new ArgumentOutOfRangeException("position", string.Format("Test of  bit {0} is not allowed - out of byte range", position));
            }

            return IsBitSet((uint)register, position);
        }

        /// <summary>
        /// Test bit position whether set or clear
        /// </summary>
        /// <param name="register">Source register</param>
        /// <param name="position">Bit position</param>
        /// <returns>True if the bit is set, false otherwise</returns>
        public static bool IsBitSet(this uint register, byte position)
        {
            if (position < 0 || position >= 32)
            {
                throw new ArgumentOutOfRangeException("position", string.Format("Test of  bit {0} is not allowed - out of Int32 range", position));
            }

            // With position 31, 1 << 31 is int.MinValue, and the comparison with != 0 still works
            // because the test is on non-zero.
            return (register & (1 << position)) != 0;
        }

        /// <summary>
        /// Extract set of bits from register
        /// </summary>
        /// <param name="register">Containing register</param>
        /// <param name="position">Position of first bit</param>
        /// <param name="width">Width of bits to extract</param>
        /// <returns>Extracted bits</returns>
        public static uint ExtractBits(this uint register, byte position, byte width)
        {
            uint containerCopy = register;
            int mask;
            int shift;

            // sanity check
            if (position < 0 || position >= 32)
            {
                throw new ArgumentOutOfRangeException("position", string.Format("Extraction from bit {0} is not allowed - out of Int32 range", position));
            }
            if (width < 1 || width > 32)
            {
                throw new ArgumentOutOfRangeException("width", string.Format("Width of {0} is not allowed - needs to be non-zero and in Int32 range", width));
            }
            if ((width + position) > 32)
            {
                throw new ArgumentOutOfRangeException("width", string.Format("Width of {0} is not allowed when position is {1} - exceeds range of Int32", width, position));
            }

            // Casting to int before the shift makes it arithmetic, so when bit 31 is set, sign
            // bits fill the top. The mask below only removes them when width is less than 32.
            shift = (int)containerCopy >> position;
            mask = (int)((1L << width) - 1);

            return (uint)(shift & mask);
        }

        /// <summary>
        /// Insert set of bits into register
        /// </summary>
        /// <param name="register">Containing register</param>
        /// <param name="value">Value of bits to insert</param>
        /// <param name="position">Position of first bit</param>
        /// <param name="width">Width of bits to insert</param>
        public static void InsertBits(this ref uint register, uint value, byte position, byte width)
        {
            uint containerCopy = register;
            uint valueCopy = value;
            int mask;

            // sanity check
            if (position < 0 || position >= 32)
            {
                throw new ArgumentOutOfRangeException("position", string.Format("Insertion at bit {0} is not allowed - out of Int32 range", position));
            }
            if (width < 1 || width > 32)
            {
                throw new ArgumentOutOfRangeException("width", string.Format("Width of {0} is not allowed - needs to be non-zero and in Int32 range", width));
            }
            if ((width + position) > 32)
            {
                throw new ArgumentOutOfRangeException("width", string.Format("Width of {0} is not allowed when position is {1} - exceeds range of Int32", width, position));
            }

            mask = (int)((1L << width) - 1);

            // Clears the target field before the OR, so old bits in the field cannot survive into
            // the new value.
            containerCopy = containerCopy & ~(uint)(mask << position);
            // Value bits above width are dropped so they cannot spill into neighbouring fields.
            valueCopy = valueCopy & (uint)mask;
            valueCopy <<= position;
            containerCopy = containerCopy  | valueCopy;

            register = containerCopy;
        }

        /// <summary>
        /// Apply value to bit position
        /// </summary>
        /// <param name="register">Register to change</param>
        /// <param name="position">Bit position</param>
        /// <param name="set">Set or clear</param>
        public static void ApplyBitValue(this ref uint register, byte position, bool set)
        {
            if (position < 0 || position >= 32)
            {
                throw new ArgumentOutOfRangeException("position", string.Format("Test of  bit {0} is not allowed - out of Int32 range", position));
            }

            // For position 31 the int shift gives a negative number. The cast back to uint still
            // yields the right bit pattern, because this runs in an unchecked context.
            if (set)
            {
                register = (uint)(register | (1 << position));
            }
            else
            {
                register = (uint)(register &  ~(1 << position));
            }
        }

        /// <summary>
        /// Apply value to bit position
        /// </summary>
        /// <param name="register">Register to change</param>
        /// <param name="position">Bit position</param>
        /// <param name="set">Set or clear</param>
        public static void ApplyBitValue(ref byte register, byte position, bool set)
        {
            if (position < 0 || position >= 8)
            {
                throw new ArgumentOutOfRangeException("position", string.Format("Test of  bit {0} is not allowed - out of byte range", position));
            }

            if (set)
            {
                register = (byte)(register | (byte)(1 << position));
            }
            else
            {
                register = (byte)(register & (byte) ~(1 << position));
            }
        }

        /// <summary>
        /// Reverse arbitrary number of bits
        /// </summary>
        /// <param name="input">The data to reverse</param>
        /// <param name="width">The width (up to 32 max) in bits</param>
        /// <returns>The reversed bits</returns>
        public static int ReverseBits(int input, int width)
        {
            uint source = (uint)input;
            uint result = 0;

            // Width 0 or less leaves the loop empty and returns 0. Only values above 32 throw, and
            // this overload's single argument is taken as the parameter name, not the message.
            if (width <= 32)
            {
                for (int n = 0; n < width; n++)
                {
                    uint srcMask = 1u << n;
                    int dstMask = 1 << (width - (1 + n));

                    if ((source & srcMask) == srcMask)
                    {
                        result |= (uint)dstMask;
                    }
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("Can only work on up to 32 bits!");
            }

            return (int)result;
        }

        /// <summary>
        /// ASCII Hex String for Byte Array
        /// </summary>
        /// <param name="data">Raw data</param>
        /// <param name="offset">Offset start point</param>
        /// <param name="count">Number of bytes to encode</param>
        /// <returns>Hex string</returns>
        public static string ByteArrayToHexString(byte[] data, int offset, int count)
        {
            StringBuilder sb;

            if (data != null)
            {
                sb = new StringBuilder(count * 2);
                // Nothing checks offset plus count against the array length, so an overrun throws
                // IndexOutOfRangeException.
                for (int n = 0; n < count; n++)
                {
                    sb.AppendFormat("{0:X2}", data[n + offset]);
                }
            }
            else
            {
                sb = new StringBuilder("(null)");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Comma separated decimal string for Byte Array
        /// </summary>
        /// <param name="data">Raw data</param>
        /// <param name="offset">Offset start point</param>
        /// <param name="count">Number of bytes to encode</param>
        /// <returns>Decimal string</returns>
        public static string ByteArrayToString(byte[] data, int offset, int count)
        {
            StringBuilder sb = new StringBuilder(count * 2);
            for (int n = 0; n < count; n++)
            {
                if (n > 0)
                {
                    sb.Append(", ");
                }
                sb.AppendFormat("{0}", data[n + offset]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Encode data using IEEE 448.2 definite block
        /// </summary>
        /// <param name="data">Data to encode</param>
        /// <param name="length">Length of data</param>
        /// <param name="offset">Offset within array</param>
        /// <returns>Encoded data</returns>
        public static byte[] EncodeAsIEEE4882(ref byte[] data, uint length, uint offset = 0)
        {
            byte[] rv;

            //create IEEE4882 Header   
            string countInfoStr = string.Format("{0}", length);
            countInfoStr = string.Format("#{0}{1}", countInfoStr.Length, countInfoStr);
            // The extra byte is for the 0x0A terminator written after the data.
            rv = new byte[length + countInfoStr.Length + 1];
            Array.Copy(ASCIIEncoding.ASCII.GetBytes(countInfoStr), rv, countInfoStr.Length);

            //copy data into new byte array
            for (int n = 0; n < length; n++)
            {
                rv[countInfoStr.Length + n] = data[n + offset];
            }

            rv[length + countInfoStr.Length] = 0x0A;

            return rv;
        }

        /// <summary>
        /// Decode Hex string
        /// </summary>
        /// <param name="data">Hex string</param>
        /// <returns>Decoded bytes</returns>
        public static byte[] DecodeHEXString(ref string data)
        {
            // The buffer is sized before the even-length check. An odd string throws
            // VisaException, and the ref argument is never changed.
            byte[] rv = new byte[data.Length / 2];

            if (data.Length % 2 != 0)
            {
                throw new VisaException(string.Format("Hex string needs to be even length: {0}", data));
            }

            for (int n = 0; n < rv.Length; n++)
            {
                string substr = data.Substring(n * 2, 2);
                // Invariant culture with HexNumber accepts either case of digit; a non-hex pair
                // throws FormatException.
                rv[n] = byte.Parse(substr, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }

            return rv;
        }

        /// <summary>
        /// Convert frequency from MHz to Hz
        /// </summary>
        /// <param name="freqMHz">Frequency in MHz</param>
        /// <returns>Frequency in Hz</returns>
        public static UInt64 MHzToHertz(uint freqMHz)
        {
            // Widened to 64 bits before multiplying, so uint.MaxValue MHz still fits in Hz without
            // overflow.
            return freqMHz * 1000000UL;
        }

        /// <summary>
        /// Convert frequency from KHz to Hz
        /// </summary>
        /// <param name="freqKHz">Frequency in KHz</param>
        /// <returns>Frequency in Hz</returns>
        public static UInt64 KHzToHertz(uint freqKHz)
        {
            return freqKHz * 1000UL;
        }

        /// <summary>
        /// Convert frequency from Hz to MHz
        /// </summary>
        /// <param name="freqHz">Frequency in Hz</param>
        /// <returns>Frequency in MHz</returns>
        public static UInt32 HertzToMHz(UInt64 freqHz)
        {
            // Integer division drops any sub-MHz remainder, so 1999999 Hz gives 1 MHz.
            return (uint)(freqHz / 1000000);
        }


        /// <summary>
        /// Periodic Service Thread Class
        /// </summary>
        public class PeriodicServiceThread : IDisposable
        {
            public uint ServiceInterval
            {
                get;
                private set;
            }

            /// <summary>
            /// Settable, but the worker reads it only once at start-up, so any change has to come
            /// before Start.
            /// </summary>
            public uint InitialDelay { get; set; }

            public string Name { get; private set; }
            /// <summary>
            /// Background monitor thread
            /// </summary>
            private Thread _monitorThread;

            /// <summary>
            /// Background monitor thread run flag
            /// </summary>
            private bool _runMonitorThread;

            /// <summary>
            /// Monitor thread event for termination
            /// </summary>
            private AutoResetEvent _monitorThreadEvent;

            /// <summary>
            /// Suspend confirm signal from thread
            /// </summary>
            private AutoResetEvent _monitorThreadSuspendConfirmEvent;

            /// <summary>
            /// Client requesting services
            /// </summary>
            private LoggerClient Client { get; set; }

            /// <summary>
            /// Set only while Suspend waits, so the worker knows a signal is a suspend request that
            /// it must confirm.
            /// </summary>
            public bool Suspending { get; private set; } = false;

            public bool Suspended { get; private set; } = false;

            /// <summary>
            /// Worker thread for periodic service
            /// </summary>
            private void WorkerThread()
            {
                int waitPeriod;

                Client.Log(LogStatus.Info, "{0} thread starting", Name);

                waitPeriod = (int)InitialDelay;

                // Waiting on the shared event here lets Terminate or Suspend interrupt the initial
                // delay as well as the regular interval.
                if (_monitorThreadEvent.WaitOne(waitPeriod))
                {
                    Client.Log(LogStatus.Info, " {0} thread signalled during start-up", Name);
                    if (Suspending)
                    {
                        _monitorThreadSuspendConfirmEvent.Set();
                    }
                }

                while (_runMonitorThread)
                {
                    // A signalled wait means a terminate or suspend request, and the service call
                    // is skipped for that pass. Only a timeout runs the routine.
                    if (_monitorThreadEvent.WaitOne((int)ServiceInterval))
                    {
                        Client.Log(LogStatus.Info, " {0} thread signalled", Name);
                        if (Suspending)
                        {
                            _monitorThreadSuspendConfirmEvent.Set();
                        }
                    }
                    else
                    {
                        // While suspended the loop still wakes every interval, so Terminate keeps
                        // working, but the routine is not called.
                        if (!Suspended)
                        {
                            ServiceFunction(this);
                        }
                    }

                }

                Client.Log(LogStatus.Info, "{0} thread terminating", Name);
            }

            public delegate void ServiceRoutine(object sender);

            /// <summary>
            /// Reference to the service function delegate.
            /// </summary>
            private ServiceRoutine ServiceFunction { get; set; }

            /// <summary>
            /// Contructor for client thread
            /// </summary>
            /// <param name="client">Requesting client</param>
            /// <param name="name">Human readable name</param>
            /// <param name="serviceInterval">Delay between call to service routine in milliseconds</param>
            /// <param name="routine">Service Routine</param>
            public PeriodicServiceThread(LoggerClient client, string name, uint serviceInterval, ServiceRoutine routine)
            {
                Name = name;
                ServiceInterval = serviceInterval;
                InitialDelay = serviceInterval;
                Client = client;
                ServiceFunction = routine;
                _monitorThread = new Thread(WorkerThread);
                _monitorThread.Name = name;
                _monitorThreadEvent = new AutoResetEvent(false);
                _monitorThreadSuspendConfirmEvent = new AutoResetEvent(false);
                _runMonitorThread = true;
            }

            /// <summary>
            /// Start the thread.
            /// </summary>
            public void Start()
            {
                _runMonitorThread = true;
                _monitorThread.Start();
            }

            /// <summary>
            /// Flag to indicate started.
            /// </summary>
            public bool Started
            {
                get
                {
                    // This flag is true from construction, so it means not terminated, not that
                    // Start was called.
                    return _runMonitorThread;
                }
            }

            /// <summary>
            /// Terminate thread
            /// </summary>
            /// <param name="timeoutMilliseconds">Timeout waiting to terminate</param>
            public void Terminate(uint timeoutMilliseconds)
            {
                // Signal monitor thread to terminate
                if (_monitorThread != null)
                {
                    // The flag is cleared before the signal, so the woken worker sees it false and
                    // leaves the loop.
                    _runMonitorThread = false;

                    if (_monitorThread.IsAlive)
                    {
                        if (_monitorThreadEvent != null)
                        {
                            _monitorThreadEvent.Set();
                        }
                        if (!_monitorThread.Join((int)timeoutMilliseconds))
                        {
                            // Abort is the fallback when the routine runs longer than the timeout.
                            // After this the instance cannot be restarted, since the thread
                            // reference is dropped.
                            _monitorThread.Abort();
                        }
                    }
                    _monitorThread = null;
                }
            }

            /// <summary>
            /// Blocks for up to waitMilliseconds until the worker confirms at a signal point. On
            /// timeout Suspended stays false, and an error is logged rather than thrown.
            /// </summary>
            public void Suspend(uint waitMilliseconds, string cause)
            {
                if (Suspended)
                {
                    Client.Log(LogStatus.Error, "Client {0} already suspended", Name);
                }
                else
                {
                    DateTime signalTime = DateTime.Now;

                    Client.Log(LogStatus.Info, "Suspending Client {0} - {1}", Name, cause);

                    Suspending = true;
                    // Clears any stale confirmation from an earlier suspend so that only a fresh
                    // one counts.
                    _monitorThreadSuspendConfirmEvent.Reset();
                    _monitorThreadEvent.Set();

                    // do until timeout or success
                    if (_monitorThreadSuspendConfirmEvent.WaitOne((int)waitMilliseconds))
                    {
                        Suspended = true;
                    }

                    Suspending = false;

                    if (!Suspended)
                    {
                        Client.Log(LogStatus.Error, "Failed to suspend thread {0} (timeout after {1} milliseconds)", Name, waitMilliseconds);
                    }
                    else
                    {
                        Client.Log(LogStatus.Info, "Thread {0} suspended after {1}", Name, DateTime.Now - signalTime);
                    }
                }
            }

            /// <summary>
            /// Clears Suspended, so the routine runs again from the next interval timeout; the
            /// thread is not signalled.
            /// </summary>
            public void Resume()
            {
                if (!Suspended)
                {
                    Client.Log(LogStatus.Error, "Client {0} not suspended", Name);
                }
                else
                {
                    Client.Log(LogStatus.Info, "Resumed Client {0}", Name);
                    Suspended = false;
                }
            }

            /// <summary>
            /// Stops the thread with a fixed 1 second grace period, then frees both events.
            /// Terminate must not be called after this, because the events are gone.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    //Signal monitor thread to terminate
                    if (_monitorThread != null)
                    {
                        _runMonitorThread = false;

                        if (_monitorThread.IsAlive)
                        {
                            if (_monitorThreadEvent != null)
                            {
                                _monitorThreadEvent.Set();
                            }
                            if (!_monitorThread.Join(1000))
                            {
                                _monitorThread.Abort();
                            }
                        }
                        _monitorThread = null;
                    }


                    if (_monitorThreadEvent != null)
                    {
                        _monitorThreadEvent.Dispose();
                        _monitorThreadEvent = null;
                    }

                    if (_monitorThreadSuspendConfirmEvent != null)
                    {
                        _monitorThreadSuspendConfirmEvent.Dispose();
                        _monitorThreadSuspendConfirmEvent = null;
                    }

                }
            }

            public void Dispose()
            {
                // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
                Dispose(true);
            }
        }
    }
}
