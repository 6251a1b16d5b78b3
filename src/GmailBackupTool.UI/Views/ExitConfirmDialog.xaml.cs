/*
 * Exit sets ShouldExit and closes the dialog through DialogResult; closing it any other way leaves
 * ShouldExit false.
 */
using System.Windows;

namespace GmailBackupTool.UI.Views
{
    public partial class ExitConfirmDialog : Window
    {
        public ExitConfirmDialog()
        {
            InitializeComponent();
        }

        public bool ShouldExit { get; private set; }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            ShouldExit = true;
            DialogResult = true;
        }
    }
}
