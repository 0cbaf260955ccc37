// Stand-in for a BLE peripheral (a device), behind the Plugin.BLE replacement: a BLE-UART bridge offering the Nordic UART
// Service over a serial port, or a peripheral offering another service.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    internal sealed class StandInPeripheral : IDevice, IService
    {
        private static readonly Guid UartService = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
        private static readonly Guid OtherService = new Guid("5a1d0000-57a0-4d00-8000-0000000000ff");

        private readonly string? _portName;
        private readonly Characteristic _rx, _tx;
        private SerialPort? _port;
        private int _mtu = 23;

        public StandInPeripheral(Guid id, string name, string? uartPortName, bool isConnectable)
        {
            Id = id;
            Name = name;
            IsConnectable = isConnectable;
            _portName = uartPortName;
            var service = uartPortName == null ? OtherService : UartService;
            // The list carries the UUID in its text order, as BLEService reads it off Windows.
            AdvertisementRecords = new[] { new AdvertisementRecord(AdvertisementRecordType.UuidsComplete128Bit, service.ToByteArray(true)) };
            _rx = new Characteristic("6E400002-B5A3-F393-E0A9-E50E24DCCA9E", Send);
            _tx = new Characteristic("6E400003-B5A3-F393-E0A9-E50E24DCCA9E", data => false);
        }

        public Guid Id { get; }

        public string Name { get; }

        /// <summary>
        /// The value is always -60 here, unlike Plugin.BLE, where it is the signal strength last
        /// measured for the device.
        /// </summary>
        public int Rssi => -60;

        public bool IsConnectable { get; }

        public DeviceState State { get; private set; }

        public IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }

        /// <summary>
        /// Any requested MTU is granted unchanged, unlike Plugin.BLE, where the result is the size
        /// both sides agree on and can be smaller than requested.
        /// </summary>
        public Task<int> RequestMtuAsync(int requestValue)
        {
            _mtu = requestValue;
            return Task.FromResult(_mtu);
        }

        /// <summary>
        /// Reports success without measuring anything, unlike Plugin.BLE, which reads a new signal
        /// strength into Rssi.
        /// </summary>
        public Task<bool> UpdateRssiAsync()
        {
            return Task.FromResult(true);
        }

        public Task<IService?> GetServiceAsync(Guid id)
        {
            return Task.FromResult<IService?>(_portName != null && id == UartService ? this : null);
        }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult<IReadOnlyList<ICharacteristic>>(new[] { _rx, _tx });
        }

        /// <summary>
        /// Opens the link; a bridge opens its port and notifies on TX what comes in, in pieces of at most the MTU less 3.
        /// </summary>
        public void Connect()
        {
            if (!IsConnectable)
                throw new DeviceConnectionException(string.Format("{0} is not connectable", Name));
            if (State == DeviceState.Connected)
                return;
            if (_portName != null)
            {
                var port = new SerialPort(_portName, 115200, Parity.None, 8, StopBits.Two);
                port.Open();
                _port = port;
                new Thread(() => Receive(port)) { IsBackground = true }.Start();
            }
            State = DeviceState.Connected;
        }

        public void Disconnect()
        {
            _port?.Dispose();
            _port = null;
            State = DeviceState.Disconnected;
        }

        private void Receive(SerialPort port)
        {
            try
            {
                while (true)
                {
                    var piece = new byte[_mtu - 3];
                    int n = port.Read(piece, 0, piece.Length);
                    _tx.Notify(piece.AsSpan(0, n).ToArray());
                }
            }
            catch (Exception)
            {
                // The port was closed or went away: the link has nothing more to carry.
            }
        }

        private bool Send(byte[] data)
        {
            var port = _port;
            port?.Write(data, 0, data.Length);
            return port != null;
        }

        private sealed class Characteristic : ICharacteristic
        {
            private readonly Func<byte[], bool> _write;
            private bool _notifying;

            public Characteristic(string uuid, Func<byte[], bool> write)
            {
                Uuid = uuid;
                _write = write;
            }

            public string Uuid { get; }

            public byte[] Value { get; private set; } = Array.Empty<byte>();

            public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated;

            public Task StartUpdatesAsync()
            {
                _notifying = true;
                return Task.CompletedTask;
            }

            public Task StopUpdatesAsync()
            {
                _notifying = false;
                return Task.CompletedTask;
            }

            public Task<int> WriteAsync(byte[] data)
            {
                return Task.FromResult(_write(data) ? 0 : 1);
            }

            public void Notify(byte[] data)
            {
                if (!_notifying)
                    return;
                Value = data;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
