// Stand-in for NModbus (not served by the package registry here): the Modbus RTU checksum.
using System;

namespace NModbus.Utility
{
    public static class ModbusUtility
    {
        /// <summary>
        /// The Modbus CRC-16 (polynomial 0xA001 reflected, start 0xFFFF) of data, low byte first as it travels.
        /// </summary>
        public static byte[] CalculateCrc(ReadOnlySpan<byte> data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}
