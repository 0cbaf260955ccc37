/*
 * Holds the header of a stored record (id, name, type, luminance flag and time) without the
 * measured values, so records can be listed with a shorter read.
 */
using System;

namespace SolroVan.UvMeter
{
    public class RecordIndex
    {
        internal RecordIndex(Raw.RawRecordIndex rd)
        {
            // The client sets IsLuminance on the raw struct from the cached device family before
            // this constructor runs, and every field is copied unchanged.
            Id = rd.id;
            Name = rd.Name;
            RecordType = rd.RecordType;
            IsLuminance = rd.IsLuminance;
            Timestamp = rd.Timestamp;
        }

        public RecordIndex() { }

        /// <summary>
        /// 记录类型
        /// </summary>
        public RecordType RecordType { get; set; }

        /// <summary>
        /// 是否为照度
        /// </summary>
        public bool IsLuminance { get; set; }

        /// <summary>
        /// 记录ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 名称 最大长度14+1，以0字符结尾。
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 时间
        /// </summary>                 
        public DateTimeOffset Timestamp { get; set; }
    }
}
