/*
 * Core of the meter client. It opens a serial link or takes a given stream, wraps it in an NModbus
 * RTU master and loads the device information that the other partial files rely on. _master and
 * _stream mark the connection: Initialize or Open sets them, and Disconnect, DetachStream or
 * Dispose release them. A measurement takes three steps: Measure writes the start command,
 * WaitReady polls the status inputs until the first one clears, and ReadMeasureResult decodes the
 * result block. The register addresses defined here are shared with the record and settings
 * methods.
 */
using SolroVan.UvMeter.Lang;
using NModbus;
using NModbus.IO;
using NModbus.Serial;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SolroVan.UvMeter
{
    /// <summary>
    /// UVA 辐照度计客户端
    /// </summary>
    public partial class UvMeterClient : IDisposable
    {
        /// <summary>
        /// SolroVan CL800/A VID
        /// </summary>
        private static readonly ushort CL800_VID = 0x483;

        /// <summary>
        /// SolroVan CL800/A PID
        /// </summary>
        private static readonly ushort CL800_PID = 0x5740;

        /// <summary>
        /// SolroVan CL350 VID
        /// </summary>
        private static readonly ushort CL350_VID = 0x303A;

        /// <summary>
        /// SolroVan CL350 PID
        /// </summary>
        private static readonly ushort CL350_PID = 0x1001;

        /// <summary>
        /// 离散输入状态集 工作状态 RW
        /// </summary>
        private static readonly ushort REG_DISCRETE_STATUS = 0;

        /// <summary>
        /// Input block for the latest measurement, from which ReadMeasureResult reads the RawRecord
        /// size.
        /// </summary>
        private static readonly ushort REG_INPUT_MEAS_RESULT = 0x1000;   // 4096
        private static readonly ushort REG_INPUT_MEAS_RESULT_NREGS = 0x200;

        /// <summary>
        /// Input block where the device places the record chosen through the index or id holding
        /// register.
        /// </summary>
        private static readonly ushort REG_INPUT_RECORD = 0x2000;   // 8192
        private static readonly ushort REG_INPUT_RECORD_NREGS = 0x200;

        /// <summary>
        /// 记录数量 RO
        /// </summary>
        private static readonly ushort REG_INPUT_RECORD_COUNT = 0x200;   // 512
        private static readonly ushort REG_INPUT_RECORD_COUNT_NREGS = 0x1;

        /// <summary>
        /// 设备时间寄存器
        /// </summary>
        private static readonly ushort REG_HOLDING_TIME = 0;
        private static readonly ushort REG_HOLDING_TIME_NREGS = 3;

        /// <summary>
        /// 启动测量 WO
        /// </summary>
        private static readonly ushort REG_HOLDING_MEAS = 0x100;   // 256
        private static readonly ushort REG_HOLDING_MEAS_NREGS = 0x01;

        /// <summary>
        /// 零度标定 WO
        /// </summary>
        private static readonly ushort REG_HOLDING_ZERO_CALIBRATION = 257;
        private static readonly ushort REG_HOLDING_ZERO_CALIBRATION_NREGS = 10;

        /// <summary>
        /// 记录查询设置 RW
        /// 按存储顺序
        /// </summary>
        private static readonly ushort REG_HOLDING_RECORD_INDEX = 0x200;  // 512
        /// <summary>
        /// Holding and input registers are separate Modbus tables, so 0x200 here does not collide
        /// with REG_INPUT_RECORD_COUNT.
        /// </summary>
        private static readonly ushort REG_HOLDING_RECORD_INDEX_NREGS = 0x1;

        /// <summary>
        /// 记录查询设置 RW
        /// 按记录编号
        /// </summary>
        private static readonly ushort REG_HOLDING_RECORD_ID = (ushort)(REG_HOLDING_RECORD_INDEX + 1);  // 513
        /// <summary>
        /// Index, id, store, delete and batch delete take consecutive holding registers 512 to 517,
        /// with batch delete using two.
        /// </summary>
        private static readonly ushort REG_HOLDING_RECORD_ID_NREGS = 0x1;

        /// <summary>
        /// 记录存储相关 RW
        /// </summary>
        private static readonly ushort REG_HOLDING_RECORD_STORE = (ushort)(REG_HOLDING_RECORD_INDEX + 2); // 514
        private static readonly ushort REG_HOLDING_RECORD_STORE_NREGS = 1;

        /// <summary>
        /// 记录删除设置 WO
        /// </summary>
        private static readonly ushort REG_HOLDING_RECORD_DELETE = (ushort)(REG_HOLDING_RECORD_INDEX + 3);  // 515
        private static readonly ushort REG_HOLDING_RECORD_DELETE_NREGS = 0x1;

        /// <summary>
        /// 记录批量删除设置 WO
        /// </summary>
        private static readonly ushort REG_HOLDING_RECORD_BATCH_DELETE = (ushort)(REG_HOLDING_RECORD_INDEX + 4);  // 516
        private static readonly ushort REG_HOLDING_RECORD_BATCH_DELETE_NREGS = 0x2;

        private static readonly ushort REG_HOLDING_RECORD = 0x2000;
        private static readonly ushort REG_HOLDING_RECORD_NREGS = 0x200;

        /// <summary>
        /// 设置仪器通讯协议 WO
        /// </summary>
        private static readonly ushort COILS_SWITCH_COMM_PROTOCOL = 0;

        /// <summary>
        /// The Modbus slave address defaults to 1 and can be changed through the constructor or the
        /// Slave property.
        /// </summary>
        private byte _slave = 1;
        private IStreamResource? _stream = null;
        /// <summary>
        /// Starts as an empty DeviceInfo, so SN, ModelName and ProbeNumber are null until
        /// Initialize replaces it.
        /// </summary>
        private DeviceInfo _deviceInfo = new DeviceInfo();
        /// <summary>
        /// Null means not connected; IsConnected tests it, and most public methods throw
        /// InvalidOperationException while it is null.
        /// </summary>
        private IModbusMaster? _master;
        private ModbusFactory _modbusFactory = new ModbusFactory();

        /// <summary>
        /// 创建UVA辐照度计客户端
        /// </summary>
        public UvMeterClient() { }

        /// <summary>
        /// 使用指定地址创建UVA辐照度计客户端
        /// </summary>
        public UvMeterClient(byte slave)
        {
            _slave = slave;
        }

        /// <summary>
        /// 判断是否为支持的串口设备
        /// </summary>
        public static bool IsValidSerialPort(ushort pid, ushort vid)
        {
            // pid comes first and vid second, and both must match the same model.
            return (pid == CL800_PID && vid == CL800_VID) || (pid == CL350_PID && vid == CL350_VID);
        }

        private static SerialPortAdapter CreateAdapter(string portName)
        {
            // Fixed line settings: 115200 baud, 8 data bits, no parity, two stop bits, RTS
            // handshaking and a 5 s read timeout. The port is opened before the adapter wraps it,
            // so a missing or busy port throws here.
            var serial = new SerialPort(portName, 115200, Parity.None, 8, StopBits.Two);
            serial.Handshake = Handshake.RequestToSend;
            serial.ReadTimeout = 5000;
            serial.Open();
            return new SerialPortAdapter(serial);
        }

        /// <summary>
        /// 根据指定COM口号连接辐照度计
        /// </summary>
        /// <param name="portName">COM串口</param>
        public void Open(string portName)
        {
            Initialize(CreateAdapter(portName));
        }

        /// <summary>
        /// 根据指定COM口号连接辐照度计
        /// </summary>
        /// <param name="portName">COM串口</param>
        public async Task OpenAsync(string portName)
        {
            await InitializeAsync(CreateAdapter(portName));
        }

        /// <summary>
        /// 根据指定数据流创建客户端
        /// </summary>
        public void Initialize(IStreamResource stream)
        {
            _master = _modbusFactory.CreateRtuMaster(stream);
            if (_master == null)
                throw new InvalidOperationException(Resources.FailedCreateMaster);

            _stream = stream;
            // Makes up to two attempts to read the device information, and only TimeoutException
            // is retried, after the first timeout is traced.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    _deviceInfo = GetDeviceInfo();
                    break;
                }
                catch (TimeoutException ex)
                {
                    Trace.TraceError($"Get device information timeout: {ex.Message}");
                    // On the second timeout the master and stream are disposed and cleared before
                    // rethrowing, which leaves the client disconnected.
                    if (i == 1)
                    {
                        _master.Dispose();
                        _master = null;
                        _stream.Dispose();
                        _stream = null;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 根据指定数据流创建客户端
        /// </summary>
        public async Task InitializeAsync(IStreamResource stream)
        {
            _master = _modbusFactory.CreateRtuMaster(stream);
            if (_master == null)
                throw new InvalidOperationException(Resources.FailedCreateMaster);
            _stream = stream;
            // Same two-attempt logic as Initialize, but awaiting the read.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    _deviceInfo = await GetDeviceInfoAsync();
                    break;
                }
                catch (TimeoutException ex)
                {
                    Trace.TraceError($"Get device information timeout: {ex.Message}");
                    if (i == 1)
                    {
                        _master.Dispose();
                        _master = null;
                        _stream.Dispose();
                        _stream = null;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            _master?.Dispose();
            _master = null;
            _stream?.Dispose();
            _stream = null;
        }

        /// <summary>
        /// 断开连接并保留数据流
        /// </summary>
        public IStreamResource DetachStream()
        {
            // Disposes only the master and hands the stream back, so the caller now owns it and
            // can pass it to Initialize again.
            _master?.Dispose();
            _master = null;
            var stream = _stream;
            _stream = null;
            return stream;
        }

        /// <summary>
        /// 中断等待
        /// </summary>
        public void CancelWaiting()
        {
            // Interlocked makes the change visible to a WaitReady loop on another thread. It only
            // affects a wait already in progress, because WaitReady resets the flag on entry.
            System.Threading.Interlocked.Exchange(ref _cancel, 1);
        }

        /// <summary>
        /// 等待测量就绪
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public Task<bool> WaitReadyAsync(int timeout)
        {
            // Runs the blocking poll loop on a separate task, so its exceptions surface when the
            // task is awaited.
            return Task.Factory.StartNew(() => WaitReady(timeout));
        }

        /// <summary>
        /// 等待测量就绪
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool WaitReady(int timeout)
        {
            // Resetting first means an earlier CancelWaiting does not abort this wait.
            System.Threading.Interlocked.Exchange(ref _cancel, 0);
            if (_master == null)
                throw new InvalidOperationException(Resources.NotConnected);

            do
            {
                // The loop sleeps before each poll, so even an immediate ready costs about 50 ms.
                System.Threading.Thread.Sleep(50);
                if (_cancel != 0)
                    throw new OperationCanceledException();

                // Reads two status inputs: while the first is set the loop keeps polling, and once
                // it clears the second is returned as the success flag.
                var inputs = _master.ReadInputs(_slave, REG_DISCRETE_STATUS, 2);
                if (!inputs[0])
                    return inputs[1];
                // Example: timeout 1000 allows 21 polls (remaining 1000, 950, ..., 0) before
                // TimeoutException, about 1050 ms in all.
                timeout -= 50;
            } while (timeout >= 0);
            throw new TimeoutException();
        }

        /// <summary>
        /// 启动测量
        /// </summary>
        /// <param name="integralTime">积分时间 单位: ms</param>
        public void Measure(ushort integralTime = 0)
        {
            // Returns once the start command is written; it does not wait for the measurement to
            // finish.
            if (_master == null)
                throw new InvalidOperationException(Resources.NotConnected);
            // integralTime is byte-swapped like every other value; 0 is the default.
            _master.WriteSingleRegister(_slave, REG_HOLDING_MEAS, ToModbusOrder(integralTime));
        }

        /// <summary>
        /// 启动测量
        /// </summary>
        /// <param name="integralTime">积分时间 单位: ms</param>
        public Task MeasureAsync(ushort integralTime = 0)
        {
            if (_master == null)
                throw new InvalidOperationException(Resources.NotConnected);
            return _master.WriteSingleRegisterAsync(_slave, REG_HOLDING_MEAS, ToModbusOrder(integralTime));
        }

        /// <summary>
        /// 读取最后的测量结果
        /// </summary>
        /// <returns></returns>
        public Record ReadMeasureResult()
        {
            // Decodes the same way as ReadRecord but from the measurement block, and keeps the
            // timestamp the device wrote.
            var regs = BatchReadInputRegisters(REG_INPUT_MEAS_RESULT, (ushort)(Marshal.SizeOf(typeof(Raw.RawRecord)) / 2));
            var rd = BytesToStruct<Raw.RawRecord>(RegistersToBytes(regs));
            rd.IsLuminance = IsLuminanceMeter;
            return new Record(rd) { InstrumentModel = this.DeviceInfo.ModelName, InstrumentSn = this.DeviceInfo.SN };
        }

        /// <summary>
        /// 读取最后的测量结果
        /// </summary>
        /// <returns></returns>
        public async Task<Record> ReadMeasureResultAsync()
        {
            var regs = await BatchReadInputRegistersAsync(REG_INPUT_MEAS_RESULT, (ushort)(Marshal.SizeOf(typeof(Raw.RawRecord)) / 2));
            var rd = BytesToStruct<Raw.RawRecord>(RegistersToBytes(regs));
            rd.IsLuminance = IsLuminanceMeter;
            // The async variant replaces the decoded timestamp with the host's current local time.
            rd.Timestamp = DateTime.Now;
            return new Record(rd) { InstrumentModel = this.DeviceInfo.ModelName, InstrumentSn = this.DeviceInfo.SN };
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Disconnects only while something is still held, so calling Dispose again does
            // nothing.
            if (_master != null || _stream != null)
                Disconnect();
        }
    }
}
