/*
 * Wraps a Plugin.BLE IDevice and exposes its connection state, connectability, RSSI, name, id and
 * advertisement records. Each record is formatted as its type followed by its data in hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Extensions;

namespace SolroVan.SerialStream.BleAdaptor
{
    public class BLEDevice
    {
        private IDevice _device;

        public BLEDevice(IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException();
            }
            _device = device;
        }

        /// <summary>
        /// Settable inside the assembly so a list entry can be repointed at a fresh IDevice. The
        /// wrapper object stays the same while every other property reads the new values.
        /// </summary>
        internal IDevice Device
        {
            get { return _device; }
            set { _device = value; }
        }

        /// <summary>
        /// Joins records with newlines. ToString instead wraps each record in bars with no
        /// separator, as in |type: 0xdata||type: 0xdata|.
        /// </summary>
        public string Adverts
        {
            get
            {
                return string.Join("\n", AdvertisementRecords.Select((advert) => string.Format("{0}: 0x{1}", advert.Type, advert.Data.ToHexString())));
            }
        }

        internal IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get { return _device.AdvertisementRecords; } }

        public bool IsConnected { get { return _device.State == DeviceState.Connected; } }

        public bool IsConnectable { get { return _device.IsConnectable; } }

        public int Rssi { get { return _device.Rssi; } }

        public string Name { get { return _device.Name; } }

        public Guid DeviceId { get { return _device.Id; } }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (AdvertisementRecord advert in AdvertisementRecords)
            {
                builder.Append(string.Format("|{0}: 0x{1}|", advert.Type, advert.Data.ToHexString()));
            }
            string adverts = builder.ToString();
            return string.Format("{0}:{1}: Adverts: '{2}'", Name, DeviceId, adverts);
        }
    }
}
