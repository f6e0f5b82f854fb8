/*
 * Finds, connects to and exchanges data with FTDI USB serial devices through the FTD2XX_NET
 * driver. A 400 ms timer polls the driver's device list while discovery is on, adding new devices
 * of type 232R, BM or 2232 and reporting listed ones that vanished as unplugged. Connect opens one
 * device by serial number, configures it and can start a background worker that waits on a
 * driver-signalled event and forwards received bytes as strings. Enumeration, connect, disconnect
 * and EEPROM access share one FTDI handle and one lock object, and StartDiscovering creates both,
 * so it must run before Connect. Two flags, DoUpdateDevices and UpdateDevicesChanged, pause
 * polling while a device is open and skip one poll after a disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FTD2XX_NET;
using _zenteRo;
using System.ComponentModel;

namespace _123FTDIConnection
{
    /// <summary>
    /// Built from one entry of the driver's device list, copying its description, serial number,
    /// type and location id into the base properties.
    /// </summary>
    public class FtdiDevice : Device
    {
        private FTDI.FT_DEVICE_INFO_NODE mFTDIDevice;

        public int LocationId { get; private set; }

        public FtdiDevice(DeviceConnection connection, FTDI.FT_DEVICE_INFO_NODE pDevice) :
            base(connection)
        {
            Source = DeviceSource.Ftdi;
            mFTDIDevice = pDevice;
            Description = pDevice.Description;
            SerialNumber = pDevice.SerialNumber;
            // The type is stored as the enum name, for example "FT_DEVICE_232R", which is the form
            // UpdateDevices and WriteEEPROMDevice compare against.
            Type = pDevice.Type.ToString();
            // LocId is unsigned, and the unchecked cast turns values above int.MaxValue into
            // negative numbers.
            LocationId = (int)pDevice.LocId;
        }
    }

    public class FtdiDeviceConnection : DeviceConnection
    {
        private FTDI Ftdi { get; set; }
        private FTDI.FT_STATUS Status { get; set; }

        private BackgroundWorker mDataReceivedHandler;
        /// <summary>
        /// Auto-reset event that the driver signals when characters arrive; Connect replaces it on
        /// every start of reading, and ReadData reads the field on each pass, so it waits on the
        /// current one.
        /// </summary>
        private EventWaitHandle mDataReceivedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        private System.Timers.Timer mDeviceInterferenceTimer;

        private int ErrorCounter { get; set; }

        /// <summary>
        /// When set, the next timer tick only clears it and skips enumeration, which delays the
        /// next poll by one 400 ms interval after a disconnect.
        /// </summary>
        private bool UpdateDevicesChanged { get; set; }
        /// <summary>
        /// Gates polling: Connect clears it so the open handle isn't enumerated, and Disconnect and
        /// the read-error path set it again.
        /// </summary>
        private bool DoUpdateDevices { get; set; }
        /// <summary>
        /// Loop condition of ReadData; Disconnect clears it to end the worker.
        /// </summary>
        private bool ReadFromDevice { get; set; }
        private System.Timers.Timer DeviceUpdateTimer { get; set; }

        private object Lock { get; set; }

        /// <summary>
        /// Read-loop passes, not characters, after which simulated interference forces a
        /// disconnect; a pass with no data lasts up to 100 ms.
        /// </summary>
        const int mNrCharsBeforeError = 1000;

        public override void StartDiscovering(bool pUpdateConnectionInfo = false, bool pForce = false)
        {
            // Each call creates a new lock object, and the FTDI handle is created only on the
            // first call and reused after that.
            Status = FTDI.FT_STATUS.FT_OK;
            Lock = new object();
            if (Ftdi == null)
            {
                Ftdi = new FTDI();
            }
            DeviceUpdateTimer = new System.Timers.Timer();
            // Timer ticks run on thread-pool threads, so UpdateDevices can run at the same time as
            // Connect or Disconnect, and the lock keeps them apart.
            DeviceUpdateTimer.Interval = 400;
            DeviceUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(UpdateDevices);
            DeviceUpdateTimer.Start();
            DoUpdateDevices = true;
        }

        private bool mSimulateDeviceInterference = false;
        public override bool SimulateDeviceInterference
        {
            get
            {
                return mSimulateDeviceInterference;
            }
            set
            {
                // Setting the flag either way restarts the count, so the forced disconnect comes a
                // full mNrCharsBeforeError passes later.
                ErrorCounter = 0;
                mSimulateDeviceInterference = value;
            }
        }

        /// <summary>
        /// Reset the channel
        /// </summary>
        public override void Reset()
        {
            // Ends any open connection, reports every listed device as unplugged, empties the list
            // and stops polling.
            if (ConnectedDevice != null)
            {
                Disconnect(ConnectedDevice, true);
            }
            try
            {
                foreach (Device d in Devices.Values)
                {
                    InvokeDeviceUnpluggedEvent(d);
                }
            }
            catch (InvalidOperationException)
            {
                // channel list changed error
            }
            // This still runs when the timer thread changed the collection during the loop, so the
            // list ends empty even if some unplugged events were not raised.
            Devices.Clear();
            StopDiscovering();
        }

        public override void StopDiscovering()
        {
            DoUpdateDevices = false;
            if (DeviceUpdateTimer != null)
            {
                DeviceUpdateTimer.Stop();
                // A new delegate with the same target and method compares equal, so this removes
                // the handler that StartDiscovering added.
                DeviceUpdateTimer.Elapsed -= new System.Timers.ElapsedEventHandler(UpdateDevices);
                // Closing disposes the timer, and StartDiscovering creates a new one.
                DeviceUpdateTimer.Close();
            }
        }

        private void UpdateDevices(object pSender, System.Timers.ElapsedEventArgs e)
        {
            if (DoUpdateDevices)
            {
                // This is the one skipped tick requested by Disconnect or the read-error path.
                if (UpdateDevicesChanged)
                {
                    UpdateDevicesChanged = false;
                }
                else
                {
                    lock (Lock)
                    {
                        uint lNumDevs = 0;
                        // If the count can't be read, the tick ends silently.
                        Status = Ftdi.GetNumberOfDevices(ref lNumDevs);

                        if (Status == FTDI.FT_STATUS.FT_OK)
                        {
                            // The array is sized by the count just read, and entries may remain
                            // null, which both loops below check for.
                            FTDI.FT_DEVICE_INFO_NODE[] lFtdiDevices = new FTDI.FT_DEVICE_INFO_NODE[lNumDevs];
                            try
                            {
                                // A driver exception abandons this tick, and the next tick tries
                                // again.
                                Status = Ftdi.GetDeviceList(lFtdiDevices);
                            }
                            catch (FTDI.FT_EXCEPTION)
                            {
                                // catch device unplugged errors
                                return;
                            }

                            if (Status == FTDI.FT_STATUS.FT_OK)
                            {

                                List<Device> lDevicesToRemove = new List<Device>();
                                foreach (Device lDevice in Devices.Values)
                                {
                                    // Only devices with these three type names are checked, so a
                                    // listed device of any other type is never removed here.
                                    if (lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_232R.ToString() ||
                                        lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_BM.ToString() ||
                                        lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_2232.ToString())
                                    {
                                        if (!DeviceAvailable(lDevice.SerialNumber, lFtdiDevices))
                                        {
                                            // Removals are collected first because changing
                                            // Devices while enumerating Values would break the
                                            // enumerator.
                                            lDevicesToRemove.Add(lDevice);
                                        }
                                    }
                                }

                                foreach (Device lDevice in lDevicesToRemove)
                                {
                                    RemoveDevice(lDevice);
                                    InvokeDeviceUnpluggedEvent(lDevice);
                                }

                                foreach (FTDI.FT_DEVICE_INFO_NODE lDevice in lFtdiDevices)
                                {
                                    if (lDevice != null)
                                    {
                                        if (lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_232R ||
                                            lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_BM ||
                                            lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_2232)
                                        {
                                            // Matching is by serial number, so a device already
                                            // listed isn't discovered again.
                                            if (!DeviceListed(lDevice.SerialNumber))
                                            {
                                                OnDiscoverDevice(new FtdiDevice(this, lDevice));
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // ConnectedDevice may be null here, because polling runs mainly
                                // while nothing is connected.
                                InvokeDeviceErrorEvent(ConnectedDevice, "DeviceConnection.UpdateDevices: Failed to get device list: " + Status);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the device by serial number under the lock. A failed setting step raises an error
        /// event but doesn't stop the remaining steps, so the device can end up connected with
        /// partial settings; for example, pLatency 16 sets a 16 ms latency timer. Reading starts
        /// only when pStartReading is true.
        /// </summary>
        public override void Connect(Device pDevice, int pBaudRate, byte pLatency, bool pStartReading)
        {
            lock (Lock)
            {
                Status = Ftdi.OpenBySerialNumber(pDevice.SerialNumber);
                if (Status == FTDI.FT_STATUS.FT_OK)
                {
                    ConnectedDevice = pDevice;

                    string lComPort;
                    Ftdi.GetCOMPort(out lComPort);

                    // Purge does nothing while ConnectedDevice is null, so it has to follow the
                    // assignment above.
                    Purge();

                    Status = Ftdi.SetBaudRate((uint)pBaudRate);
                    if (Status != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDeviceErrorEvent(pDevice, "Failed to set baud rate: " + Status);
                    }

                    // The line is set to 8 data bits, 1 stop bit and no parity.
                    Status = Ftdi.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8,
                        FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    if (Status != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDeviceErrorEvent(pDevice, "Failed to set data characteristics: " + Status);
                    }

                    Status = Ftdi.SetTimeouts(0, 0);
                    if (Status != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDeviceErrorEvent(pDevice, "Failed to set send/receive timeouts: " + Status);
                    }

                    Status = Ftdi.SetResetPipeRetryCount(500);
                    if (Status != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDeviceErrorEvent(pDevice, "Failed to ResetPipeRetryCount: " + Status);
                    }

                    Status = Ftdi.SetLatency(pLatency);
                    if (Status != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDeviceErrorEvent(pDevice, "Failed to set Latency: " + Status);
                    }

                    // With HardwareControl on, DTR and RTS are raised after configuration.
                    if (HardwareControl)
                    {
                        Ftdi.SetDTR(true);
                        Ftdi.SetRTS(true);
                    }

                    ReadFromDevice = true;

                    DoUpdateDevices = false;

                    if (pStartReading)
                    {
                        // A fresh event is registered for the driver's RX-character notification
                        // before the worker starts waiting on it.
                        mDataReceivedEvent = new AutoResetEvent(false);
                        Status = Ftdi.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, mDataReceivedEvent);
                        if (Status != FTDI.FT_STATUS.FT_OK)
                        {
                            InvokeDeviceErrorEvent(pDevice, "Failed to set event notification: " + Status);
                        }

                        // A new worker starts only when none is running; Disconnect nulls the
                        // field, which makes an earlier worker leave its loop.
                        if (mDataReceivedHandler == null)
                        {
                            mDataReceivedHandler = new BackgroundWorker();
                            mDataReceivedHandler.DoWork += new DoWorkEventHandler(ReadData);
                            mDataReceivedHandler.RunWorkerAsync();
                        }
                    }

                    InvokeDeviceConnectedEvent(pDevice);
                    InvokeReadyToReceiveDataEvent(pDevice);
                }
                else
                {
                    InvokeDeviceErrorEvent(pDevice, "Failed to open device: " + Status);
                }
            }
        }

        private void mLineStatusErrorHandler_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        /// <summary>
        /// Does nothing unless a device is connected. Under the lock it stops reading, drops the
        /// worker, closes the handle, stores the callback for the base class and resumes polling
        /// with one skipped tick.
        /// </summary>
        public override void Disconnect(Device pDevice, bool hardDisconnect, System.Action removed = null)
        {
            if (ConnectedDevice != null)
            {
                lock (Lock)
                {
                    ReadFromDevice = false;

                    if (mDataReceivedHandler != null)
                    {
                        // Disposing a BackgroundWorker doesn't stop a running DoWork; setting the
                        // field to null is what ends ReadData, through its identity check.
                        mDataReceivedHandler.Dispose();
                        mDataReceivedHandler = null;
                    }

                    Ftdi.Close();

                    _onDeviceDisconnected = removed;
                    OnDeviceDisconnected();

                    UpdateDevicesChanged = true;
                    DoUpdateDevices = true;
                }
            }
        }

        public override bool WriteMultiChar(string pData)
        {
            return WriteMultiChar(pData, 20);
        }
        /// <summary>
        /// Sends one character per write with a pause after each; "AB" with 20 ms makes two writes
        /// and sleeps 40 ms. An empty string returns false. A failed write makes the result false,
        /// but the remaining characters are still sent.
        /// </summary>
        public override bool WriteMultiChar(string pData, int pWaitMillis)
        {
            bool lSuccess = pData.Length > 0;
            foreach (Char lC in pData)
            {
                lSuccess &= Write(lC.ToString());
                Thread.Sleep(pWaitMillis);
            }
            return lSuccess;
        }

        public override bool WriteCommand(string pData)
        {
            return Write(pData);
        }

        public override bool Write(string pData)
        {
            // Each char keeps only its low byte: 'é' (U+00E9) becomes 0xE9 and U+0141 becomes
            // 0x41.
            byte[] lOut = new byte[pData.Length];
            for (int i = 0; i < pData.Length; i++)
            {
                lOut[i] = (byte)pData[i];
            }
            return Write(lOut, lOut.Length);
        }

        public override bool Write(byte[] fBytes, int length)
        {
            uint bytesWritten = 0;
            Status = Ftdi.Write(fBytes, length,
                ref bytesWritten);
            // On a driver error the port and device are reset, a disconnected event is raised and
            // the port is cycled before returning false.
            if (Status != FTDI.FT_STATUS.FT_OK)
            {
                // device may be suspended, try resetting
                Ftdi.ResetPort();
                Ftdi.ResetDevice();
                InvokeDeviceDisconnectedEvent(ConnectedDevice);
                Ftdi.CyclePort();
                return false;
            }

            // A short write is reported as failure with no retry; for example, 7 of 10 bytes
            // returns false.
            if (bytesWritten < length)
            {
                return false;
            }
            return true;
        }

        protected override void InvalidCommand()
        {
        }

        /// <summary>
        /// Worker loop. It runs while reading is enabled and this worker is still the current one,
        /// turning each batch of received bytes into a string event.
        /// </summary>
        private void ReadData(object pSender, DoWorkEventArgs pEventArgs)
        {
            uint lBytesAvailable = 0;
            while (ReadFromDevice && pSender == mDataReceivedHandler)
            {
                // The 100 ms timeout lets the loop notice a cleared flag or a replaced worker even
                // when no data arrives.
                mDataReceivedEvent.WaitOne(100, false);

                // Disconnect may have run during the wait, so both conditions are checked again
                // before touching the handle.
                if (ReadFromDevice == false || pSender != mDataReceivedHandler)
                {
                    break;
                }
                
                // if testing for device errors, will disconnect after nr of chars
                if (SimulateDeviceInterference)
                {
                    // Counts every pass, including timed-out ones.
                    ErrorCounter++;
                }

                Status = Ftdi.GetRxBytesAvailable(ref lBytesAvailable);
                if ((SimulateDeviceInterference && ErrorCounter > mNrCharsBeforeError) || 
                    Status != FTDI.FT_STATUS.FT_OK)
                {
                    // Disconnect device on connection error
                    if ((SimulateDeviceInterference && ErrorCounter > mNrCharsBeforeError) ||
                        Status == FTDI.FT_STATUS.FT_IO_ERROR)
                    {
                        ErrorCounter = 0;
                        // The device is kept in a local so the unplugged event can still name it
                        // after removal and disconnect.
                        Device lDevice = ConnectedDevice;
                        RemoveDevice(ConnectedDevice);
                        // Disconnect clears ReadFromDevice and nulls the worker field, so the
                        // continue below leads straight out of the loop. Other failure statuses
                        // than FT_IO_ERROR fall through to the read step.
                        Disconnect(ConnectedDevice, false);
                        InvokeDeviceUnpluggedEvent(lDevice);
                        DoUpdateDevices = true;
                        UpdateDevicesChanged = true;
                        continue;
                    }
                }

                if (lBytesAvailable > 0)
                {
                    // The buffer is sized to the bytes reported available, and each byte maps to
                    // one char, so 0x41 0x42 becomes "AB".
                    byte[] lBuffer = new byte[lBytesAvailable];
                    uint numBytesRead = 0;

                    Status = Ftdi.Read(lBuffer, lBytesAvailable, ref numBytesRead);

                    string lData = "";
                    foreach (byte lChar in lBuffer)
                    {
                        lData += (char)lChar;
                    }

                    InvokeCharacterReceivedEvent(lData);
                }
            }

            // Only the current worker clears the field, so a worker that was already replaced
            // doesn't dispose a newer one.
            if (pSender == mDataReceivedHandler)
            {
                mDataReceivedHandler.Dispose();
                mDataReceivedHandler = null;
                pEventArgs.Cancel = true;
            }
        }

        public override void Purge()
        {
            // discard device data/errors before sending command
            if (ConnectedDevice != null)
            {
                // Both driver buffers are emptied, received data first and then pending transmit
                // data.
                Ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                Ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_TX);
            }
        }

        /// <summary>
        /// Writes through the handle of the open connection without taking the lock.
        /// </summary>
        public void WriteEEPROM(FTDI.FT232R_EEPROM_STRUCTURE pEEPROM)
        {
            if (ConnectedDevice != null)
            {
                Status = Ftdi.WriteFT232REEPROM(pEEPROM);

                if (Status != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDeviceErrorEvent(ConnectedDevice, "Failed to write EEPROM to device: " + Status);
                }
            }
        }

        /// <summary>
        /// Closes any connection, then opens pDevice only long enough to read its FT232R EEPROM. It
        /// returns null if the device isn't listed or if opening or reading fails, and the handle
        /// is closed on every path. The lock is re-entrant, so the nested Disconnect doesn't block,
        /// and polling stays blocked until this method releases the lock.
        /// </summary>
        public FTDI.FT232R_EEPROM_STRUCTURE ReadEEPROMDevice(Device pDevice)
        {
            lock (Lock)
            {
                if (ConnectedDevice != null)
                {
                    Disconnect(ConnectedDevice, true);
                }

                if (!Devices.Values.Contains(pDevice))
                {
                    return null;
                }

                Status = Ftdi.OpenBySerialNumber(pDevice.SerialNumber);
                if (Status != FTDI.FT_STATUS.FT_OK)
                {
                    Ftdi.Close();
                    return null;
                }

                FTDI.FT232R_EEPROM_STRUCTURE lEEPROM = new FTDI.FT232R_EEPROM_STRUCTURE();
                Status = Ftdi.ReadFT232REEPROM(lEEPROM);
                if (Status != FTDI.FT_STATUS.FT_OK)
                {
                    Ftdi.Close();
                    return null;
                }

                Ftdi.Close();

                return lEEPROM;
            }
        }

        /// <summary>
        /// Read-modify-write of the FT232R EEPROM. The whole structure is read so the write changes
        /// only the manufacturer and description. Failures raise an error event, close the handle
        /// and return.
        /// </summary>
        public void WriteEEPROMDevice(Device pDevice, string pManufacturer, string pProductDescription)
        {
            lock (Lock)
            {
                if (ConnectedDevice != null)
                {
                    Disconnect(ConnectedDevice, true);
                }

                // Devices of any other type return silently, without an error event.
                if (pDevice.Type != FTDI.FT_DEVICE.FT_DEVICE_232R.ToString())
                {
                    return;
                }

                Status = Ftdi.OpenBySerialNumber(pDevice.SerialNumber);
                if (Status != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDeviceErrorEvent(pDevice, "Failed to open device for write EEPROM: " + Status);
                    Ftdi.Close();
                    return;
                }

                FTDI.FT232R_EEPROM_STRUCTURE lEEPROM = new FTDI.FT232R_EEPROM_STRUCTURE();
                Status = Ftdi.ReadFT232REEPROM(lEEPROM);
                if (Status != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDeviceErrorEvent(pDevice, "Failed to read EEPROM: " + Status);
                    Ftdi.Close();
                    return;
                }

                // Change only description/manufacturer fields
                lEEPROM.Manufacturer = pManufacturer;
                lEEPROM.Description = pProductDescription;

                Status = Ftdi.WriteFT232REEPROM(lEEPROM);
                if (Status != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDeviceErrorEvent(pDevice, "Failed to write EEPROM: " + Status);
                    Ftdi.Close();
                    return;
                }

                Ftdi.Close();
            }
        }

        /// <summary>
        /// Cycles the port of the currently open handle before disconnecting, then removes pDevice
        /// from the list; the status is stored but not checked.
        /// </summary>
        public override void CyclePort(Device pDevice)
        {
            Status = Ftdi.CyclePort();
            Disconnect(pDevice, true);
            RemoveDevice(pDevice);
        }

        /// <summary>
        /// Scans the driver list in order and returns false at the first null entry. It returns
        /// true at the first entry with a matching serial number or with an unknown type, so for
        /// serial "Y" the list [unknown, "X"] returns true.
        /// </summary>
        private static bool DeviceAvailable(string pSerialNumber, IEnumerable<FTDI.FT_DEVICE_INFO_NODE> pDevices)
        {
            foreach (FTDI.FT_DEVICE_INFO_NODE lDevice in pDevices)
            {
                if (lDevice == null)
                {
                    return false;
                }
                if (lDevice.SerialNumber == pSerialNumber || lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN)
                {
                    return true;
                }
            }

            return false;
        }

    }
}
