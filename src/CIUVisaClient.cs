using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Keysight.HiSlip.Client;
using Keysight.HiSlip.Client.Scpi;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>Main client-side management object used on behalf of the whole session..
    /// </summary>
    internal class CIUVisaClient : LoggerClient, IDisposable
    {
        /// <summary>
        /// Enum wrapping SCPI/VISA high level functions
        /// </summary>
        public enum ScpiErrorCodes : int
        {
            /// <summary>
            /// No VISA error
            /// </summary>
            NoError = 0,
            
            /// <summary>
            /// SCPI command returned an error code
            /// </summary>
            ScpiError = 1,

            /// <summary>
            /// VISA call timed out
            /// </summary>
            TimeoutError = 2,

            /// <summary>
            /// VISA command could not be parsed
            /// </summary>
            BadResponse = 3,

            /// <summary>
            /// VISA command returned an unknown status or response state
            /// </summary>
            UnknownError = 4,

            /// <summary>
            /// Address write/reads to _MEM ICP-IO_ interface must be within CIU-ranged supplied by the CIU server
            /// 
            /// /sa BaseAddress, Range
            /// </summary>
            AddressOutOfRange = 5,

            /// <summary>
            /// The address accessed was flagged to the client as unavailable for read/write as indicated by the
            /// _CIU:BARx:CTRL_ access type.
            /// </summary>
            RegisterAccessError = 6,

            /// <summary>
            /// Register accesses must occur with the registers _opened_ using _OpenInterface(...)_
            ///
            /// /sa OpenInterface(...)
            /// </summary>
            InterfaceNotOpened = 7,
        }

        /// <summary>
        /// Access type for register declaration
        /// </summary>
        public enum RegisterAccessType : int
        {
            /// <summary>
            /// Output = Firmware writeable
            /// </summary>
            Output = 0,

            /// <summary>
            /// Driver (host) writeable = Firmware readable
            /// </summary>
            Input = 1,

            /// <summary>
            /// Combination of service updateable only / driver writeable only
            /// Both Firmware & host have access to an _in-out_ register.  This is a risky access type and must
            /// be handled with care or race-conditions can occur.  Often it is far better to make use of an _Output_
            /// or _Input_ register pair.
            /// </summary>
            InOut = 2
        }

        /// <summary>
        /// A register read/writeable by ICP-IO.  &lt;b&gt;It is a serious error to deviate from the access type defined in the _service's_ _*.info.mif_ file
        /// associated with the service&lt;/b&gt;  Registers <i>must</i> be defined <i>before</i> the interface is
        /// used to exchange data across the ICP-IO interface.
        /// 
        /// Accesses are checked against the declared type on exchange with firmware.
        /// 
        /// /sa DefineRegister(...) InterfaceNotOpened RegisterAccessError NoError
        /// 
        /// </summary>
        public class Register
        {
            private CIUVisaClient _client;

            private uint _lastValue;

            /// <summary>
            /// Single constructor
            /// </summary>
            /// <param name="baseAddress">The IICP-IO base address of the service this register belongs to</param>
            /// <param name="offsetAddress">The offset within the service of this register</param>
            /// <param name="type">The useage (input/output/in-out) of the register</param>
            /// <param name="description">Debug description for the register that can be used in logs</param>
            /// <param name="cached">Caching access state to register?  If true only the firmware can change it - and *must inform the host*</param>
            /// <param name="client">Client of the CIU</param>
            public Register(uint baseAddress, uint offsetAddress, RegisterAccessType type, string description, bool cached, CIUVisaClient client) : this(baseAddress + offsetAddress, type, description, cached, client)
            {
            }

            /// <summary>
            /// address is absolute, meaning base plus offset. The other constructor adds the two in
            /// unchecked uint arithmetic, so a sum above uint.MaxValue wraps.
            /// </summary>
            public Register(
                uint address,
                RegisterAccessType type,
                string description,
                bool cached,
                CIUVisaClient client)
            {
                AbsoluteAddress = address;
                Access = type;
                Description = description;
                Cached = cached;
                // uint.MaxValue is the "no initial value yet" marker for a cached register.
                // ReadCachedRegValue and CheckRegisterAccess refuse cached reads while it is still
                // set, so a cached register whose real content is 0xFFFFFFFF reads the same as one
                // never primed.
                _lastValue = uint.MaxValue;
                _client = client;

                // Only Output and InOut registers may be cached. An Input register is written by
                // the host and read by firmware, so a host copy has nothing to mirror. The check
                // runs after the fields are assigned, so Log can use the client.
                if (cached && type != RegisterAccessType.Output && RegisterAccessType.InOut != type)
                {
                    client.Log(LogStatus.Exception, "Only output & in-out registers can cached!");
                    throw new InvalidProgramException("Only output & in-out registers can cached!");
                }
            }

            /// <summary>
            /// Absoltue address of the register in service's CTRL/IO interface.  This is derived from that _BAR_ offset, plus
            /// any necessary register offset.
            /// 
            /// In essence this is the address a service would see if issuing a read/write exchange with 
            /// a _LOAD/SAVE_ command via it's CTRL/IO interface.
            /// </summary>
            internal uint AbsoluteAddress { get; private set; }

            /// <summary>
            /// Server's view in terms of access type.
            /// </summary>
            /// <sa RegisterAccessType</sa>
            public RegisterAccessType Access { get; private set; }

            /// <summary>
            /// Host side register cache indication - true if register is cached at the host.  This can be usefull for
            /// output registers that must be set with known base values before updates can take place. A cached register
            /// will remember that initial value (even if it was defined by the firmware) and update that value.
            /// 
            /// Not possible with _in-out_ registers.  triggers an exception.
            /// </summary>
            public bool Cached { get; private set; }

            /// <summary>
            /// Last read/write value of register or in the case of caching, the currently cached state of the register.
            /// Note that currently you can only read back (but the driver is quite clever at handling bits...)
            /// 
            /// Cached registers can _only_ set the _LastValue_  individually read and write back to the registers with
            /// _Update_ too.
            /// 
            /// This is for initial definition of a cached value.   Normal accessors like _QueryBit_, _SetBit_, _UpdateBit_
            /// are preferred from user code.
            /// </summary>
            public uint LastValue
            {
                get
                {
                    // Reading LastValue on a non-cached register throws. Callers must check Cached
                    // before touching it.
                    if (!Cached)
                    {
                        _client.Log(LogStatus.Exception, "Only output registers can cached!");
                        throw new InvalidProgramException("Only cached values can use LastValue");
                    }
                    return _lastValue;
                }
                set
                {
                    if (!Cached)
                    {
                        _client.Log(LogStatus.Exception, "Only cached values can set LastValue");
                        throw new InvalidProgramException("Only cached values can set LastValue");
                    }
                    _lastValue = value;
                }
            }

            /// <summary>
            /// Debug description from declaration.
            /// </summary>
            public string Description { get; private set; }

            /// <summary>
            /// Set (bits are 1!)
            /// 
            /// Only possible for _in-out_ and _input_ registers.
            /// 
            /// /! Must _close_ the register first and flag for caching - otherwise no! Race condition...
            /// </summary>
            /// <param name="bits">One or more bits to set high</param>
            public void SetBit(params byte[] bits)
            {
                UpdateBit(true, bits);
            }

            /// <summary>
            /// Clear (bits are 1!)
            /// 
            /// Only possible for _in-out_ and _input_ registers.
            /// 
            /// /! Must _close_ the register first and flag for caching - otherwise no! Race condition...
            /// </summary>
            /// <param name="bits">One or more bits to set high</param>
            public void ClearBit(params byte[] bits)
            {
                UpdateBit(false, bits);
            }

            /// <summary>
            /// Clear (bits are 1!)
            /// 
            /// Only possible for _in-out_ and _input_ registers.
            /// </summary>
            /// <param name="bits">One or more bits to destructively set high.</param>
            public void SetBitDestructive(params byte[] bits)
            {
                // This starts from zero, so every bit not listed is cleared on write. An empty
                // array writes 0.
                uint current = 0;                

                // Setup up value
                foreach (byte b in bits)
                {
                    Helpers.ApplyBitValue(ref current, b, true);
                }

                Update(current);
            }

            public void InsertValue(uint value, byte position, byte width)
            {
                // This is a read-modify-write: Query may come from the cache (cached Output or
                // InOut registers) or from hardware. Only the bits from position for width are
                // replaced.
                uint regValue = Query();

                Helpers.InsertBits(ref regValue, value, position, width);

                Update(regValue);
            }

            /// <summary>
            /// Destructively update the entire value of a register.  Note that it is difficult or impossible to clear bits from
            /// the set of a locked output register and as such updating is recommended only for _in-out_ and _input_ registers.
            /// 
            /// There is no verification that the value written to the register is reasonable in any way; the user must
            /// take care.
            /// 
            /// </summary>
            /// <param name="value"></param>
            public void Update(uint value)
            {
                if (_client == null)
                {
                    throw new InvalidProgramException("Can't use method if no VISA client defined!");
                }

                // Output and InOut registers are written whole. For a cached register the cache
                // follows the written value.
                if(Access == RegisterAccessType.Input)
                {
                    _client.Log(LogStatus.Exception, "Can't write to input register!");
                    throw new InvalidProgramException("Can't write to input register!");
                }
                ScpiErrorCodes status = _client.UpdateRegister(AbsoluteAddress, value, false);
                if (status != ScpiErrorCodes.NoError)
                {
                    _client.Log(LogStatus.Exception, "Failed update of register {0} (0x{1:X4}) - {2}", Description, AbsoluteAddress, status);
                    throw new CIUException(string.Format("Failed update of register {0}", status));
                }
                _client.Log(LogStatus.Info, "Register {0} (0x{1:X4}) updated to 0x{2:X4}", Description, AbsoluteAddress, value);

                if (Cached)
                {
                    // UpdateRegister has already refreshed the cache through UpdateRegisterCache.
                    // Setting it again here leaves the same value.
                    LastValue = value;
                }
            }

            /// <summary>
            /// Update one or more bits to in a sequence of bits.  Only possible for _in-out_ registers as they are readable.
            /// 
            /// /! Be carefull with out registers as they are generally 'locked' by the firmware.  The firmware might not
            /// have changed the locked state to allow you to write to them.
            /// </summary>
            /// <param name="bit">Bit to change</param>
            /// <param name="state">New state.  true = high, false = low</param>
            public void UpdateBit(byte bit, bool state)
            {
                UpdateBit(state, bit);
            }

            /// <summary>
            /// Internal bit altering function
            /// 
            /// /! Be carefull with out registers as they are generally 'locked' by the firmware.  The firmware might not
            /// have changed the locked state to allow you to write to them.
            /// </summary>
            /// <param name="state">State to put bit in (true = high, false = low)</param>
            /// <param name="bits">Bits to alter</param>
            private void UpdateBit(bool state, params byte[] bits)
            {
                // This starts at zero for the Input path. The Input path throws before the value
                // is used.
                uint current = 0;   // For output registers

                // Bail out if no client set
                if (_client == null)
                {
                    throw new InvalidProgramException("Can't use method if no VISA client defined!");
                }                

                // Firmware must prime output registers with base value
                ScpiErrorCodes status;
                // Output registers are not readable from the host. The bit change is applied on
                // top of the cached copy, and without the cache the write would wipe every other
                // bit. A cached copy never primed is refused, as for a cached read.
                if (Access == RegisterAccessType.Output)
                {
                    // Output registers must be cached or host write back is destructive
                    if (Cached)
                    {
                        current = _client.ReadCachedRegValue(AbsoluteAddress);
                    }
                    else
                    {
                        _client.Log(LogStatus.Exception, "Can't clear bits on non-cached register!");
                        throw new InvalidProgramException("Can't clear bits on non-cached register!");
                    }
                }
                else if (Access == RegisterAccessType.InOut)
                {
                    if (Cached)
                    {
                        current = _client.ReadCachedRegValue(AbsoluteAddress);
                    }
                    else
                    {
                        // A non-cached InOut register is read from hardware first, then changed
                        // and written back. Firmware writes that land between the read and the
                        // write are overwritten.
                        if ((status = _client.QueryRegister(AbsoluteAddress, out current, false)) != ScpiErrorCodes.NoError)
                        {
                            _client.Log(LogStatus.Exception, "Failed query of register {0}", status);
                            throw new CIUException(string.Format("Failed query of register {0}", status));
                        }
                    }
                }
                else if (Access == RegisterAccessType.Input)
                {
                    _client.Log(LogStatus.Exception, "Can't write to input register!");
                    throw new InvalidProgramException("Can't write to input register!");
                }

                // Setup up value
                foreach (byte b in bits)
                {
                    // The bits are applied in array order. An empty array writes the base value
                    // back unchanged.
                    Helpers.ApplyBitValue(ref current, b, state);
                }

                // Update
                if ((status = _client.UpdateRegister(AbsoluteAddress, current, false)) != ScpiErrorCodes.NoError)
                {
                    _client.Log(LogStatus.Exception, "Failed update of register {0} (0x{1:X4}) - {2}", Description, AbsoluteAddress, status);
                    throw new CIUException(string.Format("Failed update of register {0}", status));
                }
                _client.Log(LogStatus.Info, "Register {0} (0x{1:X4}) updated bit(s) {2} to {3}", Description, AbsoluteAddress, Helpers.ByteArrayToString(bits, 0, bits.Length), state?1:0);
            }

            /// <summary>
            /// Confirm a cached value against the actual containing value of a register on the hardware side.
            /// </summary>
            public void ConfirmCachedContent()
            {
                if (Access == RegisterAccessType.InOut)
                {
                    if (Cached)
                    {
                        ScpiErrorCodes status;
                        uint cmpValue;
                        // This calls Query directly with the relative offset instead of
                        // QueryRegister. QueryRegister would answer a cached InOut register from
                        // LastValue, and the comparison would always match.
                        if ((status = _client.Query(string.Format(":MEM:RD? {0},4", AbsoluteAddress - _client.BaseAddress), out cmpValue)) != ScpiErrorCodes.NoError)
                        {
                            _client.Log(LogStatus.Exception, "Failed query of register {0} - {1}", AbsoluteAddress, status);
                            throw new CIUException(string.Format("Failed query of register {0} - {1}", AbsoluteAddress, status));
                        }

                        // A mismatch is only logged. The cache is not corrected, so later reads
                        // still return LastValue.
                        if (LastValue != cmpValue)
                        {
                            _client.Log(LogStatus.Error, "REGISTER_CONF: FAILED Confirmation of in/out register {3} ({0:X4}) content failed - expected {1:X4}, detected {2:X4}",
                                                AbsoluteAddress, LastValue, cmpValue, Description);
                        }
                        else
                        {
                            _client.Log(LogStatus.Info, "REGISTER_CONF: Confirmed content of in/out register {2} ({0:X4}).  Value: {1:X4}",
                                AbsoluteAddress, cmpValue, Description);
                        }
                    }
                    else
                    {
                        _client.Log(LogStatus.Exception, "Can't confirm content on non-cached in/out register!");
                        throw new InvalidProgramException("Can't confirm content on non-cached in/out register!");
                    }
                }
                else
                {
                    _client.Log(LogStatus.Exception, "Can't confirm content on non-in/out register!");
                    throw new InvalidProgramException("Can't confirm content on non-in/out register!");
                }
            }

            /// <summary>
            /// Single bit query from a register that is readable (_In_ or _InOut_).
            /// </summary>
            /// <param name="bit">Bit to return value of</param>
            /// <returns>boolean value of bit requested</returns>
            public bool QueryBit(byte bit)
            {
                // QueryBits keys its result by the requested bit number, so indexing by bit
                // returns that bit's state.
                return QueryBits(bit)[bit];
            }

            /// <summary>
            /// Multiple bit states queried at once and returned in a dictionary indexed by requested bits.
            /// </summary>
            /// <param name="bits">Value to extract</param>
            /// <returns>A dictionary of booleans indexed by the requested bits</returns>
            public Dictionary<byte, bool> QueryBits(params byte[] bits)
            {
                uint current = 0;   // For output registers
                Dictionary<byte, bool> result = new Dictionary<byte, bool>(); // Output array
                bool queryNeeded = false;

                // Bail out if no client set
                if (_client == null)
                {
                    throw new InvalidProgramException("Can't use method if no VISA client defined!");
                }

                // Firmware must prime output registers with base value
                if (Access == RegisterAccessType.Output)
                {
                    // Output registers must be cached or host write back is destructive
                    if (Cached)
                    {
                        current = LastValue;
                    }
                    else
                    {
                        _client.Log(LogStatus.Exception, "Can't write to non-cached output register!");
                        throw new InvalidProgramException("Can't write to non-cached output register!");
                    }
                }
                else if (Access == RegisterAccessType.InOut)
                {
                    // Use cache???
                    if (Cached)
                    {
                        current = LastValue;
                    }
                    else
                    {
                        queryNeeded = true;
                    }
                }
                else
                {
                    queryNeeded = true;
                }
                if (queryNeeded)
                {
                    ScpiErrorCodes status;
                    if ((status = _client.QueryRegister(AbsoluteAddress, out current, false)) != ScpiErrorCodes.NoError)
                    {
                        _client.Log(LogStatus.Exception, "Failed query of register {0} (0x{1:X}) - {2}", Description, AbsoluteAddress, status);
                        throw new CIUException(string.Format("Failed query of register {0}", status));
                    }
                    _client.Log(LogStatus.Info, "Register {0} (0x{1:X4}) queried 0x{2:X4}", Description, AbsoluteAddress, current);
                }

                // Pickup bits
                foreach (byte i in bits)
                {
                    // A repeated bit number simply overwrites the same dictionary entry. An empty
                    // request still performs the hardware read when a query is needed.
                    result[i] = Helpers.IsBitSet(current, i);
                }

                return result;
            }

            public uint QueryBitValue(byte position, byte width)
            {
                uint value = 0;
                bool queryNeeded = false;

                // Bail out if no client set
                if (_client == null)
                {
                    throw new InvalidProgramException("Can't use method if no VISA client defined!");
                }

                if (Access == RegisterAccessType.Output)
                {
                    // Output registers must be cached or host write back is destructive
                    if (Cached)
                    {
                        value = LastValue;
                    }
                    else
                    {
                        _client.Log(LogStatus.Exception, "Can't query to non-cached output register!");
                        throw new InvalidProgramException("Can't query to non-cached output register!");
                    }
                    
                }
                else if (Access == RegisterAccessType.InOut)
                {
                    // Use cache???
                    if (Cached)
                    {
                        value = LastValue;
                    }
                    else
                    {
                        queryNeeded = true;
                    }
                }
                else
                {
                    queryNeeded = true;
                }
                if(queryNeeded)
                {
                    ScpiErrorCodes status;
                    if ((status = _client.QueryRegister(AbsoluteAddress, out value, false)) != ScpiErrorCodes.NoError)
                    {
                        _client.Log(LogStatus.Exception, "Failed query of register {0} (0x{1:X4}) - {2}", Description, AbsoluteAddress, status);
                        throw new CIUException(string.Format("Failed query of register {0}", status));
                    }
                    _client.Log(LogStatus.Info, "Register {0} (0x{1:X4}) queried: 0x{2:X4}", Description, AbsoluteAddress, value);
                }

                // Extract relevant data
                value = Helpers.ExtractBits(value, position, width);

                return value;
            }

            /// <summary>
            /// Query the underlying value of the register.  From LastValue for cached output registers, RegisterSet query otherwise.
            /// </summary>
            /// <returns>Underlying register value</returns>
            public uint Query()
            {
                uint value = 0;
                bool queryNeeded = false;

                // Bail out if no client set
                if (_client == null)
                {
                    throw new InvalidProgramException("Can't use method if no VISA client defined!");
                }

                if (Access == RegisterAccessType.Output)
                {
                    // Output registers must be cached or host write back is destructive
                    if (Cached)
                    {
                        value = LastValue;
                    }
                    else
                    {
                        _client.Log(LogStatus.Exception, "Can't query to non-cached output register!");
                        throw new InvalidProgramException("Can't query to non-cached output register!");
                    }

                }
                else if (Access == RegisterAccessType.InOut)
                {
                    // Use cache???
                    if (Cached)
                    {
                        value = LastValue;
                    }
                    else
                    {
                        queryNeeded = true;
                    }
                }
                else
                {
                    queryNeeded = true;
                }
                if (queryNeeded)
                {
                    ScpiErrorCodes status;
                    if ((status = _client.QueryRegister(AbsoluteAddress, out value, false)) != ScpiErrorCodes.NoError)
                    {
                        _client.Log(LogStatus.Exception, "Failed query of register {0} (0x{1:X}) - {2}", Description, AbsoluteAddress, status);
                        throw new CIUException(string.Format("Failed query of register {0}", status));
                    }
                    _client.Log(LogStatus.Info, "Register {0} (0x{1:X4}) queried: 0x{2:X4}", Description, AbsoluteAddress, value);
                }

                return value;
            }
            /// <summary>
            /// Write an empty value to the register
            /// 
            /// Only possible for _in-out_ and _input_ registers.
            /// 
            /// /* Must _close_ the register first and flag for caching - otherwise no! Race condition...
            /// </summary>
            public void Clear()
            {
                if (_client == null)
                {
                    throw new InvalidProgramException("Can't use method if no VISA client defined!");
                }
                // Clear writes 0 to Output and InOut registers alike. Input registers are refused
                // before any traffic.
                if (Access != RegisterAccessType.Output && Access != RegisterAccessType.InOut)
                {
                    _client.Log(LogStatus.Exception, "Can't write to input register!");
                    throw new InvalidProgramException("Can't write to input register!");
                }

                ScpiErrorCodes status;
                if ((status = _client.UpdateRegister(AbsoluteAddress, 0u, false)) != ScpiErrorCodes.NoError)
                {
                    _client.Log(LogStatus.Exception, "Failed clear register {0} (0x{1:X4}) - {2}", Description, AbsoluteAddress, status);
                    throw new CIUException(string.Format("Failed clear register {0}", status));
                }
                _client.Log(LogStatus.Info, "Register {0} (0x{1:X}) cleared", Description, AbsoluteAddress);

                if (Cached)
                {
                    // As in Update, the cache has already been set to 0 inside UpdateRegister.
                    LastValue = 0;
                }
            }

            /// <summary>
            /// The value is built only from the listed bits, starting from zero. It is written even
            /// for non-cached registers, but only a cached register keeps it as LastValue. This is
            /// the usual way to replace the uint.MaxValue marker before cached reads are allowed.
            /// </summary>
            public void SetInitialValue(params byte[] bits)
            {
                uint current = 0;   // For output registers

                // Bail out if no client set
                if (_client == null)
                {
                    throw new InvalidProgramException("Can't use method if no VISA client defined!");
                }

                if (Access != RegisterAccessType.Output && Access != RegisterAccessType.InOut)
                {
                    _client.Log(LogStatus.Exception, "Can't write to input register!");
                    throw new InvalidProgramException("Can't write to input register!");
                }

                // Setup up value
                foreach (byte b in bits)
                {
                    Helpers.ApplyBitValue(ref current, b, true);
                }

                ScpiErrorCodes status;
                if ((status = _client.UpdateRegister(AbsoluteAddress, current, false)) != ScpiErrorCodes.NoError)
                {
                    _client.Log(LogStatus.Exception, "Failed initial update of register {0} (0x{1:X4}) - {2}", Description, AbsoluteAddress, status);
                    throw new CIUException(string.Format("Failed initial update of register {0}", status));
                }
                _client.Log(LogStatus.Info, "Register {0} (0x{1:X4}) set initial value to 0x{2:X4}", Description, AbsoluteAddress, current);

                if (Cached)
                {
                    LastValue = current;
                }
            }

            public bool TryWaitForBitState(byte bit, bool state, uint timeoutMs = 1000, uint retryTimeoutMs = uint.MaxValue, string errorMsg = null)
            {
                bool found = false;

                // Start & end calc
                DateTime start = DateTime.Now;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMs);
                // uint.MaxValue for retryTimeoutMs means "no pause between polls". Any other value
                // must not exceed the overall timeout.
                if((uint.MaxValue != retryTimeoutMs) && retryTimeoutMs > timeoutMs)
                {
                    throw new InvalidProgramException("Retry timeout cannot be greater than overall timeout!");
                }
                // Poll as define
                while(!found && DateTime.Now - start < timeout)
                {
                    if(state == QueryBit(bit))
                    {
                        found = true;
                    }
                    // With no retry interval the loop polls back to back until the timeout
                    // expires. Each poll is a full QueryBit, so a hardware read for uncached
                    // registers.
                    if(!found && uint.MaxValue != retryTimeoutMs)
                    {
                        // The cast to int means values above int.MaxValue milliseconds are not
                        // representable. The earlier check bounds the value by timeoutMs only.
                        Thread.Sleep((int)retryTimeoutMs);
                    }
                }
                if (!found)
                {
                    if (errorMsg == null)
                    {
                        _client.Log(LogStatus.Warning, "Timeout waiting for required status condition (Register {2} {0:X4}, bit {1})", AbsoluteAddress, bit, Description);
                    }
                    else
                    {
                        _client.Log(LogStatus.Warning, "{3} (Register {2} {0:X4}, bit {1})", AbsoluteAddress, bit, Description, errorMsg);
                    }
                }

                return found;
            }

            public void WaitForBitState(byte bit, bool state, uint timeoutMs = 1000, uint retryTimeoutMs = uint.MaxValue, string exceptionMsg = null)
            {
                // The custom errorMsg is not forwarded, so the warning logged on timeout always
                // uses the default text.
                if (!TryWaitForBitState(bit, state, timeoutMs, retryTimeoutMs))
                {
                    if (exceptionMsg == null)
                    {
                        throw new CIUException("Timeout waiting for required status condition!");
                    }
                    else
                    {
                        throw new CIUException(exceptionMsg);
                    }
                }
            }

            private string Dump(bool extraIndent, uint current, Type objInfo, bool justSetBits)
            {
                // Use reflection to check values available
                var properties = objInfo.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.GetField);
                string result = "";
                if (properties != null &&  current != 0)
                {
                    foreach (var property in properties)
                    {
                        // are the properties bytes, look for corresponding bits
                        if (property.PropertyType == typeof(byte))
                        {
                            // Bit names come from public static byte properties declared on
                            // derived register classes. The instance argument is ignored for
                            // static properties.
                            byte bitPosition = (byte)property.GetValue(this, null);
                            // Each byte property is treated as a bit index. Example: a property
                            // valued 3 gives mask 0x8.
                            uint bitmask = (uint)1 << bitPosition;
                            if ((current & bitmask) == bitmask)
                            {
                                if (extraIndent) result += "\t";
                                if (justSetBits)
                                {
                                    result += string.Format("\tBit {0} ({1})\n", bitPosition, property.Name);
                                }
                                else
                                {
                                    result += string.Format("\tBit {0} ({1}): Set\n", bitPosition, property.Name);
                                }
                            }
                            else if(!justSetBits)
                            {
                                if (extraIndent) result += "\t";
                                result += string.Format("\tBit {0} ({1}): Clear\n", bitPosition, property.Name);
                            }
                        }
                    }
                }

                // Drop up into base class if needed
                if (objInfo != typeof(Register) && objInfo.BaseType != typeof(Register))
                {
                    result += Dump(extraIndent, current, objInfo.BaseType, justSetBits);
                }

                return result;
            }

            public string Dump(bool extraIndent, bool justSetBits = true)
            {
                uint current = Query();
                string result = "";
                if (extraIndent) result += "\t";
                result += string.Format("Register {0} ({1:X4}) - {2:X4}:\n", Description, AbsoluteAddress, current);
                if (current != 0)
                {
                    result += Dump(extraIndent, current, GetType(), justSetBits);
                }
                else
                {
                    if (extraIndent) result += "\t";
                    result += "\tNo bits set\n";
                }

                _client.Log(LogStatus.Info, result, justSetBits);
                return result;
            }

            public string Dump(uint value, bool extraIndent, bool justSetBits = true)
            {
                string result = "";
                if (extraIndent) result += "\t";
                result += string.Format("Register {0} ({1:X4}) - {2:X4}:\n", Description, AbsoluteAddress, value);
                if (value != 0)
                {
                    result += Dump(extraIndent, value, GetType(), justSetBits);
                }
                else
                {
                    if (extraIndent) result += "\t";
                    result += "\tNo bits set\n";
                }

                _client.Log(LogStatus.Info, result, justSetBits);
                return result;
            }

        }

        /// <summary>
        /// Synchronous instance management of the CIU Port connections.
        /// </summary>
        private CIUVisaClientManagement.CIUHiSlipSyncInstrument Client { get; set; }

        /// <summary>
        /// Attempt to re-establish a VISA connection (if its gone poweroff reset)
        /// </summary>
        /// <returns>true if re-established, false otherwise</returns>
        internal bool ReEstablishConnection()
        {
            // This reuses the device name of the current Client, so it needs a live Client
            // reference. The old instrument is disconnected and disposed, and its Disconnected
            // subscription moves to the new one. As in CreateClient, the new instrument gets its
            // back reference and board so that its later reconnects open the interface.
            var instrument = Management.CreateSyncInstrument(Address, CIUVisaClientManagement.HiSlipPort, Client.Device);
            instrument.Client = this;
            instrument.BoardId = Client.BoardId;
            Client.Disconnected -= Client_Disconnected;
            Client.Disconnect();
            Client.Dispose();
            instrument.Disconnected += Client_Disconnected;
            Client = instrument;
            return true;
        }

        /// <summary>
        /// Address of the banks _relative_ to the declared base address in the .info.mif file for the service.
        /// </summary>
        /// <sa ScpiErrorCodes.AddressOutOfRange</sa>
        public uint BaseAddress { get; private set; }

        /// <summary>
        /// Size of the banks _relative_ to the declared base address in the .info.mif file for the service.
        /// </summary>
        public uint Range { get; private set; }

        /// <summary>
        /// Internal command base used to talk to OASIS ICP/SCPI server system.
        /// </summary>
        public string CommandBase { get; private set; }

        /// <summary>
        /// Delegate for VISA connectivity updates
        /// </summary>
        public delegate void VisaConnectivityEvent(Object sender, VISAStatus status);
        /// <summary>
        /// Status enum used when reporting VISA connectivity events
        /// </summary>
        public enum VISAStatus
        {
            /// <summary>
            /// Disconnected
            /// </summary>
            ConnectionLost,
            /// <summary>
            /// Reconnection established
            /// </summary>
            ConnectionReestablished
        }

        /// <summary>
        /// Client subscribes to get VISA connectivity updates
        /// </summary>
        public event VisaConnectivityEvent VisaConnectivity;

        /// <summary>
        /// List of _defined registers.  Defined with _DefineRegister(...)_ and _only_ definded registers
        /// can be used.
        /// 
        /// /sa DefineRegister(...)
        /// </summary>
        private List<Register> _definedRegisters;

        /// <summary>
        /// Was the port opened?  If not most operations will fail.  Some informational operations like _QueryIDN(...)_
        /// can be used without an open interface to the CPU-IO interface.
        /// 
        /// /sa ScpiErrorCodes.InterfaceNotOpened
        /// </summary>
        private bool Opened { get; set; }

        private uint OpenedBoardId { get; set; }

        /// <exception cref="CIUException">Throws an exception if the reopen fails</exception>
        public ScpiErrorCodes ReopenInterface()
        {
            ScpiErrorCodes status;
            if (Opened)
            {
                // This reopens with the same board selector as the last successful open, including
                // the uint.MaxValue default.
                status = OpenInterface(OpenedBoardId);
            }
            else
            {
                Log(LogStatus.Error, "Failed to re-open {0}, {1} - not open", Name, Client.Address);
                status = ScpiErrorCodes.InterfaceNotOpened;
            }

            return status;
        }

        /// <summary>
        /// Was the open qualified for board status?
        /// </summary>
        private bool OpenHasStatus { get; set; }

        /// <summary>
        /// Called when the client conneciton is being opened; disables re-connection set-up until client's completed its conneciton!
        /// At this point DoingOpen = true
        /// </summary>
        private bool DoingOpen { get; set; }

        /// <summary>
        /// Safe to call CanRetry?
        /// </summary>
        public bool CanRetry
        {
            get
            {
                return !DoingOpen;
            }
        }
        /// <summary>
        /// Open interface to CIU and declare to firmware.
        ///
        /// /sa CIUServer.Service.OpenInterface(...)
        /// </summary>
        /// <param name="boardOffset">For systems mixing UXM and M9393A-era cards this can be set to identify which board to use for management.
        /// Default behaviour is to pick the first CIU found in the system.</param>
        /// <returns>Status of the open call</returns>
        public ScpiErrorCodes OpenInterface(uint boardOffset = uint.MaxValue)
        {
            string query;
            ScpiErrorCodes status;

            try
            {
                DoingOpen = true;
                // uint.MaxValue means "let the server pick the first CIU". It is also what
                // ReopenInterface passes back when the default was used.
                if (uint.MaxValue == boardOffset)
                {
                    query = ":OPEN?";
                }
                else
                {
                    query = string.Format(":OPEN? {0}", boardOffset);
                }

                Log(LogStatus.Info, "Opening interface to {0}, {1}....", Name, Client.Address);
                // The order is OPEN, then BASE, then SIZE. Each step runs only if the previous one
                // returned NoError, and the first failing status is what the caller gets.
                if ((status = Query(query)) == ScpiErrorCodes.NoError)
                {
                    uint addr;
                    if ((status = Query(":INFO:BASE?", out addr)) == ScpiErrorCodes.NoError)
                    {
                        // BaseAddress is stored before SIZE is confirmed. A failed SIZE query
                        // therefore leaves the new base paired with the old Range while Opened
                        // keeps its previous state.
                        BaseAddress = addr;
                        if ((status = Query(":INFO:SIZE?", out addr)) == ScpiErrorCodes.NoError)
                        {
                            Range = addr;
                            Log(LogStatus.Info, "Interface to {0}, {1} open", Name, Client.Address);
                            // Opened and OpenedBoardId are set only once all three queries
                            // succeed. ReopenInterface depends on them.
                            Opened = true;
                            OpenedBoardId = boardOffset;
                            OpenHasStatus = false;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // DoingOpen is always cleared, even on exception. Otherwise CanRetry would stay
                // false and disable every later retry.
                DoingOpen = false;
            }

            return status;
        }

        /// <summary>
        /// Instance name of the cilent
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Target VISA address
        /// </summary>
        public string Address
        {
            get
            {
                return Client.Address;
            }
        }

        /// <summary>
        /// Request timeout defined in constructor for future use
        /// </summary>
        private int RequestTimeout { get; set; }

        /// <summary>
        /// Creates the client on top of an established HiSlip instrument connection.
        /// </summary>
        /// <param name="parent">Owning management client</param>
        /// <param name="commandBase">Command base prefixed to SCPI commands starting with a separator</param>
        /// <param name="instrument">Instrument connection used by this client</param>
        /// <param name="logger">Logger used by the client</param>
        /// <param name="debugName">Instance name used in logs</param>
        /// <param name="timeout">Request timeout</param>
        public CIUVisaClient(CIUVisaClientManagement parent, string commandBase, ref CIUVisaClientManagement.CIUHiSlipSyncInstrument instrument, Logger logger, string debugName, int timeout)
            : base(logger, commandBase + "VISA")
        {
            // The Disconnected handler is attached here, moved to the new instrument by
            // ReEstablishConnection and detached in Dispose.
            Client = instrument;
            Client.Disconnected += Client_Disconnected;
            CommandBase = commandBase;
            _definedRegisters = new List<Register>();
            Management = parent;
            NumberOfReconnections = 0;
            VISARequestMaximum = new TimeSpan(0, 0, 5);
            Name = debugName;
            RequestTimeout = timeout;
        }

        /// <summary>
        /// VISA max transaction before indication of a likely slow response as a logged warning.
        /// </summary>
        private TimeSpan VISARequestMaximum { get; set; }

        /// <summary>
        /// General system level client mutex timeout
        /// </summary>
        private int TransactionMutexTimeout { get; set; }

        /// <summary>
        /// Lock internal client mutex
        /// </summary>
        private void Lock()
        {
        }

        /// <summary>
        /// Unlock internal client mutex
        /// </summary>
        private void Unlock()
        {
        }

        /// <summary>
        /// Link to the CIU Server management client for changelist changes
        /// </summary>
        private CIUVisaClientManagement Management { get; set; }

        /// <summary>
        /// initial is true only on the first send of a request, so the command text used for
        /// logging gains the hex payload just once.
        /// </summary>
        private void ExecuteInternal(bool initial, ref string query, ref byte[] data)
        {
            DateTime startTime = DateTime.Now;

            if (data != null)
            {
                // The ASCII command text is followed directly by the binary payload in one buffer.
                // Using query.Length as the byte count assumes one byte per character, which holds
                // for ASCII.
                byte[] fullData = new byte[data.Length + query.Length];
                Array.Copy(Encoding.ASCII.GetBytes(query), fullData, query.Length);
                Array.Copy(data, 0, fullData, query.Length, data.Length);
                Client.Command(fullData, RequestTimeout);
                // Only the first attempt appends the hex payload to the command text. The text is
                // used for logging only, and retries reuse the already extended string, so the
                // payload would otherwise be appended twice.
                if (initial)
                {
                    query += Helpers.ByteArrayToHexString(data, 0, data.Length);
                }
            }
            else
            {
                Client.Command(query, RequestTimeout);
            }

            DateTime stopTime = DateTime.Now;
            // Slow calls are only logged against VISARequestMaximum (5 s, set in the constructor).
            // They are not aborted here; RequestTimeout governs the actual wait.
            if ((stopTime - startTime) > VISARequestMaximum)
            {
                Log(LogStatus.Warning, "VISA query {0} took longer than expected ({1} vs {2})", query, stopTime - startTime, VISARequestMaximum);
            }
        }

        /// <summary>
        /// For logging statistics used in disposing clients.  Should not ever be non-zero
        /// </summary>
        private int NumberOfReconnections { get; set; }

        /// <summary>
        /// A generic execute command - note that the caller is responsible for the _:_ (separator)
        /// at the start of the SCPI command for general _execute_ type (non query) SCPI commands.
        /// </summary>
        /// <param name="query">Execute SCPI query string.  Beware that the leading _:_ is required for non-query/responsive SCPI commands.</param>
        /// <param name="data">Optional data used with SCPI query as a LSB first/LSBit first byte array.</param>
        /// <returns>Status of the query.</returns>
        /// <exception cref="CIUException">Throws a _CIUException_ if VISA/SCPI _Execute_ fails.  The underlying exception is wrapped for access.</exception>
        /// <exception cref="System.Net.Sockets.SocketException">Usually indicative that the CIU port that the SCPI call attempted to go out on is not reachable, or the CIU itself is not responding.</exception>
        /// <exception cref="TimeoutException">The CIU we think we are connected re-connection mechanism after a timeout limit.</exception>
        public ScpiErrorCodes Execute(string query, byte[] data = null)
        {
            ScpiErrorCodes status;

            Lock();
            // CommandBase is prefixed only to commands that begin with ':'. Because query is
            // passed by ref, every retry reuses the prefixed text and never prefixes it twice.
            if (query.StartsWith(":"))
            {
                query = string.Format("{0}{1}", CommandBase, query);
            }

            try
            {
                ExecuteInternal(true, ref query, ref data);
                status = ScpiErrorCodes.NoError;
            }
            catch (TimeoutException ex)
            {
                // No immediate retry is made while OpenInterface is running. Failures during the
                // open propagate as VisaException instead.
                if (CanRetry)
                {
                    try
                    {
                        // try to execute again
                        ExecuteInternal(false, ref query, ref data);
                        NumberOfReconnections++;
                        status = ScpiErrorCodes.NoError;
                        if (VisaConnectivity != null)
                        {
                            VisaConnectivity(this, CIUVisaClient.VISAStatus.ConnectionReestablished);
                        }
                    }
                    catch (SCPIException ex2)
                    {
                        Log(LogStatus.Exception, "SCPI Exception {0}", ex2);
                        throw new VisaException("SCPI exception re-connecting to device", ex2);
                    }
                    catch (TimeoutException ex2)
                    {
                        Log(LogStatus.Exception, "Timeout Exception {0}", ex2);
                        throw new VisaException("Timeout exception re-connecting to device", ex2);
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Timeout Exception {0}", ex);
                    throw new VisaException("Timeout exception re-connecting to device", ex);
                }
            }
            catch (SCPIException ex)
            {
                try
                {
                    if (CanRetry)
                    {
                        // try to execute again
                        ExecuteInternal(false, ref query, ref data);
                        NumberOfReconnections++;
                        status = ScpiErrorCodes.NoError;
                        if (VisaConnectivity != null)
                        {
                            VisaConnectivity(this, CIUVisaClient.VISAStatus.ConnectionReestablished);
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "SCPI Exception {0}", ex);
                        throw;
                    }
                }
                catch (SCPIException ex2)
                {
                    Log(LogStatus.Exception, "SCPI Exception {0}", ex2);
                    throw new VisaException("SCPI exception re-connecting to device", ex2);
                }
                catch (TimeoutException ex2)
                {
                    Log(LogStatus.Exception, "Timeout Exception {0}", ex2);
                    throw new VisaException("Timeout exception re-connecting to device", ex2);
                }
            }
            catch (VisaException ex)
            {
                // A full reconnect through Management is attempted only for a VisaException that
                // carries a code Management classes as recoverable, and only when reestablishment
                // is enabled. Anything else is rethrown.
                if (Management.SupportReestablishmentOnFailure && ex.HasErrorCode && Management.IsRecoverableSCPIError(ex.Status))
                {
                    Log(LogStatus.Error, "VISA error communicating with device {0}, attempting to reconnect.", ex.Status);
                    if (VisaConnectivity != null)
                    {
                        // Subscribers are told ConnectionLost before the reconnect attempt. On
                        // success they also receive ConnectionReestablished, so a handler may see
                        // both events in one call.
                        VisaConnectivity(this, CIUVisaClient.VISAStatus.ConnectionLost);
                    }
                    try
                    {
                        ScpiErrorCodes reconnectionStatus = Management.ReestablishConnection(this, Management.ReestablishmentTimeoutMilliseconds);
                        if (reconnectionStatus == ScpiErrorCodes.NoError)
                        {
                            Log(LogStatus.Info, "Re-established connection to VISA device");
                            // After a successful reconnect the command is sent exactly once more.
                            // A further failure escapes through the catch below.
                            ExecuteInternal(false, ref query, ref data);
                            NumberOfReconnections++;
                            status = ScpiErrorCodes.NoError;
                            if (VisaConnectivity != null)
                            {
                                VisaConnectivity(this, CIUVisaClient.VISAStatus.ConnectionReestablished);
                            }
                        }
                        else
                        {
                            Log(LogStatus.Error, "VISA error communicating with device, failed reconnect");
                            throw new VisaException("Failed to re-establish VISA connection", ex);
                        }
                    }
                    catch (Exception ex2)
                    {
                        Log(LogStatus.Exception, "Exception {0}", ex2);
                        // Every path that leaves by exception calls Unlock before rethrowing.
                        // Success paths unlock just before returning, so Lock and Unlock stay
                        // paired.
                        Unlock();
                        throw;
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Exception {0}", ex);
                    Unlock();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Log(LogStatus.Exception, "Exception {0}", ex);
                Unlock();
                throw;
            }

            Log(LogStatus.Scpi, "{0}: {1}", query, status);
            Unlock();
            return status;
        }

        /// <summary>
        /// Client-side registration function - each register that is going to be used with the CIU-Register queries
        /// must be defined here before any interfacing with the CIU.
        /// 
        /// This defines the classification in the context of _service_ declared registers - that is how they are declared
        /// in the _*.info.mif_ file associated with the service.
        /// 
        /// /sa ScpiErrorCodes.NoError, ScpiErrorCodes.InterfaceNotOpened
        /// </summary>
        /// <param name="reg">Register to define</param>
        public void DefineRegister(Register reg)
        {
            // Absolute addresses must be unique. Every later lookup uses Single() and depends on
            // exactly one match.
            if (_definedRegisters.Count(x => x.AbsoluteAddress == reg.AbsoluteAddress) > 0)
            {
                Log(LogStatus.Exception, "Can't define register {0:X4} - already present", reg.AbsoluteAddress);
                throw new InvalidProgramException(string.Format("Can't define register {0:X4} - already present", reg.AbsoluteAddress));
            }

            _definedRegisters.Add(reg);
        }

        private uint ReadCachedRegValue(uint absoluteRegister)
        {
            uint result = 0;
            try
            {
                Register reg = _definedRegisters.Single(x => x.AbsoluteAddress == absoluteRegister);
                if (RegisterAccessType.Output == reg.Access || RegisterAccessType.InOut == reg.Access)
                {
                    if (reg.Cached)
                    {
                        // The uint.MaxValue marker means SetInitialValue, Update or LastValue has
                        // not primed the cache yet.
                        if (reg.LastValue != uint.MaxValue)
                        {
                            result = reg.LastValue;
                        }
                        else
                        {
                            Log(LogStatus.Exception, "Can't read register {0:X4} - no initial value defined!", absoluteRegister);
                            throw new InvalidProgramException(string.Format("Can't read register {0:X4} - no initial value defined!", absoluteRegister));
                        }
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Can't read register {0:X4} - not cached!", absoluteRegister);
                        throw new InvalidProgramException(string.Format("Can't read register {0:X4} - not cached!", absoluteRegister));
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Can't cache input register {0:X4}!", absoluteRegister);
                    throw new InvalidProgramException(string.Format("Can't cache input register {0:X4}!", absoluteRegister));
                }
            }
            catch
            {
                Log(LogStatus.Exception, "Can't use register {0:X4} - not defined", absoluteRegister);
                throw new InvalidProgramException(string.Format("Can't use register {0:X4} - not defined", absoluteRegister));
            }

            return result;
        }

        /// <summary>
        /// Internal convenience access checker
        /// </summary>
        /// <param name="absoluteRegister">Register (absolute)</param>
        /// <param name="read">True if read access, false if write</param>
        /// <returns>true if ok to do read/write to that register, exception thrown otherwise;</returns>
        private bool CheckRegisterAccess(uint absoluteRegister, bool read)
        {
            bool result = false;

            // See if we have that register defined (& throw exception if not)
            try
            {
                // Single() relies on DefineRegister keeping absolute addresses unique. It throws
                // both for an undefined address and for a duplicate one.
                Register reg = _definedRegisters.Single(x => x.AbsoluteAddress == absoluteRegister);

                // Switch on type of access
                if (read)
                {
                    // On a read, false means "serve from the host cache" and true means "go to
                    // hardware". Cached Output and InOut registers never reach the wire. An Input
                    // register or a non-cached InOut register always does.
                    switch (reg.Access)
                    {
                        case RegisterAccessType.Output:
                            // If its cached, its ok; otherwise its bad read statement
                            if (reg.Cached)
                            {
                                if (reg.LastValue != uint.MaxValue)
                                {
                                    result = false;
                                }
                                else
                                {
                                    Log(LogStatus.Exception, "Can't read register {0:X4} - no initial value set-up!", absoluteRegister);
                                    throw new InvalidProgramException(string.Format("Can't read register {0:X4} - no initial value set-up!", absoluteRegister));
                                }
                            }
                            else
                            {
                                Log(LogStatus.Exception, "Can't read register {0:X4} - defined as output", absoluteRegister);
                                throw new InvalidProgramException(string.Format("Can't read register {0:X4} - defined as output", absoluteRegister));
                            }
                            break;

                        case RegisterAccessType.InOut:
                            if (reg.Cached)
                            {
                                if (reg.LastValue != uint.MaxValue)
                                {
                                    result = false;
                                }
                                else
                                {
                                    Log(LogStatus.Exception, "Can't read register {0:X4} - no initial value set-up!", absoluteRegister);
                                    throw new InvalidProgramException(string.Format("Can't read register {0:X4} - no initial value set-up!", absoluteRegister));
                                }
                            }
                            else
                            {
                                result = true;
                            }
                            break;

                        default:
                            result = true;
                            break;
                    }

                }
                else
                {
                    // Writes are refused only for Input registers. Output and InOut writes always
                    // go to hardware, and the cache is refreshed afterwards in
                    // UpdateRegisterCache.
                    if (RegisterAccessType.Input == reg.Access)
                    {
                        Log(LogStatus.Exception, "Can't write register {0:X4} - defined as input!", absoluteRegister);
                        throw new InvalidProgramException(string.Format("Can't write register {0:X4} - defined as input!", absoluteRegister));
                    }
                    else
                    {
                        result = true;
                    }
                }
            }
            catch
            {
                Log(LogStatus.Exception, "Can't use register {0:X4} - not defined", absoluteRegister);
                throw new InvalidProgramException(string.Format("Can't use register {0:X4} - not defined", absoluteRegister));
            }

            return result;
        }

        /// <summary>
        /// Process register cache updates
        /// </summary>
        /// <param name="absoluteRegister">Register to update (absolute, non-relative)</param>
        /// <param name="value">New value</param>
        private void UpdateRegisterCache(uint absoluteRegister, uint value)
        {
            // See if we have that register defined (& throw exception if not)
            try
            {
                // An uncached register is looked up only to confirm it is defined. Its value is
                // not stored.
                Register reg = _definedRegisters.Single(x => x.AbsoluteAddress == absoluteRegister);
                if (reg.Cached)
                {
                    reg.LastValue = value;

                }
            }
            catch
            {
                Log(LogStatus.Exception, "Can't use register {0:X4} - not defined", absoluteRegister);
                throw new InvalidProgramException(string.Format("Can't use register {0:X4} - not defined", absoluteRegister));
            }
        }

        private ScpiErrorCodes CheckRange(uint absoluteRegister, out uint offsetRegister)
        {
            ScpiErrorCodes result = ScpiErrorCodes.AddressOutOfRange;

            // The upper bound is exclusive. Example: BaseAddress 0x1000, Range 0x100. Absolute
            // 0x1010 passes with offset 0x10, and absolute 0x1100 gives AddressOutOfRange.
            // BaseAddress and Range are only meaningful after OpenInterface has succeeded.
            if (absoluteRegister >= BaseAddress && absoluteRegister < (BaseAddress + Range))
            {
                result = ScpiErrorCodes.NoError;
                offsetRegister = absoluteRegister - BaseAddress;
            }
            else
            {
                result = ScpiErrorCodes.AddressOutOfRange;
                offsetRegister = 0;
            }

            return result;
        }

        /// <summary>
        /// Query an output/input/in-out service I/O register and return it's value as a 32-bit integer
        /// 
        /// /note Output internal cached registers return the internally cached value back instead of sending a query request to the CIU.  It is usefull to be able to read back
        /// output registers and query their values rather than just setting them!  Any other type of register (input, in-out) will _always_ force a query.
        /// 
        /// Accuracy of the cached value will depend on correct use of _DefineRegister_ and any updates and confirmations carried out; this only operates for cached registers.
        /// 
        /// For example, that exceptions are thrown if registers are defined wrongly during client-side _DefineRegister_ queries, or when warnings caused by take locked registers, or
        /// races are introduced.
        /// 
        /// For a non-cached output register that is queried back, NoError will be returned, but the actual reported/queried state will be garbabe.  It is _crucial_ to declare registers properly
        /// and where warranted, maintain the firmware-side in order to use _cached_ output registers for read-back to be usefull.
        /// 
        /// /sa ScpiErrorCodes.RegisterAccessError, ScpiErrorCodes.NoError, .AddressOutOfRange
        /// </summary>
        /// <param name="reg">Address of register, relative to base CIU port (+OPEN + Port)</param>
        /// <param name="value">Initialised current 32-bit value of register as a little endian binary word</param>
        /// <param name="log">True to log the query</param>
        public ScpiErrorCodes QueryRegister(uint reg, out uint value, bool log)
        {
            ScpiErrorCodes status;
            value = 0;
            // The access check runs before the range check. A cached register is therefore
            // answered from LastValue even when its address lies outside the opened window.
            if (CheckRegisterAccess(reg, true))
            {
                uint offset;
                if ((status = CheckRange(reg, out offset)) == ScpiErrorCodes.NoError)
                {
                    // The offset sent to ":MEM:RD?" is relative to BaseAddress, not absolute. The
                    // trailing 4 is the byte count of a 32-bit word.
                    if ((status = Query(string.Format(":MEM:RD? {0},4", offset), out value)) == ScpiErrorCodes.NoError)
                    {
                        if(log)
                        {
                            Log(LogStatus.Info, "Query of register 0x{0:X4} returns 0x{1:X4}", reg, value);
                        }
                    }
                }
            }
            else
            {
                // Query the cached value
                value = ReadCachedRegValue(reg);
                status = ScpiErrorCodes.NoError;
            }

            return status;
        }

        /// <summary>
        /// Query a byte output/input/in-out service I/O register and return it's value as an 8-bit byte
        /// 
        /// /note Output internal cached registers return the internally cached value back instead of sending a query request to the CIU.  It is usefull to be able to read back
        /// output registers and query their values rather than just setting them!  Any other type of register (input, in-out) will _always_ force a query.
        /// 
        /// Accuracy of the cached value will depend on correct use of _DefineRegister_ and any updates and confirmations carried out; this only operates for cached registers.
        /// 
        /// For example, that exceptions are thrown if registers are defined wrongly during client-side _DefineRegister_ queries, or when warnings caused by take locked registers, or
        /// races are introduced.
        /// 
        /// For a non-cached output register that is queried back, NoError will be returned, but the actual reported/queried state will be garbabe.  It is _crucial_ to declare registers properly
        /// and where warranted, maintain the firmware-side in order to use _cached_ output registers for read-back to be usefull.
        /// 
        /// /sa ScpiErrorCodes.RegisterAccessError, ScpiErrorCodes.NoError, .AddressOutOfRange
        /// </summary>
        /// <param name="reg">Address of register, relative to base CIU port (+OPEN + Port)</param>
        /// <param name="value">Initialised current 8-bit value of register</param>
        /// <param name="log">True to log the query</param>
        public ScpiErrorCodes QueryRegister(uint reg, out byte value, bool log)
        {
            ScpiErrorCodes status;
            string response;
            value = 0;
            if (CheckRegisterAccess(reg, true))
            {
                uint offset;
                if ((status = CheckRange(reg, out offset)) == ScpiErrorCodes.NoError)
                {
                    if ((status = Query(string.Format(":MEM:RD? {0},1", offset), out response)) == ScpiErrorCodes.NoError)
                    {
                        // byte.Parse throws on anything outside 0..255 or on a non-numeric reply.
                        // That exception is not turned into a status code.
                        value = byte.Parse(response);
                        if (log)
                        {
                            Log(LogStatus.Info, "Query of register 0x{0:X4} returns 0x{1:X1}", reg, value);
                        }
                    }
                }
            }
            else
            {
                // Query the cached value
                value = (byte)ReadCachedRegValue(reg);
                status = ScpiErrorCodes.NoError;
            }

            return status;
        }

        /// <summary>
        /// Update an input/in-out service I/O register
        /// 
        /// /note Registers are cached if configured as such.  This means the last query or last update is always available to the firmware without setting up an exchange; the cached value
        /// is updated on a _successful_ update method call.
        /// 
        /// /sa ScpiErrorCodes.RegisterAccessError, ScpiErrorCodes.NoError, .AddressOutOfRange
        /// </summary>
        /// <param name="reg">Address of register, relative to base CIU port (+OPEN + Port)</param>
        /// <param name="value">New little-endian ordered value to place into the register</param>
        /// <param name="log">True to log the update</param>
        public ScpiErrorCodes UpdateRegister(uint reg, uint value, bool log)
        {
            ScpiErrorCodes status;
            if (CheckRegisterAccess(reg, false))
            {
                uint offset;
                if ((status = CheckRange(reg, out offset)) == ScpiErrorCodes.NoError)
                {
                    // Writes go through the status-only Query overload. The device answers
                    // ":MEM:WR?" with a bare status integer, not "status,value".
                    if ((status = Query(string.Format(":MEM:WR? {0},4,{1}", offset, value))) == ScpiErrorCodes.NoError)
                    {
                        if(log)
                        {
                            Log(LogStatus.Info, "Updated register 0x{0:X4} to 0x{1:X4}", reg, value);
                        }
                        // The cache is refreshed only after the device reports NoError, so a
                        // failed write leaves LastValue unchanged.
                        UpdateRegisterCache(reg, value);
                    }
                }
            }
            else
            {
                status = ScpiErrorCodes.RegisterAccessError;
            }

            return status;
        }

        /// <summary>
        /// Update an input/in-out service I/O register
        /// 
        /// /note Registers are cached if configured as such.  This means the last query or last update is always available to the firmware without setting up an exchange; the cached value
        /// is updated on a _successful_ update method call.
        /// 
        /// /sa ScpiErrorCodes.RegisterAccessError, ScpiErrorCodes.NoError, .AddressOutOfRange
        /// </summary>
        /// <param name="reg">Address of register, relative to base CIU port (+OPEN + Port)</param>
        /// <param name="value">New little-endian ordered value to place into the register</param>
        /// <param name="log">True to log the update</param>
        public ScpiErrorCodes UpdateRegister(uint reg, byte value,bool log)
        {
            ScpiErrorCodes status;
            if (CheckRegisterAccess(reg, false))
            {
                uint offset;
                if ((status = CheckRange(reg, out offset)) == ScpiErrorCodes.NoError)
                {
                    if ((status = Query(string.Format(":MEM:WR? {0},1,{1}", offset, value))) == ScpiErrorCodes.NoError)
                    {
                        if (log)
                        {
                            Log(LogStatus.Info, "Updated register 0x{0:X4} to 0x{1:X1}", reg, value);
                        }
                        // The byte value is widened to uint before caching. The cached word then
                        // holds only the low byte, with the upper 24 bits cleared.
                        UpdateRegisterCache(reg, value);
                    }
                }
            }
            else
            {
                status = ScpiErrorCodes.RegisterAccessError;
            }

            return status;
        }

        /// <summary>
        /// Query a SCPI response from the STBT which will return an error if the query is incorrect, otherwise
        /// attempt to parse the response.
        /// </summary>
        /// <param name="query">SCPI query string to transmit to the CIU for the service</param>
        /// <param name="response">Response string (if applicable) from the service</param>
        public void QueryInternal(bool initial, ref string query, out string response, ref byte[] data)
        {
            // This mirrors ExecuteInternal but returns the device reply. The same single-append
            // rule applies to the logged text when a data payload is present.
            DateTime startTime = DateTime.Now;

            if (data != null)
            {
                byte[] fullData = new byte[data.Length + query.Length];
                Array.Copy(Encoding.ASCII.GetBytes(query), fullData, query.Length);
                Array.Copy(data, 0, fullData, query.Length, data.Length);
                response = Client.Query(fullData, RequestTimeout);
                if (initial)
                {

                    query += Helpers.ByteArrayToHexString(data, 0, data.Length);
                }
            }
            else
            {
                response = Client.Query(query, RequestTimeout);
            }

            DateTime stopTime = DateTime.Now;
            if ((stopTime - startTime) > VISARequestMaximum)
            {
                Log(LogStatus.Warning, "VISA query {0} took longer than expected ({1} vs {2})", query, stopTime - startTime, VISARequestMaximum);
            }
        }

        /// <summary>
        /// A generic query command - note that the caller is responsible for all separator characters
        /// for SCPI.
        /// </summary>
        /// <param name="query">SCPI query string - note that the response is a simple int value (0 = ok, everything else is not)</param>
        /// <param name="data">Optional by array accompanying SCPI command</param>
        /// <returns>The status of the query.b</returns>
        public ScpiErrorCodes Query(string query, byte[] data = null)
        {
            ScpiErrorCodes status;
            string response;

            Lock();
            if (query.StartsWith(":"))
            {
                query = string.Format("{0}{1}", CommandBase, query);
            }

            try
            {
                // The VisaException branch below handles this call only. Exceptions thrown inside
                // the SCPIException and Timeout handlers leave this try and are not caught by the
                // later catch blocks, so they skip Unlock.
                QueryInternal(true, ref query, out response, ref data);
            }
            catch (SCPIException ex)
            {
                try
                {
                    if (CanRetry)
                    {
                        Log(LogStatus.Error, "Lost connection to VISA device ({0})!  Attempt reconnection and retry query....", ex.Message);
                        QueryInternal(false, ref query, out response, ref data);
                        Log(LogStatus.Warning, "Re-established connection to VISA device");
                        NumberOfReconnections++;
                    }
                    else
                    {
                        Log(LogStatus.Exception, "SCPI Exception {0}", ex);
                        throw new VisaException("SCPI exception re-connecting to device", ex);
                    }
                }
                catch (SCPIException ex2)
                {
                    Log(LogStatus.Exception, "SCPI Exception {0}", ex2);
                    throw new VisaException("SCPI exception re-connecting to device", ex2);
                }
                catch (TimeoutException ex2)
                {
                    Log(LogStatus.Exception, "Timeout Exception {0}", ex2);
                    throw new VisaException("Timeout exception re-connecting to device", ex2);
                }
            }
            catch (TimeoutException ex)
            {
                try
                {
                    if (CanRetry)
                    {
                        Log(LogStatus.Error, "Lost connection to VISA device (timeout - {0})!  Attempt reconnection and retry query....", ex.Message);
                        QueryInternal(false, ref query, out response, ref data);
                        Log(LogStatus.Warning, "Re-established connection to VISA device");
                        NumberOfReconnections++;
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Timeout Exception {0}", ex);
                        throw new VisaException("Timeout exception", ex);
                    }
                }
                catch (SCPIException ex2)
                {
                    Log(LogStatus.Exception, "SCPI Exception {0}", ex2);
                    throw new VisaException("SCPI exception re-connecting to device", ex2);
                }
                catch (TimeoutException ex2)
                {
                    Log(LogStatus.Exception, "Timeout Exception {0}", ex2);
                    throw new VisaException("Timeout exception re-connecting to device", ex2);
                }
            }
            catch (VisaException ex)
            {
                if (Management.SupportReestablishmentOnFailure && ex.HasErrorCode && Management.IsRecoverableSCPIError(ex.Status))
                {
                    Log(LogStatus.Error, "VISA error communicating with device {0}, attempting to reconnect.", ex.Status);
                    try
                    {
                        ScpiErrorCodes reconnectionStatus = Management.ReestablishConnection(this, Management.ReestablishmentTimeoutMilliseconds);
                        if (reconnectionStatus == ScpiErrorCodes.NoError)
                        {
                            Log(LogStatus.Info, "Re-established connection to VISA device");
                            QueryInternal(false, ref query, out response, ref data);
                            NumberOfReconnections++;
                        } else
                        {
                            Log(LogStatus.Error, "VISA error communicating with device, failed reconnect");
                            throw new VisaException("Failed to re-establish VISA connection", ex);
                        }
                    }
                    catch (Exception ex2)
                    {
                        Log(LogStatus.Exception, "Exception {0}", ex2);
                        Unlock();
                        throw;
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Exception {0}", ex);
                    Unlock();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Log(LogStatus.Exception, "Exception {0}", ex);
                Unlock();
                throw;
            }
            Unlock();
            try
            {
                // This overload expects the whole reply to be a bare integer status. Example: "0"
                // gives NoError and "7" gives UnknownError. A non-numeric reply throws rather than
                // returning BadResponse.
                status = (int.Parse(response)) switch
                {
                    0 => ScpiErrorCodes.NoError,
                    1 => ScpiErrorCodes.ScpiError,
                    2 => ScpiErrorCodes.TimeoutError,
                    _ => ScpiErrorCodes.UnknownError,
                };
            }
            catch (Exception ex)
            {
                Log(LogStatus.Exception, "Exception {0}", ex);
                throw;
            }

            Log(LogStatus.Scpi, "{0} : {1}", query, status);
            return status;
        }

        /// <summary>
        /// A generic query command that returns a data string with the execution status, typically an
        /// IDN query string.
        /// </summary>
        /// <param name="query">SCPI query</param>
        /// <param name="response">Extracted response from target</param>
        /// <param name="data">Optional by array accompanying SCPI command</param>
        public ScpiErrorCodes Query(string query, out string response, byte[] data = null)
        {
            ScpiErrorCodes status;

            Lock();
            if (query.StartsWith(":"))
            {
                query = string.Format("{0}{1}", CommandBase, query);
            }

            try
            {
                QueryInternal(true, ref query, out response, ref data);
            }
            catch (SCPIException ex)
            {
                try
                {
                    if (CanRetry)
                    {
                        Log(LogStatus.Error, "Lost connection to VISA device ({0})!  Attempt reconnection and retry query....", ex.Message);
                        QueryInternal(false, ref query, out response, ref data);
                        Log(LogStatus.Warning, "Re-established connection to VISA device");
                        NumberOfReconnections++;
                    }
                    else
                    {
                        Log(LogStatus.Exception, "SCPI Exception {0}", ex);
                        throw new VisaException("SCPI exception re-connecting to device", ex);
                    }
                }
                catch (SCPIException ex2)
                {
                    Log(LogStatus.Exception, "SCPI Exception {0}", ex2);
                    throw new VisaException("SCPI exception re-connecting to device", ex2);
                }
                catch (TimeoutException ex2)
                {
                    Log(LogStatus.Exception, "Timeout Exception {0}", ex2);
                    throw new VisaException("Timeout exception re-connecting to device", ex2);
                }
            }
            catch (TimeoutException ex)
            {
                try
                {
                    if (CanRetry)
                    {
                        Log(LogStatus.Error, "Lost connection to VISA device (timeout - {0})!  Attempt reconnection and retry query....", ex.Message);
                        QueryInternal(false, ref query, out response, ref data);
                        NumberOfReconnections++;
                        Log(LogStatus.Warning, "Re-established connection to VISA device");
                    }
                    else
                    {
                        Log(LogStatus.Exception, "Timeout Exception {0}", ex);
                        throw new VisaException("Timeout exception connecting to device", ex);
                    }
                }
                catch (SCPIException ex2)
                {
                    Log(LogStatus.Exception, "SCPI Exception {0}", ex2);
                    throw new VisaException("SCPI exception re-connecting to device", ex2);
                }
                catch (TimeoutException ex2)
                {
                    Log(LogStatus.Exception, "Timeout Exception {0}", ex2);
                    throw new VisaException("Timeout exception re-connecting to device", ex2);
                }
            }
            catch (VisaException ex)
            {
                if (Management.SupportReestablishmentOnFailure && ex.HasErrorCode && Management.IsRecoverableSCPIError(ex.Status))
                {
                    Log(LogStatus.Error, "VISA error communicating with device {0}, attempting to reconnect.", ex.Status);
                    try
                    {
                        ScpiErrorCodes reconnectionStatus = Management.ReestablishConnection(this, Management.ReestablishmentTimeoutMilliseconds);
                        if (reconnectionStatus == ScpiErrorCodes.NoError)
                        {
                            Log(LogStatus.Info, "Re-established connection to VISA device");
                            QueryInternal(false, ref query, out response, ref data);
                            NumberOfReconnections++;
                        }
                        else
                        {
                            Log(LogStatus.Error, "VISA error communicating with device, failed reconnect");
                            throw new VisaException("Failed to re-establish VISA connection", ex);
                        }
                    }
                    catch (Exception ex2)
                    {
                        Log(LogStatus.Exception, "Exception {0}", ex2);
                        Unlock();
                        throw;
                    }
                }
                else
                {
                    Log(LogStatus.Exception, "Exception {0}", ex);
                    Unlock();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Log(LogStatus.Exception, "Exception {0}", ex);
                Unlock();
                throw;
            }
            Unlock();
            try
            {
                // The reply must be "status,value" on one line. Example: "0,4096" gives NoError
                // with response "4096". A reply of "0," with nothing after the comma fails the
                // match and yields BadResponse.
                var replyPattern = new Regex(@"(?<status>[\d]+),(?<response>[^\n\r]+)");
                Match m = replyPattern.Match(response);
                if (m.Success)
                {
                    status = (int.Parse(m.Groups["status"].Value)) switch
                    {
                        0 => ScpiErrorCodes.NoError,
                        1 => ScpiErrorCodes.ScpiError,
                        2 => ScpiErrorCodes.TimeoutError,
                        _ => ScpiErrorCodes.UnknownError,
                    };
                    // On BadResponse the raw reply is left in response, so callers must check the
                    // status before using it.
                    response = m.Groups["response"].Value;
                }
                else
                {
                    status = ScpiErrorCodes.BadResponse;
                    Log(LogStatus.Error, "Unexpected SCPI response (RegEx fail): {0}", response);
                }
            }
            catch (Exception ex)
            {
                Log(LogStatus.Exception, "Exception {0}", ex);
                throw;
            }

            Log(LogStatus.Scpi, "{0} {1} : {2}", query, response, status);
            return status;
        }

        public ScpiErrorCodes Query(string query, out uint response, byte[] data = null)
        {
            ScpiErrorCodes status;
            status = Query(query, out string responseExpanded, data);
            // Without NoError the out value is int.MaxValue, so callers must check the status
            // first. uint.Parse throws on a negative or non-numeric payload.
            response = int.MaxValue;
            if (status == ScpiErrorCodes.NoError)
            {
                response = uint.Parse(responseExpanded);
            }
            return status;
        }

        /// <summary>
        /// Query the server service to obtain an identity for the CIU card and Service.
        /// </summary>
        /// <param name="minimumVersion">Minimum required version of firmware to support this client</param>
        /// <param name="model">Model of CIU (if present)</param>
        /// <param name="board">Board reporting</param>
        /// <param name="serial">Serial number of the board reporting</param>
        /// <param name="revision">Revision of the firmware on the board reporting</param>
        /// <returns>Status of the query</returns>
        public ScpiErrorCodes QueryIDN(Version minimumVersion, out string model, out string board, out string serial, out string revision)
        {
            ScpiErrorCodes result = ScpiErrorCodes.UnknownError;

            Lock();
            model = null; serial = null; revision = null; board = null;

            Log(LogStatus.Info, "Querying identity of {0}, {1}....", Name, Client.Address);
            // This bypasses Query, so no CommandBase prefix, retry or reconnect applies to the
            // identity request.
            string full = Client.Query("*IDN?", RequestTimeout);
            Unlock();
            if (full != null)
            {
                string[] parts = full.Split(',');
                // Exactly five comma-separated fields are required, and the first must match the
                // manufacturer string exactly with invariant comparison. A model name containing a
                // comma fails this check.
                if (parts.Length == 5)
                {
                    if (parts[0].Equals("Keysight Technologies", StringComparison.InvariantCulture))
                    {
                        model = parts[1];
                        board = parts[2];
                        serial = parts[3];
                        revision = parts[4];
                        result = ScpiErrorCodes.NoError;
                        Log(LogStatus.Info, "Identity of {0}, {1} is {2}", Name, Client.Address, full);
                    }
                    else
                    {
                        result = ScpiErrorCodes.BadResponse;
                    }
                }
                else
                {
                    Log(LogStatus.Error, "IDN query bad/unexpected parameters {0}", full);
                    result = ScpiErrorCodes.BadResponse;
                }
            }
            else
            {
                result = ScpiErrorCodes.BadResponse;
            }

            // A rejected IDN reply has no revision to check, so its status goes back as it is
            if (result != ScpiErrorCodes.NoError)
            {
                return result;
            }

            // The IDN reply was accepted, so verify the version it gives here
            Version firmwareVersion;
            try
            {
                firmwareVersion = new Version(revision);
            }
            catch (Exception ex)
            {
                throw new CIUException("Failed checking revision of firmware - wrong format?", ex);
            }
            // Version ordering compares the fields in turn. Example: a minimum of 2.10 rejects
            // 2.9, because 9 < 10 numerically.
            if (firmwareVersion.CompareTo(minimumVersion) < 0)
            {
                Log(LogStatus.Exception, $"CIU must be running a minimum firmware revision of {minimumVersion} - detected {firmwareVersion}!");
                throw new CIUFWMismatchException($"CIU must be running a minimum firmware revision of {minimumVersion} - detected {firmwareVersion}!", minimumVersion, firmwareVersion);
            }
            else
            {
                Log(LogStatus.Info, $"Firmware revision {firmwareVersion} meets minimum revision requirement of {minimumVersion}");
            }

            return result;
        }

        /// <summary>
        /// IDispose default function
        /// </summary>
        /// <param name="disposing">true if disposing, false otherwise</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // dispose managed state (managed objects).
                if(NumberOfReconnections > 0)
                {
                    Log(LogStatus.Warning, "Completed {0} reconnection for client during session", NumberOfReconnections);
                }
                Log(LogStatus.Info, "Disposing of {0} VISA connection", Name);
                // The handler is detached before the deliberate Disconnect, so a normal shutdown
                // does not log an "unexpected disconnection" warning.
                Client.Disconnected -= Client_Disconnected;
                Client.Disconnect();
                Client.Dispose();
                // Client is null after disposal. Address and any further query would then throw.
                Client = null;
            }
        }

        /// <summary>
        /// Handler for unexpected disconnection
        /// </summary>
        private void Client_Disconnected(object sender, EventArgs e)
        {
            CIUVisaClientManagement.CIUHiSlipSyncInstrument instrument = (CIUVisaClientManagement.CIUHiSlipSyncInstrument)sender;
            LogInstance.Log(LogStatus.Warning, "Unexpected disconnection: {0}, {1}", instrument.Address, instrument.Device);
        }

        /// <summary>
        /// Dispose function for optional/platform set disposal
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }

}
