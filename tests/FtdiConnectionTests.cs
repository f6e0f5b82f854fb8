/*
 * Drives FtdiDeviceConnection against the loopback FTDI stub: discovery and its name filter,
 * connecting and disconnecting, reading and writing, commands, port resets, EEPROM writes and
 * simulated interference. Device lists are set through FTD2XX_DEVICES, and each test uses its own
 * serials because the stub keeps each serial's state for the whole process. Discovery and reading
 * run on other threads, so results are awaited by polling. Every connection made through
 * Discovering is stopped and disconnected in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using _123FTDIConnection;
using _zenteRo;
using Xunit;

namespace Tests
{
    public class FtdiConnectionTests : IDisposable
    {
        /// <summary>
        /// Collects every connection a test creates, so Dispose can stop its polling and release
        /// its device even when the test fails.
        /// </summary>
        private readonly List<FtdiDeviceConnection> connections = new List<FtdiDeviceConnection>();

        public void Dispose()
        {
            foreach (var connection in connections)
            {
                connection.StopDiscovering();
                if (connection.ConnectedDevice != null)
                {
                    connection.Disconnect(connection.ConnectedDevice, true);
                }
            }
        }

        /// <summary>
        /// Checks the condition every 10 ms and gives up after millis (5000 by default). It returns
        /// true as soon as the condition holds, and false on timeout.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int millis = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > millis)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        private FtdiDeviceConnection Discovering(string devices, List<string> filter = null)
        {
            // The read loop is a BackgroundWorker, which xunit's test context would wait for.
            SynchronizationContext.SetSynchronizationContext(null);
            // The variable is set before discovery starts, so the first enumeration already sees
            // these devices.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", devices);
            var connection = new FtdiDeviceConnection { FilterDeviceNames = filter };
            connections.Add(connection);
            connection.StartDiscovering();
            return connection;
        }

        private Device Found(FtdiDeviceConnection connection, string serial)
        {
            Assert.True(WaitFor(() => connection.Devices.ContainsKey(serial)), serial + " was not discovered");
            return connection.Devices[serial];
        }

        private FtdiDeviceConnection ConnectedTo(string serial, StringBuilder received)
        {
            var connection = Discovering(serial + ":lorvaVia:232R");
            // Data arrives on the read loop's thread while the test reads the builder through
            // Text, so both sides lock on it.
            connection.CharacterReceivedEvent += data => { lock (received) received.Append(data); };
            connection.Connect(Found(connection, serial));
            return connection;
        }

        private static string Text(StringBuilder received)
        {
            lock (received) return received.ToString();
        }

        [Fact]
        public void DeviceList_KeepsFilteredNames_MarksPreferred_DropsStale()
        {
            var discovered = new List<Device>();
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "");
            // The filter made from Device.GetDeviceName(2) must admit the lorvaVia entry and
            // reject the Other one.
            var connection = Discovering("LIST1:lorvaVia:232R;LIST2:Other:232R", new List<string> { Device.GetDeviceName(2) });
            connection.PreferredSerialNumber = "LIST1";
            connection.DeviceDiscoveredEvent += d => { lock (discovered) discovered.Add(d); };

            Device device = Found(connection, "LIST1");
            Assert.True(WaitFor(() => { lock (discovered) return discovered.Count > 0; }));
            connection.StopDiscovering();

            Assert.True(device.IsPreferred);
            Assert.Equal(DeviceSource.Ftdi, device.Source);
            Assert.Equal("FT_DEVICE_232R", device.Type);
            Assert.False(connection.Devices.ContainsKey("LIST2"));
            Assert.DoesNotContain(discovered, d => d.SerialNumber == "LIST2");

            // Discovery has stopped, so passing the current time makes every listed device count
            // as timed out.
            connection.RemoveTimedOutDevices(DateTime.Now);
            Assert.Empty(connection.Devices);
        }

        [Fact]
        public void Connection_ConnectsAndDisconnectsWithOneShotCallback()
        {
            var connection = Discovering("STATE1:lorvaVia:232R");
            Device device = Found(connection, "STATE1");
            Device connected = null, disconnected = null;
            int callbacks = 0;
            connection.DeviceConnectedEvent += d => connected = d;
            connection.DeviceDisconnectedEvent += d => disconnected = d;

            connection.Connect(device);
            Assert.Same(device, connection.ConnectedDevice);
            Assert.Same(device, connected);
            Assert.True(device.IsConnected);

            // The device is already disconnected when the second Disconnect runs, so its callback
            // must not run; only the first one counts.
            connection.Disconnect(device, true, () => callbacks++);
            connection.Disconnect(device, true, () => callbacks++);

            Assert.Null(connection.ConnectedDevice);
            Assert.Same(device, disconnected);
            Assert.False(device.IsConnected);
            Assert.Equal(1, callbacks);
        }

        [Fact]
        public void IncomingData_ReachesSubscribers_FormFeedClearsScreen()
        {
            var received = new StringBuilder();
            var connection = ConnectedTo("READ1", received);
            int clears = 0;
            connection.ClearScreenEvent += d => Interlocked.Increment(ref clears);

            // The form feed comes back through the loopback with the other characters and raises
            // ClearScreenEvent once.
            Assert.True(connection.Write("ab\f"));

            Assert.True(WaitFor(() => Text(received) == "ab\f"));
            Assert.Equal(1, clears);
            // ReadCharacter('\f') returns an empty string and clears the screen again (clears goes
            // to 2). An ordinary character comes back as itself and raises no clear.
            Assert.Equal("", connection.ReadCharacter('\f'));
            Assert.Equal("a", connection.ReadCharacter('a'));
            Assert.Equal(2, clears);
        }

        /// <summary>
        /// Exposes the protected echo flag. ExpectResult makes the command wait for a result line
        /// after its echo.
        /// </summary>
        private class ResultCommand : BaseServiceCommand
        {
            public ResultCommand(DeviceConnection connection) : base(connection, 1000)
            {
                ExpectResult = true;
            }

            public bool Echoed { get { return _receivedCommandEcho; } }
        }

        [Fact]
        public void Command_RunsOverTheDevice()
        {
            var received = new StringBuilder();
            var connection = ConnectedTo("CMD1", received);
            var command = new ResultCommand(connection);
            connection.CharacterReceivedEvent += command.OnDataReceived;
            var results = new List<Exception>();

            // The loopback echoes "V1\r", which sets Echoed. The test then writes "OK\r" as the
            // device's answer, and a null exception in the callback means success.
            command.OnStart("V1", e => { lock (results) results.Add(e); });
            Assert.True(WaitFor(() => command.Echoed));
            connection.Write("OK\r");

            Assert.True(WaitFor(() => { lock (results) return results.Count == 1; }));
            Assert.Null(results[0]);
            Assert.Equal("V1\rOK\r", Text(received));
        }

        [Fact]
        public void Command_WithoutConnectedDevice_Fails()
        {
            var command = new ResultCommand(new FtdiDeviceConnection());
            Exception result = null;

            // The result is checked right after OnStart, so the failure must reach the callback
            // before OnStart returns.
            command.OnStart("V1", e => result = e);

            Assert.Equal("No connection", result.Message);
        }

        [Fact]
        public void Discovery_FindsListedDevices_ReportsUnplugged_Stops()
        {
            var unplugged = new List<string>();
            var connection = Discovering("DISC1:lorvaVia:232R;DISC2:lorvaVia:BM");
            connection.DeviceUnpluggedEvent += d => { lock (unplugged) unplugged.Add(d.SerialNumber); };
            Found(connection, "DISC1");
            Found(connection, "DISC2");

            // Taking DISC2 off the list must unplug only DISC2. Emptying the list next unplugs
            // DISC1, so the events keep their order.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "DISC1:lorvaVia:232R");
            Assert.True(WaitFor(() => !connection.Devices.ContainsKey("DISC2")));
            Assert.Equal(new[] { "DISC2" }, unplugged);

            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "");
            Assert.True(WaitFor(() => connection.Devices.IsEmpty));
            Assert.Equal(new[] { "DISC2", "DISC1" }, unplugged);

            connection.StopDiscovering();
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "DISC1:lorvaVia:232R;DISC3:lorvaVia:232R");
            // Discovery has stopped, so a device added afterwards must not appear, even after a
            // second's wait.
            Thread.Sleep(1000);
            Assert.False(connection.Devices.ContainsKey("DISC3"));
        }

        [Fact]
        public void Writes_ComeBackThroughTheLoopback()
        {
            var received = new StringBuilder();
            var connection = ConnectedTo("WRITE1", received);

            Assert.True(connection.Write("a"));
            Assert.True(connection.WriteMultiChar("bc", 1));
            Assert.True(connection.WriteCommand("d\r"));
            Assert.True(connection.Write(new byte[] { (byte)'e' }, 1));

            // All four write methods must reach the loopback in call order.
            Assert.True(WaitFor(() => Text(received) == "abcd\re"));
        }

        [Fact]
        public void Connect_PurgesWhatWaitsOnTheLine()
        {
            var connection = Discovering("PURGE1:lorvaVia:232R");
            Device device = Found(connection, "PURGE1");
            var received = new StringBuilder();
            connection.CharacterReceivedEvent += data => { lock (received) received.Append(data); };

            connection.Connect(device, 9600, 2, false);
            connection.Write("old");
            connection.Disconnect(device, true);
            connection.Connect(device);
            connection.Write("new");

            // Only "new" may reach the handler; nothing written under the first connection arrives
            // after reconnecting.
            Assert.True(WaitFor(() => Text(received) == "new"));
        }

        [Fact]
        public void CyclePortAndReset_DropTheDevices()
        {
            var connection = ConnectedTo("CYCLE1", new StringBuilder());
            Device device = connection.ConnectedDevice;
            var unplugged = new List<Device>();
            connection.DeviceUnpluggedEvent += d => unplugged.Add(d);

            // CyclePort disconnects the device and removes it from the list, and the next
            // discovery finds it again.
            connection.CyclePort(device);
            Assert.Null(connection.ConnectedDevice);
            Assert.False(connection.Devices.ContainsKey("CYCLE1"));

            connection.Connect(Found(connection, "CYCLE1"));
            connection.Reset();

            Assert.Null(connection.ConnectedDevice);
            Assert.Empty(connection.Devices);
            // Across CyclePort and Reset together, exactly one unplug event is expected. After
            // Reset, the list stays empty for at least 600 ms.
            Assert.Single(unplugged);
            Thread.Sleep(600);
            Assert.Empty(connection.Devices);
        }

        [Fact]
        public void EEPROM_WriteChangesDescriptionForNextDiscovery()
        {
            var connection = Discovering("EE1:lorvaVia:232R");
            Device device = Found(connection, "EE1");

            connection.Connect(device);
            // Writing the EEPROM and reading it each leave the device disconnected, so the test
            // connects again before the read.
            connection.WriteEEPROMDevice(device, "Maker", "lorvaVia 2");
            Assert.Null(connection.ConnectedDevice);
            connection.Connect(device);
            var eeprom = connection.ReadEEPROMDevice(device);
            Assert.Null(connection.ConnectedDevice);

            Assert.Equal("Maker", eeprom.Manufacturer);
            Assert.Equal("lorvaVia 2", eeprom.Description);
            var next = Discovering("EE1:lorvaVia:232R");
            // The stub keeps the written description for this serial, so a new connection's
            // discovery reports it in place of the one in the variable.
            Assert.Equal("lorvaVia 2", Found(next, "EE1").Description);
        }

        [Fact]
        public void EEPROM_WriteSkipsOtherChips()
        {
            var connection = Discovering("EEBM1:lorvaVia:BM");
            Device device = Found(connection, "EEBM1");

            connection.WriteEEPROMDevice(device, "Maker", "Changed");

            // The device is a BM chip, so the write is expected to change nothing and the
            // description stays as listed.
            Assert.Equal("lorvaVia", connection.ReadEEPROMDevice(device).Description);
        }

        [Fact]
        public void SimulatedInterference_UnplugsConnectedDevice()
        {
            var connection = ConnectedTo("NOISE1", new StringBuilder());
            Device device = connection.ConnectedDevice;
            Device unplugged = null, disconnected = null;
            bool listedWhenUnplugged = true;
            // The ?? keeps the first disconnected device reported, even if the event fires again.
            connection.DeviceDisconnectedEvent += d => disconnected = disconnected ?? d;
            connection.DeviceUnpluggedEvent += d =>
            {
                listedWhenUnplugged = connection.Devices.ContainsKey("NOISE1");
                unplugged = d;
            };

            connection.SimulateDeviceInterference = true;
            // Writes repeatedly, for up to a minute, until interference makes the connection
            // report an unplug. The unplug handler must already find the device gone from Devices.
            Assert.True(WaitFor(() =>
            {
                connection.Write("x");
                return unplugged != null;
            }, 60000));

            Assert.Same(device, unplugged);
            Assert.Same(device, disconnected);
            Assert.False(listedWhenUnplugged);
            Assert.Null(connection.ConnectedDevice);
        }
    }
}
