using System;
using System.Windows;

namespace BrateRa.Controls
{
    /// <summary>
    /// 向导内的提示框：一条消息、一个确认按钮；确认为 true，关闭按钮或 Esc 为 false。
    /// </summary>
    public partial class ByMessageBox : BaseWindow
    {
        public ByMessageBox()
        {
            InitializeComponent();

            // Owned by and centred on the wizard window when it is already showing.
            Window owner = Application.Current != null ? Application.Current.MainWindow : null;
            // WPF refuses an Owner that has never been shown, so a main window that is not visible
            // is skipped and the box keeps its default placement.
            if (owner != null && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            CloseRequested += OnByMessageBox_CloseRequested;
        }

        public void ShowMessageBox(string message, string okContent)
        {
            PART_Message.Text = message ?? string.Empty;
            PART_OkButton.Content = okContent;
        }

        private void OnOkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog shown with ShowDialog, which then returns true.
            DialogResult = true;
        }

        private void OnByMessageBox_CloseRequested(object sender, EventArgs e)
        {
            DialogResult = false;
        }
    }
}
