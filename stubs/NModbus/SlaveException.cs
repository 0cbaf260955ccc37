// Stand-in for NModbus (not served by the package registry here): a Modbus exception reply.
using System;

namespace NModbus
{
    /// <summary>
    /// The slave answered with a Modbus exception reply.
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte function, byte code)
            : base(string.Format("Modbus exception code {0} for function {1}", code, function))
        {
        }
    }
}
