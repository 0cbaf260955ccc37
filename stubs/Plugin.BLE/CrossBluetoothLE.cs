// Stand-in for Plugin.BLE (not served by the package registry here): the entry point, handing out the stand-in radio.
using System;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        private static readonly Lazy<StandInRadio> _current = new Lazy<StandInRadio>(() => new StandInRadio());

        /// <summary>
        /// The machine's Bluetooth radio.
        /// </summary>
        public static IBluetoothLE Current => _current.Value;
    }
}
