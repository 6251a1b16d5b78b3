/*
 * Asks how an export in the given format should be laid out; OK picks one file per folder when
 * that option is checked and one file per email otherwise, and closing without OK keeps the
 * per-email default.
 */
using System.Windows;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.UI.Views
{
    public partial class ExportLayoutDialog : Window
    {
        public ExportLayoutDialog(string format)
        {
            InitializeComponent();
            TbPrompt.Text = $"How should the {format} export be organised?";
        }

        public ExportLayoutMode SelectedLayoutMode { get; private set; } = ExportLayoutMode.OneFilePerEmail;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedLayoutMode = RbPerFolder.IsChecked == true
                ? ExportLayoutMode.OneFilePerFolder
                : ExportLayoutMode.OneFilePerEmail;
            DialogResult = true;
        }
    }
}
