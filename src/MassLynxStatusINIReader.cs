/*
 * Reads the MassLynx status INI through Microsoft.Extensions.Configuration and turns its Queue
 * Status section into an array of SampleQueueItem, one per user list, sorted by UserSPL.
 * UpdateStatus parses under _stateLock and reports whether the queue changed. LoadIni runs
 * UpdateStatus and hands the result to the callback. OnConfigReloaded handles file changes: it
 * drops overlapping calls through _isReloading, stamps the watcher time, loads, and makes sure the
 * polling timer is running. QueueInfo and LastUpdateTime read the shared snapshot under the same
 * lock that UpdateStatus writes it under.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace MassLynxSampleMonitor
{
    public partial class MassLynxStatusINIReader : IDisposable
    {
        // 更新周期
        public static TimeSpan UpdatePeriod { get; set; }

        // 线程安全的锁对象
        private readonly object _timerLock = new object();    // 定时器操作锁
        private readonly object _stateLock = new object();    // 状态访问锁
        private readonly object _reloadLock = new object();    // 重载状态锁
        private readonly object _fswFlagLock = new object(); // 文件监视器标志锁


        private Action<SampleQueueItem[], bool> iniLoadCallBack;
        public MassLynxStatusINIReader(string iniFilePath)
        {
            // The path is split so its directory becomes the base path and its name the INI
            // source. optional: false makes Build throw if the file is missing, and reloadOnChange
            // refreshes _config when the file changes, so each UpdateStatus reads current values.
            var fi = new FileInfo(iniFilePath);
            _config = new ConfigurationBuilder()
                .SetBasePath(fi.DirectoryName)
                .AddIniFile(fi.Name, optional: false, reloadOnChange: true)
                .Build();

        }



      // 响应INI文件更改事件，重载配置并加载INI状态
        private void OnConfigReloaded()
        {
            // Only one reload runs at a time: a call arriving while _isReloading is set returns at
            // once instead of waiting. The flag is cleared in finally, so an exception in LoadIni
            // cannot leave it stuck.
            lock (_reloadLock)
            {
                if (_isReloading) return;
                _isReloading = true;
            }

            try
            {
                // 修改全局状态请使用带锁的方法
                lock(_fswFlagLock)
                {
                    _fileSystemWatcherDateTimeFlag = DateTime.Now;
                }


                LoadIni();

                // Re-enables polling after a file-triggered load; the timer is only touched under
                // _timerLock, the lock Dispose takes before stopping it.
                lock(_timerLock)
                {
                    if (!_pollingTimer.Enabled)
                        _pollingTimer.Enabled = true;
                }
            }
            finally
            {
                lock (_reloadLock) _isReloading = false;
            }
        }

        private bool _isReloading = false;


        private readonly IConfiguration _config;
        private SampleQueueItem[] _lastStatus;
        private DateTime? _lastUpdateTime;
        private IDisposable _iniAutoUpdate;
        private DateTime? _fileSystemWatcherDateTimeFlag = null; // FileSystemWatcher专用更改标志
        private System.Timers.Timer _pollingTimer;
        private bool _disposed;

        private static readonly Regex _sampleRegex =
            new Regex(@"Samples (\d+) to (\d+):", RegexOptions.Compiled);

        // 线程安全访问队列中的样品信息
        public SampleQueueItem[] QueueInfo
        {
            get
            {
                lock (_stateLock)
                {
                    // Returns a new array, so callers cannot reorder the stored snapshot, though
                    // the items themselves are shared. Before the first successful parse it
                    // returns an empty array rather than null.
                    return _lastStatus?.ToArray() ?? Array.Empty<SampleQueueItem>();
                }
            }
        }

        // 线程安全访问最后更新时间
        public DateTime? LastUpdateTime
        {
            get
            {
                lock (_stateLock)
                {
                    return _lastUpdateTime;
                }
            }
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        /// <returns>更新后状态和上一更新状态是否一致，false表示一致</returns>
        public bool UpdateStatus()
        {
            // Returns true only when a new, parseable timestamp is found and the parsed queue
            // differs from the previous one, or there was none. Every early exit returns false and
            // leaves the stored status and time as they were; exceptions are logged and also
            // return false.
            lock (_stateLock)
            {
                var previousStatus = _lastStatus;

                try
                {
                    var timeStampSection = _config.GetSection("Time Stamp");
                    if (!timeStampSection.Exists())
                        return false;
                    // 验证时间戳
                    var timeRaw = timeStampSection["Time"]?.Trim();
                    if (string.IsNullOrEmpty(timeRaw))
                        return false;

                    // 尝试解析时间戳
                    string format = "dd-MM-yyyy,HH:mm:ss";
                    // The Time value must match day-month-year,hour:minute:second exactly under
                    // the invariant culture. An equal timestamp means the status has not been
                    // rewritten, so parsing is skipped.
                    if (DateTime.TryParseExact(
                        timeRaw,
                        format,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime newTimeStamp))
                    {
                        if(newTimeStamp == _lastUpdateTime)
                            return false; // 时间戳未变化，无需更新
                    }
                    else
                        return false; // 时间戳解析失败，无需更新
                    
                    var queueSection = _config.GetSection("Queue Status");
                    if (!queueSection.Exists())
                        return false;
                    // 按用户样品编号分组
                    var sampleDict = new Dictionary<string, SampleQueueItem>();
                    bool isNoQueue = false; 
                    // Non-numeric keys are ignored, except that a Total samples value of 0, seen
                    // after a No queue line, ends the scan early.
                    foreach (var child in queueSection.GetChildren())
                    {
                        if (!int.TryParse(child.Key, out _))
                        {
                            if (child.Key == "Total samples" && int.TryParse(child.Value, out int n) && n == 0 && isNoQueue)
                                break;
                            continue; // 只处理数字键
                        }

                        // A queue line is tab-separated: the user list name, then a field starting
                        // "Samples N to M:". Lines with no or a single field are skipped.
                        var fields = child.Value.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if(fields.Length <= 1)
                        {
                            // A bare No queue value arms the flag checked by the Total samples
                            // break above.
                            if (child.Value == "No queue")
                                isNoQueue = true;
                            continue;
                        }
                        // 样品区间匹配
                        var match = _sampleRegex.Match(fields[1]);
                        if (!match.Success)
                            continue;

                        // 提取样品区间
                        string userSample = fields[0].Trim();
                        if (!int.TryParse(match.Groups[1].Value, out int start) ||
                            !int.TryParse(match.Groups[2].Value, out int end))
                            continue;

                        // 创建或更新队列条目
                        if (!sampleDict.TryGetValue(userSample, out var queueItem))
                        {
                            queueItem = new SampleQueueItem(userSample);
                            sampleDict[userSample] = queueItem;
                        }

                        // 添加样品索引范围
                        queueItem.SampleAddRange(start, end);


                    }
                    // The timestamp is stored only after a full parse, so a file read without a
                    // Queue Status section is parsed again on the next call.
                    _lastUpdateTime = newTimeStamp;
                    // 按用户编号排序
                    _lastStatus = sampleDict.Values
                        .OrderBy(s => s.UserSPL)
                        .ToArray();
                    // Both arrays are sorted by UserSPL, so the ordered comparison checks items
                    // pairwise with SampleQueueItem's value equality.
                    return previousStatus == null || !AreStatusesEqual(previousStatus, _lastStatus, true);
                }
                catch (Exception ex)
                {
                    // 专用错误日志
                    Program.LogError($"更新配置文件时异常：{ex.Message}", ex);
                    return false;
                }
            }
        }

        /// 加载INI文件，并调用回调通知UI
        private void LoadIni()
        {
            // 调用更新方法
            var result = UpdateStatus();
            // Passes the stored array itself, which is null until a parse succeeds, together with
            // the changed flag from UpdateStatus.
            iniLoadCallBack?.Invoke(_lastStatus, result);
        }

        // 比较两个状态是否相等，可指定是否忽略顺序
        private static bool AreStatusesEqual(
            ICollection<SampleQueueItem> a,
            ICollection <SampleQueueItem> b,
            bool ordered = true)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;

            if (ordered)
            {
                return a.SequenceEqual(b);
            }
            else
            {
                return a.OrderBy(x => x.UserSPL).SequenceEqual(b.OrderBy(x => x.UserSPL));
            }
        }

        // 释放资源
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            // Managed cleanup runs only from Dispose(); the finalizer path just marks the object
            // disposed. The timer is stopped and its Elapsed handler removed before disposal, all
            // under _timerLock.
            if (disposing)
            {
                _iniAutoUpdate?.Dispose();

                lock (_timerLock)
                {
                    if (_pollingTimer == null) return;

                    // 先停止定时器
                    _pollingTimer.Stop();

                    // 清除事件订阅
                    _pollingTimer.Elapsed -= OnPollingTimerElapsed;

                    // 释放定时器
                    _pollingTimer.Dispose();
                    _pollingTimer = null;
                }
            }

            _disposed = true;
        }
        
        // 析构函数
        ~MassLynxStatusINIReader()
        {
            Dispose(false);
        }
         
    }
}
