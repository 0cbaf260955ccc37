/*
 * Splits large register reads and writes into several Modbus requests, so callers can move whole
 * structures in one call. Reads go in chunks of at most 125 registers, the Modbus limit for one
 * read request. Writes go in chunks of at most 120, under the 123-register limit for one write
 * request. Each chunk goes to the next address and lands at the same offset in the result array.
 * All of them use the client's _master and _slave, which Initialize sets.
 */
using SolroVan.UvMeter.Lang;
using NModbus;
using NModbus.IO;
using NModbus.Serial;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SolroVan.UvMeter
{
    public partial class UvMeterClient : IDisposable
    {
        /// <summary>
        /// 批量读取输入寄存器数据
        /// </summary>
        /// <param name="address"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private ushort[] BatchReadInputRegisters(ushort address, ushort count)
        {
            // Example: count 300 gives requests of 125, 125 and 50 registers at address,
            // address+125 and address+250; count 0 sends nothing and returns an empty array.
            var regs = new ushort[count];
            for (ushort i = 0; i < count; i += 125)
            {
                // n is the number of registers still missing, capped at one request's limit.
                var n = (ushort)(count - i);
                if (n > 125)
                    n = 125;

                var x = _master.ReadInputRegisters(_slave, (ushort)(address + i), n);
                // Copies each chunk into place, so the result looks like one contiguous read.
                for (int j = 0; j < n; j++) regs[i + j] = x[j];
            }
            return regs;
        }

        /// <summary>
        /// 批量读取输入寄存器数据
        /// </summary>
        /// <param name="address"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private async Task<ushort[]> BatchReadInputRegistersAsync(ushort address, ushort count)
        {
            var arr = new ushort[count];
            ushort offset = 0;
            // Uses the same chunking as the synchronous read, with the offset advanced by hand
            // after each awaited request, so the requests go out strictly one after another.
            while (offset < count)
            {
                var n = (ushort)(count - offset);
                if (n > 125)
                    n = 125;

                var tmp = await _master.ReadInputRegistersAsync(_slave, (ushort)(address + offset), n);
                for (int j = 0; j < n; j++) arr[offset + j] = tmp[j];
                offset += 125;
            }
            return arr;
        }

        /// <summary>
        /// 批量读取保持寄存器数据
        /// </summary>
        /// <param name="address"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private ushort[] BatchReadHoldingRegisters(ushort address, ushort count)
        {
            // The holding-register helpers check for a connection first and throw before any array
            // is allocated or any request is sent.
            if (_master == null) throw new InvalidOperationException();

            var regs = new ushort[count];
            for (ushort i = 0; i < count; i += 125)
            {
                var n = (ushort)(count - i);
                if (n > 125)
                    n = 125;

                var x = _master.ReadHoldingRegisters(_slave, (ushort)(address + i), n);
                for (int j = 0; j < n; j++) regs[i + j] = x[j];
            }
            return regs;
        }
        /// <summary>
        /// 批量读取保持寄存器数据
        /// </summary>
        private async Task<ushort[]> BatchReadHoldingRegistersAsync(ushort address, ushort count)
        {
            if (_master == null) throw new InvalidOperationException();

            var arr = new ushort[count];
            for (ushort offset = 0; offset < count; offset += 125)
            {
                var n = (ushort)(count - offset);
                if (n > 125)
                    n = 125;

                var tmp = await _master.ReadHoldingRegistersAsync(_slave, (ushort)(address + offset), n);
                for (int j = 0; j < n; j++) arr[offset + j] = tmp[j];
            }
            return arr;
        }
        /// <summary>
        /// 批量写入保持寄存器数据
        /// </summary>
        private void BatchWriteHoldingRegisters(ushort address, ushort[] regs)
        {
            if (_master == null) throw new InvalidOperationException();

            // Example: 250 registers are written as 120 at address, 120 at address+120 and 10 at
            // address+240; an empty array sends nothing.
            for (ushort i = 0; i < regs.Length; i += 120)
            {
                var n = (ushort)(regs.Length - i);
                if (n > 120)
                    n = 120;

                // Skip and Take copy the slice into a new array, because WriteMultipleRegisters
                // takes each block as its own array.
                _master.WriteMultipleRegisters(_slave, (ushort)(address + i), regs.Skip(i).Take(n).ToArray());
            }
        }

        /// <summary>
        /// 批量写入保持寄存器数据
        /// </summary>
        private async Task BatchWriteHoldingRegistersAsync(ushort address, ushort[] regs)
        {
            if (_master == null) throw new InvalidOperationException();

            // The async write uses the same 120-register blocks as the sync version.
            for (ushort offset = 0; offset < regs.Length; offset += 120)
            {
                var n = (ushort)(regs.Length - offset);
                if (n > 120)
                    n = 120;

                await _master.WriteMultipleRegistersAsync(_slave, (ushort)(address + offset), regs.Skip(offset).Take(n).ToArray());
            }
        }

    }
}
