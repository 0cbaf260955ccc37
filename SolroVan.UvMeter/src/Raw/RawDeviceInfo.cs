/*
 * Fixed-layout struct of device identity and wavelength settings, whose NUL-padded ASCII text
 * buffers are exposed as strings through BytesExtensions.BytePtrToString.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolroVan.UvMeter.Raw
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    unsafe internal struct RawDeviceInfo
    {
        public fixed byte model_name[20];

        public fixed byte sn[10];

        public fixed byte software_version[20];

        public fixed byte hardware_version[20];


        public byte family;

        public byte model;

        public fixed byte probe_number[10];

        /// <summary>
        /// With default sequential packing the text and byte fields fill bytes 0 to 81, so these
        /// three shorts sit at 82, 84 and 86 and color_space_mask at 88, making 92 bytes in all.
        /// </summary>
        public short wave_start;

        public short wave_interval;

        public short wave_count;

        public uint color_space_mask;

        public string ModelName
        {
            get
            {
                // Each getter pins its buffer and passes the buffer's declared length, so a
                // resized field needs the length changed here too.
                fixed (byte* ptr = model_name)
                    return BytesExtensions.BytePtrToString(ptr, 20);
            }
        }
        public string Sn
        {
            get
            {
                fixed (byte* ptr = sn)
                    return BytesExtensions.BytePtrToString(ptr, 10);
            }
        }
        public string SoftwareVersion
        {
            get
            {
                fixed (byte* ptr = software_version)
                    return BytesExtensions.BytePtrToString(ptr, 20);
            }
        }
        public string HardwareVersion
        {
            get
            {
                fixed (byte* ptr = hardware_version)
                    return BytesExtensions.BytePtrToString(ptr, 20);
            }
        }

        public string ProbeNumber
        {
            get
            {
                fixed (byte* ptr = probe_number)
                    return BytesExtensions.BytePtrToString(ptr, 10);
            }
        }
    }
}
