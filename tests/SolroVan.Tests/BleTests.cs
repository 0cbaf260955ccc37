using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Exceptions;
using SolroVan.SerialStream.BleAdaptor;
using SolroVan.UvMeter;
using Xunit;

namespace SolroVan.Tests
{
    /// <summary>
    /// BLEService and BLESerialStream on the stand-in radio; a UART bridge's port is one end of a socat pair.
    /// </summary>
    public class BleTests
    {
        /// <summary>
        /// Advert text a scanned UART bridge is expected to report, both in Adverts and inside
        /// ToString.
        /// </summary>
        private const string UartAdvert = "UuidsComplete128Bit: 0x6E400001B5A3F393E0A9E50E24DCCA9E";
        private static StandInRadio Radio => (StandInRadio)CrossBluetoothLE.Current;

        /// <summary>
        /// Registers a bridge peripheral bound to the pty's client end and opens a stream on it by
        /// its id as text. The peripheral is not connected first, unlike in
        /// Meter_WorksOverTheBleStream, so InitAsync with an id is expected to make the link
        /// itself.
        /// </summary>
        private static async Task<BLESerialStream> OpenStream(PtyPair pty)
        {
            var stream = new BLESerialStream();
            await stream.InitAsync(Radio.AddPeripheral("Bridge", pty.Port).ToString());
            return stream;
        }

        private static SerialPort OpenFarEnd(PtyPair pty)
        {
            var far = new SerialPort(pty.FarEnd, 115200, Parity.None, 8, StopBits.Two) { ReadTimeout = 2000 };
            far.Open();
            return far;
        }

        [Fact]
        public async Task RadioState_OffIsReportedAndStartsNoScan()
        {
            var service = new BLEService();
            Assert.True(service.IsStateOn);
            Assert.Equal("BLE is on.", service.StateText);
            // The radio is switched off only inside the try, so the finally turns it back on for
            // the tests that follow, which run one at a time.
            Radio.SetOn(false);
            try
            {
                bool started = false;
                service.ScanStarted += (s, e) => started = true;
                // With the radio off, StartScanning is expected to return without raising
                // ScanStarted.
                await service.StartScanning(100);
                Assert.False(service.IsStateOn);
                Assert.Equal("BLE is off. Turn it on!", service.StateText);
                Assert.False(started);
            }
            finally
            {
                Radio.SetOn(true);
            }
        }

        [Fact]
        public async Task Scan_EndsOnTimeoutOrStop()
        {
            var id = Radio.AddPeripheral("Bridge", "/dev/null");
            var service = new BLEService();
            var events = new List<string>();
            service.ScanStarted += (s, e) => events.Add("started");
            // Devices from peripherals left by other tests are tagged other and filtered out
            // below, so the expected list holds only this peripheral's events.
            service.DeviceDiscovered += (s, d) => events.Add(d.DeviceId == id ? "discovered" : "other");
            service.DeviceUpdated += (s, d) => events.Add(d.DeviceId == id ? "updated" : "other");
            service.ScanStoped += (s, reason) => events.Add(reason.ToString());
            // Awaiting a 100 ms scan lets it end on its own, which gives TimeoutElapsed. The
            // StopScanning after it, with no scan running, is expected to add no event.
            await service.StartScanning(100);
            Assert.Contains(service.BLEDevices, d => d.DeviceId == id);
            Assert.False(service.IsScanning);
            await service.StopScanning();
            // Left un-awaited so that StopScanning cuts this 10 s scan short. Awaiting it
            // afterwards checks that it finishes, with reason Cancelled.
            var scan = service.StartScanning(10000);
            await service.StopScanning();
            await scan;
            var mine = events.Where(e => e != "other").ToArray();
            Assert.Equal(new[] { "started", "discovered", "updated", "TimeoutElapsed", "started", "discovered", "updated", "Cancelled" }, mine);
        }

        [Fact]
        public async Task Scan_TakesOnlyConnectableUartDevicesAndConnectedOnes()
        {
            // A peripheral with no port and one that is not connectable are both expected to be
            // left out of scan results. Once Other is connected, it is listed anyway.
            var other = Radio.AddPeripheral("Other", null);
            var unconnectable = Radio.AddPeripheral("Beacon", "/dev/null", isConnectable: false);
            var service = new BLEService();
            await service.StartScanning(50);
            Assert.DoesNotContain(service.BLEDevices, d => d.DeviceId == other || d.DeviceId == unconnectable);
            await service.ConnectAsync(other);
            await service.StartScanning(50);
            Assert.Contains(service.BLEDevices, d => d.DeviceId == other);
        }

        [Fact]
        public async Task Device_TellsItsFacts()
        {
            var id = Radio.AddPeripheral("Facts", "/dev/null");
            var service = new BLEService();
            await service.StartScanning(50);
            var device = service.BLEDevices.Single(d => d.DeviceId == id);
            Assert.Equal(("Facts", -60, true, false), (device.Name, device.Rssi, device.IsConnectable, device.IsConnected));
            Assert.Equal(UartAdvert, device.Adverts);
            // ToString is expected to give the name, then the id, then the adverts between bars
            // and quotes.
            Assert.Equal($"Facts:{id}: Adverts: '|{UartAdvert}|'", device.ToString());
        }

        [Fact]
        public async Task Connect_ByIdOrDeviceAndDisconnect()
        {
            var service = new BLEService();
            var device = await service.ConnectAsync(Radio.AddPeripheral("Other", null));
            Assert.True(device.IsConnected);
            await service.DisconnectAsync(device);
            Assert.False(device.IsConnected);
            await service.ConnectAsync(device);
            Assert.True(device.IsConnected);
            // An unknown id is expected to fail with exactly Exception, since ThrowsAsync does not
            // accept subclasses, carrying a DeviceConnectionException inside.
            var ex = await Assert.ThrowsAsync<Exception>(() => service.ConnectAsync(Guid.NewGuid()));
            Assert.Equal("Device not found", ex.Message);
            Assert.IsType<DeviceConnectionException>(ex.InnerException);
        }

        [Fact]
        public async Task SerialStream_WritesAndReads()
        {
            using var pty = new PtyPair(meter: false);
            using var far = OpenFarEnd(pty);
            var stream = await OpenStream(pty);
            stream.WriteLine("ping");
            Assert.Equal("ping", far.ReadLine());
            // Offset 1 and count 2 send only bytes 1 and 2 of the array, not the leading 9 or the
            // trailing 3.
            stream.Write(new byte[] { 9, 1, 2, 3 }, 1, 2);
            Assert.Equal(1, far.ReadByte());
            Assert.Equal(2, far.ReadByte());
            far.Write("junk");
            // The pause lets the junk reach the stream before DiscardInBuffer. Without it, the
            // junk could arrive afterwards and be read ahead of pong.
            Thread.Sleep(200);
            stream.DiscardInBuffer();
            far.Write("pong\nab");
            // ReadLine stops at the newline and leaves ab for the following Read.
            Assert.Equal("pong", stream.ReadLine());
            var buffer = new byte[2];
            Assert.Equal(2, stream.Read(buffer, 0, 2));
            Assert.Equal("ab", System.Text.Encoding.ASCII.GetString(buffer));
            stream.ReadTimeout = 200;
            // With nothing pending, Read is expected to return 0 once the 200 ms timeout runs out,
            // rather than throw.
            Assert.Equal(0, stream.Read(buffer, 0, 1));
            stream.Dispose();
            // A stream never passed to InitAsync has no link, so Write is expected to throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new BLESerialStream().Write(buffer, 0, 1));
        }

        [Fact]
        public async Task SerialStream_ReadLineWaitsUpToReadTimeoutForTheWholeLine()
        {
            using var pty = new PtyPair(meter: false);
            using var far = OpenFarEnd(pty);
            var stream = await OpenStream(pty);
            stream.ReadTimeout = 1000;
            // The newline arrives about 600 ms after the first piece, under the 1000 ms
            // ReadTimeout, so ReadLine must join the five pieces into one line. LongRunning gives
            // the writer its own thread.
            var writer = Task.Factory.StartNew(() =>
            {
                foreach (var piece in new[] { "ab", "cd", "ef", "gh", "ij\n" })
                {
                    far.Write(piece);
                    Thread.Sleep(150);
                }
            }, TaskCreationOptions.LongRunning);
            Assert.Equal("abcdefghij", stream.ReadLine());
            await writer;
            far.Write("part");
            var watch = Stopwatch.StartNew();
            // part has no newline, so ReadLine is expected to hand it back once ReadTimeout has
            // run out. The 900 to 1500 ms range allows for timer and scheduling slack.
            Assert.Equal("part", stream.ReadLine());
            Assert.InRange(watch.ElapsedMilliseconds, 900, 1500);
            // This line is sent and given time to arrive before ReadLine is called, so it is read
            // from data already buffered.
            far.Write("queued\n");
            Thread.Sleep(300);
            Assert.Equal("queued", stream.ReadLine());
            // This line arrives about 100 ms after ReadLine starts waiting, so the read must also
            // wait for new data.
            writer = Task.Factory.StartNew(() => { Thread.Sleep(100); far.Write("next\n"); }, TaskCreationOptions.LongRunning);
            Assert.Equal("next", stream.ReadLine());
            await writer;
            stream.Dispose();
        }

        [Fact]
        public async Task SerialStream_InitRejectsUnconnectedOrNonUartDevices()
        {
            var service = new BLEService();
            await service.StartScanning(50);
            // Takes any unconnected device the scan found, which can be one left by an earlier
            // test.
            var unconnected = service.BLEDevices.First(d => !d.IsConnected);
            await Assert.ThrowsAsync<ArgumentException>(() => new BLESerialStream().InitAsync(unconnected));
            var other = await service.ConnectAsync(Radio.AddPeripheral("Other", null));
            // Other is connected but has no port, and it is expected to be refused as well.
            await Assert.ThrowsAsync<ArgumentException>(() => new BLESerialStream().InitAsync(other));
        }

        [Fact]
        public async Task SerialStream_ConnectionLostFiresForItsOwnDeviceOnly()
        {
            using var pty = new PtyPair(meter: false);
            var stream = await OpenStream(pty);
            var other = await new BLEService().ConnectAsync(Radio.AddPeripheral("Other", null));
            int lost = 0;
            stream.ConnectionLost += (s, e) => lost++;
            // DropLink on another device must leave the count at 0. Each assertion right after
            // DropLink expects ConnectionLost to have been raised before DropLink returns.
            Radio.DropLink(other.DeviceId);
            Assert.Equal(0, lost);
            Radio.DropLink(stream.Device.DeviceId);
            Assert.Equal(1, lost);
        }

        [Fact]
        public async Task SerialStream_DisconnectAndDisposeCloseTheLink()
        {
            using var pty = new PtyPair(meter: false);
            var stream = await OpenStream(pty);
            var device = stream.Device;
            // Disconnecting through the stream is expected to drop the device's link. The same
            // device object can then be reconnected and given to a second stream.
            await stream.DisconnectAsync();
            Assert.False(device.IsConnected);
            await new BLEService().ConnectAsync(device);
            var second = new BLESerialStream();
            await second.InitAsync(device);
            // Dispose alone, with no DisconnectAsync, is expected to close the link too.
            second.Dispose();
            Assert.False(device.IsConnected);
        }

        [Fact]
        public void UUID16Offset_IsTheSecondGroupOfFourDigits()
        {
            // The value read is the hex number in characters 4 to 7 of the first group. 6E400003
            // gives 0003, which is 3, and 00002a00 gives 2a00.
            Assert.Equal(3, BLESerialStream.UUID16Offset("6E400003-B5A3-F393-E0A9-E50E24DCCA9E"));
            Assert.Equal(0x2a00, BLESerialStream.UUID16Offset("00002a00-0000-1000-8000-00805f9b34fb"));
        }

        [Fact]
        public async Task Meter_WorksOverTheBleStream()
        {
            using var pty = new PtyPair();
            var service = new BLEService();
            var device = await service.ConnectAsync(Radio.AddPeripheral("Meter", pty.Port));
            var stream = new BLESerialStream();
            await stream.InitAsync(device);
            using var client = new UvMeterClient();
            client.Initialize(stream);
            Assert.Equal("SI00000001", client.SN);
            client.Measure(100);
            Assert.True(client.WaitReady(1000));
            // 1850 is the sum of PtyPair's default bands: 1500, 300 and 50.
            Assert.Equal(1850.0, client.ReadMeasureResult().Energy);
            // The client's Disconnect is expected to take the BLE link down with it.
            client.Disconnect();
            Assert.False(device.IsConnected);
        }
    }
}
