// Stand-in for Plugin.BLE (not served by the package registry here): the plain types its callers name.
namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// One record of an advertisement: its type and its bytes.
    /// </summary>
    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; }

        public byte[] Data { get; }
    }

    public enum AdvertisementRecordType
    {
        UuidsIncomple128Bit = 0x06,
        UuidsComplete128Bit = 0x07,
    }

    public enum DeviceState
    {
        Disconnected,
        Connected,
    }

    public enum ScanMode
    {
        LowPower,
    }

    public enum BluetoothState
    {
        Unknown,
        Unavailable,
        Unauthorized,
        TurningOn,
        On,
        TurningOff,
        Off,
    }
}

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// The bytes as plain hex digits, two to a byte.
        /// </summary>
        public static string ToHexString(this byte[] bytes)
        {
            return System.Convert.ToHexString(bytes);
        }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    /// <summary>
    /// A connection could not be made.
    /// </summary>
    public class DeviceConnectionException : System.Exception
    {
        public DeviceConnectionException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A characteristic could not be read.
    /// </summary>
    public class CharacteristicReadException : System.Exception
    {
        public CharacteristicReadException(string message) : base(message)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public DeviceEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public DeviceErrorEventArgs(IDevice device) : base(device)
        {
        }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public BluetoothState OldState { get; }

        public BluetoothState NewState { get; }
    }
}
