namespace SolroVan.UvMeter
{
    /// <summary>
    /// AD值
    /// </summary>
    public class AdData
    {
        /// <summary>
        /// UVA 的AD值
        /// </summary>
        public int UVA { get; set; }

        /// <summary>
        /// UVB 的AD值
        /// </summary>
        public int UVB { get; set; }

        /// <summary>
        /// UVC 的AD值
        /// </summary>
        public int UVC { get; set; }

        /// <summary>
        /// 温度的AD值
        /// </summary>
        public int Temperature { get; set; }

        /// <summary>
        /// 积分时间
        /// </summary>
        public int IntegralTime { get; set; }

        /// <summary>
        /// 增益
        /// </summary>
        public int Gain { get; set; }

        /// <summary>
        /// Tick计数器的值
        /// </summary>
        public uint TickCount { get; set; }
    }
}
