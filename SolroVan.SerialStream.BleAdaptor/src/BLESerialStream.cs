/*
 * Presents a connected BLE device's Nordic UART service as an NModbus IStreamResource, carrying
 * bytes and lines over two GATT characteristics. InitAsync must run first: it finds the service,
 * keeps the characteristic that writes go to, and subscribes to notifications on the other.
 * OnDataReceived appends each notification's bytes to a shared concurrent queue and sets an
 * auto-reset event. Read and ReadLine drain that queue and block on the event for up to
 * ReadTimeout milliseconds, while Write blocks until the platform write completes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.EventArgs;

using NModbus;
using NModbus.IO;

namespace SolroVan.SerialStream.BleAdaptor
{
    public sealed class BLESerialStream : IStreamResource
    {
        private IBluetoothLE _bluetooth;
        private IAdapter _adapter;
        private BLEDevice _device;
        private IService _service;
        private ICharacteristic _txCh;
        private ICharacteristic _rxCh;
        public BLEDevice Device { get { return _device; } }

        /// <summary>
        /// Milliseconds, used by Read and ReadLine. Write does not read WriteTimeout.
        /// </summary>
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
        public int InfiniteTimeout { get { return int.MaxValue; } }

        public static readonly Guid UuidNordicUartService = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");

        private EventHandler<EventArgs> _connectionLostHandler;
        public event EventHandler<EventArgs> ConnectionLost { add { this._connectionLostHandler += value; } remove { this._connectionLostHandler -= value; } }

        /// <summary>
        /// Filled by OnDataReceived on the notification callback and drained by Read and ReadLine,
        /// so both sides can run at once.
        /// </summary>
        private ConcurrentQueue<byte> _receivingQueue = new ConcurrentQueue<byte>();
        /// <summary>
        /// Auto-reset, so several notifications that arrive before a wait collapse into one signal.
        /// Readers therefore empty the queue on every wake.
        /// </summary>
        private EventWaitHandle _receivedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        public BLESerialStream()
        {
            _bluetooth = CrossBluetoothLE.Current;
            _adapter = _bluetooth.Adapter;
            // Subscribes to the shared adapter's connection-lost event; Dispose removes this
            // subscription.
            _adapter.DeviceConnectionLost += OnDeviceConnectionLost;
        }

        /// <summary>
        /// Parses deviceId as a Guid, so a malformed string throws FormatException. It then
        /// connects, requests a 512-byte MTU and runs the BLEDevice overload.
        /// </summary>
        public async Task InitAsync(string deviceId)
        {
            DebugMessage("Starting connecting to " + deviceId);
            IDevice connectedDevice = await _adapter.ConnectToKnownDeviceAsync(Guid.Parse(deviceId));
            await connectedDevice.RequestMtuAsync(512);
            await InitAsync(new BLEDevice(connectedDevice));
        }

        public async Task InitAsync(BLEDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException();
            }
            // The characteristic lookup needs a live GATT connection, so an unconnected device is
            // rejected before any field is assigned.
            if (device.Device.State != DeviceState.Connected)
            {
                throw new ArgumentException("必须是已连接的设备", nameof(device));
            }

            _device = device;
            _service = await _device.Device.GetServiceAsync(UuidNordicUartService);
            if (_service == null)
            {
                throw new ArgumentException("Cannot find nordic uart service", nameof(device));
            }
            // get characteristics
            IEnumerable<ICharacteristic> characteristics = await _service.GetCharacteristicsAsync();
            foreach (ICharacteristic characteristic in characteristics)
            {
                // Characters 4 to 7 of the UUID select the role. A UUID whose characters there
                // read "0002" gives 2 and becomes the characteristic Write sends to; "0003" gives
                // 3 and becomes the notifying one.
                ushort offset = UUID16Offset(characteristic.Uuid);
                if (offset == 2)
                {
                    _rxCh = characteristic;
                }
                else if (offset == 3)
                {
                    _txCh = characteristic;
                    // The handler is attached before StartUpdatesAsync, so no notification that
                    // follows the subscription is missed.
                    _txCh.ValueUpdated += OnDataReceived;
                    await _txCh.StartUpdatesAsync();
                }
            }
            if (_rxCh == null)
            {
                throw new ArgumentException("Cannot find RX characteristic in nordic uart service", nameof(device));
            }
            if (_txCh == null)
            {
                throw new ArgumentException("Cannot find TX characteristic in nordic uart service", nameof(device));
            }
        }

        public void Dispose()
        {
            // Notifications are stopped and the device disconnected only while it is still
            // connected, blocking on both calls. The handlers are detached and the wait handle
            // disposed in every case, so a stream whose link already dropped is still released.
            if (this._device != null && this._device.Device.State == DeviceState.Connected)
            {
                if (_txCh != null)
                {
                    _txCh.StopUpdatesAsync().GetAwaiter().GetResult();
                }
                this._adapter.DisconnectDeviceAsync(this._device.Device).GetAwaiter().GetResult();
                this._device = null;
            }
            if(this._txCh != null)
            {
                this._txCh.ValueUpdated -= OnDataReceived;
                this._txCh = null;
            }
            this._adapter.DeviceConnectionLost -= OnDeviceConnectionLost;
            this._receivedEvent.Dispose();
        }

        /// <summary>
        /// Only drops the link; the handlers, characteristics and wait handle stay until Dispose.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (Device.Device.State == DeviceState.Connected)
            {
                await _adapter.DisconnectDeviceAsync(Device.Device);
            }
        }

        public void DiscardInBuffer()
        {
            // Swapping in a new queue discards pending bytes at once. Reset clears any pending
            // signal so the next read does not wake for discarded data.
            _receivingQueue = new ConcurrentQueue<byte>();
            _receivedEvent.Reset();
        }

        public string ReadLine()
        {
            List<byte> bytes = new List<byte>(1024);
            byte nextByte;
            // Takes what is already queued first. On reaching 0x0a it returns at once, leaving any
            // later bytes queued for the next call.
            while (_receivingQueue.TryDequeue(out nextByte))
            {
                bytes.Add(nextByte);
                if (nextByte == 0x0a)
                {
                    return Encoding.Default.GetString(bytes.ToArray()).TrimEnd('\n');
                }
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            long timeout = ReadTimeout;
            // The wait budget is ReadTimeout less the time elapsed, so the total wait stays
            // near ReadTimeout even across several notifications.
            while (_receivedEvent.WaitOne((int)timeout))
            {
                DebugMessage("BLESerialStream Waited receivedEvent");
                while (_receivingQueue.TryDequeue(out nextByte))
                {
                    bytes.Add(nextByte);
                    if (nextByte == 0x0a)
                    {
                        // Stops draining at the newline so the bytes of the next line stay queued.
                        break;
                    }
                }
                timeout = ReadTimeout - sw.ElapsedMilliseconds;
                // A wake on a stale signal can find nothing queued; an empty bytes waits on.
                if (bytes.LastOrDefault() == 0x0a || timeout <= 0)
                {
                    break;
                }
            }
            sw.Stop();

            // On timeout the partial bytes come back without a terminator, or an empty string if
            // nothing arrived. Trailing newlines are trimmed on both return paths.
            return Encoding.Default.GetString(bytes.ToArray()).TrimEnd('\n');
        }

        /// <summary>
        /// Appends one 0x0a after the Encoding.Default bytes, which is the terminator ReadLine
        /// looks for.
        /// </summary>
        public void WriteLine(string line)
        {
            List<byte> bytes = new List<byte>(1024);
            bytes.AddRange(Encoding.Default.GetBytes(line));
            bytes.Add(0x0a);
            // dont' debug message here, the line might contains character not supported by trace output, for exmaple the \0xef in UTF8
            Write(bytes.ToArray(), 0, bytes.Count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Fills buffer from offset with up to count bytes, taking queued bytes first and
            // waiting only if they fall short.
            int i = 0;
            while (i < count)
            {
                byte nextByte;
                if (!_receivingQueue.TryDequeue(out nextByte))
                {
                    break;
                }

                buffer[offset + i] = nextByte;
                i++;
            }

            if (i == count)
            {
                DebugMessage(string.Format("BLESerialStream a-read {0} bytes", i));
                return i;
            }


            Stopwatch sw = new Stopwatch();
            sw.Start();
            long timeout = ReadTimeout;
            // For example, with ReadTimeout 1000 and count 10, if 4 bytes arrive after 300 ms the
            // next wait gets 700 ms. The method returns fewer than count, possibly 0, when the
            // budget runs out.
            while (_receivedEvent.WaitOne((int)timeout))
            {
                DebugMessage("BLESerialStream Waited receivedEvent");
                while (i < count && _receivingQueue.TryDequeue(out byte nextByte))
                {
                    buffer[offset + i] = nextByte;
                    i++;
                }
                timeout = ReadTimeout - sw.ElapsedMilliseconds;
                if (i == count || timeout <= 0)
                {
                    break;
                }
            }
            sw.Stop();


            DebugMessage(string.Format("BLESerialStream b-read {0} bytes", i));
            return i;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (_rxCh == null)
            {
                throw new InvalidOperationException("No device connected");
            }

            try
            {
                // Skip and Take copy the requested slice into a new array. A nonzero result is
                // only traced, while an exception is traced as an error and rethrown.
                if (_rxCh.WriteAsync(buffer.Skip(offset).Take(count).ToArray()).GetAwaiter().GetResult() != 0)
                {
                    DebugMessage("BLESerialStream Failed to write");
                }
            }
            catch (Exception ex)
            {
                ErrorMessage("BLESerialStream writing error: " + ex.Message);
                throw;
            }
        }

        private void OnDataReceived(object sender, CharacteristicUpdatedEventArgs e)
        {
            DebugMessage(string.Format("BLESerialStream OnDataReceived read: {0}", e.Characteristic.Value.Length));
            try
            {
                // The whole chunk is queued before the event is set, so a woken reader finds all
                // of it. Exceptions are traced and swallowed so they do not escape the plugin's
                // callback.
                foreach (byte b in e.Characteristic.Value)
                {
                    _receivingQueue.Enqueue(b);
                }
                DebugMessage("BLESerialStream OnDataReceived set receivedEvent");
                _receivedEvent.Set();
            }
            catch (CharacteristicReadException ex)
            {
                DebugMessage("BLESerialStream OnDataReceived Error reading: " + ex.Message);
            }
            catch (Exception ex)
            {
                DebugMessage("BLESerialStream OnDataReceived Error reading: " + ex.Message);
            }
        }

        private void OnDeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            Guid deviceId = e.Device.Id;
            Guid? currentDevice = this._device?.Device.Id;
            // The adapter reports losses for every device, so ids are compared. A null _device
            // yields a null Guid?, which never matches. The adapter's sender is forwarded, not
            // this stream.
            if (deviceId == currentDevice)
            {
                DebugMessage("Device(" + e.Device.Name + ") connection lost");
                _connectionLostHandler?.Invoke(sender, EventArgs.Empty);
            }
        }

        public static UInt16 UUID16Offset(string uuid)
        {
            // Parses the four characters at index 4 as hex. The string must have at least 8
            // characters and those four must be valid hex, or Substring or Convert throws.
            return Convert.ToUInt16(uuid.Substring(4, 4), 16);
        }

        #region tools
        private void DebugMessage(String message)
        {
            Trace.TraceInformation(message);
        }

        private void ErrorMessage(String message)
        {
            Trace.TraceError(message);
        }
        #endregion
    }
}
