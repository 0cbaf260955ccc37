using System;

namespace SolroVan.UvMeter
{
    /// <summary>
    /// 记录
    /// </summary>
    public class Record
    {
        /// <summary>
        /// 非 NaN/无穷且非负时返回原值；否则返回 0。
        /// </summary>
        private static double NormalizeUv(double value)
        {
            // NaN, infinity and negative readings all become 0, so Energy, the sum of the three
            // bands, never turns NaN or negative from one bad band.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
                return 0.0;
            return value;
        }

        /// <summary>
        /// Builds the public record from the raw struct; the AD block keeps the raw integral time
        /// while IntegralTime is scaled to seconds.
        /// </summary>
        internal Record(Raw.RawRecord rd)
        {
            Id = rd.Id;
            Name = rd.Name;
            RecordType = rd.RecordType;
            IsLuminance = rd.IsLuminance;
            Timestamp = rd.Timestamp;

            TickCounts = rd.tickcount;
            // The raw integral time is in milliseconds; for example 250 becomes 0.25 s.
            IntegralTime = rd.integral_time * 1.0e-3;
            UVA = NormalizeUv(rd.uva);
            UVB = NormalizeUv(rd.uvb);
            UVC = NormalizeUv(rd.uvc);
            // Temperature is taken as read, with no NaN or sign check, unlike the UV bands.
            Temperature = rd.temperature;
            AdData = new AdData()
            {
                Gain = rd.gain,
                IntegralTime = rd.integral_time,
                Temperature = rd.temperature_adc,
                UVA = rd.uva_adc,
                UVB = rd.uvb_adc,
                UVC = rd.uvc_adc,
                TickCount = rd.tickcount
            };
        }

        /// <summary>
        /// 创建记录
        /// </summary>
        public Record() { }

        /// <summary>
        /// AD值
        /// </summary>
        public AdData? AdData { get; set; }

        /// <summary>
        /// 温度 ℃
        /// </summary>
        public double Temperature { get; set; }

        /// <summary>
        /// 仪器型号
        /// </summary>
        public string InstrumentModel { get; set; }

        /// <summary>
        /// 仪器序列号
        /// </summary>
        public string InstrumentSn { get; set; }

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

        /// <summary>
        /// Tick计数器的值
        /// </summary>
        public uint TickCounts { get; set; }

        /// <summary>
        /// 积分时间 s
        /// </summary>
        public double IntegralTime { get; set; }

        /// <summary>
        /// UVA μW/cm2
        /// </summary>
        public double UVA { get; set; }

        /// <summary>
        /// UVB μW/cm2
        /// </summary>
        public double UVB { get; set; }

        /// <summary>
        /// UVC μW/cm2
        /// </summary>
        public double UVC { get; set; }

        /// <summary>
        /// 能量 μW/cm2
        /// </summary>
        public double Energy => UVA + UVB + UVC;
    }
}
