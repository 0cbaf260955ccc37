// Stand-in for the BLE radio (a device), behind the Plugin.BLE replacement. It is on, scans the peripherals in range,
// connects and disconnects them. When BLE_STANDIN_UART names a serial port, a BLE-UART bridge to that port is in range.
// Tests alone add other peripherals, switch Bluetooth off and drop links through its public methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public sealed class StandInRadio : IBluetoothLE, IAdapter
    {
        /// <summary>
        /// The id of the bridge that BLE_STANDIN_UART sets up.
        /// </summary>
        public static readonly Guid UartBridgeId = new Guid("5a1d0000-57a0-4d00-8000-000000000001");

        private readonly List<StandInPeripheral> _peripherals = new List<StandInPeripheral>();
        private CancellationTokenSource _scan = new CancellationTokenSource();
        private BluetoothState _state = BluetoothState.On;

        internal StandInRadio()
        {
            var port = Environment.GetEnvironmentVariable("BLE_STANDIN_UART");
            if (!string.IsNullOrEmpty(port))
                _peripherals.Add(new StandInPeripheral(UartBridgeId, "StandIn UART", port, true));
        }

        public IAdapter Adapter => this;

        public bool IsOn => _state == BluetoothState.On;

        public BluetoothState State => _state;

        public event EventHandler<BluetoothStateChangedArgs>? StateChanged;

        public ScanMode ScanMode { get; set; }

        public int ScanTimeout { get; set; } = 10000;

        public event EventHandler? ScanTimeoutElapsed;

        public event EventHandler<DeviceEventArgs>? DeviceDiscovered;

        public event EventHandler<DeviceEventArgs>? DeviceAdvertised;

        public event EventHandler<DeviceErrorEventArgs>? DeviceConnectionLost;

        public IReadOnlyList<IDevice> ConnectedDevices => Peripherals().Where(p => p.State == DeviceState.Connected).ToList();

        public async Task StartScanningForDevicesAsync()
        {
            _scan = new CancellationTokenSource();
            foreach (var peripheral in Peripherals())
            {
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs(peripheral));
                DeviceAdvertised?.Invoke(this, new DeviceEventArgs(peripheral));
            }
            try
            {
                await Task.Delay(ScanTimeout, _scan.Token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }

        public Task StopScanningForDevicesAsync()
        {
            _scan.Cancel();
            return Task.CompletedTask;
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid)
        {
            var peripheral = Peripherals().FirstOrDefault(p => p.Id == deviceGuid)
                ?? throw new DeviceConnectionException(string.Format("No device {0} in range", deviceGuid));
            await ConnectToDeviceAsync(peripheral);
            return peripheral;
        }

        public Task ConnectToDeviceAsync(IDevice device)
        {
            ((StandInPeripheral)device).Connect();
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((StandInPeripheral)device).Disconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// For tests: puts a peripheral in range; with a port name it is a BLE-UART bridge to that port, without one
        /// it offers another service.
        /// </summary>
        public Guid AddPeripheral(string name, string? uartPortName, bool isConnectable = true)
        {
            var peripheral = new StandInPeripheral(Guid.NewGuid(), name, uartPortName, isConnectable);
            lock (_peripherals)
                _peripherals.Add(peripheral);
            return peripheral.Id;
        }

        /// <summary>
        /// For tests: switches Bluetooth on or off.
        /// </summary>
        public void SetOn(bool on)
        {
            var old = _state;
            _state = on ? BluetoothState.On : BluetoothState.Off;
            StateChanged?.Invoke(this, new BluetoothStateChangedArgs(old, _state));
        }

        /// <summary>
        /// For tests: the link to a connected peripheral drops.
        /// </summary>
        public void DropLink(Guid deviceId)
        {
            var peripheral = Peripherals().First(p => p.Id == deviceId);
            peripheral.Disconnect();
            DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs(peripheral));
        }

        private List<StandInPeripheral> Peripherals()
        {
            lock (_peripherals)
                return _peripherals.ToList();
        }
    }
}
