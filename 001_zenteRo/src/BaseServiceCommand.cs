/*
 * Runs one text command against the connected device and reports the outcome through a single
 * callback. OnStart stores the callback and starts the timeout clock, WriteCommand sends the line,
 * OnDataReceived matches the device's echo of it, and then either streams the data that follows or
 * waits for an OK or KO marker. A periodic CheckTimeOutCommand call and OnConnectionBellEvent each
 * allow one resend while Retry is true. Every outcome ends in OnFinish, which passes null on
 * success and an Exception otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace _zenteRo
{
	public class BaseServiceCommand
	{
		public const string CommandOK = "OK";

		/// <summary>
		/// Set only when OnStart finds a connected device; OnFinish skips the call while this is
		/// null.
		/// </summary>
		protected Action<Exception> _callback;

		protected readonly DeviceConnection _deviceConnection;

		/// <summary>
		/// Refreshed on start, on echo and on each chunk after the echo; CheckTimeOutCommand
		/// measures silence from here.
		/// </summary>
		protected DateTime _lastTimeDataReceived;

		/// <summary>
		/// Collects input across calls, so an echo or marker split over several chunks is still
		/// found.
		/// </summary>
		protected string _receivedData = string.Empty;

		protected _123Helpers.SystemLog _log = new _123Helpers.SystemLog (typeof(BaseServiceCommand));

		protected bool ExpectResult { get; set; }

		protected bool ClearInputBuffer { get; set; }

		protected bool _receivedCommandEcho;

		/// <summary>
		/// Milliseconds: a value of 3000 times out after 3 s without data.
		/// </summary>
		private int _timeOut;

		protected bool _isBlocking;

		public bool Retry { get; set; }

		public BaseServiceCommand(DeviceConnection connection, int timeOut, bool isBlocking = false)
		{
			_deviceConnection = connection;
			_timeOut = timeOut;
			_isBlocking = isBlocking;
			Retry = true;
		}

		/// <summary>
		/// Hex of the character code: '7' (code 55) gives "37". Any non-digit throws.
		/// </summary>
		protected static string GetHexInt(char intValue)
		{
			if (!char.IsDigit(intValue))
				throw new Exception("Invalid char digit: " + intValue);

			return ((int)intValue).ToString("X2");
		}

		/// <summary>
		/// Value first: GetCommand("A1", "5") gives "5-A1".
		/// </summary>
		protected static string GetCommand(string address, string value)
		{
			return value + "-" + address;
		}


		private string _currentCommand = string.Empty;

	    private string _command = string.Empty;

	    /// <summary>
	    /// Without a connected device the callback fails at once and _callback stays unset.
	    /// </summary>
	    public virtual void OnStart(Action<Exception> callback)
		{
			if (_deviceConnection.ConnectedDevice == null) {
				callback.Invoke (new Exception ("No connection"));
				return;
			}
			_callback = callback;
			_lastTimeDataReceived = DateTime.Now;
		}


		public virtual void OnStart(string command, Action<Exception> callback)
		{
			OnStart(callback);
			WriteCommand(command);
		}

		public void WriteCommand(string command)
		{
			if (string.IsNullOrEmpty(command)) {
				throw new ArgumentException("Command cannot be empty");
			}

			if (_deviceConnection.ConnectedDevice == null) {
				OnFailure("Failure executing command");
				return;
			}

			_command = command;
			_receivedCommandEcho = false;

			_receivedData = string.Empty;

			// With ClearInputBuffer, "AB" becomes "\rAB\r". The ping "$" is added only to the
			// bytes sent, so echo matching looks for the text without it.
			_currentCommand = (ClearInputBuffer ? "\r" : string.Empty)
				+ command + "\r";

			_log.Trace("Writing command: '" + _command + "'");
			 
			if (!_deviceConnection.WriteCommand (_currentCommand + (_deviceConnection.IsPinging ? "$": ""))) {
				OnFailure("Failure executing command");
			}
		}

		public void Write(char character)
		{
			if (_deviceConnection.ConnectedDevice == null)
				throw new Exception ("Connected device is null!");
			_deviceConnection.Write (character.ToString ());
		}

		public void OnDataReceived(string data)
		{
			_receivedData += data;

			if (string.IsNullOrEmpty(_currentCommand)) {
				_log.Error("Received data but command is empty!" + _command);
				return;
			}

			// Every copy of the echo is removed before the data is handed on.
			if (_receivedData.Contains(_currentCommand)) {
				_receivedCommandEcho = true;
				// Strip the command echo from _receivedData
				_receivedData = _receivedData.Replace(_currentCommand, string.Empty);
				_lastTimeDataReceived = DateTime.Now;

				OnReceivedCommandEcho();
			}

			// Once the echo has been seen, each later chunk counts as activity.
			if (_receivedCommandEcho) {
				_log.Trace("Received command echo and expecting result: " + _command);
				_lastTimeDataReceived = DateTime.Now;

				if (!ExpectResult) {
					// Without ExpectResult, subscribers get the whole buffer so far, not just the
					// new chunk.
					OnCurrentDataChanged(_receivedData);
					return;
				}
					
				// Either marker ends the wait; only OK reports success.
				if (_receivedData.Contains("OK\r")
			    	|| _receivedData.Contains("KO\r")) {
					OnReceivedCommandResult(_receivedData.Contains("OK\r"), "Device could not process command: " + _command);
				}
			}
		}

		/// <summary>
		/// The first bell resends the command and clears Retry, so a second bell is reported as a
		/// failure.
		/// </summary>
		public void OnConnectionBellEvent()
		{
			if (Retry) {
				_log.Trace ("Retry command: " + _command);
				Retry = false;
				WriteCommand (_command);
			} else {
				if (ExpectResult) {
					OnReceivedCommandResult(false, "Device could not process command: " + _command);
				} else {
					OnFailure ("Device could not process command.");
				}
			}
		}

		public virtual void OnCurrentDataChanged(string data)
		{			
		}

		public virtual void OnReceivedCommandEcho()
		{			
		}

		public virtual void OnReceivedCommandResult(bool ok, string message = "")
		{
			_log.Trace ("OnReceivedCommandResult " + ok + " " + message + " : " + _command);
			_deviceConnection.IsWritingCommand = false;

			if (ok) {
				OnSuccess ();
			} else {
				OnFailure (message);
			}
		}

		public virtual void OnSuccess()
		{
			_log.Trace ("OnSuccess: " + _command);
			OnFinish ();
		}

		/// <summary>
		/// The retry goes back through OnStart, which resets the timeout clock before the command
		/// is written again.
		/// </summary>
		public virtual void OnTimeOut(string message = "Timout executing command")
		{
			if (Retry) {
				_log.Trace ("OnTimeOut retry command: " + _command);
				Retry = false;
				OnStart (_command, _callback);
				return;
			}
			_log.Trace ("OnTimeOut: " + _command);
			OnFinish (message);
		}

		public virtual void OnFailure(string message = "Failure executing command")
		{
			_log.Trace ("OnFailure: " + message + " : " + _command);
			OnFinish (message);
		}

		public virtual void OnCancel()
		{
			_log.Trace ("OnCancel: " + _command);
		}

		protected void OnFinish(string message = "")
		{
			if (_callback != null)
				_callback.Invoke (!string.IsNullOrEmpty(message) ? new Exception (message) : null);
		}

		/// <summary>
		/// Does nothing until a command has been written.
		/// </summary>
		public void CheckTimeOutCommand(object sender)
		{
			if (string.IsNullOrEmpty(_currentCommand))
				return;
			if (DateTime.Now - _lastTimeDataReceived > new TimeSpan(0, 0, 0, 0, _timeOut)) {
				OnTimeOut ("Timout executing command");
			}
		}
	}
}
