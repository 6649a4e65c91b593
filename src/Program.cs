/*
 * Starts the monitor as a single instance, guarded by a named global mutex, then creates the WPF
 * application and the main window. By default it adds a tray icon whose double-click and menu show
 * the window, open settings or exit, and runs the WinForms message loop. With --wpfonly it runs
 * the WPF loop instead and creates no tray. ApplicationExit disposes the window, tray icon and
 * mutex before ending the process, optionally restarting it. LogError appends failures to a daily
 * file beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MassLynxSampleMonitor
{
    static class Program
    {

        /// <summary>
        /// Null before Main creates the window and after ApplicationExit clears it.
        /// </summary>
        public static MainWindow MainWpfWindow => _mainWindow; // 提供对主窗口的访问
        public static NotifyIcon NotifyIcon => _notifyIcon;

        private static MainWindow? _mainWindow;
        private static NotifyIcon? _notifyIcon;
        private static System.Windows.Application? _wpfApplication;
        private static Mutex? _appMutex;
        private const string IconFilePath = "mlspm.ico";
        private const string AppUniqueName = "MassLynxSampleMonitor"; // 单例锁名称
        private const string TrayDisplayText = "MassLynx样品盘监视程序"; // 托盘图标显示文本

        public const string HelpText = 
@"MassLynx样品盘监控程序
作者：示例作者 (https://www.author.example)
打开MassLynx程序，点击左侧“Tools”，选择“Options”，勾选“MassLynx Status”里面的“Update Status”，设置更新周期和文件路径并记住，填写到软件即可。
SPL目录是项目数据目录下的SampleDb文件夹，程序只支持单项目文件，不支持多项目使用。
目前更新周期已弃用，采用了自动检测。";
        // 程序正常关闭
        public static void ApplicationExit(bool wantToRestart = false)
        {
            // Shuts down in order: main window, tray icon, mutex, WPF application, then restart or
            // exit. The mutex is released before Application.Restart so the new process passes the
            // single-instance check; this process ends in both cases.
            try
            {
                // 先关闭主程序
                // 强制关闭Window的方法
                if (_mainWindow != null)
                {
                    // Set before Close so that it is already true while the window closes.
                    _mainWindow.ExitConfirmed = true;
                    _mainWindow.Close();
                    _mainWindow.Dispose();
                    _mainWindow = null;
                }

                // 释放NotifyIcon资源
                _notifyIcon?.Dispose();
                _notifyIcon = null;

                // 释放互斥锁
                ReleaseMutex();
            }
            catch (Exception ex)
            {
                // A failure here is logged, but the WPF shutdown and Environment.Exit below still
                // run, so the process ends either way.
                LogError($"应用退出异常：{ex.Message}", ex);
            }
            // 关闭WPF应用程序
            _wpfApplication?.Shutdown();

            // 如果需要重启
            if (wantToRestart)
            {
                // Application.Restart starts the new process and returns, so this one still ends here.
                System.Windows.Forms.Application.Restart();
                Environment.Exit(0);
            }
            else
            {
                Environment.Exit(0); // 完全退出
            }
        }


        // 释放互斥锁
        private static void ReleaseMutex()
        {
            if (_appMutex != null)
            {
                try
                {
                    // Only the thread that owns a mutex can release it. _appMutex is cleared in
                    // finally, so a second call, such as the one in Main's finally, does nothing.
                    _appMutex.ReleaseMutex();
                    _appMutex.Dispose();
                }
                catch (AbandonedMutexException)
                {
                    // 忽略互斥锁释放异常
                }
                finally
                {
                    _appMutex = null;
                }
            }
        }

        /// <summary>
        /// Both WinForms and WPF require a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // A second launch only shows a warning and returns. It never enters the try below, so
            // it creates no windows and does not release the mutex it does not own.
            if (!CheckSingleInstance())
            {
                MessageBox.Show("程序已在运行中，请查看系统托盘打开主界面！",
                              "单例运行警告",
                              MessageBoxButtons.OK,
                              MessageBoxIcon.Warning);
                return;
            }



            try 
            {
                // 启用可视化样式
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); 


                // 初始化WPF应用及主窗口
                _wpfApplication = new System.Windows.Application();
                _mainWindow = new MainWindow();
                _mainWindow.Show();

                // 正常模式
                if (!args.Contains("--wpfonly"))
                {
                    InitializeSystemTray();
                    // Run() without a form keeps the loop alive with no window attached; the tray
                    // icon is then the way back to a hidden main window.
                    System.Windows.Forms.Application.Run(); // 启动WinForms消息循环
                }
                else
                {
                    _wpfApplication.Run(); // 启动WPF消息循环
                }
            }
            catch (Exception ex)
            {
                LogError($"应用启动异常：{ex.Message}", ex);
                MessageBox.Show($"程序启动失败：{ex.Message}",
                              "启动错误",
                              MessageBoxButtons.OK,
                              MessageBoxIcon.Error);
            }
            finally
            {
                // Runs when either message loop returns or startup fails, releasing the
                // single-instance mutex so a later launch can start.
                ReleaseMutex();
                _notifyIcon?.Dispose();
            }
        }

        // 互斥锁
        private static bool CheckSingleInstance()
        {
            // Creates a machine-wide mutex, since the Global prefix spans sessions, and requests
            // initial ownership. createdNew is false when another process already created it,
            // which marks this launch as a duplicate.
            _appMutex = new Mutex(true, $"Global\\{AppUniqueName}", out bool createdNew);
            return createdNew;
        }

        // 托盘初始化
        private static void InitializeSystemTray()
        {
            // 创建托盘图标
            _notifyIcon = new NotifyIcon
            {
                Text = TrayDisplayText,
                Visible = true,
                Icon = LoadIconSafely(IconFilePath)
            };

            // 绑定双击事件
            _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;

            // 创建右键菜单
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            _notifyIcon.ContextMenuStrip = contextMenu;

            // 显示主窗口菜单项
            ToolStripMenuItem showMenuItem = new ToolStripMenuItem("显示程序 (&O)");


            // 打开设置菜单项
            ToolStripMenuItem openSettingsMenuItem = new ToolStripMenuItem("设置程序 (&S)");


            // 退出程序菜单项
            ToolStripMenuItem exitMenuItem = new ToolStripMenuItem("退出程序 (&E)");


            // 绑定菜单项事件
            showMenuItem.Click += ShowMainWindow_Click;
            openSettingsMenuItem.Click += OpenSettings_Click;
            exitMenuItem.Click += ExitApplication_Click;

            // 添加菜单项
            contextMenu.Items.AddRange(new ToolStripItem[]
            {
                showMenuItem, openSettingsMenuItem, exitMenuItem
            });
        }

        // 双击托盘图标显示主窗口
        private static void NotifyIcon_DoubleClick(object? sender, EventArgs e)
        {
            ShowMainWindow();
        }

        // 单击显示主窗口
        private static void ShowMainWindow_Click(object? sender, EventArgs e)
        {
            ShowMainWindow();
        }

        // 打开设置窗口
        private static void OpenSettings_Click(object? sender, EventArgs e)
        {
            try
            {
                var settingsWindow = new SettingsWindow();

                // ShowDialog returns a nullable bool, so only an explicit true, not false or null,
                // leads to the restart prompt.
                if (settingsWindow.ShowDialog() == true)
                {
                    if (MessageBox.Show("配置已更改，重启后生效，是否立即重启？", "重启确认",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        ApplicationExit(true); // 应用新配置需要重启
                    }
                }
                
            }
            catch (Exception ex)
            {
                LogError($"打开设置窗口异常：{ex.Message}", ex);
            }
        }

        // 退出程序
        private static void ExitApplication_Click(object? sender, EventArgs e)
        {
            var result = MessageBox.Show("确定退出MassLynx样品盘监控程序吗？", "退出确认",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question);

            // Cancelling leaves the application running unchanged.
            if (result == DialogResult.OK)
            {
                ApplicationExit();
            }
        }

        private static void ShowMainWindow()
        {
            // 显示主窗口/重新启动主窗口
            System.Diagnostics.Debug.WriteLine("从托盘到打开主窗口");
            // The null-conditional calls make this do nothing once ApplicationExit has cleared the
            // window.
            _mainWindow?.Show();
            _mainWindow?.Activate();
        }

        // 安全加载图标
        private static System.Drawing.Icon? LoadIconSafely(string path)
        {
            try
            {
                // A relative path resolves against the current working directory. A missing or
                // invalid file falls back to the standard application icon instead of breaking
                // tray setup.
                return new System.Drawing.Icon(path);
            }
            catch
            {
                return System.Drawing.SystemIcons.Application; // 返回默认图标
            }
        }
        /// <summary>
        /// Appends one entry per call to a file named ErrorLog_ plus the date as yyyyMMdd in the
        /// application base directory. Each entry is the time in brackets with the message, then
        /// the exception text, then a blank line. Any write failure is swallowed, so logging never
        /// throws into the caller.
        /// </summary>
        public static void LogError( string message, Exception? ex = null)
        {
            try
            {
                string logFilePath = $@"{AppDomain.CurrentDomain.BaseDirectory}ErrorLog_{DateTime.Now:yyyyMMdd}.txt";
                string logEntry = $"[{DateTime.Now:HH:mm:ss}] {message}\r\n{ex?.ToString() ?? ""}\r\n\r\n";
                System.IO.File.AppendAllText(logFilePath, logEntry);
            }
            catch { /* 日志写入失败处理 */ }
        }
    }
}
