/*
 * Public operations on stored records and device settings, built on the client's Modbus master. A
 * record query first writes an index or id to a holding register, then polls WaitReady for about
 * one second. Only after that does it read the selected record from the input block at
 * REG_INPUT_RECORD and decode it, and a failure reported by the device becomes ExecutionException.
 * Deletes follow the same write-then-wait pattern but read nothing back. Every value written goes
 * through ToModbusOrder and every value read goes through the parser helpers, so both sides agree
 * on register byte order.
 */
using SolroVan.Photometer.Data;
using SolroVan.UvMeter.Lang;
using NModbus;
using NModbus.IO;
using NModbus.Serial;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SolroVan.UvMeter
{
    public partial class UvMeterClient : IDisposable
    {
        /// <summary>
        /// Device information starts at input register 0, and GetDeviceInfo takes the read length
        /// from the RawDeviceInfo layout.
        /// </summary>
        private const ushort REG_INPUT_DEVICE_INFO_START = 0;
        private const ushort REG_INPUT_DEVICE_INFO_NREGS = 46;

        #region 回调参数

        // 指针偏移=3，工作通道
        private const ushort MB_REG_HOLDING_CHANNEL_START = 3;

        /// <summary>
        /// The channel takes one register, and the settings after it follow directly: threshold at
        /// 4-5, offset at 6-7 and scale at 8-9, two registers per float.
        /// </summary>
        private const ushort MB_REG_HOLDING_CHANNEL_NREGS = 1;

        // 指针偏移=4，自定义触发阈值
        private const ushort MB_REG_HOLDING_CUSTOM_TRIGGER_THRESHOLD_START = 4;

        private const ushort MB_REG_HOLDING_CUSTOM_TRIGGER_THRESHOLD_NREGS = 2;

        // 指针偏移=6，温度修正
        private const ushort MB_REG_HOLDING_TEMP_OFFSET_START = 6;

        /// <summary>
        /// Offset (6-7) and scale (8-9) are adjacent, which lets the temperature correction be read
        /// and written in a single request.
        /// </summary>
        private const ushort MB_REG_HOLDING_TEMP_OFFSET_NREGS = 2;

        // 指针偏移=8，温度校准
        private const ushort MB_REG_HOLDING_TEMP_SCALE_START = 8;

        private const ushort MB_REG_HOLDING_TEMP_SCALE_NREGS = 2;

        #endregion 回调参数

        /// <summary>
        /// Cancellation flag: CancelWaiting sets it to 1 through Interlocked, and WaitReady clears
        /// it to 0 on entry and checks it between polls.
        /// </summary>
        private int _cancel = 0;
        /// <summary>
        /// 获取当前流
        /// </summary>
        public IStreamResource Stream
        {
            // Null until Initialize succeeds, and null again after Disconnect or DetachStream.
            get => _stream;
        }

        /// <summary>
        /// 获取/设置设备地址
        /// </summary>
        public byte Slave
        {
            // Changing the address affects only later requests; the cached device information is
            // not read again.
            get => _slave;
            set => _slave = value;
        }

        /// <summary>
        /// 判断是否已连接
        /// </summary>
        public bool IsConnected => _master != null;

        /// <summary>
        /// 获取仪器序列号
        /// </summary>
        public string SN => _deviceInfo.SN;

        /// <summary>
        /// 获取探头编号
        /// </summary>
        public string ProbeNumber => _deviceInfo.ProbeNumber;

        /// <summary>
        /// 获取仪器型号
        /// </summary>
        public string ModelName => _deviceInfo.ModelName;

        /// <summary>
        /// 获取仪器信息
        /// </summary>
        public DeviceInfo DeviceInfo => _deviceInfo;

        /// <summary>
        /// 判断设备是否为亮度计
        /// </summary>
        public bool IsLuminanceMeter => _deviceInfo.ProductFamily == (byte)ProductFamily.LuminanceMeter;

        /// <summary>
        /// 判断设备是否为照度计
        /// </summary>
        public bool IsLuxMeter => _deviceInfo.ProductFamily == (byte)ProductFamily.LuxMeter;

        /// <summary>
        /// 获取记录数量
        /// </summary>
        /// <returns></returns>
        public int GetRecordCount()
        {
            // The record count is one input register, and ToUInt16 undoes the byte swap, so a raw
            // 0x0500 reads as 5.
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            var regs = _master.ReadInputRegisters(_slave, REG_INPUT_RECORD_COUNT, REG_INPUT_RECORD_COUNT_NREGS);
            return ToUInt16(regs);
        }

        /// <summary>
        /// 获取记录数量
        /// </summary>
        /// <returns></returns>
        public async Task<int> GetRecordCountAsync()
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            var regs = await _master.ReadInputRegistersAsync(_slave, REG_INPUT_RECORD_COUNT, REG_INPUT_RECORD_COUNT_NREGS);
            return ToUInt16(regs);
        }

        /// <summary>
        /// 读取机器的最新一条测量数据
        /// </summary>
        private Record ReadRecord()
        {
            // The read length is the RawRecord size in registers, fetched in 125-register chunks
            // if needed, from the block where the device places the selected record.
            var regs = BatchReadInputRegisters(REG_INPUT_RECORD, (ushort)(Marshal.SizeOf(typeof(Raw.RawRecord)) / 2));
            var rd = BytesToStruct<Raw.RawRecord>(RegistersToBytes(regs));
            // The luminance flag is set from the cached product family after decoding.
            rd.IsLuminance = IsLuminanceMeter;
            // Model and serial come from the device information cached at connect time, not from
            // the record's registers.
            return new Record(rd) { InstrumentModel = this.DeviceInfo.ModelName, InstrumentSn = this.DeviceInfo.SN };
        }
        /// <summary>
        /// 读取机器的最新一条测量数据
        /// </summary>
        private async Task<Record> ReadRecordAsync()
        {
            var regs = await BatchReadInputRegistersAsync(REG_INPUT_RECORD, (ushort)(Marshal.SizeOf(typeof(Raw.RawRecord)) / 2));
            var rd = BytesToStruct<Raw.RawRecord>(RegistersToBytes(regs));
            rd.IsLuminance = IsLuminanceMeter;
            return new Record(rd) { InstrumentModel = this.DeviceInfo.ModelName, InstrumentSn = this.DeviceInfo.SN };
        }
        /// <summary>
        /// 读取机器的最新一条测量数据
        /// </summary>
        private RecordIndex ReadRecordIndex()
        {
            // Uses the same start address as ReadRecord but only the RawRecordIndex size, and
            // attaches no model or serial.
            var regs = BatchReadInputRegisters(REG_INPUT_RECORD, (ushort)(Marshal.SizeOf(typeof(Raw.RawRecordIndex)) / 2));
            var rd = BytesToStruct<Raw.RawRecordIndex>(RegistersToBytes(regs));
            rd.IsLuminance = IsLuminanceMeter;
            return new RecordIndex(rd);
        }

        /// <summary>
        /// 读取机器的最新一条测量数据
        /// </summary>
        private async Task<RecordIndex> ReadRecordIndexAsync()
        {
            var regs = await BatchReadInputRegistersAsync(REG_INPUT_RECORD, (ushort)(Marshal.SizeOf(typeof(Raw.RawRecordIndex)) / 2));
            var rd = BytesToStruct<Raw.RawRecordIndex>(RegistersToBytes(regs));
            rd.IsLuminance = IsLuminanceMeter;
            return new RecordIndex(rd);
        }

        /// <summary>
        /// 按顺序存储索引设置查询记录
        /// 0 - 最近记录
        /// n - 最近第n次记录
        /// </summary>
        public RecordIndex ReadRecordIndex(int index)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            // Like ReadRecordByIndex, this writes the index with the ToModbusOrder byte swap.
            _master.WriteSingleRegister(_slave, REG_HOLDING_RECORD_INDEX, ToModbusOrder((ushort)index));
            // The record block is read only after the device signals ready. A false result means
            // the device reported failure, and a wait of more than about 1050 ms throws
            // TimeoutException instead.
            if (!WaitReady(1000))
                throw new ExecutionException();

            return ReadRecordIndex();
        }

        /// <summary>
        /// 按顺序存储索引设置查询记录
        /// 0 - 最近记录
        /// n - 最近第n次记录
        /// </summary>
        public async Task<RecordIndex> ReadRecordIndexAsync(int index)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            await _master.WriteSingleRegisterAsync(_slave, REG_HOLDING_RECORD_INDEX, ToModbusOrder((ushort)index));
            if (!await WaitReadyAsync(1000))
                throw new ExecutionException();

            return await ReadRecordIndexAsync();
        }

        /// <summary>
        /// 按顺序存储索引设置查询记录
        /// 0 - 最近记录
        /// n - 最近第n次记录
        /// </summary>
        public Record ReadRecordByIndex(int index)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            // Example: index 3 (0x0003) is written as 0x0300, and index 0 selects the most recent
            // record.
            _master.WriteSingleRegister(_slave, REG_HOLDING_RECORD_INDEX, ToModbusOrder((ushort)index));
            if (!WaitReady(1000))
                throw new ExecutionException();

            return ReadRecord();
        }

        /// <summary>
        /// 按顺存储引设置查询记录
        /// 0 - 最近记录
        /// n - 最近第n次记录
        /// </summary>
        public async Task<Record> ReadRecordByIndexAsync(int index)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            await _master.WriteSingleRegisterAsync(_slave, REG_HOLDING_RECORD_INDEX, ToModbusOrder((ushort)index));
            if (!await WaitReadyAsync(1000))
                throw new ExecutionException();

            return await ReadRecordAsync();
        }

        /// <summary>
        /// 按记录编号查询记录
        /// id = 1...n
        /// </summary>
        public Record ReadRecordById(int id)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            // The id has its own register next to the index register, so the device selects by
            // record number rather than by storage order.
            _master.WriteSingleRegister(_slave, REG_HOLDING_RECORD_ID, ToModbusOrder((ushort)id));
            if (!WaitReady(1000))
                throw new ExecutionException();

            return ReadRecord();
        }

        /// <summary>
        /// 按记录编号查询记录
        /// id = 1...n
        /// </summary>
        public async Task<Record> ReadRecordByIdAsync(int id)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);
            await _master.WriteSingleRegisterAsync(_slave, REG_HOLDING_RECORD_ID, ToModbusOrder((ushort)id));
            if (!await WaitReadyAsync(1000))
                throw new ExecutionException();

            return await ReadRecordAsync();
        }

        private DeviceInfo GetDeviceInfo()
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            // The register count is the RawDeviceInfo size halved, read in one request without
            // chunking.
            var nregs = (ushort)(Marshal.SizeOf<Raw.RawDeviceInfo>() / 2);
            var regs = _master.ReadInputRegisters(_slave, REG_INPUT_DEVICE_INFO_START, nregs);
            // The raw struct is copied into a public DeviceInfo that keeps the model and family
            // codes as bytes.
            return new DeviceInfo(BytesToStruct<Raw.RawDeviceInfo>(RegistersToBytes(regs)));
        }

        /// <summary>
        /// 询仪器信息
        /// </summary>
        public async Task<DeviceInfo> GetDeviceInfoAsync()
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            var nregs = (ushort)(Marshal.SizeOf<Raw.RawDeviceInfo>() / 2);
            var regs = await _master.ReadInputRegistersAsync(_slave, REG_INPUT_DEVICE_INFO_START, nregs);
            return new DeviceInfo(BytesToStruct<Raw.RawDeviceInfo>(RegistersToBytes(regs)));
        }

        /// <summary>
        /// 按记录编号删除记录
        /// id = 1...n
        /// 如果 id=-1 则清空
        /// </summary>
        public void DeleteRecord(int id)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            // id -1 casts to 0xFFFF, which the byte swap leaves unchanged; this is the value
            // documented as clearing all records.
            _master.WriteSingleRegister(_slave, REG_HOLDING_RECORD_DELETE, ToModbusOrder((ushort)id));
            if (!WaitReady(1000))
                throw new ExecutionException();
        }

        /// <summary>
        /// 按记录编号删除记录
        /// id = 1...n
        /// 如果 id=-1 则清空
        /// </summary>
        public async Task DeleteRecordAsync(int id)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            await _master.WriteSingleRegisterAsync(_slave, REG_HOLDING_RECORD_DELETE, ToModbusOrder((ushort)id));
            if (!await WaitReadyAsync(1000))
                throw new ExecutionException();
        }

        /// <summary>
        /// 按记录编号批量删除记录
        /// id = 1...n
        /// count = -1 会清空 startId 之后的所有记录
        /// </summary>
        public void DeleteRecordRange(int startId, int count)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);

            // Writes start and count as two adjacent registers in one request, each byte-swapped.
            _master.WriteMultipleRegisters(_slave, REG_HOLDING_RECORD_BATCH_DELETE, new ushort[] { ToModbusOrder((ushort)startId), ToModbusOrder((ushort)count) });
            if (!WaitReady(1000))
                throw new ExecutionException();
        }

        /// <summary>
        /// 按记录编号批量删除记录
        /// id = 1...n
        /// count = -1 会清空 startId 之后的所有记录
        /// </summary>
        public async Task DeleteRecordRangeAsync(int startId, int count)
        {
            if (_master == null) throw new InvalidOperationException(Resources.NotConnected);
            await _master.WriteMultipleRegistersAsync(_slave, REG_HOLDING_RECORD_BATCH_DELETE, new ushort[] { ToModbusOrder((ushort)startId), ToModbusOrder((ushort)count) });
            if (!await WaitReadyAsync(1000))
                throw new ExecutionException();
        }

        /// <summary>
        /// 清空记录
        /// </summary>
        public void ClearRecords()
        {
            // Sends the registers {0x0100, 0xFFFF}: start 1 after the swap, and -1 as 0xFFFF for
            // the documented clear-all count.
            DeleteRecordRange(1, -1);   // -1 表示清空
        }

        /// <summary>
        /// 清空记录
        /// </summary>
        public async Task ClearRecordsAsync()
        {
            await DeleteRecordRangeAsync(1, -1);   // -1 表示清空
        }

        #region Settings

        /// <summary>
        /// 获取仪器工作通道
        /// </summary>
        /// <returns>
        /// 1  UVA
        /// 2  UVB
        /// 3  UVC
        /// 4  紫外总量
        /// 5  紫外可见总量
        /// 6  明视觉可见光 Lux
        /// 7  紫外
        /// 8  紫外
        /// 9  红外
        /// 10 UV400 - UV780
        /// 11 红光
        /// 12 绿光
        /// 13 蓝光
        /// 14 蓝紫光
        /// 15 紫外
        /// 16 可见光
        /// </returns>
        public int GetCalibChannel()
        {
            if (_master == null) throw new InvalidOperationException();

            // The channel number is one register, byte-swapped on read just as SetCalibChannel
            // swaps it on write.
            return ToUInt16(_master.ReadHoldingRegisters(_slave, MB_REG_HOLDING_CHANNEL_START, MB_REG_HOLDING_CHANNEL_NREGS));
        }

        /// <summary>
        /// 设置仪器工作通道
        /// </summary>
        /// <param name="channel">
        /// 1  UVA
        /// 2  UVB
        /// 3  UVC
        /// 4  紫外总量
        /// 5  紫外可见总量
        /// 6  明视觉可见光 Lux
        /// 7  紫外
        /// 8  紫外
        /// 9  红外
        /// 10 UV400 - UV780
        /// 11 红光
        /// 12 绿光
        /// 13 蓝光
        /// 14 蓝紫光
        /// 15 紫外
        /// 16 可见光
        /// </param>
        public void SetCalibChannel(int channel)
        {
            if (_master == null) throw new InvalidOperationException();

            // Setting the channel writes the register and returns, with no WaitReady step as in
            // the record commands.
            _master.WriteSingleRegister(_slave, MB_REG_HOLDING_CHANNEL_START, ToModbusOrder((ushort)channel));
        }

        /// <summary>
        /// 设置自定义触发阈值
        /// </summary>
        public void SetCustomTriggerThreshold(float threshold)
        {
            if (_master == null) throw new InvalidOperationException();

            // The float becomes two registers in host byte order, the same order
            // GetCustomTriggerThreshold decodes.
            _master.WriteMultipleRegisters(_slave, MB_REG_HOLDING_CUSTOM_TRIGGER_THRESHOLD_START, ToModbusOrder(threshold));
        }

        /// <summary>
        /// 读取自定义触发阈值
        /// </summary>
        public float GetCustomTriggerThreshold()
        {
            if (_master == null) throw new InvalidOperationException();

            var regs = _master.ReadHoldingRegisters(_slave, MB_REG_HOLDING_CUSTOM_TRIGGER_THRESHOLD_START, MB_REG_HOLDING_CUSTOM_TRIGGER_THRESHOLD_NREGS);
            return ToSingle(regs);
        }

        /// <summary>
        /// 设置温度修正
        /// </summary>
        public void SetTemperatureCorrection(float offset, float scale)
        {
            if (_master == null) throw new InvalidOperationException();

            // Offset and scale go out together as four registers starting at the offset address,
            // so this one request also covers the scale registers.
            _master.WriteMultipleRegisters(_slave, MB_REG_HOLDING_TEMP_OFFSET_START, ToModbusOrder(new[] { offset, scale }));
        }

        /// <summary>
        /// 读取温度修正
        /// </summary>
        public void GetTemperatureCorrection(out float offset, out float scale)
        {
            if (_master == null) throw new InvalidOperationException();

            // Reads four registers in one request; scale starts two registers in, which ToSingle
            // turns into byte offset 4.
            var regs = _master.ReadHoldingRegisters(_slave, MB_REG_HOLDING_TEMP_OFFSET_START, MB_REG_HOLDING_TEMP_OFFSET_NREGS + MB_REG_HOLDING_TEMP_SCALE_NREGS);
            offset = ToSingle(regs, 0);
            scale = ToSingle(regs, MB_REG_HOLDING_TEMP_OFFSET_NREGS);
        }
        #endregion Settings
    }
}
