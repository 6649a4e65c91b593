/*
 * Models one sample position (panel, row, column) and the WPF button that shows it, coloring the
 * button by the position's status. Location strings like "2:C,5" parse into numbers with a 1-based
 * row, and ToString writes the same form back. Setting the status repaints the button, crossing to
 * the UI thread when needed, unless the static switch is off. Handlers given to RegisterEvents are
 * kept so Dispose can detach them. Position, status, expiry and lock fields are marked for JSON,
 * and the button is excluded.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

using System.Text.Json.Serialization;

namespace MassLynxSampleMonitor
{
    public class SampleCell : IDisposable
    {
        /// <summary>
        /// Anchored pattern: panel digits, one uppercase row letter, column digits, e.g. "2:C,5".
        /// </summary>
        private static readonly Regex _locationRegex = new Regex(@"^(\d+):([A-Z]),(\d+)$",RegexOptions.Compiled);

        [JsonInclude]
        private readonly int _panel;
        [JsonInclude]
        private readonly int _row;
        [JsonInclude]
        private readonly int _column;

        [JsonIgnore]
        private readonly Button _sampleButton;

        [JsonInclude]
        private SampleStatus _status;
        public static bool EnableAutoStateStyleUpdate { get; set; } = true;

        private MouseEventHandler? _mouseEnterHandler;
        private MouseEventHandler? _mouseLeaveHandler;
        private RoutedEventHandler? _clickHandler;

        public int Panel => _panel;
        public int Row => _row;
        public int Column => _column;

        /// <summary>
        /// Maps the row letter to 1-based, so "2:C,5" gives [2, 3, 5]; a non-matching string gives
        /// null, and digit runs too large for int make int.Parse throw.
        /// </summary>
        public static int[]? ParseLocationString(string locationString)
        {
            Match match = _locationRegex.Match(locationString);
            if (match.Success)
            {
                return new int[] {
                    int.Parse(match.Groups[1].Value), //盘号
                    match.Groups[2].Value[0] - 'A' + 1,  //行号
                     int.Parse(match.Groups[3].Value) //列号
                };

            }
            return null;
        }



        /// <summary>
        /// Any unlisted status falls back to the Available text, as GetStatusColor falls back to
        /// its color.
        /// </summary>
        public string StatusString
        {
            get => _status switch
            {
                SampleStatus.Available => "空闲",
                SampleStatus.Queued => "排队",
                SampleStatus.Locked => "锁定",
                _ => "空闲"
            };
        }

        public Button SampleButton => _sampleButton;



        public static SolidColorBrush GetStatusColor(SampleStatus status) => status switch
        {
            SampleStatus.Available => Brushes.LightGreen,
            SampleStatus.Queued => Brushes.LightPink,
            SampleStatus.Locked => Brushes.LightSalmon,
            _ => Brushes.LightGreen
        };

        /// <summary>
        /// Off the button's thread, the update runs through the application dispatcher with Invoke,
        /// which waits until it is done.
        /// </summary>
        public void UpdateStyleByStatus()
        {
            if (_sampleButton.CheckAccess())
            {
                _sampleButton.Background = GetStatusColor(_status);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(
                    () => { _sampleButton.Background = GetStatusColor(_status); },
                    DispatcherPriority.DataBind);

            }
        }

        /// <summary>
        /// When EnableAutoStateStyleUpdate is false, callers must call UpdateStyleByStatus
        /// themselves.
        /// </summary>
        public SampleStatus CellStatus
        {
            get => _status;
            set
            {
                _status = value;
                if (EnableAutoStateStyleUpdate)
                {
                    UpdateStyleByStatus();
                }
            }
        }


        [JsonInclude]
        public DateTime? ExpiredTime { get; set; }

        [JsonInclude]
        public string? LockedSPL { get; set; }

        /// <summary>
        /// Reverses ParseLocationString: row 3 becomes 'C' (65 + 3 - 1).
        /// </summary>
        public override string ToString()
        {
            return _panel.ToString() + ":" + Convert.ToChar(65 + _row - 1) + "," + _column.ToString();
        }


        /// <summary>
        /// Calling this twice attaches the new handlers without removing the earlier ones, and
        /// Dispose then only detaches the last set.
        /// </summary>
        public void RegisterEvents(MouseEventHandler mouseEnter, MouseEventHandler mouseLeave, RoutedEventHandler click)
        {
            _mouseEnterHandler = mouseEnter;
            _mouseLeaveHandler = mouseLeave;
            _clickHandler = click;
            _sampleButton.MouseEnter += _mouseEnterHandler;
            _sampleButton.MouseLeave += _mouseLeaveHandler;
            _sampleButton.Click += _clickHandler;
        }

        public void Dispose()
        {
            if(_mouseEnterHandler!=null)
                _sampleButton.MouseEnter -= _mouseEnterHandler;
            if (_mouseLeaveHandler != null)
                _sampleButton.MouseLeave -= _mouseLeaveHandler;
            if (_clickHandler != null)
                _sampleButton.Click -= _clickHandler;
        }

        public SampleCell(int panel, int row, int column)
        {
            this._panel = panel;
            this._row = row;
            this._column = column;
            // Tag lets a handler get from the sender button back to its cell.
            this._sampleButton = new Button()
            {
                Tag = this,
                Opacity = MainWindow.DefaultOpacity

            };
            _status = SampleStatus.Available;
            // Paints the starting color whatever EnableAutoStateStyleUpdate is set to.
            UpdateStyleByStatus();
        }
    }
}
