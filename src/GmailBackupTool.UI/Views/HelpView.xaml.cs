/*
 * Fills the two setup hints from the Gmail provider entry, showing empty text when there is no
 * such entry or hint, and opens the app's help when asked.
 */
using System.Windows;
using System.Windows.Controls;
using GmailBackupTool.Common.Helpers;

namespace GmailBackupTool.UI.Views
{
    public partial class HelpView : UserControl
    {
        public HelpView()
        {
            InitializeComponent();
            var gmail = ProviderConfig.GetById("Gmail");
            TbAppPasswordHint.Text = gmail?.AppPasswordHint ?? string.Empty;
            TbEnableImapHint.Text = gmail?.EnableImapHint ?? string.Empty;
        }

        private void OpenHelp_Click(object sender, RoutedEventArgs e) => AppLinks.OpenHelp();
    }
}
