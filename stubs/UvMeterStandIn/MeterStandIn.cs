// Stand-in for the UV meter (a device): answers Modbus RTU as slave 1 on a serial port, with the register map and
// Raw struct layouts that UvMeterClient reads. Blocks travel as their memory image, two bytes to a register.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NModbus.Utility;
using SolroVan.UvMeter.Raw;

namespace UvMeterStandIn
{
    public sealed class MeterStandIn : IDisposable
    {
        private const byte SlaveAddress = 1;
        private const ushort DefaultIntegralTime = 100;
        private const float SensorTemperature = 25.0f;
        private const ushort All = 0xFFFF;

        private readonly SerialPort _port;
        private readonly float _uva, _uvb, _uvc;
        private readonly ushort[] _deviceInfo;
        private readonly ushort[] _holding = new ushort[10];
        private readonly List<RawRecord> _records = new List<RawRecord>();
        private RawRecord _measurement, _selected;
        private ushort _lastId;
        private bool _measuring, _succeeded = true;
        private ushort _integralTime;
        private DateTime _busyUntil;

        public MeterStandIn(string portName, float uva, float uvb, float uvc, byte family)
        {
            _uva = uva;
            _uvb = uvb;
            _uvc = uvc;
            _deviceInfo = Image(DeviceInfo(family));
            Image(1.0f).CopyTo(_holding, 8);
            _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.Two);
            _port.Open();
        }

        /// <summary>
        /// Answers requests until the port is closed.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                try
                {
                    _port.ReadTimeout = SerialPort.InfiniteTimeout;
                    var frame = Read(2);
                    _port.ReadTimeout = 200;
                    // Functions 2, 3, 4 and 6 carry four data bytes; 16 adds a byte count and the values.
                    if (frame[1] == 16)
                    {
                        frame = frame.Concat(Read(5)).ToArray();
                        frame = frame.Concat(Read(frame[6] + 2)).ToArray();
                    }
                    else if (new byte[] { 2, 3, 4, 6 }.Contains(frame[1]))
                    {
                        frame = frame.Concat(Read(6)).ToArray();
                    }
                    else
                    {
                        _port.DiscardInBuffer();
                        continue;
                    }
                    if (frame[0] != SlaveAddress || !ModbusUtility.CalculateCrc(frame.AsSpan(0, frame.Length - 2)).SequenceEqual(frame.Skip(frame.Length - 2)))
                    {
                        continue;
                    }
                    var reply = Answer(frame[1], frame.Skip(2).Take(frame.Length - 4).ToArray());
                    reply = reply.Concat(ModbusUtility.CalculateCrc(reply)).ToArray();
                    _port.Write(reply, 0, reply.Length);
                }
                catch (TimeoutException)
                {
                    // A frame cut short: its bytes are dropped and the next frame starts afresh.
                }
                catch (Exception)
                {
                    // The port was closed or went away.
                    return;
                }
            }
        }

        public void Dispose()
        {
            _port.Dispose();
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int n = 0; n < count;)
            {
                n += _port.Read(buffer, n, count - n);
            }
            return buffer;
        }

        /// <summary>
        /// The reply to one request, from the slave address up to the CRC; an address outside the map gets exception 2.
        /// </summary>
        private byte[] Answer(byte function, byte[] data)
        {
            ushort start = (ushort)(data[0] << 8 | data[1]);
            ushort count = (ushort)(data[2] << 8 | data[3]);
            Update();
            byte[] body;
            try
            {
                switch (function)
                {
                    case 2:
                        if (start + count > 2)
                            throw new ArgumentOutOfRangeException(nameof(start));
                        int bits = ((_measuring ? 1 : 0) | (_succeeded ? 2 : 0)) >> start & ((1 << count) - 1);
                        body = new byte[] { 1, (byte)bits };
                        break;
                    case 3:
                        if (start < 3 || start + count > _holding.Length)
                            throw new ArgumentOutOfRangeException(nameof(start));
                        body = Pack(_holding.Skip(start).Take(count));
                        break;
                    case 4:
                        body = Pack(InputRegisters(start, count));
                        break;
                    case 6:
                        WriteHolding(start, new[] { count });
                        body = data;
                        break;
                    default:
                        WriteHolding(start, Registers(data.Skip(5).Take(count * 2).ToArray()));
                        body = data.Take(4).ToArray();
                        break;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                return new byte[] { SlaveAddress, (byte)(function | 0x80), 2 };
            }
            return new[] { SlaveAddress, function }.Concat(body).ToArray();
        }

        private static byte[] Pack(IEnumerable<ushort> regs)
        {
            var bytes = Bytes(regs);
            return new[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        private IEnumerable<ushort> InputRegisters(ushort start, ushort count)
        {
            var blocks = new[] { (0, _deviceInfo), (0x200, Image((ushort)_records.Count)), (0x1000, Image(_measurement)), (0x2000, Image(_selected)) };
            foreach (var (address, image) in blocks)
            {
                if (start >= address && start + count <= address + image.Length)
                    return image.Skip(start - address).Take(count);
            }
            throw new ArgumentOutOfRangeException(nameof(start));
        }

        private void WriteHolding(ushort start, ushort[] values)
        {
            if (start >= 3 && start + values.Length <= _holding.Length)
            {
                values.CopyTo(_holding, start);
                return;
            }
            ushort value = FromImage<ushort>(values.Take(1));
            switch ((start, values.Length))
            {
                case (0x100, 1):
                    _integralTime = value == 0 ? DefaultIntegralTime : value;
                    _busyUntil = DateTime.UtcNow.AddMilliseconds(_integralTime);
                    _measuring = true;
                    break;
                case (0x200, 1):
                    Select(_records.Count - 1 - value);
                    break;
                case (0x201, 1):
                    Select(_records.FindIndex(r => r.Id == value));
                    break;
                case (0x203, 1):
                    Delete(r => value == All || r.Id == value, value == All);
                    break;
                case (0x204, 2):
                    ushort count = FromImage<ushort>(values.Skip(1));
                    Delete(r => r.Id >= value && (count == All || r.Id < value + count), count == All);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(start));
            }
        }

        private void Select(int position)
        {
            _succeeded = position >= 0 && position < _records.Count;
            if (_succeeded)
                _selected = _records[position];
        }

        private void Delete(Predicate<RawRecord> match, bool all)
        {
            _succeeded = _records.RemoveAll(match) > 0 || all;
        }

        /// <summary>
        /// Ends a measurement whose integral time has passed: its result becomes the last measurement and a new record.
        /// </summary>
        private void Update()
        {
            if (!_measuring || DateTime.UtcNow < _busyUntil)
                return;
            var record = new RawRecord
            {
                Id = ++_lastId,
                Timestamp = DateTimeOffset.Now,
                temperature = SensorTemperature * FromImage<float>(_holding.Skip(8)) + FromImage<float>(_holding.Skip(6)),
                uva = _uva,
                uvb = _uvb,
                uvc = _uvc,
                integral_time = _integralTime,
                gain = 1,
                uva_adc = Counts(_uva),
                uvb_adc = Counts(_uvb),
                uvc_adc = Counts(_uvc),
                temperature_adc = (ushort)(SensorTemperature * 100),
                tickcount = (uint)Environment.TickCount,
            };
            _measurement = record;
            _records.Add(record);
            _measuring = false;
            _succeeded = true;
        }

        /// <summary>
        /// Raw counts in proportion to irradiance and integral time; the cast saturates, and NaN gives 0.
        /// </summary>
        private ushort Counts(float irradiance)
        {
            return (ushort)(irradiance * _integralTime / 100.0);
        }

        private static unsafe RawDeviceInfo DeviceInfo(byte family)
        {
            var info = new RawDeviceInfo { family = family, model = 1 };
            Put(info.model_name, 20, "StandIn UV-3");
            Put(info.sn, 10, "SI00000001");
            Put(info.software_version, 20, "1.0.0");
            Put(info.hardware_version, 20, "1.0");
            Put(info.probe_number, 10, "PR-01");
            return info;
        }

        private static unsafe void Put(byte* field, int size, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            for (int i = 0; i < Math.Min(size, bytes.Length); i++)
                field[i] = bytes[i];
        }

        private static ushort[] Image<T>(T value) where T : unmanaged
        {
            return Registers(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1)).ToArray());
        }

        private static T FromImage<T>(IEnumerable<ushort> regs) where T : unmanaged
        {
            return MemoryMarshal.Read<T>(Bytes(regs));
        }

        /// <summary>
        /// Two bytes to a register, the first one high.
        /// </summary>
        private static ushort[] Registers(byte[] bytes)
        {
            return Enumerable.Range(0, bytes.Length / 2).Select(i => (ushort)(bytes[i * 2] << 8 | bytes[i * 2 + 1])).ToArray();
        }

        private static byte[] Bytes(IEnumerable<ushort> regs)
        {
            return regs.SelectMany(r => new[] { (byte)(r >> 8), (byte)r }).ToArray();
        }
    }
}
