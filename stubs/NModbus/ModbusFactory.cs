// Stand-in for NModbus (not served by the package registry here): makes Modbus masters.
using NModbus.IO;

namespace NModbus
{
    /// <summary>
    /// Makes Modbus masters.
    /// </summary>
    public class ModbusFactory
    {
        /// <summary>
        /// A Modbus RTU master over the given stream.
        /// </summary>
        public IModbusMaster CreateRtuMaster(IStreamResource streamResource)
        {
            return new ModbusRtuMaster(streamResource);
        }
    }
}
