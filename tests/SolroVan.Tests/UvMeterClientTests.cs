using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using NModbus.Serial;
using SolroVan.UvMeter;
using Xunit;

namespace SolroVan.Tests
{
    /// <summary>
    /// UvMeterClient on one end of a socat pair, the meter stand-in on the other.
    /// </summary>
    public class UvMeterClientTests
    {
        /// <summary>
        /// Message the tests expect from any call made while the client has no open connection.
        /// </summary>
        private const string NotConnected = "仪器未连接";
        private const string ExecutionFailed = "仪器执行命令失败";

        private static void MeasureTimes(UvMeterClient client, int times)
        {
            for (int i = 0; i < times; i++)
            {
                client.Measure(10);
                Assert.True(client.WaitReady(1000));
            }
        }

        [Fact]
        public void IsValidSerialPort_TakesOnlyTheTwoMeterIdPairs()
        {
            // Only these two exact pairs pass. Swapping the values, or mixing one from each pair,
            // is refused.
            Assert.True(UvMeterClient.IsValidSerialPort(0x5740, 0x483));
            Assert.True(UvMeterClient.IsValidSerialPort(0x1001, 0x303A));
            Assert.False(UvMeterClient.IsValidSerialPort(0x5740, 0x303A));
            Assert.False(UvMeterClient.IsValidSerialPort(0x483, 0x5740));
        }

        [Fact]
        public void Open_ReadsTheDeviceInformation()
        {
            using var pty = new PtyPair();
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            Assert.True(client.IsConnected);
            Assert.Equal("StandIn UV-3", client.ModelName);
            Assert.Equal("SI00000001", client.SN);
            Assert.Equal("PR-01", client.ProbeNumber);
            Assert.Equal("1.0.0", client.DeviceInfo.SoftwareVersion);
            Assert.False(client.IsLuxMeter);
            Assert.False(client.IsLuminanceMeter);
        }

        [Fact]
        public void Open_FailsOnAMissingPortAndOnAPortWithNoMeter()
        {
            Assert.ThrowsAny<Exception>(() => new UvMeterClient().Open("/dev/no-such-port"));
            using var pty = new PtyPair(meter: false);
            var client = new UvMeterClient();
            // The far end is open but nothing answers, so Open is expected to time out and leave
            // the client disconnected.
            Assert.Throws<TimeoutException>(() => client.Open(pty.Port));
            Assert.False(client.IsConnected);
        }

        [Fact]
        public async Task Initialize_TalksToTheSlaveAddressItIsGiven()
        {
            using var pty = new PtyPair();
            // Opens a fresh port on the client end at each call, with a 300 ms timeout so the
            // unanswered request below fails quickly.
            SerialPortAdapter Adapter()
            {
                var port = new SerialPort(pty.Port, 115200, Parity.None, 8, StopBits.Two) { ReadTimeout = 300 };
                port.Open();
                return new SerialPortAdapter(port);
            }
            var client = new UvMeterClient(2);
            Assert.Throws<TimeoutException>(() => client.Initialize(Adapter()));
            client.Slave = 1;
            await client.InitializeAsync(Adapter());
            Assert.Equal("SI00000001", client.SN);
            client.Disconnect();
        }

        [Fact]
        public void Measure_ReadsTheResult()
        {
            using var pty = new PtyPair();
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            // A 100 ms integral time gives counts of 1500 × 100 / 100 = 1500, and IntegralTime is
            // expected in seconds: 0.1.
            client.Measure(100);
            Assert.True(client.WaitReady(1000));
            var result = client.ReadMeasureResult();
            // Energy is expected to be the sum of the bands: 1500 + 300 + 50 = 1850.
            Assert.Equal((1500.0, 300.0, 50.0, 1850.0), (result.UVA, result.UVB, result.UVC, result.Energy));
            Assert.Equal(25.0, result.Temperature);
            Assert.Equal(0.1, result.IntegralTime);
            Assert.Equal((1500, 300, 50), (result.AdData!.UVA, result.AdData.UVB, result.AdData.UVC));
            Assert.Equal(("StandIn UV-3", "SI00000001"), (result.InstrumentModel, result.InstrumentSn));
            Assert.False(result.IsLuminance);
        }

        [Fact]
        public async Task Measure_IntegralTimeScalesTimeAndCounts()
        {
            using var pty = new PtyPair();
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            client.Measure(100);
            client.WaitReady(1000);
            var shorter = client.ReadMeasureResult();
            // 200 ms doubles the counts: 1500 × 200 / 100 = 3000, against 1500 before.
            await client.MeasureAsync(200);
            Assert.True(await client.WaitReadyAsync(1000));
            var longer = await client.ReadMeasureResultAsync();
            Assert.Equal(0.2, longer.IntegralTime);
            Assert.Equal(2 * shorter.AdData!.UVA, longer.AdData!.UVA);
        }

        [Fact]
        public void Measure_NegativeOrNaNBandsCountZeroInEnergy()
        {
            using var pty = new PtyPair(uvb: -5, uvc: float.NaN);
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            MeasureTimes(client, 1);
            var result = client.ReadMeasureResult();
            Assert.Equal((0.0, 0.0), (result.UVB, result.UVC));
            Assert.Equal(1500.0, result.Energy);
        }

        [Fact]
        public async Task LuminanceMeter_RecordsSayIsLuminance()
        {
            using var pty = new PtyPair(family: 2);
            using var client = new UvMeterClient();
            await client.OpenAsync(pty.Port);
            Assert.True(client.IsLuminanceMeter);
            MeasureTimes(client, 1);
            Assert.True(client.ReadMeasureResult().IsLuminance);
            // Index 0 is the record just measured, so it too is expected to say IsLuminance.
            Assert.True(client.ReadRecordIndex(0).IsLuminance);
        }

        [Fact]
        public async Task WaitReady_StopsOnCancelAndOnTimeout()
        {
            using var pty = new PtyPair();
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            client.Measure(5000);
            var wait = client.WaitReadyAsync(10000);
            // A cancel that comes before the wait starts is cleared by it, so it is repeated.
            while (!wait.IsCompleted)
            {
                Thread.Sleep(100);
                client.CancelWaiting();
            }
            await Assert.ThrowsAsync<OperationCanceledException>(() => wait);
            Assert.Throws<TimeoutException>(() => client.WaitReady(200));
        }

        [Fact]
        public async Task StoredRecords_AreReadByIndexAndId()
        {
            using var pty = new PtyPair();
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            MeasureTimes(client, 3);
            Assert.Equal(3, client.GetRecordCount());
            Assert.Equal(3, await client.GetRecordCountAsync());
            Assert.Equal(3, client.ReadRecordByIndex(0).Id);
            Assert.Equal(1500.0, (await client.ReadRecordByIdAsync(1)).UVA);
            Assert.Equal(3, (await client.ReadRecordIndexAsync(0)).Id);
            var missing = Assert.Throws<ExecutionException>(() => client.ReadRecordById(9));
            Assert.Equal(ExecutionFailed, missing.Message);
        }

        [Fact]
        public async Task StoredRecords_IndexOneIsTheSecondNewest()
        {
            using var pty = new PtyPair();
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            MeasureTimes(client, 3);
            Assert.Equal(2, client.ReadRecordIndex(1).Id);
            Assert.Equal(2, client.ReadRecordByIndex(1).Id);
            Assert.Equal(2, (await client.ReadRecordByIndexAsync(1)).Id);
        }

        [Fact]
        public async Task DeleteRecords_ByIdRangeAndAll()
        {
            using var pty = new PtyPair();
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            MeasureTimes(client, 5);
            // Ids 1 to 5 exist. Deleting 2 leaves 1, 3, 4 and 5.
            client.DeleteRecord(2);
            Assert.Throws<ExecutionException>(() => client.ReadRecordById(2));
            // The range takes ids from 3 up to but not including 3 + 2, so 3 and 4 go, and 5 and 1
            // remain, newest first.
            client.DeleteRecordRange(3, 2);
            Assert.Equal(new[] { 5, 1 }, new[] { client.ReadRecordByIndex(0).Id, client.ReadRecordByIndex(1).Id });
            await client.DeleteRecordAsync(5);
            await client.DeleteRecordRangeAsync(1, -1);
            Assert.Equal(0, client.GetRecordCount());
            MeasureTimes(client, 2);
            client.ClearRecords();
            Assert.Equal(0, client.GetRecordCount());
            MeasureTimes(client, 1);
            await client.ClearRecordsAsync();
            client.DeleteRecord(-1);
            Assert.Equal(0, client.GetRecordCount());
        }

        [Fact]
        public void Settings_AreKeptAndTemperatureCorrectionApplies()
        {
            using var pty = new PtyPair();
            using var client = new UvMeterClient();
            client.Open(pty.Port);
            client.SetCalibChannel(3);
            Assert.Equal(3, client.GetCalibChannel());
            client.SetCustomTriggerThreshold(12.5f);
            Assert.Equal(12.5f, client.GetCustomTriggerThreshold());
            client.SetTemperatureCorrection(1.5f, 2f);
            client.GetTemperatureCorrection(out float offset, out float scale);
            Assert.Equal((1.5f, 2f), (offset, scale));
            MeasureTimes(client, 1);
            Assert.Equal(25 * 2 + 1.5, client.ReadMeasureResult().Temperature);
        }

        [Fact]
        public void Close_DisconnectDetachAndDispose()
        {
            using var pty = new PtyPair();
            var first = new UvMeterClient();
            first.Open(pty.Port);
            // Detaching leaves the first client disconnected but hands back the open stream, which
            // a second client then initializes on.
            var stream = first.DetachStream();
            Assert.False(first.IsConnected);
            var second = new UvMeterClient();
            second.Initialize(stream);
            Assert.Equal("SI00000001", second.SN);
            second.Disconnect();
            Assert.False(second.IsConnected);
            // After Disconnect, calls are expected to fail with the not-connected message instead
            // of reaching the port.
            Assert.Equal(NotConnected, Assert.Throws<InvalidOperationException>(() => second.GetRecordCount()).Message);
            var third = new UvMeterClient();
            third.Open(pty.Port);
            // Dispose is expected to leave the client disconnected, as Disconnect does.
            third.Dispose();
            Assert.False(third.IsConnected);
        }

        [Fact]
        public void CallsBeforeOpen_ThrowNotConnected()
        {
            var client = new UvMeterClient();
            // Without Open, measuring, reading and deleting are each expected to fail with the
            // same message.
            Assert.Equal(NotConnected, Assert.Throws<InvalidOperationException>(() => client.Measure()).Message);
            Assert.Equal(NotConnected, Assert.Throws<InvalidOperationException>(() => client.ReadRecordById(1)).Message);
            Assert.Equal(NotConnected, Assert.Throws<InvalidOperationException>(() => client.DeleteRecord(1)).Message);
        }
    }
}
