/*
 * Converts between Modbus registers and the byte layouts of the device's structures and scalars.
 * Registers are unpacked high byte first into a byte array, which BitConverter or MemoryMarshal
 * then decode in host byte order. On a little-endian host this means each register's bytes travel
 * in swapped order, and the ToModbusOrder overloads reproduce that order when writing. Writing and
 * reading through these pairs round-trips the same bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SolroVan.UvMeter
{
    public partial class UvMeterClient
    {
        /// <summary>
        /// Each register becomes two bytes, high byte first: 0x1234 gives 0x12, 0x34.
        /// </summary>
        private static byte[] RegistersToBytes(ushort[] regs)
        {
            var arr = new byte[regs.Length * 2];
            for (int i = 0; i < regs.Length; i++)
            {
                arr[i * 2] = (byte)(regs[i] >> 8);
                arr[i * 2 + 1] = (byte)regs[i];
            }
            return arr;
        }

        private static ushort[] BytesToRegisters(byte[] bytes)
        {
            // An odd byte count cannot fill whole registers, so it is rejected.
            if (bytes.Length % 2 != 0)
                throw new ArgumentException();

            var arr = new ushort[bytes.Length / 2];
            for (int i = 0; i < arr.Length; i++)
                arr[i] = (ushort)((bytes[i * 2] << 8) | bytes[i * 2 + 1]);
            return arr;
        }

        private static ushort ToModbusOrder(ushort value)
        {
            // Swaps the two bytes so the value, sent high byte first, arrives low byte first: 5
            // (0x0005) is written as 0x0500.
            return (ushort)(value << 8 | value >> 8);
        }

        private static ushort ToModbusOrder(short value)
        {
            // The mask drops the sign bits that the arithmetic right shift brings in: -2 (0xFFFE)
            // becomes 0xFEFF.
            return (ushort)(value << 8 | value >> 8 & 0xff);
        }

        private static ushort[] ToModbusOrder(float value)
        {
            // BitConverter gives host-order bytes and each pair becomes one register, so a float
            // or 32-bit integer takes two registers.
            var bytes = BitConverter.GetBytes(value);
            return BytesToRegisters(bytes);
        }

        private static ushort[] ToModbusOrder(uint value)
        {
            var bytes = BitConverter.GetBytes(value);
            return BytesToRegisters(bytes);
        }

        private static ushort[] ToModbusOrder(int value)
        {
            var bytes = BitConverter.GetBytes(value);
            return BytesToRegisters(bytes);
        }

        private static ushort[] ToModbusOrder(float[] value)
        {
            // Floats are laid end to end at two registers each, so {offset, scale} fills four
            // consecutive registers.
            var arr = new List<ushort>();
            foreach (var val in value)
                arr.AddRange(ToModbusOrder(val));
            return arr.ToArray();
        }

        private static byte[] StructToBytes<T>(T seq) where T : unmanaged
        {
            // The buffer is exactly the size of T, so the result is the struct's raw memory image.
            Span<byte> bytes = stackalloc byte[Unsafe.SizeOf<T>()];
            MemoryMarshal.Write(bytes, ref seq);
            return bytes.ToArray();
        }

        private static T BytesToStruct<T>(byte[] bytes) where T : unmanaged
        {
            // Decodes from the start of the array, which must hold at least the size of T in
            // bytes.
            return MemoryMarshal.Read<T>(bytes);
        }

        private static ushort ToUInt16(ushort[] regs, int offset = 0)
        {
            // offset counts registers, hence the factor of two into the byte array.
            return BitConverter.ToUInt16(RegistersToBytes(regs), offset * 2);
        }

        private static short ToInt16(ushort[] regs, int offset = 0)
        {
            return BitConverter.ToInt16(RegistersToBytes(regs), offset * 2);
        }

        private static uint ToUInt32(ushort[] regs, int offset = 0)
        {
            return BitConverter.ToUInt32(RegistersToBytes(regs), offset * 2);
        }

        private static int ToInt32(ushort[] regs, int offset = 0)
        {
            return BitConverter.ToInt32(RegistersToBytes(regs), offset * 2);
        }

        private static float ToSingle(ushort[] regs, int offset = 0)
        {
            return BitConverter.ToSingle(RegistersToBytes(regs), offset * 2);
        }
    }
}
