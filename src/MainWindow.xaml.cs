/*
 * Main window that shows the sample trays as a grid of cells, marks the cells that queued sample
 * lists use, and lets the user lock or unlock cells. The constructor reads settings.json, looping
 * through the settings dialog until the file parses. It copies the settings into static fields of
 * other classes, creates one SampleCell per panel, row and column, and wires each cell's button
 * events. On load, the grid is built, drag-selection handlers are attached and the status INI
 * reader is started with IniChangeCallback, which maps each queued SPL's samples to cells and
 * rebuilds the queue and lock lists on the dispatcher. Button clicks, list entries and drag
 * rectangles all go through HandleSelection, which either offers to unlock the cells, opens the
 * lock dialog or only shows cell information.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Window = System.Windows.Window;

namespace MassLynxSampleMonitor;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Opacity of a sample button at rest; hovering a list entry or dragging a rectangle over a
    /// button raises it to 1, and the handlers set it back to this value afterwards.
    /// </summary>
    public const double DefaultOpacity = 0.3;
    /// <summary>
    /// Indexed [panel, row, column] from zero, while each SampleCell is built with one-based
    /// numbers, so cell (2,3,5) sits at [1,2,4].
    /// </summary>
    private readonly SampleCell[,,] _samplePanels;
    /// <summary>
    /// Upper limit on how many cells one lock request may cover, taken from settings in
    /// ApplySettings and checked in HandleSelection.
    /// </summary>
    private int _maxLockCount;

    /// <summary>
    /// Cache of queue-list entries keyed by SPL name, reused across refreshes so each text block
    /// gets its handlers only once; entries are removed only by ClearTextBlockDictionaries.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _queuedTextBlockDict;
    /// <summary>
    /// Cache of lock-list entries keyed by cell, with the same reuse rule as the queue cache.
    /// </summary>
    private readonly Dictionary<SampleCell, TextBlock> _lockedTextBlockDict;
    private readonly TextBlock _emptyQueueTextBlock;
    private readonly TextBlock _emptyLockTextBlock;

    /// <summary>
    /// Groups of cells by SPL name, rebuilt on every queue refresh; an entry's index plus one is
    /// the number shown on its buttons and at the start of its queue-list line.
    /// </summary>
    private KeyValuePair<string, SampleCell[]>[] _SPLInfo;

    private bool _isDragging;
    private Point _startPoint;
    /// <summary>
    /// Redraws the drag rectangle at most once per tick (16 ms) instead of on every mouse-move
    /// event.
    /// </summary>
    private readonly DispatcherTimer _mouseMoveThrottleTimer;
    /// <summary>
    /// Set by mouse moves during a drag and cleared by the timer tick, so a tick with no movement
    /// since the last redraw does no work.
    /// </summary>
    private bool _needsUpdateSelection;
    /// <summary>
    /// Handlers are kept in fields so Dispose can detach the same delegate instances that
    /// BindSelectionEvents attached.
    /// </summary>
    private MouseButtonEventHandler? _previewMouseDownHandler;
    private MouseEventHandler? _previewMouseMoveHandler;
    private MouseButtonEventHandler? _previewMouseUpHandler;

    private readonly MassLynxStatusINIReader iniReader;

    public MainWindow()
    {
        InitializeComponent();

        // Created before the settings are read, because Dispose stops this timer.
        _mouseMoveThrottleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _mouseMoveThrottleTimer.Tick += OnThrottledMouseMove;

        _queuedTextBlockDict = [];
        _lockedTextBlockDict = [];
        _emptyQueueTextBlock = new TextBlock
        {
            Text = "(暂无占用信息)",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20),
            FontStyle = FontStyles.Italic
        };
        _emptyLockTextBlock = new TextBlock
        {
            Text = "(暂无锁定信息)",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20),
            FontStyle = FontStyles.Italic
        };

        // Defaults that ApplySettings overwrites on the success path; the catch branch ends the
        // program before they are used.
        var panelCount = 2;
        var rowCount = 6;
        var columnCount = 8;

        try
        {
            ConfigSettings settings;
            // 首次启动的时候，配置文件几乎必定缺失，因此不断循环弹出设置窗口，直到用户填入有效的配置为止。
            // 若用户关闭设置窗口，则退出程序。
            while ((settings = ReadConfigFile()) == null) ;

            // ValidateSettings only warns about missing paths, so start-up continues even when the
            // status INI file or the SPL folder does not exist.
            ValidateSettings(settings);
            // The static values on SPLReader, SelectionWindow and the INI reader class are set
            // before the reader is constructed on the next line.
            ApplySettings(settings, ref panelCount, ref rowCount, ref columnCount);

            iniReader = new MassLynxStatusINIReader(settings.StatusIniPath);
        }
        catch (Exception ex)
        {
            // HandleInitializationError ends the process through Program.ApplicationExit, with or
            // without a restart, so the window is never built without iniReader.
            HandleInitializationError(ex);
        }

        // The array size comes from the configured panel, row and column counts, and
        // CreateSamplePanelGrid lays out each panel from it.
        _samplePanels = new SampleCell[panelCount, rowCount, columnCount];
        // Creates and wires every cell before the window loads; CreateSamplePanelsUI later only
        // places the existing buttons into grids.
        InitializeSamplePanels();
    }

    public bool ExitConfirmed { get; set; }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // 未确认退出且存在托盘图标时，取消关闭并隐藏到系统托盘。
        if (!ExitConfirmed && Program.NotifyIcon != null)
        {
            e.Cancel = true;
            // Hiding keeps the window and its INI reader alive, so monitoring continues while the
            // window is hidden in the tray.
            Hide();
            Program.NotifyIcon?.ShowBalloonTip(3000, "MassLynx样品盘监控程序后台运行", "MassLynx样品盘监控程序已最小化到系统托盘，双击图标可重新打开。", System.Windows.Forms.ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Stops the throttle timer, detaches the container's mouse handlers, unhooks and empties the
    /// text-block caches, then disposes every cell and finally the INI reader.
    /// </summary>
    public void Dispose()
    {
        if (_mouseMoveThrottleTimer != null)
            _mouseMoveThrottleTimer.Stop();

        if (_previewMouseDownHandler != null)
            SamplePanelsContainer.PreviewMouseDown -= _previewMouseDownHandler;
        if (_previewMouseMoveHandler != null)
            SamplePanelsContainer.PreviewMouseMove -= _previewMouseMoveHandler;
        if (_previewMouseUpHandler != null)
            SamplePanelsContainer.PreviewMouseUp -= _previewMouseUpHandler;
        
        this.ClearTextBlockDictionaries();
        this.DisposeSampleCells();
        iniReader?.Dispose();
    }

    /// <summary>
    /// Detaches the handlers that GetOrCreateQueuedTextBlock and GetOrCreateLockedTextBlock
    /// attached before the caches are emptied.
    /// </summary>
    private void ClearTextBlockDictionaries()
    {
        foreach (var kvp in _queuedTextBlockDict)
        {
            kvp.Value.MouseEnter -= OnQueuedTextBlockMouseEnter;
            kvp.Value.MouseLeave -= OnQueuedTextBlockMouseLeave;
            kvp.Value.PreviewMouseLeftButtonUp -= OnQueuedTextBlockClick;
        }
        _queuedTextBlockDict.Clear();

        foreach (var kvp in _lockedTextBlockDict)
        {
            kvp.Value.MouseEnter -= OnLockedTextBlockMouseEnter;
            kvp.Value.MouseLeave -= OnLockedTextBlockMouseLeave;
            kvp.Value.PreviewMouseLeftButtonUp -= OnLockedTextBlockClick;
        }
        _lockedTextBlockDict.Clear();
    }

    /// <summary>
    /// Walks all three dimensions using each dimension's bounds and disposes every cell.
    /// </summary>
    private void DisposeSampleCells()
    {
        if (_samplePanels != null)
        {
            var lastDimensionIndex = _samplePanels.GetUpperBound(0);
            var lastRowIndex = _samplePanels.GetUpperBound(1);
            var lastColIndex = _samplePanels.GetUpperBound(2);

            for (var dim = _samplePanels.GetLowerBound(0); dim <= lastDimensionIndex; dim++)
            {
                for (var i = _samplePanels.GetLowerBound(1); i <= lastRowIndex; i++)
                {
                    for (var j = _samplePanels.GetLowerBound(2); j <= lastColIndex; j++)
                    {
                        _samplePanels[dim, i, j].Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Both checks only show a warning; neither stops initialization.
    /// </summary>
    private void ValidateSettings(ConfigSettings settings)
    {
        // 状态文件不存在，则弹出警告消息
        var statusIniExists = File.Exists(settings.StatusIniPath);
        if (!statusIniExists)
            MessageBox.Show("状态INI文件不存在，请检查配置", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);

        // SPL文件夹不存在，则弹出警告消息
        var splDirExists = Directory.Exists(settings.SPLDirectory);
        if (!splDirExists)
            MessageBox.Show("SPL文件夹不存在，请检查配置", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// MaxLockTime is read as hours and UpdateInterval as seconds; the panel dimensions are
    /// returned through ref parameters because the cell array is allocated in the constructor after
    /// the try block.
    /// </summary>
    private void ApplySettings(ConfigSettings settings, ref int panelCount, ref int rowCount, ref int columnCount)
    {
        SPLReader.SPLDirPath = settings.SPLDirectory;

        panelCount = settings.PanelCount;
        rowCount = settings.PanelRows;
        columnCount = settings.PanelColumns;

        SelectionWindow.MaxLockTime = TimeSpan.FromHours(settings.MaxLockTime);
        _maxLockCount = settings.MaxLockCount;

        MassLynxStatusINIReader.UpdatePeriod = TimeSpan.FromSeconds(settings.UpdateInterval);
    }

    /// <summary>
    /// Always shows the settings dialog, and every path ends in Program.ApplicationExit: confirming
    /// the dialog and then OK on the prompt restarts, and any other choice exits.
    /// </summary>
    void HandleInitializationError(Exception ex)
    {
        MessageBox.Show($"初始化失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        SettingsWindow settingsWindow = new();
        // 初始化失败后，不管改没改配置，都要显示配置窗口。
        if (settingsWindow.ShowDialog() == true)
        {
            const string configChanged = "配置已经更改，重新打开软件才能生效，是否立刻重新启动？";
            if (MessageBox.Show(configChanged, "需要重启程序", MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
                Program.ApplicationExit(wantToRestart: true);
            else
                Program.ApplicationExit(wantToRestart: false);
        }
        else
        {
            Program.ApplicationExit(wantToRestart: false);
        }
    }

    /// <summary>
    /// Each cell receives one-based panel, row and column numbers, and its button events are routed
    /// to the three OnSampleButton handlers.
    /// </summary>
    private void InitializeSamplePanels()
    {
        for (var dim = 0; dim < _samplePanels.GetLength(0); dim++)
        {
            for (var i = 0; i < _samplePanels.GetLength(1); i++)
            {
                for (var j = 0; j < _samplePanels.GetLength(2); j++)
                {
                    var newItem = new SampleCell(dim + 1, i + 1, j + 1);

                    _samplePanels[dim, i, j] = newItem;

                    newItem.RegisterEvents(OnSampleButtonMouseEnter, OnSampleButtonMouseLeave, OnSampleButtonClick);
                }
            }
        }
    }

    /// <summary>
    /// Bolds the queue entry whose SPL matches the hovered cell and the cell's own lock entry. Each
    /// loop stops at its first match, since there is at most one queue entry per SPL and one lock
    /// entry per cell.
    /// </summary>
    private void OnSampleButtonMouseEnter(object? sender, MouseEventArgs e)
    {
        var button = (Button)sender!;
        var cell = (SampleCell)button.Tag;

        // A cell that no SPL has claimed has no queue entry to highlight.
        if (!string.IsNullOrEmpty(cell.LockedSPL))
        {
            foreach (var textBlock in QueueContainer.Children.OfType<TextBlock>())
            {
                if (textBlock.Tag is Tuple<string, SampleCell[]> tagInfo && tagInfo.Item1 == cell.LockedSPL)
                {
                    textBlock.FontWeight = FontWeights.Bold;
                    break;
                }
            }
        }

        foreach (var textBlock in LockInfoContainer.Children.OfType<TextBlock>())
        {
            if (textBlock.Tag is SampleCell tagCell && ReferenceEquals(tagCell, cell))
            {
                textBlock.FontWeight = FontWeights.Bold;
                break;
            }
        }
    }

    /// <summary>
    /// Reverses OnSampleButtonMouseEnter. The queue loop clears every matching entry instead of
    /// stopping at the first one.
    /// </summary>
    private void OnSampleButtonMouseLeave(object? sender, MouseEventArgs e)
    {
        var button = (Button)sender!;
        var tagCell = (SampleCell)button.Tag;

        if (!string.IsNullOrEmpty(tagCell.LockedSPL))
        {
            Dispatcher.Invoke(() =>
            {
                foreach (var textBlock in QueueContainer.Children.OfType<TextBlock>())
                {
                    if (textBlock.Tag is Tuple<string, SampleCell[]> tagInfo && tagInfo.Item1 == tagCell.LockedSPL)
                    {
                        textBlock.FontWeight = FontWeights.Normal;
                    }
                }
            }, DispatcherPriority.DataBind);
        }

        foreach (var textBlock in LockInfoContainer.Children.OfType<TextBlock>())
        {
            if (textBlock.Tag is SampleCell cell && ReferenceEquals(cell, tagCell))
            {
                textBlock.FontWeight = FontWeights.Normal;
                break;
            }
        }
    }

    /// <summary>
    /// A single click is handled as a one-cell selection.
    /// </summary>
    private void OnSampleButtonClick(object? sender, RoutedEventArgs e)
    {
        var button = (Button)sender!;
        var tagCell = (SampleCell)button.Tag;
        HandleSelection([tagCell]);
    }

    /// <summary>
    /// The dialog is owned by this window only once the window is visible and loaded. During
    /// construction it is centred on screen instead.
    /// </summary>
    private ConfigSettings ShowSettingsDialog()
    {
        var settingsWindow = new SettingsWindow();
        if (Visibility == Visibility.Visible && IsLoaded)
            settingsWindow.Owner = this;
        else
            settingsWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Confirming the dialog re-reads the file, which can open this dialog again if the saved
        // file still fails to parse.
        if (settingsWindow.ShowDialog() == true)
            return ReadConfigFile();

        // Cancelling ends the program; the null return makes the constructor's loop try again if
        // the exit does not stop execution here.
        Program.ApplicationExit(wantToRestart: false);
        return null;
    }

    private ConfigSettings ReadConfigFile()
    {
        ConfigSettings settings;
        // The relative path is resolved against the process's current directory.
        if (File.Exists("settings.json"))
        {
            try
            {
                // A file holding the JSON literal null is reported like an unreadable one, and the
                // settings dialog is shown.
                settings = JsonSerializer.Deserialize<ConfigSettings>(File.ReadAllText("settings.json"))
                    ?? throw new JsonException("配置文件内容为空");
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载设置失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // A read or parse error goes through the settings dialog, and the caller receives
                // whatever that dialog's re-read returns.
                settings = ShowSettingsDialog();
            }
        }
        else
        {
            const string configNotFound = "软件尚未配置，是否立刻进行配置？";
            // 配置文件不存在，则询问是否立刻进行配置
            if (MessageBox.Show(configNotFound, "配置文件缺失", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                return ShowSettingsDialog();
            else
                Program.ApplicationExit(false);

            return null;
        }

        return settings;
    }

    /// <summary>
    /// Receives the latest queue status from the INI reader. With shouldUpdateQueue false, only the
    /// last-update label is refreshed.
    /// </summary>
    private void IniChangeCallback(SampleQueueItem[] newStatus, bool shouldUpdateQueue = false)
    {
        if (shouldUpdateQueue)
        {
            // Builds a map from each queued SPL name to the cells its listed samples occupy.
            // UserSPL values must be distinct, because ToDictionary throws on a repeated key.
            var newStatusQueue = newStatus.ToDictionary(
                item => item.UserSPL,
                item =>
                {
                    try
                    {
                        // The SPL file name is the queue item's UserSPL with ".SPL" appended.
                        using var splReader = new SPLReader(item.UserSPL + ".SPL");
                        List<SampleCell> locations = new(item.SampleList.Length);
                        foreach (var sampleLocation in splReader[item.SampleList].Select(k => k.Value))
                        {
                            try
                            {
                                var locationInfo = SampleCell.ParseLocationString(sampleLocation);
                                // ParseLocationString yields one-based panel, row and column
                                // numbers. A location outside the configured grid is skipped, so
                                // [2,3,5] maps to _samplePanels[1,2,4], and a panel number of 3 on
                                // a two-panel grid is dropped.
                                if (locationInfo != null &&
                                    locationInfo[0] >= 1 && locationInfo[0] <= _samplePanels.GetLength(0) &&
                                    locationInfo[1] >= 1 && locationInfo[1] <= _samplePanels.GetLength(1) &&
                                    locationInfo[2] >= 1 && locationInfo[2] <= _samplePanels.GetLength(2))
                                {
                                    locations.Add(_samplePanels[locationInfo[0] - 1, locationInfo[1] - 1, locationInfo[2] - 1]);
                                }
                            }
                            catch { }
                        }
                        return locations.ToArray();
                    }
                    catch
                    {
                        // A failure reading the SPL leaves that SPL in the queue with no cells.
                        return Array.Empty<SampleCell>();
                    }
                });

            // The file reading above runs on the calling thread, and only the UI rebuild is
            // marshalled to the dispatcher. ProcessQueuedSPLInfo runs first because
            // UpdateLockStatus lists cells by the ExpiredTime values it may have cleared.
            Dispatcher.Invoke(() =>
            {
                ProcessQueuedSPLInfo(newStatusQueue);
                UpdateLockStatus();
            }, DispatcherPriority.DataBind);
        }

        Dispatcher.Invoke(() =>
        {
            UpdateLastUpdateTimeDisplay();
        }, DispatcherPriority.DataBind);
    }

    /// <summary>
    /// Recomputes every cell's status in three passes. First, each cell gets a base status from its
    /// lock time. Next, cells in the current queue become Queued under their SPL. Last, cells are
    /// grouped by SPL to rebuild _SPLInfo, the queue list and the button labels.
    /// </summary>
    private void ProcessQueuedSPLInfo(IEnumerable<KeyValuePair<string, SampleCell[]>> queuedSPLInfo)
    {
        // Automatic style updates are switched off while statuses are rewritten in bulk and turned
        // back on at the end; the cells grouped under an SPL are restyled explicitly through
        // UpdateStyleByStatus.
        SampleCell.EnableAutoStateStyleUpdate = false;

        foreach (var sampleCell in _samplePanels)
        {
            // Base status from the lock time: no time means Available, a future time means Locked,
            // and a past time means Available with the lock time removed.
            if (sampleCell.ExpiredTime == null)
            {
                sampleCell.CellStatus = SampleStatus.Available;
            }
            else if (DateTime.Now < sampleCell.ExpiredTime)
            {
                sampleCell.CellStatus = SampleStatus.Locked;
            }
            else
            {
                sampleCell.CellStatus = SampleStatus.Available;
                sampleCell.ExpiredTime = null;
            }
        }

        foreach (var pair in queuedSPLInfo)
        {
            var sampleList = pair.Value;

            foreach (var sampleCell in sampleList)
            {
                sampleCell.CellStatus = SampleStatus.Queued;

                // A lock made while the cell belonged to another SPL is dropped when a different
                // SPL queues that cell; a lock under the same SPL survives.
                if (sampleCell.LockedSPL != pair.Key)
                    sampleCell.ExpiredTime = null;

                sampleCell.LockedSPL = pair.Key;
            }
        }

        // Cells keep their LockedSPL after leaving the queue, since this method does not clear it.
        // The groups therefore include SPLs that are no longer queued, with those cells back to
        // Available or Locked.
        Dictionary<string, List<SampleCell>> dict = new();
        foreach (var sampleCell in _samplePanels)
        {
            if (!string.IsNullOrEmpty(sampleCell.LockedSPL))
            {
                if (dict.TryGetValue(sampleCell.LockedSPL, out var value))
                {
                    value.Add(sampleCell);
                }
                else
                {
                    dict[sampleCell.LockedSPL] = [sampleCell];
                }
            }
        }

        _SPLInfo = dict.Select(kvp => new KeyValuePair<string, SampleCell[]>(kvp.Key, kvp.Value.ToArray())).ToArray();

        QueueContainer.Children.Clear();

        if (_SPLInfo.Length == 0)
        {
            QueueContainer.Children.Add(_emptyQueueTextBlock);
        }
        else
        {
            for (var i = 0; i < _SPLInfo.Length; i++)
            {
                var spl = _SPLInfo[i].Key;
                var samples = _SPLInfo[i].Value;
                // The bracketed count is the number of the SPL's cells that are no longer Queued.
                // An SPL with five grouped cells, three still queued, shows "1-ABC (2)" when it is
                // the first entry.
                var text = $"{i + 1}-{spl} ({samples.Count(s => s.CellStatus == SampleStatus.Available || s.CellStatus == SampleStatus.Locked)})";

                var tb = GetOrCreateQueuedTextBlock(spl);
                tb.FontWeight = FontWeights.Normal;
                tb.Text = text;
                // The tag is replaced on every refresh because the cached text block keeps its SPL
                // but the SPL's cells can change.
                tb.Tag = new Tuple<string, SampleCell[]>(spl, samples);

                QueueContainer.Children.Add(tb);

                foreach (var cell in samples)
                {
                    var button = cell.SampleButton;
                    // Every button of this SPL shows the same number as the start of its
                    // queue-list line.
                    button.Content = (i + 1).ToString();

                    cell.UpdateStyleByStatus();
                }
            }
        }

        SampleCell.EnableAutoStateStyleUpdate = true;
    }

    /// <summary>
    /// Reuses the cached block for an SPL name or creates one and attaches its hover and click
    /// handlers once; its Tag is filled in by ProcessQueuedSPLInfo.
    /// </summary>
    TextBlock GetOrCreateQueuedTextBlock(string spl)
    {
        if (!_queuedTextBlockDict.TryGetValue(spl, out var tb))
        {
            tb = new TextBlock
            {
                Margin = new Thickness(5),
                FontWeight = FontWeights.Normal,
                FontSize = 14,
            };
            tb.MouseEnter += OnQueuedTextBlockMouseEnter;
            tb.MouseLeave += OnQueuedTextBlockMouseLeave;
            tb.PreviewMouseLeftButtonUp += OnQueuedTextBlockClick;

            _queuedTextBlockDict[spl] = tb;
        }
        return tb;
    }

    /// <summary>
    /// Same caching as GetOrCreateQueuedTextBlock, except the Tag is fixed to the cell at creation,
    /// since an entry always belongs to one cell.
    /// </summary>
    TextBlock GetOrCreateLockedTextBlock(SampleCell cell)
    {
        if (!_lockedTextBlockDict.TryGetValue(cell, out var tb))
        {
            tb = new TextBlock
            {
                Margin = new Thickness(5),
                FontWeight = FontWeights.Normal,
                FontSize = 14,
                Tag = cell
            };
            tb.MouseEnter += OnLockedTextBlockMouseEnter;
            tb.MouseLeave += OnLockedTextBlockMouseLeave;
            tb.PreviewMouseLeftButtonUp += OnLockedTextBlockClick;

            _lockedTextBlockDict[cell] = tb;
        }

        return tb;
    }

    // === Queued TextBlock event handlers ===
    private void OnQueuedTextBlockClick(object? sender, MouseButtonEventArgs e)
    {
        var textBlock = (TextBlock)sender!;
        var (spl, samples) = (Tuple<string, SampleCell[]>)textBlock.Tag;
        HandleSelection(samples);
    }

    /// <summary>
    /// Raises every button of the hovered SPL to full opacity so its cells stand out on the dimmed
    /// grid.
    /// </summary>
    private void OnQueuedTextBlockMouseEnter(object? sender, MouseEventArgs e)
    {
        var tb = (TextBlock)sender!;
        tb.FontWeight = FontWeights.Bold;
        var (spl, samples) = (Tuple<string, SampleCell[]>)tb.Tag;
        foreach (var cell in samples)
            cell.SampleButton.Opacity = 1;
    }

    private void OnQueuedTextBlockMouseLeave(object? sender, MouseEventArgs e)
    {
        var tb = (TextBlock)sender!;
        tb.FontWeight = FontWeights.Normal;
        var (spl, samples) = (Tuple<string, SampleCell[]>)tb.Tag;
        foreach (var cell in samples)
            cell.SampleButton.Opacity = DefaultOpacity;
    }

    /// <summary>
    /// Lists every cell that has a lock time, in array order from panel to row to column. A cell
    /// whose time has passed stays listed until the next queue refresh clears it.
    /// </summary>
    private void UpdateLockStatus()
    {
        LockInfoContainer.Children.Clear();

        var hasLockedCells = false;
        foreach (var cell in _samplePanels)
        {
            if (cell.ExpiredTime.HasValue)
            {
                hasLockedCells = true;
                var tb = GetOrCreateLockedTextBlock(cell);
                tb.FontWeight = FontWeights.Normal;
                tb.Text = GetCellStatusString(cell);
                LockInfoContainer.Children.Add(tb);
            }
        }

        if (!hasLockedCells)
        {
            LockInfoContainer.Children.Add(_emptyLockTextBlock);
        }
    }

    // === LockedTextBlock event handlers ===
    private void OnLockedTextBlockClick(object? sender, MouseButtonEventArgs e)
    {
        var textBlock = (TextBlock)sender!;
        var tagCell = (SampleCell)textBlock.Tag;
        HandleSelection([tagCell]);
    }

    private void OnLockedTextBlockMouseEnter(object? sender, MouseEventArgs e)
    {
        var tb = (TextBlock)sender!;
        tb.FontWeight = FontWeights.Bold;
        var tagCell = (SampleCell)tb.Tag;
        tagCell.SampleButton.Opacity = 1;
    }

    private void OnLockedTextBlockMouseLeave(object? sender, MouseEventArgs e)
    {
        var tb = (TextBlock)sender!;
        tb.FontWeight = FontWeights.Normal;
        var tagCell = (SampleCell)tb.Tag;
        tagCell.SampleButton.Opacity = DefaultOpacity;
    }

    /// <summary>
    /// Builds one titled container per panel from resources that the window's XAML must define; a
    /// missing style key makes FindResource throw.
    /// </summary>
    private void CreateSamplePanelsUI()
    {
        SamplePanelsContainer.Children.Clear();

        for (var i = 0; i < _samplePanels.GetLength(0); i++)
        {
            StackPanel panelContainer = new()
            {
                Style = (Style)FindResource("PanelContainerStyle")
            };

            TextBlock panelTitle = new()
            {
                Text = "样品盘 " + (i + 1),
                Style = (Style)FindResource("PanelTitleStyle")
            };
            panelContainer.Children.Add(panelTitle);

            var panelGrid = CreateSamplePanelGrid(i);
            panelContainer.Children.Add(panelGrid);
            
            SamplePanelsContainer.Children.Add(panelContainer);
        }
    }

    /// <summary>
    /// Column 0 and row 0 hold the 30-pixel labels, and each cell takes a 48-pixel square, so an
    /// 8-column panel is 30 + 8 × 48 = 414 pixels wide.
    /// </summary>
    private Grid CreateSamplePanelGrid(int panelIndex)
    {
        Grid grid = new()
        {
            Style = (Style)FindResource("PanelGridStyle")
        };

        // 列定义
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        for (var i = 0; i < _samplePanels.GetLength(2); i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });

        // 行定义
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        for (var i = 0; i < _samplePanels.GetLength(1); i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });

        // 添加表头
        for (var col = 0; col < _samplePanels.GetLength(2); col++)
        {
            TextBlock header = new() { Text = (col + 1).ToString() };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, col + 1);
            grid.Children.Add(header);
        }

        // 添加行标题和按钮
        for (var row = 0; row < _samplePanels.GetLength(1); row++)
        {
            // Rows are labelled with letters from 'A', so six rows read A to F.
            TextBlock rowHeader = new() { Text = ((char)('A' + row)).ToString() };
            Grid.SetRow(rowHeader, row + 1);
            Grid.SetColumn(rowHeader, 0);
            grid.Children.Add(rowHeader);

            for (var col = 0; col < _samplePanels.GetLength(2); col++)
            {
                var item = _samplePanels[panelIndex, row, col];
                // 从样品格对象获取按钮实例，这样以后获取行列位置就可以直接取自样品格对象而不是实际的按钮了。
                var button = item.SampleButton;
                Grid.SetRow(button, row + 1);
                Grid.SetColumn(button, col + 1);

                // A button can have only one visual parent, so this grid must be built once per
                // window; CreateSamplePanelsUI runs only from Window_Loaded.
                grid.Children.Add(button);
            }
        }

        return grid;
    }

    /// <summary>
    /// Order matters: buttons must be in the visual tree before drag selection can measure them,
    /// and the INI reader's callback touches both lists and buttons.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        CreateSamplePanelsUI();
        BindSelectionEvents();
        
        iniReader.LoadIni(IniChangeCallback);
        TipTextBlock.Text = $"请确保样品格至少{MassLynxStatusINIReader.UpdatePeriod.TotalSeconds}秒未被占用再提交";

        UpdateLastUpdateTimeDisplay();
    }

    private void BindSelectionEvents()
    {
        // A drag starts on any left press inside the sample area, with the rectangle anchored at
        // the press point in MainGrid coordinates and zero size.
        _previewMouseDownHandler = (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _isDragging = true;
                _startPoint = e.GetPosition(MainGrid);
                SelectionRectangle.Visibility = Visibility.Visible;
                Canvas.SetLeft(SelectionRectangle, _startPoint.X);
                Canvas.SetTop(SelectionRectangle, _startPoint.Y);
                SelectionRectangle.Width = 0;
                SelectionRectangle.Height = 0;
            }
        };

        _previewMouseMoveHandler = (_, e) =>
        {
            if (_isDragging)
            {
                _needsUpdateSelection = true;
                // The timer runs for the whole drag and is stopped only on mouse up; moves just
                // set the flag.
                if (!_mouseMoveThrottleTimer.IsEnabled)
                {
                    _mouseMoveThrottleTimer.Start();
                }
            }
        };

        _previewMouseUpHandler = (_, e) =>
        {
            if (_isDragging)
            {
                _isDragging = false;
                _mouseMoveThrottleTimer.Stop();
                SelectionRectangle.Visibility = Visibility.Collapsed;
                // Redraws once more at release so the rectangle holds the final mouse position
                // before CollectSelectedCells reads its geometry.
                UpdateSelectionVisual();

                var selectedCells = CollectSelectedCells();
                // A drag that touches no button opens no dialog; a plain click also passes through
                // here, so a click on a single button selects that button here as well as through
                // OnSampleButtonClick.
                if (selectedCells.Count > 0)
                {
                    HandleSelection(selectedCells);
                }

                ResetAllButtonOpacity();
            }
        };

        SamplePanelsContainer.PreviewMouseDown += _previewMouseDownHandler;
        SamplePanelsContainer.PreviewMouseMove += _previewMouseMoveHandler;
        SamplePanelsContainer.PreviewMouseUp += _previewMouseUpHandler;
    }

    private void OnThrottledMouseMove(object? sender, EventArgs e)
    {
        if (_needsUpdateSelection)
        {
            UpdateSelectionVisual();
            _needsUpdateSelection = false;
        }
    }

    /// <summary>
    /// Normalizes the rectangle so dragging in any direction works. A start point of (100,50) and a
    /// mouse at (40,80) give left 40, top 50, width 60 and height 30.
    /// </summary>
    private void UpdateSelectionVisual()
    {
        var currentPoint = Mouse.GetPosition(MainGrid);
        var left = Math.Min(_startPoint.X, currentPoint.X);
        var top = Math.Min(_startPoint.Y, currentPoint.Y);
        var width = Math.Abs(currentPoint.X - _startPoint.X);
        var height = Math.Abs(currentPoint.Y - _startPoint.Y);

        Canvas.SetLeft(SelectionRectangle, left);
        Canvas.SetTop(SelectionRectangle, top);
        SelectionRectangle.Width = width;
        SelectionRectangle.Height = height;

        var selectionRect = new Rect(left, top, width, height);

        foreach (var item in _samplePanels)
        {
            var button = item.SampleButton;
            // The button's top-left corner is converted into MainGrid coordinates, the same space
            // as the rectangle, so the two can be compared directly.
            var btnPos = button.TransformToAncestor(MainGrid).Transform(new Point(0, 0));
            var btnRect = new Rect(btnPos.X, btnPos.Y, button.ActualWidth, button.ActualHeight);
            // Any overlap counts as selected; a button does not have to lie wholly inside the
            // rectangle.
            button.Opacity = selectionRect.IntersectsWith(btnRect) ? 1 : DefaultOpacity;
        }
    }

    /// <summary>
    /// Applies the same overlap test as UpdateSelectionVisual, but to the rectangle's stored canvas
    /// position and size.
    /// </summary>
    private List<SampleCell> CollectSelectedCells()
    {
        var selectedCells = new List<SampleCell>();
        var selectionRect = new Rect(
            Canvas.GetLeft(SelectionRectangle),
            Canvas.GetTop(SelectionRectangle),
            SelectionRectangle.Width,
            SelectionRectangle.Height);

        foreach (var item in _samplePanels)
        {
            var button = item.SampleButton;
            var btnPos = button.TransformToAncestor(MainGrid).Transform(new Point(0, 0));
            var btnRect = new Rect(btnPos.X, btnPos.Y, button.ActualWidth, button.ActualHeight);

            if (selectionRect.IntersectsWith(btnRect))
            {
                selectedCells.Add(item);
            }
        }

        return selectedCells;
    }

    private void ResetAllButtonOpacity()
    {
        foreach (var item in _samplePanels)
        {
            item.SampleButton.Opacity = DefaultOpacity;
        }
    }

    public static IEnumerable<string> GetCellStatusString(ICollection<SampleCell> sampleCells)
    {
        return sampleCells.Select(s => GetCellStatusString(s));
    }

    /// <summary>
    /// Produces one tab-separated line: the cell's text, its SPL, its status, and its release time
    /// followed by "释放". An empty SPL is written as an extra tab in place of the name, and a cell
    /// with no lock time ends after the status column.
    /// </summary>
    public static string GetCellStatusString(SampleCell s)
    {
        var sb = new StringBuilder();
        sb.Append(s);
        sb.Append("\t");
        sb.Append(string.IsNullOrEmpty(s.LockedSPL) ? "\t" : s.LockedSPL);
        sb.Append("\t");
        sb.Append(s.StatusString);
        sb.Append("\t");
        if (s.ExpiredTime.HasValue)
        {
            sb.Append(s.ExpiredTime.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.Append("释放");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decides the action from the lock state of the whole selection, so mixed selections fall
    /// through to the information message.
    /// </summary>
    private void HandleSelection(ICollection<SampleCell> selectedCells)
    {
        // 如果选定的样品格都是锁定的，弹出取消锁定对话框
        if (selectedCells.All(a => a.ExpiredTime.HasValue))
        {
            StringBuilder builder = new();
            // 显示包含行列信息的样品格状态文本
            builder.AppendLine("是否取消选定样品的锁定？");
            builder.AppendLine("样品信息：");

            foreach (var cell in selectedCells)
            {
                builder.AppendLine(GetCellStatusString(cell));
            }

            // 弹出确认对话框
            var result = MessageBox.Show(builder.ToString(), "取消锁定", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.OK)
            {
                foreach (var cell in selectedCells)
                {
                    cell.ExpiredTime = null;
                    // Clearing a lock leaves a Queued cell Queued and returns only Locked cells to
                    // Available.
                    if (cell.CellStatus == SampleStatus.Locked)
                        cell.CellStatus = SampleStatus.Available;
                }

                UpdateLockStatus();
            }
        }
        // 如果选定的样品格都不是锁定的，并且都是排队状态的，弹出就可以锁定了
        else if (selectedCells.All(a => a.ExpiredTime == null && a.CellStatus == SampleStatus.Queued))
        {
            // 超出锁定数量
            if (selectedCells.Count > _maxLockCount)
            {
                OnlyShowSelectedCellInfo(selectedCells, $"提示：一次不能锁定超过{_maxLockCount}个样品");
                return;
            }

            HandleLockProcess(selectedCells);
        }
        else
        {
            OnlyShowSelectedCellInfo(selectedCells, "提示：只能选择在排队中的样品进行锁定");
        }
    }

    /// <summary>
    /// The optional tip is added after a blank line below the cell list.
    /// </summary>
    void OnlyShowSelectedCellInfo(ICollection<SampleCell> sampleCells, string tipText = null)
    {
        // 构建消息内容
        StringBuilder builder = new();
        builder.AppendLine("选定的样品信息：");
        foreach (var item in sampleCells)
        {
            builder.AppendLine(GetCellStatusString(item));
        }

        if (!string.IsNullOrEmpty(tipText))
        {
            builder.AppendLine();
            builder.AppendLine(tipText);
        }
        // 显示选定的样品格状态文本
        MessageBox.Show(builder.ToString(), "选定样品信息");
    }

    /// <summary>
    /// Each selected cell gets an expiry of now plus the dialog's LockTime hours, so a value of 2
    /// at 10:00 gives 12:00. The lock list is rebuilt even if the dialog is cancelled.
    /// </summary>
    private void HandleLockProcess(ICollection<SampleCell> sampleCells)
    {
        SelectionWindow selectionWindow = new(sampleCells);
        if (Visibility == Visibility.Visible && IsLoaded)
            selectionWindow.Owner = this;
        else
            selectionWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        if (selectionWindow.ShowDialog() == true)
        {
            foreach (var sampleCell in sampleCells)
            {
                sampleCell.ExpiredTime = DateTime.Now.AddHours(selectionWindow.LockTime);
                // Queued cells keep their Queued status and only gain a lock time; only Available
                // cells are switched to Locked.
                if (sampleCell.CellStatus == SampleStatus.Available)
                    sampleCell.CellStatus = SampleStatus.Locked;
            }
        }

        UpdateLockStatus();
    }

    /// <summary>
    /// Shows the reader's last update time, or a placeholder while the reader has none.
    /// </summary>
    private void UpdateLastUpdateTimeDisplay()
    {
        var lastUpdateTime = iniReader.LastUpdateTime;
        if (lastUpdateTime != null)
        {
            LastUpdateTimeTextBlock.Text = $"最后更新时间：{lastUpdateTime.Value.ToString("yyyy-MM-dd HH:mm:ss")}";
        }
        else
        {
            LastUpdateTimeTextBlock.Text = "最后更新时间：暂无";
            return;
        }
    }
}
