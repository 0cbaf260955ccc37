/*
 * Smaller counterpart of RawRecord that holds only the flags word, id, name and timestamp, with
 * the same bit layout and the same decoding properties.
 */
using SolroVan.Photometer.Data;
using System;
using System.Runtime.InteropServices;

namespace SolroVan.UvMeter.Raw
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
    unsafe struct RawRecordIndex
    {
        public const byte RECORD_TYPE_BITOFFSET_POS = 0;
        public const byte WAVELENGTH_RANGE_BITOFFSET_POS = 8;
        //luminance flag : bit 16
        public const byte LUMINANCE_FLAG_BITOFFSET_POS = 16;

        public const uint RECORD_TYPE_MASK = 0xF;
        public const uint WAVELENGTH_RANGE_MASK = 0xFu << WAVELENGTH_RANGE_BITOFFSET_POS;
        public const uint LUMINANCE_FLAG_MASK = 1u << LUMINANCE_FLAG_BITOFFSET_POS;

        public uint flags;

        public ushort id;

        /// <summary>
        /// Under Pack = 8 the 10-byte name ends at byte 15 and timestamp starts at 16, giving a
        /// 24-byte struct.
        /// </summary>
        public fixed byte _name[10];

        public long timestamp;

        public RecordType RecordType
        {
            get
            {
                return (RecordType)(flags & RECORD_TYPE_MASK);
            }
            set
            {
                // Clears bits 0 to 3 with 0xFFFFFFF0 and ORs in the value without masking it, so
                // only values 0 to 15 stay within the type bits.
                flags = (flags & 0xFFFFFFF0) | (uint)value;
            }
        }

        public bool IsLuminance
        {
            get
            {
                return (flags & LUMINANCE_FLAG_MASK) == LUMINANCE_FLAG_MASK;
            }
            set
            {
                if (value)
                {
                    flags |= LUMINANCE_FLAG_MASK;
                }
                else
                {
                    flags &= ~(LUMINANCE_FLAG_MASK);
                }
            }
        }

        public DateTimeOffset Timestamp
        {
            get
            {
                // Out-of-range seconds make FromUnixTimeSeconds throw, and the catch falls back to
                // the current local time.
                try
                {
                    return DateTimeOffset.FromUnixTimeSeconds(timestamp);
                }
                catch
                {
                    return DateTimeOffset.Now;
                }
            }
            set
            {
                timestamp = value.ToUnixTimeSeconds();
            }
        }

        public string Name
        {
            get
            {
                // The name is read up to its first zero byte, at most 10 bytes.
                fixed (byte* ptr = _name)
                    return BytesExtensions.BytePtrToString(ptr, 10);
            }
        }
    }
}
