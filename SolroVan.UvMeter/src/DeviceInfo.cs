namespace SolroVan.UvMeter
{
    /// <summary>
    /// 仪器信息
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo() { }
        /// <summary>
        /// Copies the raw device-info struct field by field into the public settable form; no field
        /// is converted or trimmed here.
        /// </summary>
        internal DeviceInfo(Raw.RawDeviceInfo info)
        {
            ModelName = info.ModelName;
            SN = info.Sn;
            SoftwareVersion = info.SoftwareVersion;
            HardwareVersion = info.HardwareVersion;
            ProbeNumber = info.ProbeNumber;
            // ModelCode and ProductFamily keep the raw bytes as read; IsLuminanceMeter and
            // IsLuxMeter on the client test ProductFamily against the ProductFamily codes.
            ModelCode = info.model;
            ProductFamily = info.family;
        }
        /// <summary>
        /// 型号
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        public string SN { get; set; }

        /// <summary>
        /// 固件版本
        /// </summary>
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// 硬件版本
        /// </summary>
        public string HardwareVersion { get; set; }

        /// <summary>
        /// 探头编号
        /// </summary>
        public string ProbeNumber { get; set; }

        /// <summary>
        /// 机型代号
        /// </summary>
        public byte ModelCode { get; set; }

        /// <summary>
        /// 产品系列
        /// </summary>
        public byte ProductFamily { get; set; }
    }
}
