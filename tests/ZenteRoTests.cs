/*
 * Unit tests drive the transport base class, the device model, the simulated device and the
 * command handshake without any hardware. A bare connection subclass and a helper that attaches a
 * simulated device and logs every write let each test feed received text straight in and check
 * what was written back and which events fired. The tests cover change notification, the handover
 * from a connection attempt to a connected device, bell, form feed and ping handling, and a
 * command's echo matching, result parsing, bell resend and timeout retry. The assembly attribute
 * makes the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using _zenteRo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ZenteRoTests
    {
        /// <summary>
        /// The base transport as it is, with only its abstract members filled, so the base rules
        /// can be driven without a device.
        /// </summary>
        private class BareConnection : DeviceConnection
        {
            public override void StartDiscovering(bool updateConnectionInfo = false, bool force = false) { }
            public override void StopDiscovering() { }
            public override void Reset() { }
        }

        /// <summary>
        /// A command that waits for the device's result, as the program's commands do.
        /// </summary>
        private class ResultCommand : BaseServiceCommand
        {
            public ResultCommand(DeviceConnection connection, int timeOut) : base(connection, timeOut)
            {
                // With a result expected, a command reports only after an OK or KO line follows
                // its echo, as the echo tests below show.
                ExpectResult = true;
            }
        }

        /// <summary>
        /// The log is subscribed before the simulated device is attached, and the same list is
        /// handed out, so tests can count every write made from then on.
        /// </summary>
        private static BareConnection Connected(out List<string> written)
        {
            var connection = new BareConnection();
            var log = new List<string>();
            connection.DataWrittenEvent += data => log.Add(data);
            connection.ConnectedDevice = new SimulatedDevice(connection);
            written = log;
            return connection;
        }

        [Fact]
        public void Device_RaisesChangeOnlyForNewValue_AndNamesItself()
        {
            var device = new Device(null);
            var changed = new List<string>();
            device.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            device.Description = "X";
            // Assigning the same value again raises no event, so only two names are recorded.
            device.Description = "X";
            device.SerialNumber = "42";

            Assert.Equal(new[] { "Description", "SerialNumber" }, changed);
            Assert.Equal("X - 42", device.ToString());
            device.FirmwareVersion = 1.5;
            // The expected text formats 1.5 with the same "0.0" pattern, so the check holds under
            // any culture's decimal separator.
            Assert.Equal("X - 42 - v" + 1.5.ToString("0.0"), device.ToString());
            Assert.Equal("lorvaVia", Device.GetDeviceName(2));
            Assert.Equal("torvolio\\TEST", Device.GetDeviceName(7));
        }

        [Fact]
        public void SimulatedDevice_ConnectsAndDisconnects()
        {
            var device = new SimulatedDevice(new BareConnection());

            Assert.Equal("torvolio456", device.SerialNumber);
            Assert.True(device.IsPreferred);
            device.Connect();
            Assert.True(device.IsConnected);
            device.Disconnect();
            Assert.False(device.IsConnected);
        }

        [Fact]
        public void ConnectionState_AttemptGivesWayToConnectedDevice()
        {
            var connection = new BareConnection();
            var device = new Device(connection) { SerialNumber = "1" };
            Device connected = null;
            connection.DeviceConnectedEvent += d => connected = d;

            // Connect only records the attempt and marks the device as connecting. It is not yet
            // connected.
            connection.Connect(device);
            Assert.Same(device, connection.AttemptConnectDevice);
            Assert.True(device.IsConnecting);

            // The connected device is set before OnDeviceConnected runs. That call then clears the
            // attempt, updates the device's flags and raises the connected event with it.
            connection.ConnectedDevice = device;
            connection.OnDeviceConnected();

            Assert.Null(connection.AttemptConnectDevice);
            Assert.True(device.IsConnected);
            Assert.False(device.IsConnecting);
            Assert.Same(device, connected);
        }

        [Fact]
        public void IncomingData_BellPingAndFormFeed()
        {
            List<string> written;
            var connection = Connected(out written);
            int bells = 0, clears = 0;
            string received = null;
            connection.BellEvent += d => bells++;
            connection.ClearScreenEvent += d => clears++;
            connection.CharacterReceivedEvent += data => received = data;

            // A bell inside the text raises BellEvent once, and the whole text, bell included,
            // still reaches CharacterReceivedEvent. Nothing is written while not pinging.
            connection.InvokeCharacterReceivedEvent("a\x07\r");
            Assert.Equal(1, bells);
            Assert.Equal("a\x07\r", received);
            Assert.Empty(written);

            connection.IsPinging = true;
            // With pinging on, this input makes the connection write a single "$", and the form
            // feed raises the clear-screen event.
            connection.InvokeCharacterReceivedEvent("\r\f");
            Assert.Equal(new[] { "$" }, written);
            Assert.Equal(1, clears);

            // Reading a bell returns an empty string and counts as another bell. A carriage return
            // comes back unchanged and causes no further write.
            Assert.Equal("", connection.ReadCharacter('\x07'));
            Assert.Equal("\r", connection.ReadCharacter('\r'));
            Assert.Equal(2, bells);
            Assert.Single(written);
        }

        [Fact]
        public void Command_MatchesEchoSplitOverReads_ThenWaitsForResult()
        {
            List<string> written;
            var connection = Connected(out written);
            var command = new ResultCommand(connection, 1000);
            var results = new List<Exception>();

            // OnStart writes the text with a carriage return appended. The echo arrives split as
            // "V" and "1\r" and still matches, but nothing is reported until the "OK" line, which
            // gives the callback null.
            command.OnStart("V1", results.Add);
            command.OnDataReceived("V");
            command.OnDataReceived("1\r");
            Assert.Empty(results);
            command.OnDataReceived("OK\r");

            Assert.Equal(new[] { "V1\r" }, written);
            Assert.Equal(new Exception[] { null }, results);

            // The same command is reused. Echo and "KO" arriving in one read give an exception
            // that names the command.
            command.OnStart("V2", results.Add);
            command.OnDataReceived("V2\rKO\r");
            Assert.Equal("Device could not process command: V2", results[1].Message);
        }

        [Fact]
        public void Command_BellResendsOnce_ThenFails()
        {
            List<string> written;
            var connection = Connected(out written);
            var command = new ResultCommand(connection, 1000);
            var results = new List<Exception>();

            command.OnStart("V1", results.Add);
            // The first bell resends the command, making a second write with no result. A second
            // bell reports failure.
            command.OnConnectionBellEvent();
            Assert.Equal(2, written.Count);
            Assert.Empty(results);
            command.OnConnectionBellEvent();

            Assert.Equal("Device could not process command: V1", Assert.Single(results).Message);
        }

        [Fact]
        public void Command_TimeoutRestartsOnce_ThenFails()
        {
            List<string> written;
            var connection = Connected(out written);
            var command = new ResultCommand(connection, 20);
            var results = new List<Exception>();

            command.OnStart("V1", results.Add);
            // A check right after start neither rewrites nor fails. After each 60 ms sleep, the
            // first late check restarts the command and the second reports the timeout.
            command.CheckTimeOutCommand(null);
            Assert.Single(written);
            System.Threading.Thread.Sleep(60);
            command.CheckTimeOutCommand(null);
            Assert.Equal(2, written.Count);
            Assert.Empty(results);
            System.Threading.Thread.Sleep(60);
            command.CheckTimeOutCommand(null);

            Assert.Equal("Timout executing command", Assert.Single(results).Message);
        }
    }
}
