// Stand-in for Plugin.BLE (not served by the package registry here): the interfaces its callers use.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }

        bool IsOn { get; }

        BluetoothState State { get; }

        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        ScanMode ScanMode { get; set; }

        /// <summary>
        /// Milliseconds a scan runs before ScanTimeoutElapsed.
        /// </summary>
        int ScanTimeout { get; set; }

        event EventHandler ScanTimeoutElapsed;

        event EventHandler<DeviceEventArgs> DeviceDiscovered;

        event EventHandler<DeviceEventArgs> DeviceAdvertised;

        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        IReadOnlyList<IDevice> ConnectedDevices { get; }

        /// <summary>
        /// Completes when the scan ends, by its timeout or by StopScanningForDevicesAsync.
        /// </summary>
        Task StartScanningForDevicesAsync();

        Task StopScanningForDevicesAsync();

        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid);

        Task ConnectToDeviceAsync(IDevice device);

        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }

        string Name { get; }

        int Rssi { get; }

        bool IsConnectable { get; }

        DeviceState State { get; }

        IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }

        Task<int> RequestMtuAsync(int requestValue);

        Task<bool> UpdateRssiAsync();

        /// <summary>
        /// The service with that id, or null when the device has none.
        /// </summary>
        Task<IService?> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        /// <summary>
        /// The UUID as 36-character text.
        /// </summary>
        string Uuid { get; }

        byte[] Value { get; }

        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        Task StartUpdatesAsync();

        Task StopUpdatesAsync();

        /// <summary>
        /// Writes data; 0 on success.
        /// </summary>
        Task<int> WriteAsync(byte[] data);
    }
}
