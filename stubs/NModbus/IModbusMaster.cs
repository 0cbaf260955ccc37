// Stand-in for NModbus (not served by the package registry here): the Modbus master calls UvMeterClient makes.
using System;
using System.Threading.Tasks;

namespace NModbus
{
    /// <summary>
    /// A Modbus master. Disposing it leaves its stream open.
    /// </summary>
    public interface IModbusMaster : IDisposable
    {
        /// <summary>
        /// Reads discrete inputs (function 2).
        /// </summary>
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// Reads input registers (function 4).
        /// </summary>
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// Reads input registers (function 4).
        /// </summary>
        Task<ushort[]> ReadInputRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// Reads holding registers (function 3).
        /// </summary>
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// Reads holding registers (function 3).
        /// </summary>
        Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// Writes one holding register (function 6).
        /// </summary>
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        /// <summary>
        /// Writes one holding register (function 6).
        /// </summary>
        Task WriteSingleRegisterAsync(byte slaveAddress, ushort registerAddress, ushort value);

        /// <summary>
        /// Writes consecutive holding registers (function 16).
        /// </summary>
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);

        /// <summary>
        /// Writes consecutive holding registers (function 16).
        /// </summary>
        Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data);
    }
}
