/*
 * Holds the monitor's settings with their defaults: the MassLynx status INI path, the SPL
 * directory, panel count and grid size, update interval in seconds, and lock-time hour and count
 * limits.
 */
namespace MassLynxSampleMonitor
{
    public class ConfigSettings
    {
        public string StatusIniPath { get; set; } = "C:/MassLynx/status.ini";
        public string SPLDirectory { get; set; } = string.Empty;
        public int PanelCount { get; set; } = 2;
        public int PanelRows { get; set; } = 6;
        public int PanelColumns { get; set; } = 8;
        public int UpdateInterval { get; set; } = 5; // 默认5秒
        public int MaxLockTime { get; set; } = 24; // 默认24小时
        public int MaxLockCount { get; set; } = 3; // 最大锁定数量
    }
}
