/*
 * Dialog that lists the chosen sample cells and asks for a lock time in whole hours. LockTime
 * holds the accepted value, and DialogResult is true only when OK passes validation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MassLynxSampleMonitor
{
    /// <summary>
    /// SelectionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SelectionWindow : Window
    {
        /// <summary>
        /// Set by the caller before the dialog opens; it caps the input and fills the tip text. If
        /// it is left at zero, no input can pass.
        /// </summary>
        public static TimeSpan MaxLockTime { get; set; }
        public SampleCell[] SelectedSamples { get; set; }

        // 新增属性存储用户输入的结果
        public int LockTime { get; set; }

        public SelectionWindow(ICollection<SampleCell> sampleCells)
        {
            InitializeComponent();
            // Copies the cells, so later changes to the caller's collection do not alter what is
            // shown.
            SelectedSamples = [.. sampleCells];
            
            // Stays 24 unless OK accepts a value.
            LockTime = 24;

            DisplaySamples();
            this.MaxLockTimeTip.Text = $"最大锁定时长{MaxLockTime.TotalHours}小时";
        }

        // 显示选中的样品时间和名称
        private void DisplaySamples()
        {
            SamplesContainer.Children.Clear();
            foreach (var e in SelectedSamples)
            {
                // 动态创建TextBlock
                var tb = new TextBlock
                {
                    Text = MainWindow.GetCellStatusString(e),
                    Margin = new Thickness(5),
                    FontSize = 14
                };
                SamplesContainer.Children.Add(tb);
            }
        }

        // 输入验证：仅允许数字
        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 仅允许输入数字（0-9）
            string text = e.Text;
            // Checks every character of the typed text, so one non-digit in a multi-character
            // input rejects all of it.
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    e.Handled = true; // 阻止输入其他字符
                    return;
                }
            }
        }

        // 确认按钮点击处理
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Empty text, or a number too large for int, fails TryParse and shows the generic
            // error. With a MaxLockTime of 24 hours, 24 is accepted, while 0 or 25 are rejected.
            if (int.TryParse(txtLockTime.Text,out int inputTime))
            {
                if (inputTime > 0 && inputTime <= MaxLockTime.TotalHours)
                {
                    LockTime = inputTime;
                    this.DialogResult = true;
                    Close();
                }
                else
                {
                    MessageBox.Show($"锁定时长必须大于0且小于等于{MaxLockTime.TotalHours}小时", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("请输入有效的锁定时长", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }

        // 取消按钮点击处理
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }
    }
}
