/*
 * Dialog for editing the monitor's settings: the status INI file, the SPL directory, the panel
 * layout, and the timing and lock limits. On construction it fills its text boxes from
 * settings.json in the working directory. When that file is absent, it instead tries to prefill
 * the SPL directory from the project path reported by the native MLProject library. OK writes the
 * boxes back to settings.json and closes with a true result, while Cancel closes with false and
 * saves nothing. The public properties read and write the same text boxes, so a caller can seed
 * values before showing the dialog and read them after it returns.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Ini;

namespace MassLynxSampleMonitor
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because LoadSettings writes directly into the named
            // text boxes.
            LoadSettings();
        }

        /// <summary>
        /// Imported by its decorated C++ export name, which must match the DLL's export exactly. It
        /// returns a pointer to an ANSI string, which is read below with PtrToStringAnsi.
        /// </summary>
        [DllImport("MLProject.dll", EntryPoint = "?GetProjectFilename@CMLProject@@SAPBDXZ")]
        static extern IntPtr GetProjectFilename();


        // 加载配置文件
        public const string SettingsFilePath = "settings.json";
        private void LoadSettings()
        {
            if (File.Exists(SettingsFilePath))
            {
                try
                {
                    string json = File.ReadAllText(SettingsFilePath);
                    // If the file deserializes to null, the boxes keep their XAML values.
                    // Malformed JSON or a read error shows an error box instead.
                    var settings = JsonSerializer.Deserialize<ConfigSettings>(json);
                    if (settings != null)
                    {
                        txtStatusIniPath.Text = settings.StatusIniPath;
                        txtSPLDirectory.Text = settings.SPLDirectory;
                        txtPanelCount.Text = settings.PanelCount.ToString();
                        txtPanelRows.Text = settings.PanelRows.ToString();
                        txtPanelColumns.Text = settings.PanelColumns.ToString();
                        txtUpdateInterval.Text = settings.UpdateInterval.ToString();
                        txtMaxLockTime.Text = settings.MaxLockTime.ToString();
                        txtMaxLockCount.Text = settings.MaxLockCount.ToString();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"加载设置失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Any failure here, such as the DLL not being found, is swallowed and the SPL box
                // keeps its designed value.
                try
                {
                    string projectPath = "";
                    IntPtr pszProjFilename = GetProjectFilename();
                    // A zero pointer leaves projectPath empty, which skips the prefill.
                    if (pszProjFilename != IntPtr.Zero)
                    {
                        projectPath = Marshal.PtrToStringAnsi(pszProjFilename);
                    }
                    if (!string.IsNullOrEmpty(projectPath))
                    {
                        // For example, a project path of C:\Data\Proj.PRO gives
                        // C:\Data\Proj.PRO\SampleDb.
                        txtSPLDirectory.Text = System.IO.Path.Combine(projectPath, "SampleDb");
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // 保存配置文件
        private void SaveSettings()
        {
            try
            {
                // Any numeric box that does not parse falls back: 2 panels, 6 rows, 8 columns,
                // interval 5, lock time 24 and lock count 3. This covers an empty box and also a
                // digit string too large for int, such as 99999999999.
                var settings = new ConfigSettings
                {
                    StatusIniPath = txtStatusIniPath.Text,
                    SPLDirectory = txtSPLDirectory.Text,
                    PanelCount = int.TryParse(txtPanelCount.Text, out var pc) ? pc : 2,
                    PanelRows = int.TryParse(txtPanelRows.Text, out var pr) ? pr : 6,
                    PanelColumns = int.TryParse(txtPanelColumns.Text, out var pcol) ? pcol : 8,
                    UpdateInterval = int.TryParse(txtUpdateInterval.Text, out var ui) ? ui:5,
                    MaxLockTime = int.TryParse(txtMaxLockTime.Text, out var mlt) ? mlt:24,
                    MaxLockCount = int.TryParse(txtMaxLockCount.Text, out var mlc) ? mlc:3
                };
                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites the whole file. If the write fails, the error box appears and btnOK
                // still closes the dialog with a true result.
                File.WriteAllText(SettingsFilePath, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存设置失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 浏览status.ini文件
        private void btnBrowseStatusIni_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "INI files (*.ini)|*.ini|All files (*.*)|*.*",
                Title = "选择status.ini文件",
                InitialDirectory = string.IsNullOrWhiteSpace(txtStatusIniPath.Text) ? string.Empty : System.IO.Path.GetDirectoryName(txtStatusIniPath.Text),
            };            

            if (openFileDialog.ShowDialog() == true)
            {
                txtStatusIniPath.Text = openFileDialog.FileName;
            }
        }

        // 浏览SPL目录
        private void btnBrowseSPL_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择SPL目录"
            };
            if (!string.IsNullOrEmpty(txtSPLDirectory.Text))
            {
                // Preselects the current directory so the browser opens where the user left off.
                folderDialog.SelectedPath = txtSPLDirectory.Text;
            }
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtSPLDirectory.Text = folderDialog.SelectedPath;
            }
        }

        // 数字输入框验证
        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                // Rejects the whole text input if any character is not a digit, so minus signs and
                // decimal points cannot be typed. For example, typing "-" sets Handled and leaves
                // the box unchanged.
                if (!char.IsDigit(c))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        // 确定按钮点击事件
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // 保存设置
            SaveSettings();
            // Setting DialogResult requires the window to have been opened with ShowDialog, and
            // doing so already closes it.
            this.DialogResult = true;
            this.Close();
        }

        // 取消按钮点击事件
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        // 公共属性，用于从主窗口传递设置值
        public string StatusIniPath
        {
            get { return txtStatusIniPath.Text; }
            set { txtStatusIniPath.Text = value; }
        }

        public string SPLDirectory
        {
            get { return txtSPLDirectory.Text; }
            set { txtSPLDirectory.Text = value; }
        }

        public int PanelCount
        {
            // Each getter parses its box on every read. Unparsable text yields 1, 8, 12, 5, 24 and
            // 3 respectively for this and the properties below, and each setter simply overwrites
            // the box text.
            get { return int.TryParse(txtPanelCount.Text, out int result) ? result : 1; }
            set { txtPanelCount.Text = value.ToString(); }
        }

        public int PanelRows
        {
            get { return int.TryParse(txtPanelRows.Text, out int result) ? result : 8; }
            set { txtPanelRows.Text = value.ToString(); }
        }

        public int PanelColumns
        {
            get { return int.TryParse(txtPanelColumns.Text, out int result) ? result : 12; }
            set { txtPanelColumns.Text = value.ToString(); }
        }

        public int UpdateInterval
        {
            get { return int.TryParse(txtUpdateInterval.Text, out int result) ? result : 5; }
            set { txtUpdateInterval.Text = value.ToString(); }
        }

        public int MaxLockTime
        {
            get { return int.TryParse(txtMaxLockTime.Text, out int result) ? result : 24; }
            set { txtMaxLockTime.Text = value.ToString(); }
        }

        public int MaxLockCount
        {
            get { return int.TryParse(txtMaxLockCount.Text, out int result) ? result : 3; }
            set { txtMaxLockCount.Text = value.ToString(); }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Shows static usage help. It explains how to enable the status update in MassLynx,
            // says that the SPL directory is the project's SampleDb folder, and says that only a
            // single project is supported.
            MessageBox.Show($"MassLynx样品盘监控程序\n" +
                $"作者：李明 (https://author.example)\n" +
                $"打开MassLynx程序，点击左侧“Tools”，选择“Options”，勾选“MassLynx Status”里面的“Update Status”，设置更新周期和文件路径并记住，填写到软件即可。\n" +
                $"SPL目录是项目数据目录下的SampleDb文件夹，程序只支持单项目文件，不支持多项目使用。\n" +
                $"目前更新周期已弃用，采用了自动检测。", "使用帮助");
        }
    }
}
