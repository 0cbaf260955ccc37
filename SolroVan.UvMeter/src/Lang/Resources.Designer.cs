#nullable enable
using System.Globalization;
using System.Resources;

namespace SolroVan.UvMeter.Lang
{
    /// <summary>
    /// 强类型资源类，用于查找本地化字符串
    /// </summary>
    internal class Resources
    {
        private static ResourceManager? _resourceManager;

        /// <summary>
        /// 此类使用的资源管理器
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                    _resourceManager = new ResourceManager("SolroVan.UvMeter.Lang.Resources", typeof(Resources).Assembly);
                return _resourceManager;
            }
        }

        /// <summary>
        /// 查找资源时使用的区域性
        /// </summary>
        internal static CultureInfo? Culture { get; set; }

        /// <summary>
        /// 仪器执行命令失败
        /// </summary>
        internal static string ExecutionFailed => ResourceManager.GetString(nameof(ExecutionFailed), Culture)!;

        /// <summary>
        /// 创建 Modbus 主站失败
        /// </summary>
        internal static string FailedCreateMaster => ResourceManager.GetString(nameof(FailedCreateMaster), Culture)!;

        /// <summary>
        /// 仪器未连接
        /// </summary>
        internal static string NotConnected => ResourceManager.GetString(nameof(NotConnected), Culture)!;
    }
}
