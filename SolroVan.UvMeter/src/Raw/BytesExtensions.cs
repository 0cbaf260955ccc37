/*
 * Helpers that turn raw byte buffers into typed numeric arrays and fixed-size byte buffers into
 * strings. The Raw structs call BytePtrToString to read their name and version fields.
 */
using System;
using System.Text;

namespace SolroVan.UvMeter.Raw
{
    public static class BytesExtensions
    {
        /// <summary>
        /// Reads arr_length consecutive values starting at offset, stepping by the element size, so
        /// offset 4 with length 3 reads bytes 4 to 9. Byte order follows the machine, as it does in
        /// BitConverter, which throws if the last value runs past the end of bytes. The other array
        /// readers follow this pattern with wider strides.
        /// </summary>
        public static short[] ToInt16Array(this byte[] bytes, int offset, int arr_length)
        {
            var arr = new short[arr_length];
            for (int i = 0; i < arr_length; i++)
            {
                arr[i] = BitConverter.ToInt16(bytes, offset + i * sizeof(short));
            }
            return arr;
        }
        public static ushort[] ToUInt16Array(this byte[] bytes, int offset, int arr_length)
        {
            var arr = new ushort[arr_length];
            for (int i = 0; i < arr_length; i++)
            {
                arr[i] = BitConverter.ToUInt16(bytes, offset + i * sizeof(ushort));
            }
            return arr;
        }
        public static int[] ToIntArray(this byte[] bytes, int offset, int arr_length)
        {
            var arr = new int[arr_length];
            for (int i = 0; i < arr_length; i++)
            {
                arr[i] = BitConverter.ToInt32(bytes, offset + i * sizeof(int));
            }
            return arr;
        }
        public static uint[] ToUIntArray(this byte[] bytes, int offset, int arr_length)
        {
            var arr = new uint[arr_length];
            for (int i = 0; i < arr_length; i++)
            {
                arr[i] = BitConverter.ToUInt32(bytes, offset + i * sizeof(uint));
            }
            return arr;
        }
        public static float[] ToFloatArray(this byte[] bytes, int offset, int arr_length)
        {
            var arr = new float[arr_length];
            for (int i = 0; i < arr_length; i++)
            {
                arr[i] = BitConverter.ToSingle(bytes, offset + i * sizeof(float));
            }
            return arr;
        }
        public static double[] ToDoubleArray(this byte[] bytes, int offset, int arr_length)
        {
            var arr = new double[arr_length];
            for (int i = 0; i < arr_length; i++)
            {
                arr[i] = BitConverter.ToDouble(bytes, offset + i * sizeof(double));
            }
            return arr;
        }
        /// <summary>
        /// Treats the buffer as a NUL-terminated ASCII field of at most size bytes. The scan stops
        /// at the first zero, so 'A','B',0,'C' with size 4 gives "AB", and with no zero all size
        /// bytes are used. Bytes above 127 decode as '?'.
        /// </summary>
        public unsafe static string BytePtrToString(byte* bytes, int size)
        {
            int count = 0;
            for (; count < size; count++)
            {
                if (bytes[count] == 0) break;
            }

            return Encoding.ASCII.GetString(bytes, count);
        }
    }
}
