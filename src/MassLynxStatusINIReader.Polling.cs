using Microsoft.Extensions.Primitives;
using System;
using System.Timers;

namespace MassLynxSampleMonitor
{
    public partial class MassLynxStatusINIReader
    {
        // 加载INI文件，并开始监视其更改
        public void LoadIni(Action<SampleQueueItem[], bool> callBack)
        {
            iniLoadCallBack = callBack;

            // Created stopped. OnConfigReloaded starts it on each change of the file.
            lock (_timerLock)
            {
                _pollingTimer = new System.Timers.Timer(UpdatePeriod.TotalMilliseconds);
                _pollingTimer.Elapsed += OnPollingTimerElapsed;
            }

            // Every reload of status.ini, seen by the configuration's file watcher, reaches
            // OnConfigReloaded. Dispose ends the subscription.
            _iniAutoUpdate = ChangeToken.OnChange(_config.GetReloadToken, OnConfigReloaded);

            // The first read, so the window shows the current queue at start.
            LoadIni();
        }

        // 定时补充读取，弥补重载期间被丢弃的更改事件
        private void OnPollingTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            // A repeated read is harmless: UpdateStatus skips a timestamp it has already parsed.
            LoadIni();

            // The timer stops once the watcher has seen no change for a whole period. The next
            // change starts it again.
            lock (_fswFlagLock)
            {
                if (DateTime.Now - _fileSystemWatcherDateTimeFlag < UpdatePeriod)
                    return;
            }
            lock (_timerLock)
            {
                _pollingTimer?.Stop();
            }
        }
    }
}
