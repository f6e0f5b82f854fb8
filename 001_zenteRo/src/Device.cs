/*
 * Observable record of one discovered device: its source, port, identity, firmware, signal
 * strength and connection flags. Each setter goes through RaiseAndSetIfChanged so bound views
 * follow the changes, and DeviceConnection sets the IsConnected and IsConnecting flags.
 */
using System;
using _123Helpers;

namespace _zenteRo
{
	public enum DeviceSource
	{
		Ftdi,
		Bluetooth
	}

	public class Device : BaseObject
	{
		public DeviceSource Source { get; set; }

		public DeviceConnection Connection {
			get;
			set;
		}

		/// <summary>
		/// Plain auto-properties, unlike the members below, so setting them raises no notification.
		/// </summary>
		public string Type { get; set;}

		public string ComPort { get; set; }

		int _signalStrength;
		public int SignalStrength {
			get {
				return _signalStrength;
			}
			set {
				RaiseAndSetIfChanged (() => SignalStrength, ref _signalStrength, value);
			}
		}

		string _description;
		public string Description {
			get {
				return _description;
			}
			set {
				RaiseAndSetIfChanged (() => Description, ref _description, value);
			}
		}

		string _subTitle;
		public string SubTitle {
			get {
				return _subTitle;
			}
			set {
				// Also announces IsConnected so views that show both refresh together.
				RaiseAndSetIfChanged (() => SubTitle, ref _subTitle, value);
				RaisePropertyChanged ("IsConnected");
			}
		}

		string _serialNumber;
		public string SerialNumber {
			get {
				return _serialNumber;
			}
			set {
				RaiseAndSetIfChanged (() => SerialNumber, ref _serialNumber, value);
			}
		}

		double _firmwareVersion;
		public double FirmwareVersion {
			get { return _firmwareVersion; }
			set {
				RaiseAndSetIfChanged (() => FirmwareVersion, ref _firmwareVersion, value);
			}
		}

		private bool _isConnected;
		/// <summary>
		/// Virtual so subclasses can add behaviour when the flag is read or set.
		/// </summary>
		public virtual bool IsConnected {
			get { return _isConnected; }
			set {
				RaiseAndSetIfChanged (() => IsConnected, ref _isConnected, value);
			}
		}

		private bool _isConnecting;
		public bool IsConnecting {
			get { return _isConnecting; }
			set {
				RaiseAndSetIfChanged (() => IsConnecting, ref _isConnecting, value);					
			}
		}

		private bool _isPreferred;
		public bool IsPreferred {
			get { return _isPreferred; }
			set {
				RaiseAndSetIfChanged(() => IsPreferred, ref _isPreferred, value);
			}
		}
		private DateTime _discoverTime;
		public DateTime DiscoverTime {
			get {
				return _discoverTime;
			}
			set {
				RaiseAndSetIfChanged (() => DiscoverTime, ref _discoverTime, value);
			}
		}

		private DateTime _lastSeenTime;
		public DateTime LastSeenTime {
			get {
				return _lastSeenTime;
			}
			set {
				RaiseAndSetIfChanged (() => LastSeenTime, ref _lastSeenTime, value);
			}
		}

		public override string ToString ()
		{
			// Description "X", serial "123" and firmware 2 give "X - 123 - v2.0". A firmware value
			// under 0.01 in size, such as 0, leaves out the version part.
			return Description
				+ " - "
				+ SerialNumber
				+ (Math.Abs(FirmwareVersion) < 0.01 ? string.Empty : " - v" + FirmwareVersion.ToString("0.0"));
		}

		/// <summary>
		/// Numbers 0 to 4 map to fixed names. Any other value, negatives included, falls to the
		/// default name.
		/// </summary>
		public static string GetDeviceName(int pNr)
		{
			switch (pNr)
			{
			case 0:
				return "torvolio\\TUNE";
			case 1:
				return "torvolio\\TUNE+";
			case 2:
				return "lorvaVia";
			case 3:
				return "torvolio\\OFFGRID";
			case 4:
				return "torvolio\\ISOLA";
			default:
				return "torvolio\\TEST";
			}
		}

		public Device(DeviceConnection connection) {
			Connection = connection;
		}
	}
}
