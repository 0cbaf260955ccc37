// Stand-in for NModbus (not served by the package registry here): a Modbus RTU master, function codes 2, 3, 4, 6 and 16.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NModbus.IO;
using NModbus.Utility;

namespace NModbus
{
    /// <summary>
    /// Sends one RTU request at a time and reads its whole reply.
    /// </summary>
    internal class ModbusRtuMaster : IModbusMaster
    {
        private readonly IStreamResource _stream;

        public ModbusRtuMaster(IStreamResource stream)
        {
            _stream = stream;
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var data = Request(slaveAddress, 2, Words(startAddress, numberOfPoints));
            // data[0] is the byte count; the bits follow, lowest first.
            return Enumerable.Range(0, numberOfPoints).Select(i => (data[1 + i / 8] >> (i % 8) & 1) != 0).ToArray();
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(slaveAddress, 4, startAddress, numberOfPoints);
        }

        public Task<ushort[]> ReadInputRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return Task.Run(() => ReadInputRegisters(slaveAddress, startAddress, numberOfPoints));
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(slaveAddress, 3, startAddress, numberOfPoints);
        }

        public Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return Task.Run(() => ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints));
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Request(slaveAddress, 6, Words(registerAddress, value));
        }

        public Task WriteSingleRegisterAsync(byte slaveAddress, ushort registerAddress, ushort value)
        {
            return Task.Run(() => WriteSingleRegister(slaveAddress, registerAddress, value));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            // The register count is not checked here, unlike NModbus, which rejects too many
            // registers with an ArgumentException before sending.
            var head = Words(startAddress, (ushort)data.Length);
            var body = head.Append((byte)(data.Length * 2)).Concat(Words(data)).ToArray();
            Request(slaveAddress, 16, body);
        }

        public Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            return Task.Run(() => WriteMultipleRegisters(slaveAddress, startAddress, data));
        }

        /// <summary>
        /// The stream belongs to whoever handed it in, so it stays open.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The point count is not checked, unlike NModbus, which throws an ArgumentException when
        /// more registers or inputs are asked for than one request allows.
        /// </summary>
        private ushort[] ReadRegisters(byte slaveAddress, byte function, ushort startAddress, ushort numberOfPoints)
        {
            var data = Request(slaveAddress, function, Words(startAddress, numberOfPoints));
            return Enumerable.Range(0, numberOfPoints).Select(i => (ushort)(data[1 + i * 2] << 8 | data[2 + i * 2])).ToArray();
        }

        private static byte[] Words(params ushort[] values)
        {
            return values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();
        }

        /// <summary>
        /// Sends slave, function, data and CRC; returns the data of the reply, between its function code and its CRC.
        /// </summary>
        private byte[] Request(byte slaveAddress, byte function, byte[] data)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = slaveAddress;
            frame[1] = function;
            data.CopyTo(frame, 2);
            ModbusUtility.CalculateCrc(frame.AsSpan(0, frame.Length - 2)).CopyTo(frame, frame.Length - 2);
            // Each request is sent once: a timeout, bad CRC or mismatched reply throws at once,
            // unlike NModbus, whose transport by default retries a failed request.
            _stream.DiscardInBuffer();
            _stream.Write(frame, 0, frame.Length);

            // Address, function and the first data byte tell how long the rest is.
            var reply = new byte[3];
            ReadFully(reply, 0, 3);
            bool isException = (reply[1] & 0x80) != 0;
            int rest = isException ? 2 : function == 6 || function == 16 ? 5 : reply[2] + 2;
            Array.Resize(ref reply, 3 + rest);
            ReadFully(reply, 3, rest);

            if (!ModbusUtility.CalculateCrc(reply.AsSpan(0, reply.Length - 2)).AsSpan().SequenceEqual(reply.AsSpan(reply.Length - 2)))
            {
                throw new IOException("Modbus reply has a bad CRC");
            }
            if (reply[0] != slaveAddress || (reply[1] & 0x7F) != function)
            {
                throw new IOException(string.Format("Modbus reply from slave {0} function {1} answers no request of ours", reply[0], reply[1]));
            }
            if (isException)
            {
                throw new SlaveException(function, reply[2]);
            }
            return reply.Skip(2).Take(reply.Length - 4).ToArray();
        }

        private void ReadFully(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = _stream.Read(buffer, offset, count);
                if (n == 0)
                {
                    throw new TimeoutException("No Modbus reply within the read timeout");
                }
                offset += n;
                count -= n;
            }
        }
    }
}
