// Stand-in for NModbus (not served by the package registry here): the byte stream a Modbus master talks over.
using System;

namespace NModbus.IO
{
    /// <summary>
    /// A byte stream that a Modbus master writes requests to and reads replies from.
    /// </summary>
    public interface IStreamResource : IDisposable
    {
        /// <summary>
        /// The value of ReadTimeout and WriteTimeout that means no timeout.
        /// </summary>
        int InfiniteTimeout { get; }

        /// <summary>
        /// Milliseconds a read waits for data.
        /// </summary>
        int ReadTimeout { get; set; }

        /// <summary>
        /// Milliseconds a write may take.
        /// </summary>
        int WriteTimeout { get; set; }

        /// <summary>
        /// Drops the bytes received and not read yet.
        /// </summary>
        void DiscardInBuffer();

        /// <summary>
        /// Reads up to count bytes; returns how many were read, 0 when none came in time.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);

        /// <summary>
        /// Writes count bytes from buffer, starting at offset.
        /// </summary>
        void Write(byte[] buffer, int offset, int count);
    }
}
