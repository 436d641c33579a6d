using System;
using System.Linq;
using System.Threading;
using System.Timers;

namespace Keysight.UXM.Platform.CIU
{
  /// <summary>
  /// Xilinx I2C base class (Xilinx does not make regular I2C easy to implement, hence this driver is based around its IP implementation)
  /// </summary>
  internal abstract class XilinxI2C : LoggerClient, IDisposable
  {
    /// <summary>
    /// Supported I2C options when performing reads/writes
    /// </summary>
    protected enum I2COption { Stop, RepeatedStart, None };

    /// <summary>
    /// Statistics about how I2C transfers have been performed
    /// </summary>
    internal struct I2CTransferMetrics
    {
      /// <summary>
      /// Number of successful transfers without error
      /// </summary>
      public UInt64 NumberOfSuccessfulTransfers;

      /// <summary>
      /// How many transfers have had issues
      /// </summary>
      public UInt64 NumberOfTransferIssues;

      /// <summary>
      /// Number of successful transfers with one or more retries
      /// </summary>
      public UInt64 NumberOfSuccessfulTransfersWithOneOrMoreRetries;

      /// <summary>
      /// Number of failed transfers where retries were exhausted
      /// </summary>
      public UInt64 NumberOfFailedTransfers;
    };

    #region Register objects

    private RegisterTxFIFO _registerTxFIFO;
    private RegisterRxFIFO _registerRxFIFO;
    private RegisterStatus _registerStatus;
    private RegisterControl _registerControl;
    private RegisterISR _registerISR;
    private RegisterRxFIFODepth _registerRxFIFODepth;
    private RegisterReset _registerReset;
    private RegisterIER _registerIER;
    private RegisterGlobalIER _registerGIER;
    private RegisterRxFIFOOccupancy _registerRxOccupancy;
    private RegisterTimingSetupStart _registerTimingSetupStart;
    private RegisterTimingSetupStop _registerTimingSetupStop;
    private RegisterTimingRepeatStart _registerTimingRepeatStart;
    private RegisterTimingDataSetup _registerTimingDataSetup;
    private RegisterTimingBusFree _registerTimingBusFree;
    private RegisterTimingClockHigh _registerTimingClockHigh;
    private RegisterTimingClockLow _registerTimingClockLow;
    private RegisterTimingDataHold _registerTimingDataHold;

    #endregion Register objects

    /// <summary>
    /// Mutex for naming between multiple instances of UXM app
    /// </summary>
    private Mutex _i2cDeviceMutex = null;

    /// <summary>
    /// Metrics on I2C read transfers
    /// </summary>
    private I2CTransferMetrics _readMetrics;

    /// <summary>
    /// Metrics on I2C write transfers
    /// </summary>
    private I2CTransferMetrics _writeMetrics;

    /// <summary>
    /// Client used to communicate with the CIU
    /// </summary>
    protected CIUVisaClient VISA { get; set; }

    /// <summary>
    /// Chip address
    /// </summary>
    private byte ChipAddress { get; set; }

    /// <summary>
    /// This XilinxI2C objects name
    /// </summary>
    private string Name { get; set; }

    /// <summary>
    /// I2C core AXI base address
    /// </summary>
    private uint _baseAddress = 0xFFFFFFFF;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logInstance">Instance of framework logger class</param>
    /// <param name="client">Client used to communicate with the CIU</param>
    /// <param name="name">Name of this XilinxI2C object</param>
    /// <param name="baseAddress">Xilinx I2C core AXI base address</param>
    /// <param name="chipAddress">Chip address</param>
    protected XilinxI2C(Logger logInstance, CIUVisaClient client, string name, UInt32 baseAddress, byte chipAddress) : base(logInstance, name)
    {
      VISA = client;
      _baseAddress = baseAddress;

      // Create the register objects of interest
      _registerTxFIFO = new RegisterTxFIFO(_baseAddress, name, client);
      _registerRxFIFO = new RegisterRxFIFO(_baseAddress, name, client);
      _registerStatus = new RegisterStatus(_baseAddress, name, client);
      _registerControl = new RegisterControl(_baseAddress, name, client);
      _registerISR = new RegisterISR(_baseAddress, name, client);
      _registerRxFIFODepth = new RegisterRxFIFODepth(_baseAddress, name, client);
      _registerReset = new RegisterReset(_baseAddress, name, client);
      _registerIER = new RegisterIER(_baseAddress, name, client);
      _registerGIER = new RegisterGlobalIER(_baseAddress, name, client);
      _registerRxOccupancy = new RegisterRxFIFOOccupancy(_baseAddress, name, client);
      _registerTimingSetupStart = new RegisterTimingSetupStart(_baseAddress, name, client);
      _registerTimingSetupStop = new RegisterTimingSetupStop(_baseAddress, name, client);
      _registerTimingRepeatStart = new RegisterTimingRepeatStart(_baseAddress, name, client);
      _registerTimingDataSetup = new RegisterTimingDataSetup(_baseAddress, name, client);
      _registerTimingBusFree = new RegisterTimingBusFree(_baseAddress, name, client);
      _registerTimingClockHigh = new RegisterTimingClockHigh(_baseAddress, name, client);
      _registerTimingClockLow = new RegisterTimingClockLow(_baseAddress, name, client);
      _registerTimingDataHold = new RegisterTimingDataHold(_baseAddress, name, client);
      _i2cDeviceMutex = new Mutex(false, $"{name}I2CMutex");

      // Add them to the client searchable list
      client.DefineRegister(_registerTxFIFO);
      client.DefineRegister(_registerRxFIFO);
      client.DefineRegister(_registerStatus);
      client.DefineRegister(_registerControl);
      client.DefineRegister(_registerISR);
      client.DefineRegister(_registerRxFIFODepth);
      client.DefineRegister(_registerReset);
      client.DefineRegister(_registerIER);
      client.DefineRegister(_registerGIER);
      client.DefineRegister(_registerRxOccupancy);
      client.DefineRegister(_registerTimingSetupStart);
      client.DefineRegister(_registerTimingSetupStop);
      client.DefineRegister(_registerTimingRepeatStart);
      client.DefineRegister(_registerTimingDataSetup);
      client.DefineRegister(_registerTimingBusFree);
      client.DefineRegister(_registerTimingClockHigh);
      client.DefineRegister(_registerTimingClockLow);
      client.DefineRegister(_registerTimingDataHold);

      ChipAddress = chipAddress;
      Name = name;
      NumberReadWriteRetries = 3;
      I2CMutexTimeout = new System.TimeSpan(0, 0, 10);
      _readMetrics = new I2CTransferMetrics();
      _writeMetrics = new I2CTransferMetrics();

      QueryTimingParameters();
    }

    /// <summary>
    /// Timeout to wait when locking mutex
    /// </summary>
    protected System.TimeSpan I2CMutexTimeout { get; set; }

    /// <summary>
    /// Query initial timing parameters (for diagnostic purposes)
    /// </summary>
    protected void QueryTimingParameters()
    {
      Log(LogStatus.Info, "{0}: {1}", _registerTimingSetupStart.Description, _registerTimingSetupStart.QueryTimeSeconds());
      Log(LogStatus.Info, "{0}: {1}", _registerTimingSetupStop.Description, _registerTimingSetupStop.QueryTimeSeconds());
      Log(LogStatus.Info, "{0}: {1}", _registerTimingRepeatStart.Description, _registerTimingRepeatStart.QueryTimeSeconds());
      Log(LogStatus.Info, "{0}: {1}", _registerTimingDataSetup.Description, _registerTimingDataSetup.QueryTimeSeconds());
      Log(LogStatus.Info, "{0}: {1}", _registerTimingBusFree.Description, _registerTimingBusFree.QueryTimeSeconds());
      Log(LogStatus.Info, "{0}: {1}", _registerTimingClockHigh.Description, _registerTimingClockHigh.QueryTimeSeconds());
      Log(LogStatus.Info, "{0}: {1}", _registerTimingClockLow.Description, _registerTimingClockLow.QueryTimeSeconds());
      Log(LogStatus.Info, "{0}: {1}", _registerTimingDataHold.Description, _registerTimingDataHold.QueryTimeSeconds());
    }

    /// <summary>
    /// Lock to securely handle the I2C device
    /// </summary>
    protected bool Lock()
    {
      var result = _i2cDeviceMutex.WaitOne(I2CMutexTimeout);
      if(!result)
      {
        Log(LogStatus.Error, "Timeout waiting to lock I2C device mutex!");
      }

      return result;
    }

    /// <summary>
    /// Unlock after handling the I2C device
    /// </summary>
    protected void Unlock()
    {
      _i2cDeviceMutex.ReleaseMutex();
    }

    /// <summary>
    /// Build the slave address
    /// </summary>
    /// <param name="read">true if it is a read request</param>
    /// <returns>Slave address byte in the required format</returns>
    private byte BuildSlaveAddress(bool read)
    {
      int ret = ChipAddress << 1;
      ret &= 0xFE; // Build the 7 bit slave address (and clear the read/write bit)
      if (read)
      {
        ret |= 0x01; // Set the read bit
      }
      return (byte)ret;
    }

    /// <summary>
    /// Clear the ISRs of choice
    /// </summary>
    /// <param name="bits">ISRs to clear</param>
    private void ClearISRs(byte[] bits)
    {
      UInt32 getVal;
      UInt32 mask = 0;
      foreach (var bit in bits)
      {
        mask |= (UInt32)(1 << bit);
      }

      getVal = _registerISR.Query();
      getVal &= mask;
      _registerISR.Update(getVal);
    }

    /// <summary>
    /// Number of retries to apply when performing a read/write transfer
    /// </summary>
    protected int NumberReadWriteRetries { get; set; }

    /// <summary>
    /// Prefered method for issuing a read to the I2C bus
    /// Note to self: Works with master max timings and slave max timings on bus using our
    // Rigol connectors (max speed on those connectors is presently 500KHz)
    /// </summary>
    /// <param name="data">Read Data</param>
    /// <param name="len">Length of data</param>
    /// <param name="options">I2C configuration options</param>
    /// <param name="timeout">What timeout to apply when sending data</param>
    /// <exception cref="CIUException">Thrown on a failure to read I2C bus</exception>
    protected void ReadI2C(out byte[] data, int len, I2COption[] options, UInt32 timeout)
    {
      data = null;
      Log(LogStatus.Info, "ReadI2C({0}, {1}, {2})",
        len, options != null ? string.Join(",", options.Select(s => s.ToString()).ToArray()) : "", timeout);

      ReadI2CInternal(out data, len, options, timeout);

      if (data != null)
      {
        Log(LogStatus.Info, "ReadI2C({0}, {1}, {2}) : {3}", len, options, timeout,
          Helpers.ByteArrayToHexString(data, 0, data.Length));
      }
      else
      {
        Log(LogStatus.Info, "ReadI2C({0}, {1}, {2}) : (null)", len, options, timeout);
      }
    }

    /// <summary>
    /// Internal implementation of a read from the I2C bus
    /// </summary>
    /// <param name="data">Read Data</param>
    /// <param name="len">Length of data</param>
    /// <param name="options">I2C configuration options</param>
    /// <param name="timeout">What timeout to apply when sending data</param>
    /// <exception cref="CIUException">Thrown on a failure to read I2C bus</exception>
    private void ReadI2CInternal(out byte[] data, int len, I2COption[] options, UInt32 timeout)
    {
      UInt32 getVal;
      System.DateTime startTime;
      System.TimeSpan transferTimeout = System.TimeSpan.FromMilliseconds(timeout);

      data = new byte[len];

      // Clear ISRs
      ClearISRs(new byte[] { RegisterISR.BitRxFIFOFull, RegisterISR.BitTxErrorSlaveTxComplete, RegisterISR.BitArbitrationLost });

      // Empty RX FIFO just in case there is anything in there before we start (else we will read it later once we start the new transfer!)
      _registerRxFIFODepth.Clear();

      // Handle prior stop condition?
      getVal = _registerControl.Query();
      // The repeat-start bit is left set only by a preceding transfer that ended with
      // RepeatedStart; in that case the core still owns the bus, so the read re-addresses the
      // slave without waiting for busy or clearing bus-not-busy.
      if(Helpers.IsBitSet(getVal, RegisterControl.BitRepeatStart))
      {
        // Switch into RX master mode
        Helpers.ApplyBitValue(ref getVal, RegisterControl.BitTxRxMode, false); // RX
        // With a single byte to read, the ACK-enable bit must be set before the address goes out
        // so that the only byte is NACKed; the in-loop NACK step runs only when two bytes remain,
        // so it never fires for len 1.
        if (1 == len)
        {
          Helpers.ApplyBitValue(ref getVal, RegisterControl.BitTxAckEnable, true);
        }
        _registerControl.Update(getVal);

        // Update FIFO to start reads
        _registerTxFIFO.Update(BuildSlaveAddress(true));
      }
      else
      {
        // Request a read from the slave device
        _registerTxFIFO.Update(BuildSlaveAddress(true));

        // Go into master mode in RX mode and start the read
        getVal = 0;
        // Control is rebuilt from zero rather than read-modify-written, so TX/RX mode stays clear
        // (receive) and no stale repeat-start or ACK bit survives from an earlier transfer.
        Helpers.ApplyBitValue(ref getVal, RegisterControl.BitMasterSlaveMode, true);
        Helpers.ApplyBitValue(ref getVal, RegisterControl.BitAxiEnable, true);
        if(1 == len)
        {
          Helpers.ApplyBitValue(ref getVal, RegisterControl.BitTxAckEnable, true);
        }
        _registerControl.Update(getVal);

        // Wait for the read to begin
        _registerStatus.WaitForBitState(RegisterStatus.BitBusBusy, true, timeout, 1, "Timeout waiting for I2C bus to go busy after transmission of address");

        // Clear current ISR status (give time for the ISRs to be set before we check them is if we don't we can get into infinite loops)
        ClearISRs(new byte[] { RegisterISR.BitBusNotBusy });
      }

      int remainingToRd = len;
      int outIndex = 0;

      while (remainingToRd > 0)
      {
        var readyToRead = false;
        startTime = System.DateTime.Now;
        // The timeout restarts for every byte, so a transfer of n bytes may take up to n times the
        // timeout in total.
        while (!readyToRead && (System.DateTime.Now - startTime) < transferTimeout)
        {
          getVal = _registerISR.Query();

          // Wait until a data byte is received
          if(Helpers.IsBitSet(getVal, RegisterISR.BitRxFIFOFull))
          {
            readyToRead = true;
          }
          else
          {
            // Check for error conditions
            if(Helpers.IsBitSet(getVal, RegisterISR.BitArbitrationLost)) // Arbitration lost
            {
              // Control is read before master mode is dropped so the logged value shows the state
              // at the moment arbitration was lost.
              getVal = _registerControl.Query();
              _registerControl.ClearBit(RegisterControl.BitMasterSlaveMode);
              _registerControl.SetBit(RegisterControl.BitTxFIFOReset);

              // Clear current ISR status
              ClearISRs(new byte[] { RegisterISR.BitArbitrationLost });

              Log(LogStatus.Warning, "ISR status indicates RX error {0}", getVal);
              throw new CIUException($"ISR status indicates RX error {getVal}");
            }
            else if (Helpers.IsBitSet(getVal, RegisterISR.BitBusNotBusy))
            {
              Log(LogStatus.Warning, "ISR status indicates RX error {0}", getVal);
              throw new CIUException($"ISR status indicates RX error {getVal}");
            }
            else if((remainingToRd != 1) && Helpers.IsBitSet(getVal, RegisterISR.BitTxErrorSlaveTxComplete))
            {
              Log(LogStatus.Warning, "ISR status indicates RX error {0}", getVal);
              throw new CIUException($"ISR status indicates RX error {getVal}");
            }
          }
        }

        // readyToRead is false only when the per-byte timeout ran out without RX FIFO full or an
        // error.
        if (readyToRead) // NOT TXCOMPLETE
        {
          // For we are going to finish current transfer on last byte read from I2C bus
          if((1 == remainingToRd) && (options.Contains(I2COption.Stop)))
          {
            _registerControl.SetBitDestructive(RegisterControl.BitAxiEnable); // Stop
          }

          // Once required number of bytes received move to NACK pending
          if(2 == remainingToRd)
          {
            // NACK after the next data byte read
            _registerControl.SetBit(RegisterControl.BitTxAckEnable);
          }

          // Reading the RX FIFO releases the byte slot, so the stop or NACK setting above must be
          // in place before this read.
          data[outIndex++] = (byte)_registerRxFIFO.Query();

          // Move into repeated start mode
          if ((1 == remainingToRd) && (options.Contains(I2COption.RepeatedStart)))
          {
            // Cleaning up
            _registerControl.SetBitDestructive(RegisterControl.BitAxiEnable, RegisterControl.BitMasterSlaveMode, RegisterControl.BitRepeatStart);
          }

          // Clear ISRs
          ClearISRs(new byte[] { RegisterISR.BitRxFIFOFull, RegisterISR.BitTxErrorSlaveTxComplete, RegisterISR.BitArbitrationLost });
        }
        else
        {
          Log(LogStatus.Warning, "ISR status indicates RX timeout {0}", getVal);
          throw new CIUException($"ISR status indicates RX timeout {getVal}");
        }

        // The counter is decremented only after a byte has been stored, so outIndex and
        // remainingToRd always add up to len.
        remainingToRd--;
      } // while (remainingToRd > 0)

      // Wait for end condition to be reported
      if(options.Contains(I2COption.Stop))
      {
        _registerISR.WaitForBitState(RegisterISR.BitBusNotBusy, true, timeout, 1, "Timeout waiting for I2C bus to go not busy following stop");
      }


      // We only reset back to master device if we are at the end of the transaction
      if(!_registerControl.QueryBit(RegisterControl.BitRepeatStart))
      {
        _registerControl.Clear();

        // Wait for I2C to return to idle (or we raise a error for timeout); under a repeated
        // start the core keeps the bus for the next transfer
        _registerStatus.WaitForBitState(RegisterStatus.BitBusBusy, false, timeout, 1, "Timeout waiting for I2C bus to go idle at end of read");
      }
    }

    /// <summary>
    /// Get metrics on read transfers
    /// </summary>
    public I2CTransferMetrics ReadMetrics
    {
      get
      {
        return _readMetrics;
      }
    }

    /// <summary>
    /// Get metrics on write transfers
    /// </summary>
    public I2CTransferMetrics WriteMetrics
    {
      get
      {
        return _writeMetrics;
      }
    }

    /// <summary>
    /// Helper function to write to an I2C registers with a more convienient parameters (automatic & logged retries on failure)
    /// Note to self: Works with master max timings and slave max timings on bus using our
    // Rigol connectors (max speed on those connectors is presently 500KHz)
    /// </summary>
    /// <param name="register">Register address to write to</param>
    /// <param name="data">Data to write</param>
    /// <param name="timeoutMilliseconds">Timeout to wait for communication to complete in milliseconds</param>
    protected void WriteI2CRegister(byte register, byte[] data, UInt32 timeoutMilliseconds = 1000)
    {
      // Copy address of register to write to and then increase in size appropriately
      byte[] writeData = new byte[data.Length + 1];
      writeData[0] = register;
      Array.Copy(data, 0, writeData, 1, data.Length);
      // With three retries the write is tried up to four times: attempts 1 to 3 fail, wait 500 ms
      // each, and loop again; a failure on attempt 4 is rethrown.
      int retries = NumberReadWriteRetries;
      int totalRetries = 0;

      Log(LogStatus.Info, "WriteI2CRegister({0}, {1}, {2})",
        register, timeoutMilliseconds, Helpers.ByteArrayToHexString(data, 0, data.Length));

      System.DateTime start;
      do
      {
        start = System.DateTime.Now;
        try
        {
          WriteI2C(writeData, new I2COption[] { I2COption.Stop }, timeoutMilliseconds);
        }
        catch (Exception)
        {
          // retries is decremented by the loop condition after each failed attempt, so it reaches
          // zero only on the final allowed attempt.
          if (retries > 0) // Outer loop control
          {
            // NumberOfTransferIssues counts every failed attempt, so a transfer that succeeds on
            // its third try adds two here.
            Log(LogStatus.Debug, "WriteI2CRegister() - exception occurred after {0} ({1} accumulative errors)", System.DateTime.Now - start, ++_writeMetrics.NumberOfTransferIssues);

            System.Threading.Thread.Sleep(500);
            totalRetries += 1;
          }
          else
          {
            Log(LogStatus.Exception, $"WriteI2CRegister() - unrecoverable error after {totalRetries} attempts");
            _writeMetrics.NumberOfFailedTransfers += 1;
            throw;
          }
          // continue jumps to the while condition, which decrements retries; break below leaves
          // the loop on success.
          continue;
        }

        break;
      } while (retries-- > 0); // Inner loop control

      // A call is counted once, either as a plain success or as a success with retries, never
      // both; failed calls never reach this point.
      if (totalRetries > 0)
      {
        Log(LogStatus.Warning, "WriteI2CRegister() Write I2C register {1} completes after {0} retries", totalRetries, register);
        _writeMetrics.NumberOfSuccessfulTransfersWithOneOrMoreRetries += 1;
      }
      else
      {
        _writeMetrics.NumberOfSuccessfulTransfers += 1;
      }

      // The elapsed time shown covers only the last attempt, since start is reset on each pass.
      Log(LogStatus.Info, "WriteI2CRegister() - completed in {0}", System.DateTime.Now - start);
    }

    /// <summary>
    /// Perform a read from an addressable I2C register (register + read request, automatic & logged retries on failure)
    /// Note to self: Works with master max timings and slave max timings on bus using our
    // Rigol connectors (max speed on those connectors is presently 500KHz)
    /// </summary>
    /// <param name="register">Register address to write to</param>
    /// <param name="data">Data read from the I2C bus</param>
    /// <param name="len">Length of data</param>
    /// <param name="timeoutMilliseconds">Timeout to wait for communication to complete in milliseconds</param>
    protected void ReadI2CRegister(byte register, out byte[] data, int len = 1, UInt32 timeoutMilliseconds = 1000)
    {
      int retries = NumberReadWriteRetries;
      int totalRetries = 0;
      data = null;

      Log(LogStatus.Info, "ReadI2CRegister({0}, {1}, {2})", register, len, timeoutMilliseconds);

      System.DateTime start;
      do
      {
        start = System.DateTime.Now;
        try
        {
          // This read path builds its own write-then-read sequence and is not wrapped by
          // Lock/Unlock here; callers that share the bus across processes must take the lock
          // around it.
          WriteReadI2CInternal(new byte[] { register }, timeoutMilliseconds, len, out data);
        }
        catch (Exception)
        {
          // A failed transfer leaves the core in master mode holding the bus; clearing control
          // releases it, so that the next attempt does not time out waiting for an idle bus.
          _registerControl.Clear();
          if (retries > 0) // Outer loop control
          {
            Log(LogStatus.Debug, "ReadI2CRegister() - exception occurred after {0} ({1} accumulative errors)", System.DateTime.Now - start, ++_readMetrics.NumberOfTransferIssues);
            
            System.Threading.Thread.Sleep(500);
            totalRetries += 1;
          }
          else
          {
            Log(LogStatus.Exception, $"ReadI2CRegister() - unrecoverable error after {totalRetries} attempts");
            _readMetrics.NumberOfFailedTransfers += 1;
            throw;
          }
          continue;
        }

        break;
      } while (retries-- > 0); // Inner loop control

      if(totalRetries > 0)
      {
        Log(LogStatus.Warning, "ReadI2CRegister() - Read I2C register {1} completes after {0} retries", totalRetries, register);
        _readMetrics.NumberOfSuccessfulTransfersWithOneOrMoreRetries += 1;
      }
      else
      {
        _readMetrics.NumberOfSuccessfulTransfers += 1;
      }

      // data is non-null here because the loop ends only after WriteReadI2CInternal returned
      // without throwing.
      Log(LogStatus.Info, "ReadI2CRegister() - {0} (completed in {1})", Helpers.ByteArrayToHexString(data, 0, data.Length), System.DateTime.Now - start);
    }

    /// <summary>
    /// Helper function to write then read from I2C (critical we use repeat starts to avoid conflicts with other I2C masters)
    /// Note to self: Works with master max timings and slave max timings on bus using our
    // Rigol connectors (max speed on those connectors is presently 500KHz)
    /// </summary>
    /// <param name="dataTx">Data to transmit</param>
    /// <param name="timeoutMilliseconds">Timeout to wait for operation to complete in milliseconds</param>
    /// <param name="lenRx">Length of data to read</param>
    /// <param name="dataRx">Data read from I2C</param>
    /// <exception cref="CIUException">Thrown if the write, followed by read on the I2C bus fails</exception>
    protected void WriteReadI2C(byte[] dataTx, uint timeoutMilliseconds, int lenRx, out byte[] dataRx)
    {
      Log(LogStatus.Info, "WriteReadI2C({0}, {1}, {2})",
        Helpers.ByteArrayToHexString(dataTx, 0, dataTx.Length), timeoutMilliseconds, lenRx);

      // The write ends with RepeatedStart so that the core keeps the bus, and ReadI2CInternal then
      // follows without a stop in between; the read ends with a stop that releases the bus.
      WriteI2CInternal(dataTx, new I2COption[] { I2COption.RepeatedStart }, timeoutMilliseconds);
      ReadI2CInternal(out dataRx, lenRx, new I2COption[] { I2COption.Stop }, timeoutMilliseconds);

      if(dataRx != null)
      {
        Log(LogStatus.Info, "WriteReadI2C({0}, {1}, {2}) : {3}",
          Helpers.ByteArrayToHexString(dataTx, 0, dataTx.Length), timeoutMilliseconds, lenRx,
          Helpers.ByteArrayToHexString(dataRx, 0, dataRx.Length));
      }
      else
      {
        Log(LogStatus.Info, "WriteReadI2C({0}, {1}, {2}) : (null)",
          Helpers.ByteArrayToHexString(dataTx, 0, dataTx.Length), timeoutMilliseconds, lenRx);
      }
    }

    /// <summary>
    /// Perform write to I2C bus
    /// Note to self: Works with master max timings and slave max timings on bus using our
    // Rigol connectors (max speed on those connectors is presently 500KHz)
    /// </summary>
    /// <param name="data">Data to transmit</param>
    /// <param name="options">I2C configuration options</param>
    /// <param name="timeoutMilliseconds">What timeout to apply when sending data</param>
    /// <exception cref="CIUException">Thrown on a failure to write to I2C bus</exception>
    protected void WriteI2C(byte[] data, I2COption[] options, uint timeoutMilliseconds)
    {
      Log(LogStatus.Info, "WriteI2C({0}, {1}, {2})",
        Helpers.ByteArrayToHexString(data, 0, data.Length),
        options != null ? string.Join(",", options.Select(s => s.ToString()).ToArray()) : "",
        timeoutMilliseconds);

      WriteI2CInternal(data, options, timeoutMilliseconds);

      Log(LogStatus.Info, "WriteI2C()");
    }

    /// <summary>
    /// Internal implementation of a write to the I2C bus
    /// </summary>
    /// <param name="data">Data to transmit</param>
    /// <param name="options">I2C configuration options</param>
    /// <param name="timeoutMilliseconds">What timeout to apply when sending data</param>
    /// <exception cref="CIUException">Thrown on a failure to write to I2C bus</exception>
    private void WriteI2CInternal(byte[] data, I2COption[] options, uint timeoutMilliseconds)
    {
      UInt32 getVal;
      System.DateTime start;
      System.TimeSpan transferTimeout = System.TimeSpan.FromMilliseconds(timeoutMilliseconds);
      int remainerToTx = data.Length;
      int byteIndex = 0;

      // Wait for bus to be idle
      _registerStatus.WaitForBitState(RegisterStatus.BitBusBusy, false, timeoutMilliseconds, 1, "Timeout waiting for I2C bus to be idle at start of write");

      // Check if it is a continuation of a read (repeat start condition)
      if(_registerControl.QueryBit(RegisterControl.BitRepeatStart))
      {
        // If the repeat start bit is already set then we do nothing here and re-address the device when we start the transfer
        _registerTxFIFO.Update(BuildSlaveAddress(false));
      }
      else
      {
        // If repeat start is not set then we setup the start condition ourselves
        bool cmdAccepted = false;
        // The start sequence is attempted up to NumberReadWriteRetries + 1 times; with the default
        // 3 that is four attempts with 10 ms between failures.
        int settingMasterRetries = NumberReadWriteRetries;
        int settingMasterCurrRetry = 0;
        do
        {
          // The address is queued again on every attempt, since a failed start may have consumed
          // or left behind the previous one.
          _registerTxFIFO.Update(BuildSlaveAddress(false));

          // Clear current ISR status
          ClearISRs(new byte[] { RegisterISR.BitTxFIFOEmpty, RegisterISR.BitTxErrorSlaveTxComplete, RegisterISR.BitArbitrationLost });

          // Send request to write data to the bus device (STOP after transmission)
          getVal = 0;
          Helpers.ApplyBitValue(ref getVal, RegisterControl.BitMasterSlaveMode, true);
          // TX mode together with master mode and enable makes the core generate a start and send
          // the queued write address.
          Helpers.ApplyBitValue(ref getVal, RegisterControl.BitTxRxMode, true);
          Helpers.ApplyBitValue(ref getVal, RegisterControl.BitAxiEnable, true);
          _registerControl.Update(getVal);

          // Wait for the I2C bus to reach active state (or give up if it fails)
          cmdAccepted = _registerStatus.TryWaitForBitState(RegisterStatus.BitBusBusy, true, timeoutMilliseconds, 1, null);
          if(!cmdAccepted)
          {
            System.Threading.Thread.Sleep(10);
            Log(LogStatus.Info, "[I2C] Failed to initiate I2C transfer (attempt {0})", ++settingMasterCurrRetry);
          }

          if (cmdAccepted)
          {
            break;
          }

        } while (settingMasterRetries-- > 0);

        if (!cmdAccepted)
        {
          throw new CIUException("Failed to initiate I2C transfer!");
        }

        // Clear current ISR status (give time for the ISRs to be set before we check them is if we don't we can get into infinite loops)
        ClearISRs(new byte[] { RegisterISR.BitBusNotBusy });
      }

      // Exceptions from the transfer are held until after the cleanup below, so that master mode
      // is released and the bus returns to idle even when the write failed.
      System.Exception exceptionToThrow = null;
      try
      {
        while (remainerToTx > 0)
        {
          var readyToWrite = false;

          start = System.DateTime.Now;
          while (!readyToWrite && (System.DateTime.Now - start) < transferTimeout)
          {
            getVal = _registerISR.Query();

            // The TX error bit is checked before TX FIFO empty, so an error found in the same
            // status read wins over readiness to send.
            if (Helpers.IsBitSet(getVal, RegisterISR.BitTxErrorSlaveTxComplete))
            {
              Log(LogStatus.Warning, "ISR status indicates TX error {0} : {1} ({2}/{3} bytes left)", getVal, _registerISR.Dump(getVal, false, true), remainerToTx, data.Length);
              throw new CIUException($"ISR status indicates TX error {getVal}");
            }
            else if (Helpers.IsBitSet(getVal, RegisterISR.BitArbitrationLost))
            {
              Log(LogStatus.Warning, "ISR status indicates TX error {0} : {1} ({2}/{3} bytes left)", getVal, _registerISR.Dump(getVal, false, true), remainerToTx, data.Length);
              throw new CIUException($"ISR status indicates TX error {getVal}");
            }
            else if (Helpers.IsBitSet(getVal, RegisterISR.BitBusNotBusy)) // After sending data we should get a bus not busy (insures stop condition is set)
            {
              Log(LogStatus.Warning, "ISR status indicates TX error {0} : {1} ({2}/{3} bytes left)", getVal, _registerISR.Dump(getVal, false, true), remainerToTx, data.Length);
              throw new CIUException($"ISR status indicates TX error {getVal}");
            }

            // Wait for TX FIFO empty indicating time to send next byte
            if (Helpers.IsBitSet(getVal, RegisterISR.BitTxFIFOEmpty))
            {
              readyToWrite = true;
            }
          }

          if (readyToWrite)
          {
            // For all but the last byte no stop or repeat-start handling is needed, so the byte is
            // just queued.
            if (remainerToTx > 1)
            {
              // More data to send so get that queued up
              _registerTxFIFO.Update(data[byteIndex++]);
            }
            else // Last byte read from user array
            {
              if (options.Contains(I2COption.Stop))
              {
                // Enable and TX mode are written before the last byte is queued so that the core
                // issues a stop once that byte has gone out.
                _registerControl.SetBitDestructive(RegisterControl.BitTxRxMode, RegisterControl.BitAxiEnable);
              }

              // Send the byte
              _registerTxFIFO.Update(data[byteIndex++]);

              // Move into repeated start mode
              if (options.Contains(I2COption.RepeatedStart))
              {
                // Clear the TX status so we can see when it has been sent
                ClearISRs(new byte[] { RegisterISR.BitTxFIFOEmpty });

                // Now move to repeat start (other byte is to trigger FIFO finally being emptied to trigger next logic)
                if (_registerISR.TryWaitForBitState(RegisterISR.BitTxFIFOEmpty, true, 50, 10, "Timeout waiting for TX FIFO empty condition"))
                {
                  // Turn off AXI to fool the core into thinking we want to finish, to trick it into repeat start mode
                  _registerControl.SetBitDestructive(RegisterControl.BitRepeatStart, RegisterControl.BitAxiEnable, RegisterControl.BitTxRxMode, RegisterControl.BitMasterSlaveMode);
                }
                else if (_registerISR.QueryBit(RegisterISR.BitTxErrorSlaveTxComplete))
                {
                  Log(LogStatus.Warning, "Transmission error detected!");
                  throw new CIUException("Transmission error detected!");
                }
              }
            }
          }
          else
          {
            Log(LogStatus.Warning, "timeout waiting to send data!");
            throw new CIUException("timeout waiting to send data");
          }

          // Clear the TX status so we can see when it has been sent
          ClearISRs(new byte[] { RegisterISR.BitTxFIFOEmpty });

          // The empty flag is cleared after every byte so the next pass waits for a fresh empty
          // event instead of the one just seen.
          remainerToTx--;
        }

        // End condition
        if (options.Contains(I2COption.Stop))
        {
          start = System.DateTime.Now;
          // This wait uses a fixed 10 ms regardless of the caller's timeout.
          _registerISR.WaitForBitState(RegisterISR.BitBusNotBusy, true, 10, 1, "Timeout waiting for I2C bus to go not busy on stop at end of write");
        }
      }
      catch (Exception e)
      {
        exceptionToThrow = e;
      }

      // While repeat-start is set the core must keep master mode for the following read, so
      // cleanup is skipped.
      if (!_registerControl.QueryBit(RegisterControl.BitRepeatStart))
      {
        // If we are no longer implicated in handling the bus then exit master state
        if (_registerControl.QueryBit(RegisterControl.BitMasterSlaveMode))
        {
          _registerControl.ClearBit(RegisterControl.BitMasterSlaveMode);

          // Wait for I2C to return to idle (or we raise a error for timeout)
          _registerStatus.WaitForBitState(RegisterStatus.BitBusBusy, false, timeoutMilliseconds, 1, "Timeout waiting for I2C bus to go idle at end of write");
        }

        // If the core reports being addressed as a slave after master mode is dropped, control is
        // cleared fully so the next transfer starts from a known state.
        if (_registerStatus.QueryBit(RegisterStatus.BitAddressedAsSlave)) // Incase we are in the middle of a read (owing to repeat stop condition) we need to reset control also
        {
          _registerControl.Clear();
        }
      }

      if (null != exceptionToThrow)
      {
        // Rethrowing the stored object keeps the exception type, so callers still receive a
        // CIUException.
        throw exceptionToThrow;
      }
    }

    /// <summary>
    /// Internal implementation of workhorse function to write and then read from I2C (register + read request)
    /// </summary>
    /// <param name="dataTx">Data to transmit</param>
    /// <param name="timeoutMilliseconds">Timeout to wait for operation to complete in milliseconds</param>
    /// <param name="lenRx">Length of data to read</param>
    /// <param name="dataRx">Data read from I2C</param>
    /// <exception cref="CIUException">Thrown if the write, followed by read on the I2C bus fails</exception>
    private void WriteReadI2CInternal(byte[] dataTx, uint timeoutMilliseconds, int lenRx, out byte[] dataRx)
    {
      UInt32 getVal;
      System.DateTime start;
      System.TimeSpan transferTimeout = System.TimeSpan.FromMilliseconds(timeoutMilliseconds);
      int remainerToTx = dataTx.Length;
      int byteIndex = 0;

      // Wait for bus to be idle
      _registerStatus.WaitForBitState(RegisterStatus.BitBusBusy, false, timeoutMilliseconds, 1, "Timeout waiting for I2C bus to be idle at start of write");

      // Trigger start + address write on bus and move into repeat start mode
      var cmdAccepted = false;
      int settingMasterRetries = NumberReadWriteRetries;
      int settingMasterCurrRetry = 0;
      do
      {
        _registerTxFIFO.Update(BuildSlaveAddress(false));

        // Clear current ISR status
        ClearISRs(new byte[] { RegisterISR.BitTxFIFOEmpty, RegisterISR.BitTxErrorSlaveTxComplete, RegisterISR.BitArbitrationLost });

        // Send request to write data to the bus device (STOP after transmission)
        getVal = 0;
        // Control is rebuilt from zero each attempt, so any repeat-start left from a previous
        // transfer is not honoured here; this path always begins with a fresh start.
        Helpers.ApplyBitValue(ref getVal, RegisterControl.BitMasterSlaveMode, true);
        Helpers.ApplyBitValue(ref getVal, RegisterControl.BitTxRxMode, true);
        Helpers.ApplyBitValue(ref getVal, RegisterControl.BitAxiEnable, true);
        _registerControl.Update(getVal);

        // Wait for the I2C bus to reach active state (or give up if it fails)
        cmdAccepted = _registerStatus.TryWaitForBitState(RegisterStatus.BitBusBusy, true, timeoutMilliseconds, 1, null);
        if(!cmdAccepted)
        {
          System.Threading.Thread.Sleep(10);
          Log(LogStatus.Info, "[I2C] Failed to initiate I2C transfer (attempt {0})", ++settingMasterCurrRetry);
        }

        if (cmdAccepted)
        {
          break;
        }

      } while(settingMasterRetries-- > 0);

      if(!cmdAccepted)
      {
        throw new CIUException("Failed to initiate I2C transfer!");
      }

      // Clear current ISR status (give time for the ISRs to be set before we check them is if we don't we can get into infinite loops)
      ClearISRs(new byte[] { RegisterISR.BitBusNotBusy });

      while (remainerToTx > 0)
      {
        var readyToWrite = false;

        start = System.DateTime.Now;
        while (!readyToWrite && (System.DateTime.Now - start) < transferTimeout)
        {
          getVal = _registerISR.Query();

          if (Helpers.IsBitSet(getVal, RegisterISR.BitTxErrorSlaveTxComplete))
          {
            Log(LogStatus.Warning, "ISR status indicates TX error {0} : {1} ({2}/{3} bytes left)", getVal, _registerISR.Dump(getVal, false, true), remainerToTx, dataTx.Length);
            throw new CIUException($"ISR status indicates TX error {getVal}");
          }
          else if (Helpers.IsBitSet(getVal, RegisterISR.BitArbitrationLost))
          {
            Log(LogStatus.Warning, "ISR status indicates TX error {0} : {1} ({2}/{3} bytes left)", getVal, _registerISR.Dump(getVal, false, true), remainerToTx, dataTx.Length);
            throw new CIUException($"ISR status indicates TX error {getVal}");
          }
          else if (Helpers.IsBitSet(getVal, RegisterISR.BitBusNotBusy)) // After sending data we should get a bus not busy (insures stop condition is set)
          {
            Log(LogStatus.Warning, "ISR status indicates TX error {0} : {1} ({2}/{3} bytes left)", getVal, _registerISR.Dump(getVal, false, true), remainerToTx, dataTx.Length);
            throw new CIUException($"ISR status indicates TX error {getVal}");
          }

          // Wait for TX FIFO empty indicating time to send next byte
          if (Helpers.IsBitSet(getVal, RegisterISR.BitTxFIFOEmpty))
          {
            readyToWrite = true;
          }
        }

        if (readyToWrite)
        {
          if (remainerToTx > 1)
          {
            // More data to send so get that queued up
            _registerTxFIFO.Update(dataTx[byteIndex++]);
          }
          else // Last byte read from user array
          {
            // Send the byte
            _registerTxFIFO.Update(dataTx[byteIndex++]);

            // Move into repeated start mode
            {
              // Clear the TX status so we can see when it has been sent
              ClearISRs(new byte[] { RegisterISR.BitTxFIFOEmpty });

              // Now move to repeat start (other byte is to trigger FIFO finally being emptied to trigger next logic)
              if (_registerISR.TryWaitForBitState(RegisterISR.BitTxFIFOEmpty, true, 50, 10, "Timeout waiting for TX FIFO empty condition"))
              {
                // Turn off AXI to fool the core into thinking we want to finish, to trick it into repeat start mode
                _registerControl.SetBitDestructive(RegisterControl.BitRepeatStart, RegisterControl.BitAxiEnable, RegisterControl.BitMasterSlaveMode);
              }
              else if (_registerISR.QueryBit(RegisterISR.BitTxErrorSlaveTxComplete))
              {
                Log(LogStatus.Warning, "Transmission error detected!");
                throw new CIUException("Transmission error detected!");
              }
            }
          }
        }
        else
        {
          Log(LogStatus.Warning, "timeout waiting to send data!");
          throw new CIUException("timeout waiting to send data");
        }

        // Clear the TX status so we can see when it has been sent
        ClearISRs(new byte[] { RegisterISR.BitTxFIFOEmpty });

        remainerToTx--;
      }

      // Now perform the read
      dataRx = new byte[lenRx];

      // Clear ISRs
      ClearISRs(new byte[] { RegisterISR.BitRxFIFOFull, RegisterISR.BitTxErrorSlaveTxComplete, RegisterISR.BitArbitrationLost });

      // Empty RX FIFO just in case there is anything in there before we start (else we will read it later once we start the new transfer!)
      _registerRxFIFODepth.Clear();

      // Handle prior stop condition?
      getVal = _registerControl.Query();
      // Repeat-start must be set by the write phase above; without it the read would start with no
      // owner of the bus, so it is rejected.
      if(Helpers.IsBitSet(getVal, RegisterControl.BitRepeatStart))
      {
        // Switch into RX master mode
        Helpers.ApplyBitValue(ref getVal, RegisterControl.BitTxRxMode, false); // RX
        // For a single byte, ACK-enable is set before the read address goes out so the only byte
        // is NACKed.
        if (1 == lenRx)
        {
          Helpers.ApplyBitValue(ref getVal, RegisterControl.BitTxAckEnable, true);
        }
        _registerControl.Update(getVal);

        // Update FIFO to start reads
        _registerTxFIFO.Update(BuildSlaveAddress(true));
      }
      else
      {
        Log(LogStatus.Warning, "Expected I2C repeat start mode to be enabled!");
        throw new CIUException("Expected I2C repeat start mode to be enabled!");
      }

      int remainingToRd = lenRx;
      int outIndex = 0;

      while (remainingToRd > 0)
      {
        var readyToRead = false;
        start = System.DateTime.Now;
        while (!readyToRead && (System.DateTime.Now - start) < transferTimeout)
        {
          getVal = _registerISR.Query();

          // Wait until a data byte is received
          if(Helpers.IsBitSet(getVal, RegisterISR.BitRxFIFOFull))
          {
            readyToRead = true;
          }
          else
          {
            // Check for error conditions
            if(Helpers.IsBitSet(getVal, RegisterISR.BitArbitrationLost)) // Arbitration lost
            {
              getVal = _registerControl.Query();
              _registerControl.ClearBit(RegisterControl.BitMasterSlaveMode);
              _registerControl.SetBit(RegisterControl.BitTxFIFOReset);

              // Clear current ISR status
              ClearISRs(new byte[] { RegisterISR.BitArbitrationLost });

              Log(LogStatus.Warning, "ISR status indicates RX error {0}", getVal);
              throw new CIUException($"ISR status indicates RX error {getVal}");
            }
            else if (Helpers.IsBitSet(getVal, RegisterISR.BitBusNotBusy))
            {
              Log(LogStatus.Warning, "ISR status indicates RX error {0}", getVal);
              throw new CIUException($"ISR status indicates RX error {getVal}");
            }
            else if((remainingToRd != 1) && Helpers.IsBitSet(getVal, RegisterISR.BitTxErrorSlaveTxComplete))
            {
              Log(LogStatus.Warning, "ISR status indicates RX error {0}", getVal);
              throw new CIUException($"ISR status indicates RX error {getVal}");
            }
          }
        }

        if(readyToRead)
        {
          // For we are going to finish current transfer
          if(1 == remainingToRd)
          {
            // Complete transfer when next byte after this is read from slave
            _registerControl.SetBitDestructive(RegisterControl.BitAxiEnable); // Stop
          }

          if(2 == remainingToRd)
          {
            // NACK after the next data byte read
            _registerControl.SetBit(RegisterControl.BitTxAckEnable);
          }

          dataRx[outIndex++] = (byte)_registerRxFIFO.Query();

          // Clear ISRs
          ClearISRs(new byte[] { RegisterISR.BitRxFIFOFull, RegisterISR.BitTxErrorSlaveTxComplete, RegisterISR.BitArbitrationLost });
        }
        else
        {
          Log(LogStatus.Warning, "ISR status indicates RX timeout {0}", getVal);
          throw new CIUException($"ISR status indicates RX timeout {getVal}");
        }

        remainingToRd--;
      } // while (remainingToRd > 0)

      // Wait for end condition to be reported
      _registerISR.WaitForBitState(RegisterISR.BitBusNotBusy, true, timeoutMilliseconds, 1, "Timeout waiting for I2C bus to go not busy following stop");

      // Prepare for next transactions as master device (after a repeated start condition it is necessary to perform this)
      _registerControl.Clear();

      // Wait for I2C to return to idle (or we raise a error for timeout)
      _registerStatus.WaitForBitState(RegisterStatus.BitBusBusy, false, timeoutMilliseconds, 1, "Timeout waiting for I2C bus to go idle at end of read");
    }

    /// <summary>
    /// Initialise the device (reset and some basic settings)
    /// </summary>
    /// <param name="reset">True if we should reset after current softreset</param>
    public void Initialise(bool reset = true)
    {
      // Initialised stays false if any step below throws, so a half-finished reset is never
      // reported as ready.
      Initialised = false;

      // Clear the core
      _registerReset.Update(RegisterReset.ResetMask); // Reset the core itself
      DeviceSpecificReset();
      _registerControl.SetBitDestructive(RegisterControl.BitTxFIFOReset); // Clear TX FIFO
      _registerIER.Update(RegisterIER.InterruptsDisabled); // Disable interrupts
      ClearISRs(RegisterISR.AllISRS); // Clear ISRs
      _registerControl.SetBitDestructive(RegisterControl.BitAxiEnable); // Disable core
      // Writing 0 sets the RX FIFO interrupt level so that RX FIFO full is raised after each
      // single byte, which the byte-by-byte read loops depend on.
      _registerRxFIFODepth.Update(0); // RX FIFO (0 to 15 bytes), anything below noFIFO is not supported

      // Ack on wrong VLT CIU behavior
      ClearISRs(new byte[] { RegisterISR.BitAddressedAsSlave, RegisterISR.BitArbitrationLost });
      // IER bits are indexed with ISR bit numbers, so enable bit n matches status bit n.
      _registerIER.SetBit(RegisterISR.BitAddressedAsSlave);
      _registerIER.SetBit(RegisterISR.BitArbitrationLost);

      // Enable all interrupts
      _registerGIER.Update(RegisterGlobalIER.EnableAllInterrupts);

      if (reset)
      {
        _registerReset.Update(RegisterReset.ResetMask); // Reset the core itself
      }
      DeviceSpecificInit();

      Initialised = true;
    }

    /// <summary>
    /// Is the device initialised
    /// </summary>
    public bool Initialised { get; private set; }

    /// <summary>
    /// Provide the implementation for a device specific reset
    /// </summary>
    protected virtual void DeviceSpecificReset()
    {
    }

    /// <summary>
    /// Provide the implementation for device specific initialisation
    /// </summary>
    protected virtual void DeviceSpecificInit()
    {
    }

    #region IDisposable Support

    /// <summary>
    /// Cleanup native resources
    /// </summary>
    public void Dispose()
    {
      if(_i2cDeviceMutex != null)
      {
        _i2cDeviceMutex.Dispose();
        _i2cDeviceMutex = null;
      }
    }

    #endregion

    #region Register Objects
    /// <summary>
    /// Reset
    /// </summary>
    private class RegisterReset : CIUVisaClient.Register
    {
      /// <summary>
      /// Bits 3 and 1 are combined into the value written to trigger the core's soft reset.
      /// </summary>
      public const UInt32 ResetMask = (1 << 3 | 1 << 1);

      public RegisterReset(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.InOut,
        $"{name} I2C RESET", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x040; } }
    }

    /// <summary>
    /// Interrupt Enable Register (forward only)
    /// </summary>
    private class RegisterIER : CIUVisaClient.Register
    {
      public const UInt32 InterruptsDisabled = 0x0000_0000;

      public RegisterIER(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.InOut,
        $"{name} I2C IER", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x28; } }
    }

    /// <summary>
    /// Interrupt Status Register
    /// </summary>
    private class RegisterISR : CIUVisaClient.Register
    {
      public RegisterISR(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.InOut,
        $"{name} I2C ISR", false, client)
      {
      }
      
      static private UInt32 RegisterOffset { get { return 0x020; } }

      public static byte BitTxFIFOHalfEmpty { get { return 7; } }
      public static byte BitNotAddressedAsSlave { get { return 6; } }
      public static byte BitAddressedAsSlave { get { return 5; } }
      public static byte BitBusNotBusy { get { return 4; } }
      public static byte BitRxFIFOFull { get { return 3; } }
      public static byte BitTxFIFOEmpty { get { return 2; } }
      public static byte BitTxErrorSlaveTxComplete { get { return 1; } } // Official name is "TX Slave Empty" as we don't need to bother about slave transmit mode for now
      public static byte BitArbitrationLost { get { return 0; } }
      /// <summary>
      /// A new array is built on each access, so callers cannot change the shared list.
      /// </summary>
      public static byte[] AllISRS
      {
        get
        {
          return new byte[] { BitArbitrationLost, BitTxErrorSlaveTxComplete, BitTxFIFOEmpty, 
            BitRxFIFOFull, BitBusNotBusy, BitAddressedAsSlave, BitNotAddressedAsSlave, BitTxFIFOHalfEmpty };
        }
      }
    }

    /// <summary>
    /// TX FIFO
    /// </summary>
    private class RegisterTxFIFO : CIUVisaClient.Register
    {
      public RegisterTxFIFO(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Output,
        $"{name} I2C TX FIFO", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x108; } }
    }

    /// <summary>
    /// RX FIFO
    /// </summary>
    private class RegisterRxFIFO : CIUVisaClient.Register
    {
      public RegisterRxFIFO(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Input,
        $"{name} I2C RX FIFO", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x10C; } }
    }

    /// <summary>
    /// RX FIFO Depth
    /// </summary>
    private class RegisterRxFIFODepth : CIUVisaClient.Register
    {
      /// <summary>
      /// Not used by the transfer code, which sets the depth register to 0.
      /// </summary>
      public const UInt32 FIFODepth = 16; // Practically only worth using with the FIFO set to maximum depth

      public RegisterRxFIFODepth(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Output,
        $"{name} I2C RX FIFO DEPTH", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x120; } }
    }

    /// <summary>
    /// RX FIFO Occupancy
    /// </summary>
    private class RegisterRxFIFOOccupancy : CIUVisaClient.Register
    {
      public RegisterRxFIFOOccupancy(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.Input,
        $"{name} I2C RX FIFO OCCUPANCY", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x118; } }
    }

    /// <summary>
    /// Control
    /// </summary>
    private class RegisterControl : CIUVisaClient.Register
    {
      public RegisterControl(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.InOut,
        $"{name} I2C CONTROL", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x100; } }

      public static byte BitGeneralCall { get { return 6; } }
      public static byte BitRepeatStart { get { return 5; } }
      public static byte BitTxAckEnable { get { return 4; } }
      public static byte BitTxRxMode { get { return 3; } }
      public static byte BitMasterSlaveMode { get { return 2; } }
      public static byte BitTxFIFOReset { get { return 1; } }
      public static byte BitAxiEnable { get { return 0; } }
    }

    /// <summary>
    /// Status
    /// </summary>
    private class RegisterStatus : CIUVisaClient.Register
    {
      public RegisterStatus(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.InOut,
        $"{name} I2C STATUS", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x104; } }

      // Bit indexes within register
      public static byte BitTxFIFOEmpty { get { return 7; } }
      public static byte BitRxFIFOEmpty { get { return 6; } }
      public static byte BitRxFIFOFull { get { return 5; } }
      public static byte BitTxFIFOFull { get { return 4; } }
      public static byte BitSlaveReadWrite { get { return 3; } }
      public static byte BitBusBusy { get { return 2; } }
      public static byte BitAddressedAsSlave { get { return 1; } }
      public static byte BitAddressedByGeneralCall { get { return 0; } }
    }

    /// <summary>
    /// Global IER (forward only)
    /// </summary>
    private class RegisterGlobalIER : CIUVisaClient.Register
    {
      /// <summary>
      /// Only bit 31 is set; that is the global interrupt enable bit.
      /// </summary>
      public const UInt32 EnableAllInterrupts = 0x8000_0000;
      public const UInt32 DisableAllInterrupts = 0x0000_0000;

      public RegisterGlobalIER(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset, CIUVisaClient.RegisterAccessType.InOut,
        $"{name} I2C GLOBAL IER", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x01C; } }
    }
    #endregion Register Objects
    #region AXI Timing Registers
    private class RegisterAXITiming : CIUVisaClient.Register
    {
      protected RegisterAXITiming(UInt32 baseAddress, UInt32 offsetAddress, string description, bool cached, CIUVisaClient client) :
        base(baseAddress, offsetAddress, CIUVisaClient.RegisterAccessType.InOut, description, false, client)
      {}

      // AXI bus on 100MHz
      protected double AXIBusSpeedHz { get { return 100e6; } }

      /// <summary>
      /// Returns the register count divided by the clock rate, so the result is a time in seconds.
      /// Example: a count of 500 gives 500 / 100e6 = 5e-6 s, that is 5 µs.
      /// </summary>
      public double QueryTimeSeconds()
      {
        return Query() / AXIBusSpeedHz;
      }
    }

    private class RegisterTimingSetupStart : RegisterAXITiming
    {
      public RegisterTimingSetupStart(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset,
        $"{name} I2C TSO START TSUSTA", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x128; } }
    }

    private class RegisterTimingSetupStop : RegisterAXITiming
    {
      public RegisterTimingSetupStop(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset,
        $"{name} I2C TSO STOP TSUSTO", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x12C; } }
    }

    private class RegisterTimingRepeatStart : RegisterAXITiming
    {
      public RegisterTimingRepeatStart(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset,
        $"{name} I2C REPEAT STOP TIMING THDSTA", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x130; } }
    }

    private class RegisterTimingDataSetup : RegisterAXITiming
    {
      public RegisterTimingDataSetup(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset,
        $"{name} I2C DATA SETUP TIMING TSUDAT", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x134; } }
    }

    private class RegisterTimingBusFree : RegisterAXITiming
    {
      public RegisterTimingBusFree(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset,
        $"{name} I2C BUS FREE TIMING TBUF", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x138; } }
    }

    private class RegisterTimingClockHigh : RegisterAXITiming
    {
      public RegisterTimingClockHigh(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset,
        $"{name} I2C BUS CLOCK THIGH", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x13C; } }
    }

    private class RegisterTimingClockLow : RegisterAXITiming
    {
      public RegisterTimingClockLow(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset,
        $"{name} I2C BUS CLOCK TLOW", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x140; } }
    }

    private class RegisterTimingDataHold : RegisterAXITiming
    {
      public RegisterTimingDataHold(UInt32 baseAddr, string name, CIUVisaClient client) : base(baseAddr, RegisterOffset,
        $"{name} I2C BUS DATA HOLD THDDAT", false, client)
      {
      }

      static private UInt32 RegisterOffset { get { return 0x144; } }
    }
    #endregion
  }
}
