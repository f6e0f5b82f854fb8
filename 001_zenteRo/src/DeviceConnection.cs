/*
 * Abstract base for a device transport. It tracks discovered devices by serial number, the device
 * being connected and the one that is connected, and raises events for discovery, connection,
 * writes and received control characters. Subclasses provide discovery and reset. The base Write
 * methods only raise DataWrittenEvent and return true. A connection starts with Connect setting
 * AttemptConnectDevice, then ConnectedDevice is set and OnDeviceConnected runs;
 * OnDeviceDisconnected undoes this and runs the stored disconnect callback once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using _123Helpers;
using System.Text;
using System.Linq;

namespace _zenteRo
{
	public enum ConnectionStateEnum
	{
		Unsupported,
		PoweredOn,
		PoweredOff
	}

	public abstract class DeviceConnection : BaseObject
	{
		#region Delegates
		public delegate void CharacterReceived(string data);
		public delegate void DataWritten(string data);
		public delegate void DeviceDiscovered(Device device);
		public delegate void DeviceRediscovered(Device device);
		public delegate void DeviceAttemptConnectTimeout(Device device);
		public delegate void DeviceConnected(Device device);
		public delegate void DeviceDisconnected(Device device);
		public delegate void DeviceUnplugged(Device device);
		public delegate void DeviceError(Device device, string message);
		public delegate void ReadyToReceiveData(Device device);
		public delegate void DeviceWriteError(Device device);
		#endregion

		/// <summary>
		/// Static, so a single encoder instance is shared by every connection.
		/// </summary>
		protected static readonly UTF8Encoding _asciiEncoding = new UTF8Encoding();
		private readonly SystemLog _log = new SystemLog(typeof(DeviceConnection));

		/// <summary>
		/// Idle time in seconds after which RemoveTimedOutDevices drops a device.
		/// </summary>
		public int RemoveTimeoutDevices { get; set; } = 2; // seconds

		/// <summary>
		/// Keyed by SerialNumber, so two devices with the same serial cannot both be listed.
		/// </summary>
		public ConcurrentDictionary<string, Device> Devices { get; set; } = new ConcurrentDictionary<string, Device>();

		ConnectionStateEnum _state;

		/// <summary>
		/// One-shot: OnDeviceDisconnected invokes it and then clears it.
		/// </summary>
		protected Action _onDeviceDisconnected;

		Device _connectedDevice;
		Device _attemptConnectDevice;

		bool _isDiscovering;
		string _preferredSerialNumber;


		protected DeviceConnection()
		{
			// The field starts as Unsupported, the first enum value, so this assignment changes
			// the state and raises a notification.
			State = ConnectionStateEnum.PoweredOff;
			PlaySounds = true;
			IsPinging = false;
		}

        public virtual int GetDriverVersion()
        {
             return 1;
        }

		public abstract void StartDiscovering(bool updateConnectionInfo = false, bool force = false);

		public abstract void StopDiscovering();

		#region Properties
		public ConnectionStateEnum State {
			get { return _state; }
			set {
				if (_state == value)
					return;
				_state = value;
				RaisePropertyChanged ("State");
			}
		}

        public List<string> FilterDeviceNames { get; set; }

		/// <summary>
		/// Only a real change takes effect. The old device loses IsConnected and the new one gets
		/// IsConnected with IsConnecting cleared. A pending attempt is dropped when the connection
		/// is cleared or when the attempted device itself connects; a different device connecting
		/// leaves the attempt in place.
		/// </summary>
		public Device ConnectedDevice {
			get {
				return _connectedDevice;
			}
			set {
				if (_connectedDevice == value)
					return;

				if (_connectedDevice != null) {
					_connectedDevice.IsConnected = false;
				}

				_connectedDevice = value;

				if (_connectedDevice != null) {				
					_connectedDevice.IsConnected = true;
					_connectedDevice.IsConnecting = false;
				}

				if (AttemptConnectDevice != null) {
					if (value == null || AttemptConnectDevice == value)
						AttemptConnectDevice = null;
				}

				RaisePropertyChanged ("ConnectedDevice");
			}
		}

		/// <summary>
		/// Clears IsConnecting on every listed device first, so at most one listed device shows as
		/// connecting. Setting null leaves none connecting.
		/// </summary>
		public Device AttemptConnectDevice {
            get {
				return _attemptConnectDevice;
			}
			set {
				if (_attemptConnectDevice == value)
					return;

                foreach (var item in Devices)
				{
					item.Value.IsConnecting = false;
				}

				_attemptConnectDevice = value;

				if (_attemptConnectDevice != null) {
					_attemptConnectDevice.IsConnected = false;
					_attemptConnectDevice.IsConnecting = true;
				}

				RaisePropertyChanged ("AttemptConnectDevice");
			}
		}

		/// <summary>
		/// Derived, with no backing flag; it follows AttemptConnectDevice.
		/// </summary>
		public bool IsConnecting {
			get {
				return AttemptConnectDevice != null;
			}
		}

		public bool IsDiscovering {
			get {
				return _isDiscovering;
			}
			set {
				RaiseAndSetIfChanged (() => IsDiscovering, ref _isDiscovering, value);
			}
		}

		public string PreferredSerialNumber {
			get {
				return _preferredSerialNumber;
			}
			set {
				RaiseAndSetIfChanged(() => PreferredSerialNumber, ref _preferredSerialNumber, value);
			}
		}

		public bool PlaySounds {
			get;
			set;
		}

		public bool IsPinging {
			get;
			set;
		}

		public virtual bool IsMaster {
			get;
			set;
		}

		public virtual bool SimulateDeviceInterference {
			get;
			set;
		}

		public virtual DateTime LastWriteDateTime {
			get;
			set;
		}

		public virtual DateTime LastTimeStartDiscovering {
			get;
			set;
		}

		public virtual bool HardwareControl {
			get;
			set;
		}

		public bool IsEmulator {
			get;
			set;
		}

		public Device SimulatedDevice {
			get;
			set;
		}
		#endregion

		/// <summary>
		/// A null filter accepts any name.
		/// </summary>
		public bool IsRightDeviceName(string name)
		{
			if (FilterDeviceNames == null)
				return true;

			return FilterDeviceNames.Contains(name);
		}

		/// <summary>
		/// Sends "$" only while a device is connected and pinging is on. ParseData calls it
		/// whenever input contains a carriage return.
		/// </summary>
		public void Ping()
		{	
			if (ConnectedDevice == null
				|| !IsPinging)
				return;

			Write("$");
		}

		/// <summary>
		/// Uses baud rate 0, latency 0 and starts reading.
		/// </summary>
		public virtual void Connect(Device device)
		{
			Connect (device, 0, 0, true);
		}

		public virtual void Connect(Device device, int baudRate, byte latency, bool startReading)
		{
			// The base only marks the device as being connected; transport work is left to
			// overrides.
			AttemptConnectDevice = device;
		}

		public virtual void Disconnect(Device device, bool hardDisconnect, Action onDisconnected)
		{
		}

		#region Play sounds
		public virtual void PlayConnect()
		{ 
		}

		public virtual void PlayDisconnect()
		{
		}

		public virtual void PlayBell()
		{ 
		}
		#endregion

		#region Devices
		public void ClearDevices()
		{
			Devices.Clear ();
			RaisePropertyChanged ("Devices");
		}

		public void AddDevice(Device device)
		{
			// TryAdd keeps the entry already stored for a serial number, yet "Devices" is still
			// raised. A null serial number throws ArgumentNullException.
			Devices.TryAdd(device.SerialNumber, device);
			RaisePropertyChanged ("Devices");
		}

		public void RemoveDevice(Device device)
		{
		    Device removedDevice;
		    // Removing an unknown serial number is ignored.
		    Devices.TryRemove(device.SerialNumber, out removedDevice);
			RaisePropertyChanged ("Devices");
		}
		#endregion


		#region Device events AttemptConnect
		public void OnDiscoverDevice(Device device)
		{
			// Filters on Description, the same list IsRightDeviceName uses.
			if (FilterDeviceNames != null && !FilterDeviceNames.Contains(device.Description))
				return;
            
			device.IsPreferred = device.SerialNumber == PreferredSerialNumber;
            _log.Trace("On discover device: " + device);
			AddDevice(device);
			InvokeDeviceDiscoveredEvent(device);
		}

		/// <summary>
		/// Marks preference and raises its event, but does not touch the Devices dictionary.
		/// </summary>
		public void OnRediscoverDevice(Device device)
		{
			if (FilterDeviceNames != null && !FilterDeviceNames.Contains(device.Description))
				return;
            
			device.IsPreferred = device.SerialNumber == PreferredSerialNumber;
            _log.Trace("On Re-discover device: " + device);
			InvokeDeviceRediscoveredEvent(device);
		}

		public void OnDeviceConnected()
		{
			_log.Trace("OnDeviceConnected");
			// DateTime.MaxValue minus any LastSeenTime far exceeds the threshold, so every listed
			// device that is neither connected nor connecting is removed.
			RemoveTimedOutDevices(DateTime.MaxValue);
			// Requires ConnectedDevice to be set already; a null value throws here.
			ConnectedDevice.IsConnecting = false;
			PlayConnect();
			InvokeDeviceConnectedEvent(ConnectedDevice);
		}

		/// <summary>
		/// Removal waits until the scan ends, and the comparison is strict. With compareSince
		/// 10:00:05 and the default of 2 s, a device last seen at 10:00:02 (3 s) is removed, and
		/// one seen at 10:00:03 (exactly 2 s) is kept.
		/// </summary>
		public void RemoveTimedOutDevices(DateTime compareSince)
		{
			List<Device> toRemove = new List<Device>();
			foreach (var item in Devices.Values) {
				if (!item.IsConnected && !item.IsConnecting) {
					if ((compareSince - item.LastSeenTime).TotalSeconds > RemoveTimeoutDevices) {
						toRemove.Add (item);
					}
				}
			}
			foreach (var item in toRemove) {
				_log.Trace ("RemoveTimedOutDevices: #" + item.SerialNumber);
				RemoveDevice (item);
			}
		}

		public void OnDeviceDisconnected()
		{
			if (ConnectedDevice != null) {
				// Kept in a local because the ConnectedDevice setter below clears the property,
				// and the event still needs the device.
				Device lastConnectedDevice = ConnectedDevice;
				PlayDisconnect();
				ConnectedDevice = null;
				lastConnectedDevice.IsConnected = false;
				lastConnectedDevice.IsConnecting = false;
				InvokeDeviceDisconnectedEvent(lastConnectedDevice);
				if (_onDeviceDisconnected != null) {
					_onDeviceDisconnected.Invoke();
					_onDeviceDisconnected = null;
				}

			}
		}
		#endregion

		#region Device commands

		public virtual void CyclePort(Device pDevice)
		{
		}

		public virtual void Purge()
		{
		}

		public virtual bool Write(string data, bool filterResponse)
		{
			InvokeDataWrittenEvent(data);
			return true;
		}

		public virtual bool WriteMultiChar(string data, int waitMillis)
		{
			InvokeDataWrittenEvent(data);
			return true;
		}

		public virtual bool WriteMultiChar(string data)
		{
			InvokeDataWrittenEvent(data);
			return true;
		}

		public virtual bool Write(string data)
		{
			InvokeDataWrittenEvent(data);
			return true;
		}

		/// <summary>
		/// BaseServiceCommand.OnReceivedCommandResult clears this flag when a result arrives.
		/// </summary>
		public bool IsWritingCommand { get; set; }
		public virtual bool WriteCommand(string data)
		{
			InvokeDataWrittenEvent(data);
			return true;
		}


		public virtual bool Write(byte[] data, int length)
		{
			// The event text is the dash-separated hex of the whole array, e.g. {0x0A, 0xFF} gives
			// "0A-FF". The length argument is not used.
			InvokeDataWrittenEvent(BitConverter.ToString(data));
			return true;
		}
		#endregion

		protected bool DeviceListed(string pSerialNumber)
		{
			// Scans the values by their SerialNumber property rather than looking up the key.
			foreach (Device device in Devices.Values)
			{
				if (device.SerialNumber == pSerialNumber)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Goes character by character through ReadCharacter, so bell and form-feed characters each
		/// fire their event and are left out of the result.
		/// </summary>
		protected string ParseData(IEnumerable<char> data)
		{
			StringBuilder sb = new StringBuilder();
			foreach (var item in data)
			{
				sb.Append(ReadCharacter(item));
			}
			return sb.ToString();
		}

		protected string ParseData(string data)
		{
			// However many bell characters there are, InvalidCommand runs once and all of them are
			// removed. A carriage return triggers Ping but stays in the text. Form feeds are
			// handled like bells.
			if (data.IndexOf("\x07", StringComparison.Ordinal) != -1)
			{
				InvalidCommand();
				data = data.Replace("\x07", "");
			}
			if (data.IndexOf("\r", StringComparison.Ordinal) != -1)
			{
				Ping();
			}
			if (data.IndexOf("\f", StringComparison.Ordinal) != -1)
			{
				FormFeed();
				data = data.Replace("\f", "");
			}
			return data;
		}

		protected virtual void InvalidCommand()
		{
			PlayBell();
			// Passes ConnectedDevice, which may be null when nothing is connected.
			InvokeBellEvent(ConnectedDevice);
		}

		protected virtual void FormFeed()
		{
			InvokeFormFeedEvent(ConnectedDevice);
		}

		public abstract void Reset();

		public string ReadCharacter(char pChar)
		{
			if (pChar == 7)
			{
				InvalidCommand();
				return "";
			}
			else if (pChar == 12)
			{
				// Calls the event directly, not the virtual FormFeed, so an override of FormFeed
				// is not reached on this path.
				InvokeFormFeedEvent(ConnectedDevice);
				return "";
			}
			else
			{
				return pChar.ToString();
			}
		}

		#region Invokes
		public event CharacterReceived CharacterReceivedEvent;

		public void InvokeCharacterReceivedEvent(string data)
		{
			// The cleaned string is discarded: ParseData runs only for its bell, ping and
			// clear-screen side effects, and subscribers get the raw data with control characters
			// included.
			ParseData(data);
			if (CharacterReceivedEvent != null)
			{
				CharacterReceivedEvent (data);
			}
		}


		/// <summary>
		/// Each Invoke method below raises its event only when something has subscribed.
		/// </summary>
		public event DataWritten DataWrittenEvent;

		protected void InvokeDataWrittenEvent(string data)
		{
			if (DataWrittenEvent != null)
			{
				DataWrittenEvent(data);
			}
		}

		public event DeviceConnected DeviceConnectedEvent;

		protected void InvokeDeviceConnectedEvent(Device device)
		{
			if (DeviceConnectedEvent != null)
			{
				DeviceConnectedEvent(device);
			}
		}

		public event DeviceDisconnected DeviceDisconnectedEvent;

		protected void InvokeDeviceDisconnectedEvent(Device device)
		{
			if (DeviceDisconnectedEvent != null)
			{
				DeviceDisconnectedEvent(device);
			}
		}

		public event DeviceDiscovered DeviceDiscoveredEvent;

		protected void InvokeDeviceDiscoveredEvent(Device device)
		{
			if (DeviceDiscoveredEvent != null)
			{
				DeviceDiscoveredEvent (device);
			}
		}

		public event DeviceRediscovered DeviceRediscoveredEvent;

		protected void InvokeDeviceRediscoveredEvent(Device device)
		{
			if (DeviceRediscoveredEvent != null)
			{
				DeviceRediscoveredEvent (device);
			}
		}

		/// <summary>
		/// Typed with the DeviceDisconnected delegate, whose signature is the same as
		/// DeviceAttemptConnectTimeout.
		/// </summary>
		public event DeviceDisconnected DeviceAttemptConnectTimeoutEvent;

		protected void InvokeDeviceAttemptConnectTimeoutEvent(Device device)
		{
			if (DeviceAttemptConnectTimeoutEvent != null)
			{
				DeviceAttemptConnectTimeoutEvent(device);
			}
		}

		public event DeviceUnplugged DeviceUnpluggedEvent;

		protected void InvokeDeviceUnpluggedEvent(Device device)
		{
			if (DeviceUnpluggedEvent != null)
			{
				DeviceUnpluggedEvent(device);
			}
		}

		public event DeviceError DeviceErrorEvent;

		protected void InvokeDeviceErrorEvent(Device device, string message)
		{
			if (DeviceErrorEvent != null)
			{
				DeviceErrorEvent(device, message);
			}
		}


		/// <summary>
		/// Raised through InvalidCommand when a bell character arrives.
		/// </summary>
		public event DeviceWriteError BellEvent;

		public void InvokeBellEvent(Device device)
		{
            _log.Trace("InvokeBellEvent");
			if (BellEvent != null)
			{
				BellEvent(device);
			}
		} 

		/// <summary>
		/// Raised for form-feed characters through InvokeFormFeedEvent.
		/// </summary>
		public event DeviceWriteError ClearScreenEvent;

		protected void InvokeFormFeedEvent(Device device)
		{
			if (ClearScreenEvent != null)
			{
				ClearScreenEvent(device);
			}
		}

		public event ReadyToReceiveData ReadyToReceiveDataEvent;

		protected void InvokeReadyToReceiveDataEvent(Device device)
		{
			if (ReadyToReceiveDataEvent != null)
			{
				ReadyToReceiveDataEvent(device);
			}
		}
		#endregion
	}
}
