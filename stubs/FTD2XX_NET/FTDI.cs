/*
 * STAND-IN for FTDI's D2XX driver wrapper and the chip behind it; no registry serves the driver,
 * and the USB hardware is not here. It holds only the members that 002_FTD2XXNET and
 * 003_123FTDIConnection call. Attached devices are read at each enumeration from the environment
 * variable FTD2XX_DEVICES, "SERIAL:DESCRIPTION:TYPE;..." with TYPE 232R, BM or 2232. Each serial's
 * state lasts for the process: a serial line that loops back what is written, a 128-word EEPROM
 * (blank 0xFFFF, addresses wrapping modulo its size) and the FT232R EEPROM strings.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_BM = 0,
            FT_DEVICE_2232 = 4,
            FT_DEVICE_232R = 5,
            FT_DEVICE_UNKNOWN = 3
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 0x01;
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 0x01;
            public const byte FT_PURGE_TX = 0x02;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Manufacturer = "";
            public string Description = "";
        }

        public class FT_EXCEPTION : Exception
        {
            public FT_EXCEPTION(string message) : base(message) { }
        }

        /// <summary>
        /// What one attached device keeps between handles.
        /// </summary>
        private class DeviceState
        {
            public readonly List<byte> Line = new List<byte>();
            public readonly ushort[] EEPROM = NewEEPROM();
            public string Manufacturer = "FTDI";
            public string Description;
            public uint EventMask;
            public EventWaitHandle Event;
            public uint BaudRate;
            public byte DataBits, StopBits, Parity, Latency = 16;
            public uint ReadTimeout, WriteTimeout, PipeRetryCount;
            public bool DTR, RTS;
        }

        private const string DEVICES_VARIABLE = "FTD2XX_DEVICES";
        private const int EEPROM_WORDS = 128;

        private static readonly object sync = new object();
        private static readonly Dictionary<string, DeviceState> states = new Dictionary<string, DeviceState>();

        private string openSerial;

        private static ushort[] NewEEPROM()
        {
            ushort[] words = new ushort[EEPROM_WORDS];
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = 0xFFFF;
            }
            return words;
        }

        private static DeviceState State(string serial)
        {
            DeviceState state;
            if (!states.TryGetValue(serial, out state))
            {
                state = new DeviceState();
                states[serial] = state;
            }
            return state;
        }

        /// <summary>
        /// The attached devices in list order; a description written to a device's EEPROM
        /// replaces the one in the variable.
        /// </summary>
        private static List<FT_DEVICE_INFO_NODE> Attached()
        {
            List<FT_DEVICE_INFO_NODE> nodes = new List<FT_DEVICE_INFO_NODE>();
            string text = Environment.GetEnvironmentVariable(DEVICES_VARIABLE) ?? "";
            foreach (string entry in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int first = entry.IndexOf(':');
                int last = entry.LastIndexOf(':');
                if (first < 0 || last == first)
                {
                    continue;
                }
                FT_DEVICE_INFO_NODE node = new FT_DEVICE_INFO_NODE();
                node.SerialNumber = entry.Substring(0, first).Trim();
                string type = entry.Substring(last + 1).Trim();
                node.Type = type == "232R" ? FT_DEVICE.FT_DEVICE_232R
                    : type == "BM" ? FT_DEVICE.FT_DEVICE_BM
                    : type == "2232" ? FT_DEVICE.FT_DEVICE_2232
                    : FT_DEVICE.FT_DEVICE_UNKNOWN;
                node.Description = State(node.SerialNumber).Description ?? entry.Substring(first + 1, last - first - 1);
                node.LocId = (uint)nodes.Count + 1;
                nodes.Add(node);
            }
            return nodes;
        }

        /// <summary>
        /// The open device's state, or the status that a call on this handle answers.
        /// </summary>
        private FT_STATUS Open(out DeviceState state)
        {
            state = null;
            if (openSerial == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            if (!Attached().Exists(n => n.SerialNumber == openSerial))
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            state = State(openSerial);
            return FT_STATUS.FT_OK;
        }

        public bool IsOpen
        {
            get { return openSerial != null; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            lock (sync)
            {
                devcount = (uint)Attached().Count;
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            lock (sync)
            {
                List<FT_DEVICE_INFO_NODE> nodes = Attached();
                if (devicelist.Length < nodes.Count)
                {
                    throw new FT_EXCEPTION("The supplied buffer is not large enough to contain the device info list.");
                }
                nodes.CopyTo(devicelist);
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            lock (sync)
            {
                FT_DEVICE_INFO_NODE node = Attached().Find(n => n.SerialNumber == serialnumber);
                openSerial = node == null ? null : node.SerialNumber;
                return node == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            lock (sync)
            {
                FT_DEVICE_INFO_NODE node = Attached().Find(n => n.LocId == location);
                openSerial = node == null ? null : node.SerialNumber;
                return node == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS Close()
        {
            lock (sync)
            {
                if (openSerial == null)
                {
                    return FT_STATUS.FT_INVALID_HANDLE;
                }
                openSerial = null;
                return FT_STATUS.FT_OK;
            }
        }

        /// <summary>
        /// Runs work on the open device's state under the lock; a closed or unplugged handle
        /// answers its status without running it.
        /// </summary>
        private FT_STATUS WithOpen(Action<DeviceState> work)
        {
            lock (sync)
            {
                DeviceState state;
                FT_STATUS status = Open(out state);
                if (status == FT_STATUS.FT_OK)
                {
                    work(state);
                }
                return status;
            }
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            // The stand-in has no virtual COM port driver, so no port name is given.
            ComPortName = "";
            return WithOpen(state => { });
        }

        /// <summary>
        /// This stub only stores the baud rate and the other line settings given to it; nothing
        /// depends on them. The real driver applies them to the chip.
        /// </summary>
        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return WithOpen(state => state.BaudRate = BaudRate);
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return WithOpen(state =>
            {
                state.DataBits = DataBits;
                state.StopBits = StopBits;
                state.Parity = Parity;
            });
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return WithOpen(state =>
            {
                state.ReadTimeout = ReadTimeout;
                state.WriteTimeout = WriteTimeout;
            });
        }

        public FT_STATUS SetResetPipeRetryCount(uint ResetPipeRetryCount)
        {
            return WithOpen(state => state.PipeRetryCount = ResetPipeRetryCount);
        }

        public FT_STATUS SetLatency(byte Latency)
        {
            return WithOpen(state => state.Latency = Latency);
        }

        public FT_STATUS GetLatency(ref byte Latency)
        {
            byte latency = Latency;
            FT_STATUS status = WithOpen(state => latency = state.Latency);
            Latency = latency;
            return status;
        }

        public FT_STATUS SetDTR(bool Enable)
        {
            return WithOpen(state => state.DTR = Enable);
        }

        public FT_STATUS SetRTS(bool Enable)
        {
            return WithOpen(state => state.RTS = Enable);
        }

        public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle)
        {
            return WithOpen(state =>
            {
                state.EventMask = eventmask;
                state.Event = eventhandle;
            });
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            uint queued = RxQueue;
            FT_STATUS status = WithOpen(state => queued = (uint)state.Line.Count);
            RxQueue = queued;
            return status;
        }

        /// <summary>
        /// This stub returns at once with whatever bytes are queued, possibly none, and ignores
        /// ReadTimeout. The real D2XX Read waits until numBytesToRead bytes arrive or the read
        /// timeout expires.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            uint read = numBytesRead;
            FT_STATUS status = WithOpen(state =>
            {
                int count = Math.Min(Math.Min((int)numBytesToRead, dataBuffer.Length), state.Line.Count);
                state.Line.CopyTo(0, dataBuffer, 0, count);
                state.Line.RemoveRange(0, count);
                read = (uint)count;
            });
            numBytesRead = read;
            return status;
        }

        /// <summary>
        /// The line loops back: the bytes written are the next bytes read, and the RXCHAR event
        /// handle is signalled.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            uint written = numBytesWritten;
            FT_STATUS status = WithOpen(state =>
            {
                int count = Math.Min(numBytesToWrite, dataBuffer.Length);
                for (int i = 0; i < count; i++)
                {
                    state.Line.Add(dataBuffer[i]);
                }
                written = (uint)count;
                if (count > 0 && state.Event != null && (state.EventMask & FT_EVENTS.FT_EVENT_RXCHAR) != 0)
                {
                    state.Event.Set();
                }
            });
            numBytesWritten = written;
            return status;
        }

        public FT_STATUS Purge(uint purgemask)
        {
            // Written bytes reach the receive side at once, so only that side holds any.
            return WithOpen(state =>
            {
                if ((purgemask & FT_PURGE.FT_PURGE_RX) != 0)
                {
                    state.Line.Clear();
                }
            });
        }

        /// <summary>
        /// ResetPort, ResetDevice and CyclePort only report the handle's status in this stub. With
        /// the real driver, CyclePort makes the device drop off the bus and enumerate again, and
        /// the other two reset the port or the device.
        /// </summary>
        public FT_STATUS ResetPort()
        {
            return WithOpen(state => { });
        }

        public FT_STATUS ResetDevice()
        {
            return WithOpen(state => { });
        }

        public FT_STATUS CyclePort()
        {
            return WithOpen(state => { });
        }

        public FT_STATUS ReadEEPROMLocation(uint Address, ref ushort EEValue)
        {
            ushort value = EEValue;
            FT_STATUS status = WithOpen(state => value = state.EEPROM[Address % EEPROM_WORDS]);
            EEValue = value;
            return status;
        }

        public FT_STATUS WriteEEPROMLocation(uint Address, ushort EEValue)
        {
            return WithOpen(state => state.EEPROM[Address % EEPROM_WORDS] = EEValue);
        }

        public FT_STATUS EraseEEPROM()
        {
            return WithOpen(state => NewEEPROM().CopyTo(state.EEPROM, 0));
        }

        /// <summary>
        /// Fills only Manufacturer and Description, from values kept apart from the EEPROM word
        /// array, so WriteEEPROMLocation never changes what this returns. The real class reads
        /// every FT232R EEPROM setting from the chip.
        /// </summary>
        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return WithOpen(state =>
            {
                ee232r.Manufacturer = state.Manufacturer;
                ee232r.Description = Attached().Find(n => n.SerialNumber == openSerial).Description;
            });
        }

        /// <summary>
        /// Keeps only the two strings and leaves the EEPROM words as they were. The real class
        /// writes the whole FT232R settings structure into the chip's EEPROM.
        /// </summary>
        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return WithOpen(state =>
            {
                state.Manufacturer = ee232r.Manufacturer;
                state.Description = ee232r.Description;
            });
        }
    }
}
