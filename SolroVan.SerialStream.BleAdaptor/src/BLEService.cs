/*
 * Scans through the shared Plugin.BLE adapter for connectable devices that advertise the Nordic
 * UART service UUID, keeping one wrapper per device id in BLEDevices. Advertisement and discovery
 * callbacks both pass through IsValidDevice and then AddOrUpdateDevice, which raises
 * DeviceDiscovered for a new id and DeviceUpdated for a known one. StartScanning clears the list,
 * re-adds already connected devices and starts a timed scan. The scan ends through either the
 * adapter's timeout callback or StopScanning, each raising ScanStoped with its own reason. The
 * connect helpers request a 512-byte MTU once connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.EventArgs;
using System.Threading.Tasks;

namespace SolroVan.SerialStream.BleAdaptor
{
    public class BLEService
    {

        private readonly IBluetoothLE _bluetoothManager;
        private readonly IAdapter _adapter;

        /// <summary>
        /// Changed from adapter callbacks and StartScanning. A reappearing device updates its
        /// existing entry instead of getting a new one, so wrappers already handed out stay
        /// current.
        /// </summary>
        public List<BLEDevice> BLEDevices { get; } = new List<BLEDevice>();

        private EventHandler<BLEDevice> _deviceUpdatedHandler;
        private EventHandler<BLEDevice> _deviceDiscoveredHandler;
        private EventHandler<EventArgs> _scanStartedHandler;
        private EventHandler<StopReason> _scanStopedHandler;

        public event EventHandler<BLEDevice> DeviceUpdated { add { this._deviceUpdatedHandler += value; } remove { this._deviceUpdatedHandler -= value; } }
        public event EventHandler<BLEDevice> DeviceDiscovered { add { this._deviceDiscoveredHandler += value; } remove { this._deviceDiscoveredHandler -= value; } }
        public event EventHandler<EventArgs> ScanStarted { add { this._scanStartedHandler += value; } remove { this._scanStartedHandler -= value; } }
        public event EventHandler<StopReason> ScanStoped { add { this._scanStopedHandler += value; } remove { this._scanStopedHandler -= value; } }

        #region Object Life Cycles
        public BLEService()
        {
            this._bluetoothManager = CrossBluetoothLE.Current;
            this._adapter = this._bluetoothManager.Adapter;

            // Wires the scan callbacks before any StartScanning call can be made.
            ConfigureBLE();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Set by StartScanning and cleared by StopScanning and the timeout callback; StopScanning
        /// does nothing while it is false.
        /// </summary>
        public bool IsScanning { get; set; }
        public bool IsStateOn { get { return this._bluetoothManager.IsOn; } }

        public string StateText { get { return GetStateText(); } }
        #endregion

        #region Methods


        /// <summary>
        /// Disconnects from current device
        /// </summary>
        /// <returns></returns>
        public async Task DisconnectAsync(BLEDevice device)
        {
            // A device that is not connected is left alone. Adapter errors are reported and
            // rethrown.
            if (device.Device.State == DeviceState.Connected)
            {
                try
                {
                    await this._adapter.DisconnectDeviceAsync(device.Device);
                }
                catch (Exception ex)
                {
                    ShowMessage("Error occurred when disconnect: " + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// A DeviceConnectionException is wrapped in a plain Exception with message "Device not
        /// found" and the original as inner exception. Anything else, including a failed MTU
        /// request, propagates unchanged.
        /// </summary>
        public async Task<BLEDevice> ConnectAsync(Guid deviceId)
        {
            DebugMessage(String.Format("Starting connecting to {0}", deviceId));
            try
            {
                IDevice connectedDevice = await this._adapter.ConnectToKnownDeviceAsync(deviceId);
                await connectedDevice.RequestMtuAsync(512);
                return new BLEDevice(connectedDevice);
            }
            catch (DeviceConnectionException ex)
            {
                // ... could not connect to device
                ShowMessage(String.Format("Failed to connect to {0}: {1}", deviceId, ex.Message));
                throw new Exception("Device not found", ex);
            }
            catch (Exception ex)
            {
                // ... something went wrong
                ShowMessage(String.Format("Error occurred when connect to {0}: {1}", deviceId, ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Connects an existing wrapper instead of creating one, so the caller keeps the BLEDevice
        /// it got from scanning.
        /// </summary>
        public async Task ConnectAsync(BLEDevice device)
        {
            DebugMessage(String.Format("Starting connecting to {0}", device.DeviceId));
            try
            {
                await this._adapter.ConnectToDeviceAsync(device.Device);
                await device.Device.RequestMtuAsync(512);
            }
            catch (DeviceConnectionException ex)
            {
                // ... could not connect to device
                ShowMessage(String.Format("Failed to connect to {0}: {1}", device.DeviceId, ex.Message));
                throw new Exception("Device not found", ex);
            }
            catch (Exception ex)
            {
                // ... something went wrong
                ShowMessage(String.Format("Error occurred when connect to {0}: {1}", device.DeviceId, ex.Message));
                throw;
            }
        }

        public async Task StopScanning()
        {
            if (this.IsScanning)
            {
                DebugMessage("call StopScanningForDevicesAsync");
                await this._adapter.StopScanningForDevicesAsync();
                DebugMessage("back from StopScanningForDevicesAsync");
                IsScanning = false;
                // Cancelled sets this path apart from the timeout path in OnScanTimeoutElapsed.
                this._scanStopedHandler?.Invoke(this, StopReason.Cancelled);
            }
        }

        public async Task StartScanning(int scanTimeout = 10000)
        {
            // With Bluetooth off it returns before raising ScanStarted or changing IsScanning, so
            // listeners see neither a start nor a stop.
            if (!this.IsStateOn)
            {
                ShowMessage("Bluetooth is not ON.\nPlease turn on Bluetooth and try again.");
                return;
            }

            this.IsScanning = true;
            this._scanStartedHandler?.Invoke(this, EventArgs.Empty);

            DebugMessage("StartScanForDevices called");
            // Clearing comes before connected devices are re-added, so each scan starts out
            // listing only those.
            this.BLEDevices.Clear();

            // Update RSSI for connected devices
            await UpdateConnectedDevicesAsync();

            DebugMessage("call Adapter.StartScanningForDevicesAsync");
            // Set on every call. The default argument equals the value ConfigureBLE sets.
            this._adapter.ScanTimeout = scanTimeout;
            await this._adapter.StartScanningForDevicesAsync();
            DebugMessage("back from Adapter.StartScanningForDevicesAsync");
        }

        private async Task UpdateConnectedDevicesAsync()
        {
            // Connected devices skip IsValidDevice and are added whatever they advertise. An RSSI
            // refresh failure is reported, but the device is still added.
            foreach (IDevice connectedDevice in this._adapter.ConnectedDevices)
            {
                //update rssi for already connected evices (so auto connect devices don't have 0 for rssi
                try
                {
                    await connectedDevice.UpdateRssiAsync();
                }
                catch (Exception ex)
                {
                    ShowMessage($"Failed to update RSSI for {connectedDevice.Name}. Error: {ex.Message}");
                }
                AddOrUpdateDevice(connectedDevice);
            }
        }


        #endregion

        #region Private Calls

        private void DebugMessage(String message)
        {
        }

        private void ShowMessage(String message)
        {
            DebugMessage(message);
        }

        private void ConfigureBLE()
        {
            DebugMessage("Configuring BLE...");

            this._bluetoothManager.StateChanged += OnBluetoothStateChanged;

            // Scans in low-power mode with a 10000 ms timeout. Both DeviceAdvertised and
            // DeviceDiscovered are handled, so one device can be reported many times, appearing as
            // updates after the first.
            this._adapter.ScanMode = ScanMode.LowPower;
            this._adapter.ScanTimeout = 10000;
            this._adapter.ScanTimeoutElapsed += OnScanTimeoutElapsed;

            this._adapter.DeviceAdvertised += OnDeviceAdvertised;
            this._adapter.DeviceDiscovered += OnDeviceDiscovered;
            DebugMessage("Configuring BLE... DONE");
        }

        private bool IsValidDevice(IDevice device)
        {
            // A device is accepted only if it is connectable and a complete or incomplete 128-bit
            // UUID record matches the Nordic UART service. The first match ends the search.
            bool retVal = false;
            if (device.IsConnectable)
            {
                foreach (AdvertisementRecord record in device.AdvertisementRecords)
                {
                    if (record.Type == AdvertisementRecordType.UuidsIncomple128Bit || record.Type == AdvertisementRecordType.UuidsComplete128Bit)
                    {
                        byte[] data = record.Data;
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            // on win, the service id should convert to little endian
                            data = data.Reverse().ToArray();
                        }
                        // The first 16 bytes are read in text order. NetworkToHostOrder makes the
                        // three leading fields big-endian on any host, and the last eight bytes
                        // are used as they stand. Only the first UUID in a record is compared, and
                        // the record must hold at least 16 bytes.
                        Guid serviceId = new Guid(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 0)),   // bytes 0-3
                                                  IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, 4)),   // bytes 4-5
                                                  IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, 6)),   // bytes 6-7
                                                  data.Skip(8).Take(8).ToArray());                               // bytes 8-15
                        DebugMessage("Service UUID: " + serviceId.ToString());
                        if (serviceId == BLESerialStream.UuidNordicUartService)
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
            }
            return retVal;
        }

        private void OnDeviceDiscovered(object sender, DeviceEventArgs e)
        {
            DebugMessage("OnDeviceDiscovered");
            if (IsValidDevice(e.Device))
            {
                AddOrUpdateDevice(e.Device);
            }
            DebugMessage("OnDeviceDiscovered done");
        }

        private void OnDeviceAdvertised(object sender, DeviceEventArgs e)
        {
            if (IsValidDevice(e.Device))
            {
                AddOrUpdateDevice(e.Device);
            }
        }

        private void OnScanTimeoutElapsed(object sender, System.EventArgs e)
        {
            DebugMessage("Adapter_ScanTimeoutElapsed");
            this.IsScanning = false;
            // Raised when the adapter's ScanTimeout elapses, so the reason is TimeoutElapsed.
            this._scanStopedHandler?.Invoke(this, StopReason.TimeoutElapsed);
        }

        private void OnBluetoothStateChanged(object sender, BluetoothStateChangedArgs e)
        {
            DebugMessage($"OnBluetoothStateChanged from {e.OldState} to {e.NewState}");
        }

        private string GetStateText()
        {
            var msg = "Unknown BLE state.";

            // Unknown, and any state not listed, keeps the default text.
            switch (this._bluetoothManager.State)
            {
                case BluetoothState.Unknown: break;
                case BluetoothState.Unavailable: msg = "BLE is not available on this device."; break;
                case BluetoothState.Unauthorized: msg = "You are not allowed to use BLE."; break;
                case BluetoothState.TurningOn: msg = "BLE is warming up, please wait."; break;
                case BluetoothState.On: msg = "BLE is on."; break;
                case BluetoothState.TurningOff: msg = "BLE is turning off. That's sad!"; break;
                case BluetoothState.Off: msg = "BLE is off. Turn it on!"; break;
            }

            return msg;
        }

        private void AddOrUpdateDevice(IDevice device)
        {
            // Looks up the device id with a linear search. A known entry gets the fresh IDevice,
            // so its Rssi and advertisement properties reflect the latest report.
            BLEDevice bleDevice = BLEDevices.FirstOrDefault(d => d.DeviceId == device.Id);
            if (bleDevice != null)
            {
                DebugMessage(string.Format("Update Device: {0}", device.Id));
                bleDevice.Device = device; // update with latest rssi and advertised values
                this._deviceUpdatedHandler?.Invoke(this, bleDevice);
            }
            else
            {
                DebugMessage(string.Format("Add Device: {0}", device.Id));
                bleDevice = new BLEDevice(device);
                BLEDevices.Add(bleDevice);
                this._deviceDiscoveredHandler?.Invoke(this, bleDevice);
            }
        }
        #endregion

        /// <summary>
        /// Carried by ScanStoped: StopScanning sends Cancelled and the scan timeout sends
        /// TimeoutElapsed.
        /// </summary>
        public enum StopReason
        {
            TimeoutElapsed,
            Cancelled,
            Error
        }
    }
}
