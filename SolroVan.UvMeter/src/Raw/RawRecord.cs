/*
 * Fixed-layout struct for one measurement record: a packed Flags word, id, name, Unix timestamp,
 * UV readings with their raw ADC counts, and a tick count, with properties that decode the flag
 * bits and the name.
 */
using SolroVan.Photometer.Data;
using System;
using System.Runtime.InteropServices;

namespace SolroVan.UvMeter.Raw
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
    unsafe struct RawRecord
    {
        /// <summary>
        /// Flags layout: bits 0 to 3 hold the record type, bits 8 to 11 a wavelength range that has
        /// a mask but no accessor here, and bit 16 the luminance flag. For example 0x00010001 reads
        /// as type 1 with IsLuminance true.
        /// </summary>
        public const byte RECORD_TYPE_BITOFFSET_POS = 0;
        public const byte WAVELENGTH_RANGE_BITOFFSET_POS = 8;
        //luminance flag : bit 16
        public const byte LUMINANCE_FLAG_BITOFFSET_POS = 16;

        public const uint RECORD_TYPE_MASK = 0xF;
        public const uint WAVELENGTH_RANGE_MASK = 0xFu << WAVELENGTH_RANGE_BITOFFSET_POS;
        public const uint LUMINANCE_FLAG_MASK = 1u << LUMINANCE_FLAG_BITOFFSET_POS;

        public uint Flags;

        public bool IsLuminance
        {
            get
            {
                return (Flags & LUMINANCE_FLAG_MASK) == LUMINANCE_FLAG_MASK;
            }
            set
            {
                if (value)
                {
                    Flags |= LUMINANCE_FLAG_MASK;
                }
                else
                {
                    Flags &= ~(LUMINANCE_FLAG_MASK);
                }
            }
        }


        public ushort Id;

        public fixed byte _name[10];

        /// <summary>
        /// With Pack = 8 this long starts at byte 16, right after the name buffer ends at byte 15.
        /// </summary>
        public long timestamp;

        public float temperature;

        public float uva;

        public float uvb;

        public float uvc;

        public ushort integral_time;

        public ushort gain;

        public ushort uva_adc;

        public ushort uvb_adc;

        public ushort uvc_adc;

        public ushort temperature_adc;

        public UInt32 tickcount;

        public DateTimeOffset Timestamp
        {
            get
            {
                // FromUnixTimeSeconds throws for seconds outside the DateTimeOffset range, and the
                // getter then returns the current local time instead. The setter drops sub-second
                // precision.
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
                fixed (byte* ptr = _name)
                    return BytesExtensions.BytePtrToString(ptr, 10);
            }
        }
        public RecordType RecordType
        {
            get
            {
                return (RecordType)(Flags & RECORD_TYPE_MASK);
            }
            set
            {
                // Only bits 0 to 3 change, so a value of 18 stores 2 and leaves the luminance and
                // wavelength bits intact.
                Flags = (Flags & ~RECORD_TYPE_MASK) | ((uint)value & RECORD_TYPE_MASK);
            }
        }
    }
}
